using System;

namespace RobotControl.ProgramEditor {
    /// <summary>
    /// Raised by a switch-case command when a case is to be added or removed, or when its case
    /// count changed.
    /// </summary>
    public class MyCaseNumberChanged : EventArgs {
        /// <summary>Number of the line the change refers to.</summary>
        public int  lineNumber { get; }
        /// <summary>True when a case is removed, false when one is added.</summary>
        public bool deleteCase { get; }

        public MyCaseNumberChanged(int  linenumber,
                                   bool deleteCase) {
            lineNumber      = linenumber;
            this.deleteCase = deleteCase;
        }
    }
}
