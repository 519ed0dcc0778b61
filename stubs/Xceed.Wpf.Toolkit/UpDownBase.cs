// Stand-in for the Extended WPF Toolkit (Xceed.Wpf.Toolkit): only the members RobotControl uses.
// The shared logic of the numeric up-down controls: a text box with two spin buttons.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit.Primitives
{
    /// <summary>
    /// A nullable number shown in a text box with up and down buttons. Typing (committed on Enter or
    /// when focus leaves), the buttons and the Up and Down keys change Value; those changes always
    /// stay within Minimum and Maximum. A Value set from code is clamped as well when
    /// ClipValueToMinMax is true.
    /// </summary>
    public abstract class UpDownBase<T> : ContentControl where T : struct, IComparable<T>, IFormattable
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(T?), typeof(UpDownBase<T>),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));

        /// <summary>
        /// Minimum and Maximum start as null here, so there is no bound until they are set, unlike
        /// the toolkit's numeric controls, which start them at the type's smallest and largest
        /// values. An unbounded overflowing spin therefore keeps the current value.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            nameof(Minimum), typeof(T?), typeof(UpDownBase<T>), new PropertyMetadata(null, OnRangeChanged));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            nameof(Maximum), typeof(T?), typeof(UpDownBase<T>), new PropertyMetadata(null, OnRangeChanged));

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(ValueChanged), RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<object>), typeof(UpDownBase<T>));

        private readonly TextBox textBox = new TextBox { BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center };
        private readonly RepeatButton upButton = new RepeatButton { Content = "\u25B2", Focusable = false, FontSize = 7 };
        private readonly RepeatButton downButton = new RepeatButton { Content = "\u25BC", Focusable = false, FontSize = 7 };
        private string formatString = "";
        private bool clipValueToMinMax;
        private bool isReadOnly;

        protected UpDownBase()
        {
            this.Increment = (T)Convert.ChangeType(1, typeof(T), CultureInfo.InvariantCulture);

            this.upButton.Click += (sender, e) => this.Spin(true);
            this.downButton.Click += (sender, e) => this.Spin(false);
            this.textBox.PreviewKeyDown += this.OnTextBoxKeyDown;
            this.textBox.LostKeyboardFocus += (sender, e) => this.CommitText();

            var buttons = new UniformGrid { Rows = 2, Columns = 1 };
            buttons.Children.Add(this.upButton);
            buttons.Children.Add(this.downButton);
            DockPanel.SetDock(buttons, Dock.Right);
            var panel = new DockPanel();
            panel.Children.Add(buttons);
            panel.Children.Add(this.textBox);
            this.Content = panel;
        }

        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add => this.AddHandler(ValueChangedEvent, value);
            remove => this.RemoveHandler(ValueChangedEvent, value);
        }

        /// <summary>Raised when a spin button or key is used, before Value changes.</summary>
        public event EventHandler<SpinEventArgs> Spinned;

        public T? Value
        {
            get => (T?)this.GetValue(ValueProperty);
            set => this.SetValue(ValueProperty, value);
        }

        public T? Minimum
        {
            get => (T?)this.GetValue(MinimumProperty);
            set => this.SetValue(MinimumProperty, value);
        }

        public T? Maximum
        {
            get => (T?)this.GetValue(MaximumProperty);
            set => this.SetValue(MaximumProperty, value);
        }

        /// <summary>The step of one spin; null turns spinning off. It is 1 to begin with.</summary>
        public T? Increment { get; set; }

        /// <summary>A numeric format for the text, like "F2"; empty shows the plain value.</summary>
        public string FormatString
        {
            get => this.formatString;
            set
            {
                this.formatString = value ?? "";
                this.UpdateText();
            }
        }

        public bool ClipValueToMinMax
        {
            get => this.clipValueToMinMax;
            set
            {
                this.clipValueToMinMax = value;
                this.CoerceValue(ValueProperty);
            }
        }

        public bool IsReadOnly
        {
            get => this.isReadOnly;
            set
            {
                this.isReadOnly = value;
                this.textBox.IsReadOnly = value;
                this.upButton.IsEnabled = !value;
                this.downButton.IsEnabled = !value;
            }
        }

        protected abstract T Add(T value, T step);

        protected abstract T Subtract(T value, T step);

        protected abstract bool TryParse(string text, out T value);

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (UpDownBase<T>)d;
            control.UpdateText();
            control.RaiseEvent(new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue, ValueChangedEvent));
        }

        private static object CoerceValue(DependencyObject d, object baseValue)
        {
            var control = (UpDownBase<T>)d;
            var value = (T?)baseValue;
            return control.clipValueToMinMax && value.HasValue ? control.Clamp(value.Value) : value;
        }

        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((UpDownBase<T>)d).CoerceValue(ValueProperty);
        }

        private T Clamp(T value)
        {
            var comparer = Comparer<T>.Default;
            if (this.Minimum.HasValue && comparer.Compare(value, this.Minimum.Value) < 0)
            {
                return this.Minimum.Value;
            }

            if (this.Maximum.HasValue && comparer.Compare(value, this.Maximum.Value) > 0)
            {
                return this.Maximum.Value;
            }

            return value;
        }

        private void Spin(bool up)
        {
            if (this.isReadOnly || !this.Increment.HasValue)
            {
                return;
            }

            this.Spinned?.Invoke(this, new SpinEventArgs());
            this.CommitText();

            T current = this.Value ?? this.Clamp(default);
            T next;
            try
            {
                next = up ? this.Add(current, this.Increment.Value) : this.Subtract(current, this.Increment.Value);
            }
            catch (OverflowException)
            {
                next = up ? this.Maximum ?? current : this.Minimum ?? current;
            }

            this.Value = this.Clamp(next);
        }

        /// <summary>
        /// Only the Up, Down and Enter keys are handled in this stub, unlike the toolkit, which
        /// also spins the value with the mouse wheel.
        /// </summary>
        private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Up:
                    this.Spin(true);
                    e.Handled = true;
                    break;
                case Key.Down:
                    this.Spin(false);
                    e.Handled = true;
                    break;
                case Key.Enter:
                    this.CommitText();
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>Takes the typed text as Value; text that is no number is replaced by the current Value.</summary>
        private void CommitText()
        {
            string text = this.textBox.Text.Trim();
            if (text == this.FormatValue())
            {
                return;
            }

            if (text.Length == 0)
            {
                this.Value = null;
            }
            else if (this.TryParse(text, out T parsed))
            {
                this.Value = this.Clamp(parsed);
            }

            this.UpdateText();
        }

        private string FormatValue()
        {
            T? value = this.Value;
            if (!value.HasValue)
            {
                return "";
            }

            return value.Value.ToString(this.formatString.Length > 0 ? this.formatString : null, CultureInfo.CurrentCulture);
        }

        private void UpdateText()
        {
            this.textBox.Text = this.FormatValue();
        }
    }
}
