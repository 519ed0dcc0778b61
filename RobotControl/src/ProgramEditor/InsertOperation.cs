/*
 * Records an insert edit as a position plus the XML of each inserted command, readable by
 * position.
 */
using System;
using System.Collections.Generic;

namespace RobotControl.ProgramEditor {
    public sealed class InsertOperation : EditOperation {
        public int Index { get; }

        public int CommandCount => MyCommandsXml.Count;

        public bool IsPartOfCutOperation { get; set; }

        public string CommandXml(int command) {
            return MyCommandsXml[command];
        }

        private List<string> MyCommandsXml = new List<string>();

        public InsertOperation(int index,
                               List<string> commandsXml) {
            // Copies the entries, so later changes to the caller's list do not affect this
            // operation; a null list throws here.
            MyCommandsXml.AddRange(commandsXml);
            Index                 = index;
        }

        

        public override string ToString() {
            return $"InsertOperation at {Index}, {CommandCount} commands";
        }
    }
}
