/*
 * Supplies the user-facing texts for kinematic error conditions, each read through App.LoadString
 * under a fixed resource key. Every property and all but one of the Get methods keep the loaded
 * text in a private static field and call App.LoadString only while that field is null. The first
 * access loads the text, and later accesses return the held value. Get methods that take a joint
 * number fill a format text with that number plus one, so a zero-based index becomes a one-based
 * label. Members need no call order and can be read in any sequence.
 */
namespace RobotControl.Kinematic.Error
{
    public class KinematicErrorHelper
    {
        /// <summary>
        /// Lazily filled caches, one per resource key: each stays null until its member first loads
        /// a non-null text, then keeps that text for the life of the process, since nothing in the
        /// class clears it.
        /// </summary>
        private static string normalUIString;
        private static string unknownUIString;
        private static string generalUIString;
        private static string jointLimitMinUIString;
        private static string jointLimitMaxUIString;
        private static string jointDiffMinUIString;
        private static string jointDiffMaxUIString;
        private static string centerSingularityUIString;
        private static string outOfReachUIString;
        /// <summary>
        /// Holds the format text for GetOutOfReachUIString, kept apart from outOfReachUIString,
        /// which holds the text that has no joint number.
        /// </summary>
        private static string outOfReachUIStringJointNum;
        private static string wristSingularityUIString;
        private static string outOfWorkingSpaceUIString;
        private static string genericSingularityString;
        private static string trilaterationErrorUIString;
        private static string virtualBoxXPosUIString;
        private static string virtualBoxXNegUIString;
        private static string virtualBoxYPosUIString;
        private static string virtualBoxYNegUIString;
        private static string virtualBoxZPosUIString;
        private static string virtualBoxZNegUIString;
        /// <summary>
        /// The Short variants load under the same keys as the full virtual box texts with Short
        /// appended, and each is cached in its own field, separate from the full text.
        /// </summary>
        private static string virtualBoxXPosShortUIString;
        private static string virtualBoxXNegShortUIString;
        private static string virtualBoxYPosShortUIString;
        private static string virtualBoxYNegShortUIString;
        private static string virtualBoxZPosShortUIString;
        private static string virtualBoxZNegShortUIString;
        private static string jointNANUIString;
        private static string velocityLimitExceededUIString;
        private static string variableNotFoundUIString;
        private static string brakeActiveUIString;
        private static string motionNotAllowedUIString;
        private static string noConvergenceUIString;

        private static string jointVelMaxUIString;
        /// <summary>
        /// Format text for the four-argument GetJointVelMaxUIString overload; the one-argument
        /// overload uses jointVelMaxUIString instead.
        /// </summary>
        private static string jointVelMaxLongUIString;

        /// <summary>
        /// Caches the text for RolloverUIString, loaded under the key with no joint part;
        /// GetRolloverUIString neither reads nor sets this field.
        /// </summary>
        private static string rolloverJointNumUIString;

        private static string endSwitchMinUIString;
        private static string endSwitchMaxUIString;

        private static string deltaLinkateLimitUIString;

        /// <summary>
        /// Like every property in this class, reads its cache field, calls App.LoadString only when
        /// that field is null, and then returns the field's value.
        /// </summary>
        public static string NormalUIString
        {
            get
            {
                // If App.LoadString returns null, the field stays null and the next read calls it
                // again, so a null result is never remembered.
                if (normalUIString == null) normalUIString = App.LoadString("RobotMasterKinErrNormal");
                return normalUIString;
            }
        }

        public static string UnknownUIString
        {
            get
            {
                if (unknownUIString == null) unknownUIString = App.LoadString("RobotMasterKinErrUnknown");
                return unknownUIString;
            }
        }

        public static string GeneralUIString
        {
            get
            {
                if (generalUIString == null) generalUIString = App.LoadString("RobotMasterKinErrGeneralNoMessage");
                return generalUIString;
            }
        }

        public static string JointLimitMinUIString
        {
            get
            {
                if (jointLimitMinUIString == null) jointLimitMinUIString = App.LoadString("RobotMasterKinErrJointMinLimit");
                return jointLimitMinUIString;
            }
        }

        public static string JointLimitMaxUIString
        {
            get
            {
                if (jointLimitMaxUIString == null) jointLimitMaxUIString = App.LoadString("RobotMasterKinErrJointMaxLimit");
                return jointLimitMaxUIString;
            }
        }

        /// <summary>
        /// Stores its text in rolloverJointNumUIString; the joint-specific rollover text comes from
        /// GetRolloverUIString, which uses another key.
        /// </summary>
        public static string RolloverUIString
        {
            get
            {
                if (rolloverJointNumUIString == null) rolloverJointNumUIString = App.LoadString("RobotMasterKinErrRollover");
                return rolloverJointNumUIString;
            }
        }

        /// <summary>
        /// Paired with PalletizerJointDiffMaxUIString: the two keys differ only in their Min and
        /// Max endings, and each text has its own cache field.
        /// </summary>
        public static string PalletizerJointDiffMinUIString
        {
            get
            {
                if (jointDiffMinUIString == null) jointDiffMinUIString = App.LoadString("RobotMasterKinErrPalletizerDiff23Min");
                return jointDiffMinUIString;
            }
        }

        public static string PalletizerJointDiffMaxUIString
        {
            get
            {
                if (jointDiffMaxUIString == null) jointDiffMaxUIString = App.LoadString("RobotMasterKinErrPalletizerDiff23Max");
                return jointDiffMaxUIString;
            }
        }

        public static string CenterSingularityUIString
        {
            get
            {
                if (centerSingularityUIString == null) centerSingularityUIString = App.LoadString("RobotMasterKinErrCenterSingularity");
                return centerSingularityUIString;
            }
        }

        /// <summary>
        /// Gives the text without a joint number; GetOutOfReachUIString gives the joint-specific
        /// text from another key and field.
        /// </summary>
        public static string OutOfReachUIString
        {
            get
            {
                if (outOfReachUIString == null) outOfReachUIString = App.LoadString("RobotMasterKinErrOutOfReach");
                return outOfReachUIString;
            }
        }

        /// <summary>
        /// Fills slot {0} of the cached format text with jointNum + 1, so index 0 shows as 1 and
        /// index 5 as 6. Only the loading is cached, and formatting runs on every call. If the
        /// loaded text refers to a slot above {0}, string.Format throws a FormatException because
        /// only one argument is passed.
        /// </summary>
        public static string GetOutOfReachUIString(int jointNum)
        {
            if (outOfReachUIStringJointNum == null) outOfReachUIStringJointNum = App.LoadString("RobotMasterKinErrOutOfReachJoint");
            return string.Format(outOfReachUIStringJointNum, jointNum + 1);
        }

        public static string WristSingularityUIString
        {
            get
            {
                if (wristSingularityUIString == null) wristSingularityUIString = App.LoadString("RobotMasterKinErrWristSingularity");
                return wristSingularityUIString;
            }
        }

        public static string OutOfWorkingSpaceUIString
        {
            get
            {
                if (outOfWorkingSpaceUIString == null) outOfWorkingSpaceUIString = App.LoadString("RobotMasterKinErrOutOfWorkingSpace");
                return outOfWorkingSpaceUIString;
            }
        }
        public static string GenericSingularityString
        {
            get
            {
                if (genericSingularityString == null) genericSingularityString = App.LoadString("RobotMasterKinErrGenericSingularity");
                return genericSingularityString;
            }
        }

        public static string TrilaterationErrorUIString
        {
            get
            {
                if (trilaterationErrorUIString == null) trilaterationErrorUIString = App.LoadString("RobotMasterKinErrTrilateration");
                return trilaterationErrorUIString;
            }
        }

        /// <summary>
        /// The six virtual box properties each read one key, ending in X+, X-, Y+, Y-, Z+ or Z-;
        /// this one reads the X+ key.
        /// </summary>
        public static string VirtualBoxXPosUIString
        {
            get
            {
                if (virtualBoxXPosUIString == null) virtualBoxXPosUIString = App.LoadString("RobotMasterKinErrVirtualBoxX+");
                return virtualBoxXPosUIString;
            }
        }

        public static string VirtualBoxXNegUIString
        {
            get
            {
                if (virtualBoxXNegUIString == null) virtualBoxXNegUIString = App.LoadString("RobotMasterKinErrVirtualBoxX-");
                return virtualBoxXNegUIString;
            }
        }

        public static string VirtualBoxYPosUIString
        {
            get
            {
                if (virtualBoxYPosUIString == null) virtualBoxYPosUIString = App.LoadString("RobotMasterKinErrVirtualBoxY+");
                return virtualBoxYPosUIString;
            }
        }

        public static string VirtualBoxYNegUIString
        {
            get
            {
                if (virtualBoxYNegUIString == null) virtualBoxYNegUIString = App.LoadString("RobotMasterKinErrVirtualBoxY-");
                return virtualBoxYNegUIString;
            }
        }

        public static string VirtualBoxZPosUIString
        {
            get
            {
                if (virtualBoxZPosUIString == null) virtualBoxZPosUIString = App.LoadString("RobotMasterKinErrVirtualBoxZ+");
                return virtualBoxZPosUIString;
            }
        }

        public static string VirtualBoxZNegUIString
        {
            get
            {
                if (virtualBoxZNegUIString == null) virtualBoxZNegUIString = App.LoadString("RobotMasterKinErrVirtualBoxZ-");
                return virtualBoxZNegUIString;
            }
        }

        /// <summary>
        /// Short counterpart of VirtualBoxXPosUIString, with its own key and field, so reading one
        /// never loads the other.
        /// </summary>
        public static string VirtualBoxXPosShortUIString
        {
            get
            {
                if (virtualBoxXPosShortUIString == null) virtualBoxXPosShortUIString = App.LoadString("RobotMasterKinErrVirtualBoxX+Short");
                return virtualBoxXPosShortUIString;
            }
        }

        public static string VirtualBoxXNegShortUIString
        {
            get
            {
                if (virtualBoxXNegShortUIString == null) virtualBoxXNegShortUIString = App.LoadString("RobotMasterKinErrVirtualBoxX-Short");
                return virtualBoxXNegShortUIString;
            }
        }

        public static string VirtualBoxYPosShortUIString
        {
            get
            {
                if (virtualBoxYPosShortUIString == null) virtualBoxYPosShortUIString = App.LoadString("RobotMasterKinErrVirtualBoxY+Short");
                return virtualBoxYPosShortUIString;
            }
        }

        public static string VirtualBoxYNegShortUIString
        {
            get
            {
                if (virtualBoxYNegShortUIString == null) virtualBoxYNegShortUIString = App.LoadString("RobotMasterKinErrVirtualBoxY-Short");
                return virtualBoxYNegShortUIString;
            }
        }

        public static string VirtualBoxZPosShortUIString
        {
            get
            {
                if (virtualBoxZPosShortUIString == null) virtualBoxZPosShortUIString = App.LoadString("RobotMasterKinErrVirtualBoxZ+Short");
                return virtualBoxZPosShortUIString;
            }
        }

        public static string VirtualBoxZNegShortUIString
        {
            get
            {
                if (virtualBoxZNegShortUIString == null) virtualBoxZNegShortUIString = App.LoadString("RobotMasterKinErrVirtualBoxZ-Short");
                return virtualBoxZNegShortUIString;
            }
        }

        public static string JointNANUIString
        {
            get
            {
                if (jointNANUIString == null) jointNANUIString = App.LoadString("RobotMasterKinErrNAN");
                return jointNANUIString;
            }
        }

        public static string VelocityLimitExceededUIString
        {
            get
            {
                if (velocityLimitExceededUIString == null) velocityLimitExceededUIString = App.LoadString("RobotMasterKinErrVelocityLimitExceeded");
                return velocityLimitExceededUIString;
            }
        }

        public static string VariableNotFoundUIString
        {
            get
            {
                if (variableNotFoundUIString == null) variableNotFoundUIString = App.LoadString("RobotMasterKinErrVariableNotFound");
                return variableNotFoundUIString;
            }
        }

        public static string BrakeActiveUIString
        {
            get
            {
                if (brakeActiveUIString == null) brakeActiveUIString = App.LoadString("RobotMasterKinErrBrakeActive");
                return brakeActiveUIString;
            }
        }

        public static string MotionNotAllowedUIString
        {
            get
            {
                if (motionNotAllowedUIString == null) motionNotAllowedUIString = App.LoadString("RobotMasterKinErrMotionNotAllowed");
                return motionNotAllowedUIString;
            }
        }

        public static string NoConvergenceUIString
        {
            get
            {
                if (noConvergenceUIString == null) noConvergenceUIString = App.LoadString("RobotMasterKinErrNoConvergence");
                return noConvergenceUIString;
            }
        }

        /// <summary>
        /// Single-argument overload: only the one-based joint number is passed to string.Format, so
        /// jointNum 2 is shown as 3.
        /// </summary>
        public static string GetJointVelMaxUIString(int jointNum)
        {
            if (jointVelMaxUIString == null) jointVelMaxUIString = App.LoadString("RobotMasterKinErrJointVelMax");
            return string.Format(jointVelMaxUIString, jointNum + 1);
        }

        /// <summary>
        /// Passes four format arguments in this order: jointNum + 1, velLast and velMax each
        /// formatted with "0.#", and unit unchanged. "0.#" rounds to at most one decimal, drops a
        /// trailing zero and uses the current culture. For jointNum 0, velLast 12.34, velMax 10.0
        /// and unit "deg/s", the arguments are 1, "12.3", "10" and "deg/s".
        /// </summary>
        public static string GetJointVelMaxUIString(int jointNum, double velLast, double velMax, string unit) // Axis label in UI, current velocity, max velocity, velocity unit
        {
            if (jointVelMaxLongUIString == null) jointVelMaxLongUIString = App.LoadString("RobotMasterKinErrJointVelMaxLong");
            return string.Format(jointVelMaxLongUIString, jointNum + 1, velLast.ToString("0.#"), velMax.ToString("0.#"), unit);
        }

        public static string GetRolloverUIString(int jointNum, double maxValue, string unit)
        {
            // Uses no cache: each call loads the text again, passing maxValue formatted with "0.#"
            // and unit as extra arguments to App.LoadString. The returned text is then formatted a
            // second time with jointNum + 1. For example, maxValue 360.0 and jointNum 3 give "360"
            // and the unit to the load, and 4 to string.Format.
            return string.Format(App.LoadString("RobotMasterKinErrRolloverJoint", maxValue.ToString("0.#"), unit), jointNum + 1);
        }

        /// <summary>
        /// Cached single-slot pattern with the key ending in Min; jointNum 0 is shown as 1.
        /// </summary>
        public static string GetEndSwitchMinUIString(int jointNum)
        {
            if (endSwitchMinUIString == null) endSwitchMinUIString = App.LoadString("RobotMasterKinErrEndSwitchMin");
            return string.Format(endSwitchMinUIString, jointNum + 1);
        }

        /// <summary>
        /// Mirrors GetEndSwitchMinUIString with its own key and cache field, so the min and max
        /// texts load independently.
        /// </summary>
        public static string GetEndSwitchMaxUIString(int jointNum)
        {
            if (endSwitchMaxUIString == null) endSwitchMaxUIString = App.LoadString("RobotMasterKinErrEndSwitchMax");
            return string.Format(endSwitchMaxUIString, jointNum + 1);
        }

        /// <summary>
        /// Caches the text under RobotMasterKinErrLinkageLimit in deltaLinkateLimitUIString and
        /// shows the zero-based jointNum one-based, so index 1 is formatted as 2.
        /// </summary>
        public static string GetDeltaLinkageLimitUIString(int jointNum)
        {
            if (deltaLinkateLimitUIString == null) deltaLinkateLimitUIString = App.LoadString("RobotMasterKinErrLinkageLimit");
            return string.Format(deltaLinkateLimitUIString, jointNum + 1);
        }
    }
}
