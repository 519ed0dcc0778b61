/*
 * Event data carrying a line number, a delete flag and a command, all fixed when constructed.
 */
using System;
using RobotControl.Programs;

namespace RobotControl.ProgramEditor {
    public class MyProgramLinesChanged : EventArgs {
        public int     lineNumber { get; }
        public bool    deleteCase { get; }
        public Command switchCase { get; }

        public MyProgramLinesChanged(int     linenumber,
                                     bool    delteCase,
                                     Command switchCase) {
            lineNumber = linenumber;
            deleteCase = delteCase;
            this.switchCase = switchCase;
        }
    }
}
