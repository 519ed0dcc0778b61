/*
 * A ribbon slider over a fraction (0 to 1 by default) with its value shown as a percentage below.
 * The slider and the text are bound to a RibbonSlider_ViewModel, which clamps the value to its
 * range. Every change of that value, whether the user dragged the slider or SetValue was called,
 * raises ValueChanged; callers that push a value in with SetValue guard against the echo.
 */
using System.ComponentModel;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.MainView.Ribbon.Primitives
{
    /// <summary>
    /// Interaction logic for RibbonSlider.xaml
    /// </summary>
    public partial class RibbonSlider : UserControl
    {
        public delegate void ValueChangedHandler(double value);

        /// <summary>
        /// Raised with the new (clamped) value whenever the value changes.
        /// </summary>
        public event ValueChangedHandler ValueChanged;

        private readonly RibbonSlider_ViewModel m_viewModel = new RibbonSlider_ViewModel();

        public RibbonSlider()
        {
            InitializeComponent();
            // Set on the inner panel, so a DataContext given to the control from outside is left alone.
            this.LayoutRoot.DataContext = m_viewModel;
            m_viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        /// <summary>
        /// Moves the slider to the value, clamped to the range; an unchanged value raises nothing.
        /// </summary>
        public void SetValue(double value)
        {
            m_viewModel.Value = value;
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(RibbonSlider_ViewModel.Value))
            {
                this.ValueChanged?.Invoke(m_viewModel.Value);
            }
        }
    }
}
