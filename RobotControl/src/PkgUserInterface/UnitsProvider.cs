/*
 * Supplies localized unit labels, composite number formats and duration text for display. A single
 * shared instance loads every label from application resources once, when it is first requested,
 * and builds the numeric format strings from those labels. Per-joint lookups map a joint index to
 * a robot axis or an external axis of the current kinematic model and pick the matching unit,
 * falling back to generic units when the index or model is unusable. Two duration formatters turn
 * a TimeSpan into long or abbreviated comma-separated text, cut off at the chosen precision.
 */
using System;

using System.Linq;

using RobotControl.Kinematic;
using static RobotControl.Kinematic.KinematicInfo;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// Holds the loaded labels as read-only properties, so callers always go through Instance
    /// instead of constructing their own copy.
    /// </summary>
    class UnitsProvider
    {
        /// <summary>
        /// Creates the instance on first access and returns that same object afterwards, so
        /// resources are loaded only once.
        /// </summary>
        public static UnitsProvider Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new UnitsProvider();
                }
                return instance;
            }
        }
        private static UnitsProvider instance = null;

        /// <summary>
        /// The initializers are defaults that the constructor overwrites with resource strings;
        /// they only show through if construction is bypassed.
        /// </summary>
        public string NA { get; private set; } = "n/a";

        public string UnitM { get; private set; } = "m";
        public string UnitMM { get; private set; } = "mm";
        public string UnitDegree { get; private set; } = "°";
        public string UnitUnits { get; private set; } = "units";
        public string UnitCelsius { get; private set; } = "°C";
        public string UnitMilliAmps { get; private set; } = "mA";
        public string FormatM { get; private set; } = "{0:F2} m";
        public string FormatMM { get; private set; } = "{0:F1} mm";
        public string FormatDegree { get; private set; } = "{0:F1}°";
        public string FormatUnits { get; private set; } = "{0:F1} units";
        public string FormatCelsius { get; private set; } = "{0:F0} °C";
        public string FormatMilliAmps { get; private set; } = "{0:F0} mA";


        /// <summary>
        /// Long forms keep separate singular texts for exactly one unit, while the "N" forms take
        /// the count as argument {0}; short forms have no singular variant.
        /// </summary>
        public string Format1Day { get; private set; } = "1 day";
        public string FormatNDays { get; private set; } = "{0} days";
        public string FormatNDaysShort { get; private set; } = "{0} d";
        public string Format1Hour { get; private set; } = "1 hour";
        public string FormatNHours { get; private set; } = "{0} hours";
        public string FormatNHoursShort { get; private set; } = "{0} h";
        public string Format1Minute { get; private set; } = "1 minute";
        public string FormatNMinutes { get; private set; } = "{0} minutes";
        public string FormatNMinutesShort { get; private set; } = "{0} min";
        public string Format1Second { get; private set; } = "1 second";
        public string FormatNSeconds { get; private set; } = "{0} seconds";
        public string FormatNSecondsShort { get; private set; } = "{0} s";
        public string FormatNMillisecondsShort { get; private set; } = "{0} ms";

        /// <summary>
        /// Loads the unit labels before building the Format* strings, because each format appends
        /// the loaded label after a numeric placeholder.
        /// </summary>
        private UnitsProvider()
        {
            NA = App.LoadString("UnitNA");

            UnitM = App.LoadString("UnitM");
            UnitMM = App.LoadString("UnitMM");
            UnitDegree = App.LoadString("UnitDegree");
            UnitUnits = App.LoadString("UnitUnits");
            UnitCelsius = App.LoadString("UnitCelsius");
            UnitMilliAmps = App.LoadString("UnitMilliAmps");
            FormatM = "{0:F2} " + UnitM;
            FormatMM = "{0:F1} " + UnitMM;
            // No space is inserted before the degree label, so 12.34 with FormatDegree reads
            // "12.3°", whereas millimetres read "12.3 mm".
            FormatDegree = "{0:F1}" + UnitDegree;
            FormatUnits = "{0:F1} " + UnitUnits;
            FormatCelsius = "{0:F0} " + UnitCelsius;
            FormatMilliAmps = "{0:F0} " + UnitMilliAmps;

            Format1Day = App.LoadString("Format1Day");
            FormatNDays = App.LoadString("FormatNDays");
            FormatNDaysShort = App.LoadString("FormatNDaysShort");
            Format1Hour = App.LoadString("Format1Hour");
            FormatNHours = App.LoadString("FormatNHours");
            FormatNHoursShort = App.LoadString("FormatNHoursShort");
            Format1Minute = App.LoadString("Format1Minute");
            FormatNMinutes = App.LoadString("FormatNMinutes");
            FormatNMinutesShort = App.LoadString("FormatNMinutesShort");
            Format1Second = App.LoadString("Format1Second");
            FormatNSeconds = App.LoadString("FormatNSeconds");
            FormatNSecondsShort = App.LoadString("FormatNSecondsShort");
            FormatNMillisecondsShort = App.LoadString("FormatNMillisecondsShort");
        }

        /// <summary>
        /// Joint indices 0 to 5 address robot axes and 6 upward address external axes, so joint 7
        /// maps to ExternalAxes[1]. A negative index, a missing robot, or an index beyond the
        /// matching list all end in the Units fallback. For example, on a robot with four axes,
        /// joints 4 and 5 pass neither branch and return Units.
        /// </summary>
        private static AxisInfo.Unit GetJointUnit(int jointNum)
        {
            try
            {
                RobotMaster master = KinematicsManager.Instance.Robot;
                if (master != null)
                {
                    // The limit of six means a seventh robot axis, if listed, is never reached
                    // through this path; index 6 always refers to the first external axis.
                    if ((jointNum >= 0) && (jointNum < 6) && (jointNum < master.KinematicInfo.RobotAxes.Count))
                    {
                        return master.KinematicInfo.RobotAxes[jointNum].PositionUnit;
                    }
                    else if ((jointNum >= 6) && ((jointNum - 6) < master.KinematicInfo.ExternalAxes.Count))
                    {
                        return master.KinematicInfo.ExternalAxes[jointNum - 6].PositionUnit;
                    }
                }
            }
            catch (NullReferenceException) { }
            catch (IndexOutOfRangeException) { }
            
            return AxisInfo.Unit.Units;
        }

        /// <summary>
        /// Returns only a numeric format specifier for use with ToString: two decimals for generic
        /// units and degrees, one decimal for millimetres.
        /// </summary>
        public string JointFormatString(int jointNum)
        {
            switch (GetJointUnit(jointNum))
            {
                // An unrecognized unit value is treated the same as generic units in all three
                // joint lookups.
                default:
                case AxisInfo.Unit.Units:
                    return "F2";
                case AxisInfo.Unit.Degrees:
                    return "F2";
                case AxisInfo.Unit.Millimeter:
                    return "F1";
            }
        }

        /// <summary>
        /// Returns a full composite format with a {0} placeholder and unit label, meant for
        /// string.Format with the joint value.
        /// </summary>
        public string JointFormat(int jointNum)
        {
            switch (GetJointUnit(jointNum))
            {
                default:
                case AxisInfo.Unit.Units:
                    return FormatUnits;
                case AxisInfo.Unit.Degrees:
                    return FormatDegree;
                case AxisInfo.Unit.Millimeter:
                    return FormatMM;
            }
        }

        /// <summary>
        /// Returns only the unit label, for callers that place the value and unit separately.
        /// </summary>
        public string JointUnits(int jointNum)
        {
            switch (GetJointUnit(jointNum))
            {
                default:
                case AxisInfo.Unit.Units:
                    return UnitUnits;
                case RobotControl.Kinematic.KinematicInfo.AxisInfo.Unit.Degrees:
                    return UnitDegree;
                case RobotControl.Kinematic.KinematicInfo.AxisInfo.Unit.Millimeter:
                    return UnitMM;
            }
        }

        /// <summary>
        /// Sets the smallest component written at the end of a duration; seconds appear only in the
        /// first three levels.
        /// </summary>
        public enum TimePrecision
        {
            HundredthSeconds,
            TenthSeconds,
            Seconds,
            Minutes
        }

        /// <summary>
        /// Builds long-form text from the largest unit down, each part followed by ", ". Once a
        /// larger unit is written, every smaller one down to the precision limit is written too,
        /// even at zero. For example, 1 day, 0 h, 5 min and 3.456 s at HundredthSeconds gives "1
        /// day, 0 hours, 5 minutes, 3.45 seconds" with the default texts.
        /// </summary>
        public string DurationFormatter(TimeSpan time, TimePrecision precision)
        {
            string duration = "";
            // Days come from truncated TotalDays, so they are never capped, while hours, minutes
            // and seconds use the TimeSpan components, which stay below 24, 60 and 60.
            if ((int)time.TotalDays == 1)
            {
                duration += Format1Day + ", ";
            }
            else if ((int)time.TotalDays > 0)
            {
                duration += string.Format(FormatNDays, (int)time.TotalDays) + ", ";
            }
            if (time.Hours == 1)
            {
                duration += Format1Hour + ", ";
            }
            else if ((time.Hours > 0)  || ((int)time.TotalDays > 0))
            {
                duration += string.Format(FormatNHours, (int)time.Hours) + ", ";
            }

            switch (precision)
            {
                case TimePrecision.HundredthSeconds:
                    if (time.Minutes == 1)
                    {
                        duration += Format1Minute + ", ";
                    }
                    else if ((time.Minutes > 0) || (time.Hours > 0) || ((int)time.TotalDays > 0))
                    {
                        duration += string.Format(FormatNMinutes, (int)time.Minutes) + ", ";
                    }
                    // The singular text is used only when the hundredths truncate to zero: 1.004 s
                    // gives "1 second", but 1.05 s gives "1.05 seconds".
                    if ((time.Seconds == 1) && (time.Milliseconds / 10 == 0))
                    {
                        duration += Format1Second;
                    }
                    else
                    {
                        // Integer division by 10 drops the last millisecond digit before scaling,
                        // so 3.456 s becomes 3 + 0.01 * 45 = 3.45 rather than being rounded to
                        // 3.46.
                        duration += string.Format(FormatNSeconds, (double)time.Seconds + 0.01 * (time.Milliseconds / 10));
                    }
                    break;

                case TimePrecision.TenthSeconds:
                    if (time.Minutes == 1)
                    {
                        duration += Format1Minute + ", ";
                    }
                    else if ((time.Minutes > 0) || (time.Hours > 0) || ((int)time.TotalDays > 0))
                    {
                        duration += string.Format(FormatNMinutes, (int)time.Minutes) + ", ";
                    }
                    if ((time.Seconds == 1) && (time.Milliseconds / 100 == 0))
                    {
                        duration += Format1Second;
                    }
                    else
                    {
                        // Same truncation at tenths: 890 ms / 100 = 8, so 7.89 s is written as
                        // 7.8.
                        duration += string.Format(FormatNSeconds, (double)time.Seconds + 0.1 * (time.Milliseconds / 100));
                    }
                    break;

                case TimePrecision.Seconds:
                    if (time.Minutes == 1)
                    {
                        duration += Format1Minute + ", ";
                    }
                    else if ((time.Minutes > 0) || (time.Hours > 0)  || ((int)time.TotalDays > 0))
                    {
                        duration += string.Format(FormatNMinutes, (int)time.Minutes) + ", ";
                    }
                    if (time.Seconds == 1)
                    {
                        duration += Format1Second;
                    }
                    else
                    {
                        duration += string.Format(FormatNSeconds, (int)time.Seconds);
                    }
                    break;

                // At minute precision the seconds are dropped without rounding, and the minute
                // count is always written, even at zero, so an empty result cannot occur.
                case TimePrecision.Minutes:
                    if (time.Minutes == 1)
                    {
                        duration += Format1Minute;
                    }
                    else
                    {
                        duration += string.Format(FormatNMinutes, (int)time.Minutes);
                    }
                    break;
            }
            return duration;
        }

        /// <summary>
        /// Works like the long formatter but uses abbreviated texts and no singular forms. For
        /// example, 2 h 0 min 7.89 s at TenthSeconds gives "2 h, 0 min, 7.8 s" with the default
        /// texts. Days appear only when TotalDays is at least one.
        /// </summary>
        public string DurationFormatterShort(TimeSpan time, TimePrecision precision)
        {
            string duration = "";
            if ((int)time.TotalDays > 0)
            {
                duration += string.Format(FormatNDaysShort, (int)time.TotalDays) + ", ";
            }
            if ((time.Hours > 0) || ((int)time.TotalDays > 0))
            {
                duration += string.Format(FormatNHoursShort, (int)time.Hours) + ", ";
            }

            switch (precision)
            {
                case TimePrecision.HundredthSeconds:
                    if ((time.Minutes > 0) || (time.Hours > 0) || ((int)time.TotalDays > 0))
                    {
                        duration += string.Format(FormatNMinutesShort, (int)time.Minutes) + ", ";
                    }
                    // Seconds are always written at the three sub-minute precisions, so a span
                    // under one second still yields text such as "0.42 s".
                    duration += string.Format(FormatNSecondsShort, (double)time.Seconds + 0.01 * (time.Milliseconds / 10));
                    break;

                case TimePrecision.TenthSeconds:
                    if ((time.Minutes > 0) || (time.Hours > 0) || ((int)time.TotalDays > 0))
                    {
                        duration += string.Format(FormatNMinutesShort, (int)time.Minutes) + ", ";
                    }
                    duration += string.Format(FormatNSecondsShort, (double)time.Seconds + 0.1 * (time.Milliseconds / 100));
                    break;

                case TimePrecision.Seconds:
                    if ((time.Minutes > 0) || (time.Hours > 0) || ((int)time.TotalDays > 0))
                    {
                        duration += string.Format(FormatNMinutesShort, (int)time.Minutes) + ", ";
                    }
                    duration += string.Format(FormatNSecondsShort, (int)time.Seconds);
                    break;

                case TimePrecision.Minutes:
                    duration += string.Format(FormatNMinutesShort, (int)time.Minutes);
                    break;
            }
            return duration;
        }
    }
}
