/*
 * Converts timer precision values to and from lowercase text names and back, using Auto as the
 * fallback in both directions, so any name produced here parses back to the same value.
 */
using DeviceId;
using log4net;
using log4net.Repository.Hierarchy;
using System;
using System.Security.Policy;
using System.Windows;

namespace RobotControl
{
    internal class TimerPrecisionHelper
    {
        public static string ToString(Hardware.CoreProcessController.TimerPrecision precision)
        {
            switch(precision)
            {
                case Hardware.CoreProcessController.TimerPrecision.Simulation: return "simulation";
                case Hardware.CoreProcessController.TimerPrecision.Normal: return "normal";
                case Hardware.CoreProcessController.TimerPrecision.Busywait: return "busywait";
                case Hardware.CoreProcessController.TimerPrecision.Timeslot: return "timeslot";
            }

            // Auto, and any other value not matched above, such as an undefined cast integer,
            // falls through to "auto".
            return "auto";
        }

        public static Hardware.CoreProcessController.TimerPrecision FromString(string str)
        {
            // Null or empty input skips all matching and yields Auto.
            if (!string.IsNullOrEmpty(str))
            {
                // Lowercasing makes matching case-insensitive, so "BusyWait" maps to Busywait;
                // ToLower uses the current culture.
                str = str.ToLower();

                if (str == "auto") return Hardware.CoreProcessController.TimerPrecision.Auto;
                if (str == "simulation") return Hardware.CoreProcessController.TimerPrecision.Simulation;
                if (str == "normal") return Hardware.CoreProcessController.TimerPrecision.Normal;
                if (str == "busywait") return Hardware.CoreProcessController.TimerPrecision.Busywait;
                if (str == "timeslot") return Hardware.CoreProcessController.TimerPrecision.Timeslot;
            }

            // Unrecognized text such as "fast" also yields Auto rather than throwing.
            return Hardware.CoreProcessController.TimerPrecision.Auto;
        }
    }
}
