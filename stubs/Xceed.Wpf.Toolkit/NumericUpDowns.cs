// Stand-in for the Extended WPF Toolkit (Xceed.Wpf.Toolkit): only the members RobotControl uses.
// The four numeric up-down controls and the arguments of their Spinned event.
using System;
using System.Globalization;
using System.Windows.Markup;
using Xceed.Wpf.Toolkit.Primitives;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit.Primitives")]

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// These arguments carry nothing in this stub, unlike the toolkit's SpinEventArgs, which tells
    /// the direction of the spin and whether the mouse wheel caused it.
    /// </summary>
    public class SpinEventArgs : EventArgs
    {
    }

    public class DoubleUpDown : UpDownBase<double>
    {
        protected override double Add(double value, double step) => value + step;

        protected override double Subtract(double value, double step) => value - step;

        protected override bool TryParse(string text, out double value)
            => double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value);
    }

    public class IntegerUpDown : UpDownBase<int>
    {
        protected override int Add(int value, int step) => checked(value + step);

        protected override int Subtract(int value, int step) => checked(value - step);

        protected override bool TryParse(string text, out int value)
            => int.TryParse(text, NumberStyles.Integer | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value);
    }

    public class LongUpDown : UpDownBase<long>
    {
        protected override long Add(long value, long step) => checked(value + step);

        protected override long Subtract(long value, long step) => checked(value - step);

        protected override bool TryParse(string text, out long value)
            => long.TryParse(text, NumberStyles.Integer | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value);
    }

    public class UIntegerUpDown : UpDownBase<uint>
    {
        protected override uint Add(uint value, uint step) => checked(value + step);

        protected override uint Subtract(uint value, uint step) => checked(value - step);

        protected override bool TryParse(string text, out uint value)
            => uint.TryParse(text, NumberStyles.Integer | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value);
    }
}
