/*
 * Abstract base for the steps of a robot program: each step stores links to other steps, motion
 * settings and an XML form, and a static factory builds the right subclass from an XML element.
 * FromXML reads the current element name and passes the reader, with silent set to false, to that
 * subclass's constructor; subclasses supply ReadXML and WriteToXml. Switch-case commands change
 * their case count through SetNumberOfCaseElements, which notifies listeners through
 * ChangeNumberOfElementsEvent. Draw, UpdateTarget and WriteXML are do-nothing defaults that
 * subclasses may override.
 */
using RobotControl.ProgramEditor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using System.Xml;

namespace RobotControl.Programs {
    public abstract class Command {
        public String Description { get; set; } = "";
        /// <summary>
        /// Position of this command in the program list; SetNumberOfCaseElements adds it to the
        /// case count to find the index it reports to listeners.
        /// </summary>
        public int cmdNr;
        public int Predecessor { get; set; }
        public bool flagDebugSuccessor = true;
        public CommandType cmdType = CommandType.cmdTypeLogic;
        public int Successor { get; set; }
        public int Successor2 { get; set; }
        public int Successor3 { get; set; }

        /// <summary>
        ///Caution: The counter starts with 0 for the user, while the robot starts with 1 (R[ 1 ])
        /// </summary>
        public int NumberOfCases = 2;
        public bool valid;
        public float smoothness;

        public RobotControl.DataTypes.Vector3 sensorOffset = new RobotControl.DataTypes.Vector3();

        public double cartMaxVelocity = 100;
        /// <summary>
        /// Nine entries, all zero until a subclass or caller fills them in.
        /// </summary>
        public double[] jointMaxVelocities = new double[] { 0, 0, 0, 0, 0, 0, 0, 0, 0 };
        public float accelerationPercent = 50;
        public double velPercent = 20;
        public double velMms = 10;
        public double velDegree = 90;

        public Command() {
        }

        public abstract void ReadXML(XmlTextReader reader, bool silent);
        /// <summary>
        /// Default writes nothing to the stream and returns 0, so only subclasses that override it
        /// produce output here.
        /// </summary>
        public virtual int WriteXML(List<Command> cmdList, StreamWriter sw) { return 0; }
        public abstract bool WriteToXml(XmlTextWriter writer);

        /// <summary>
        /// The reader must already be on the command's element, because the choice rests only on
        /// reader.Name. A name with no case throws NotImplementedException, with that name as the
        /// message, so one unknown element stops the load instead of being skipped.
        /// </summary>
        public static Command FromXML(XmlTextReader reader) {
            switch (reader.Name) {
                case "App":
                    return new CommandApp(reader, false);
                case "Linear":
                    return new CommandLinear(reader, false);
                case "Joint":
                    return new CommandJoint(reader, false);
                case "JointToCart":
                    return new CommandJointToCart(reader, false);
                case "Relative":
                    return new CommandRelative(reader, false);
                case "Loop":
                    return new CommandLoop(reader, false);
                case "EndLoop":
                    return new FakeCommandEndLoop(reader, false);
                case "Matrix":
                    return new CommandMatrix(reader, false);
                case "MatrixEnd":
                    return new FakeCommandMatrixEnd(reader, false);
                case "MatrixDefinition":
                    return new CommandMatrixDefinition(reader, false);
                case "MatrixQuery":
                    return new CommandMatrixQuery(reader, false);
                case "Output":
                    return new CommandDIO(reader, false);
                case "Gripper":
                    return new CommandGripper(reader, false);
                case "Path":
                    return new CommandPath(reader, false);
                case "PointSequence":
                    return new CommandPointSequence(reader, false);
                case "Wait":
                    // Two command types share the "Wait" element. The check is only for whether
                    // the Platform attribute is present, so even an empty value picks
                    // CommandPltfWait.
                    return reader.GetAttribute("Platform") != null ? new CommandPltfWait(reader, false) : new CommandWait(reader, false);
                case "Comment":
                    return new CommandComment(reader, false);
                case "Camera":
                    return new CommandCamera(reader, false);
                case "CameraTrigger":
                    return new CommandCameraTrigger(reader, false);
                case "Circular":
                    return new CommandCircular(reader, false);
                case "Pause":
                    return new CommandPause(reader, false);
                case "Stop":
                    return new CommandStop(reader, false);
                case "SetVel":
                    return new CommandSetVelocity(reader, false);
                case "Store":
                    return new CommandStoreData(reader, false);
                case "MathOperator":
                    return new CommandMathFunction(reader, false);
                case "Sub":
                    return new CommandSub(reader, false);
                case "Speak":
                    return new CommandSpeak(reader, false);
                case "Sound":
                    return new CommandSound(reader, false);
                case "SwitchCase":
                    return new CommandSwitchCase(reader, false);
                case "If":
                    return new CommandIf(reader, false);
                case "Else":
                    return new FakeCommandElse(reader, false);
                case "Case":
                    return new FakeCommandCase(reader, false);
                case "EndSwitchCase":
                    return new FakeCommandEndSwitchCase(reader, false);
                case "DefaultCase":
                    return new FakeCommandDefaultCase(reader, false);
                case "EndIf":
                    return new FakeCommandEndIf(reader, false);
                case "CopyUserFrame":
                    return new CommandCopyUserFrame(reader, false);
                case "Forward":
                    return new CommandPltfForward(reader, false);
                case "Rotate":
                    return new CommandPltfRotate(reader, false);
                case "RobotProg":
                    return new CommandPltfExecuteProgram(reader, false);
                case "TrackFollow":
                    return new CommandPltfFollowTrack(reader, false);
                case "MoveTo":
                    return new CommandPltfMoveTo(reader, false);
                case "TargetAlignment":
                    return new CommandPltfTargetAlignment(reader, false);
                case "Lateral":
                    return new CommandPltfLateral(reader, false);
                case "ConfigureMapping":
                    return new CommandPltfConfigureMapping(reader, false);
                default:
                    throw new NotImplementedException(reader.Name);
            }
        }

        /// <summary>
        /// Returns the number of cases, if a switch case function contains any
        /// </summary>
        public virtual int GetNumberOfCaseElements() {
            return NumberOfCases;
        }

        /// <summary>
        /// Set the number of cases for a switch case function.
        /// </summary>
        /// <param name="caseNumber">min 2</param>
        public virtual void SetNumberOfCaseElements(int caseNumber) {
            // The count is stored as given, and the event fires only after the update, so handlers
            // already see the new count.
            NumberOfCases = caseNumber;
            // Reports the index of the last case element. Example: cmdNr 10 with NumberOfCases 4
            // gives 10 + 4 - 1 = 13. If no handler is attached, the null-conditional call skips
            // the event.
            ChangeNumberOfElementsEvent?.Invoke(this, new MyCaseNumberChanged(cmdNr + NumberOfCases - 1, true));
        }

        /// <summary>
        /// Passes the state's axis array by reference, so an overload could replace the array
        /// inside rs. Both overloads have empty bodies, so the call currently leaves rs unchanged.
        /// </summary>
        protected void EliminateNonexistentJoints(ref DataTypes.RobotState rs) {
            EliminateNonexistentJoints(ref rs.axis);
        }

        /// <summary>
        /// empty method - doesn't do anything
        /// </summary>
        protected void EliminateNonexistentJoints(ref float[] axis) {
        }

        /// <summary>
        /// empty method - doesn't do anything
        /// </summary>
        protected void EliminateNonexistentJoints(ref double[] axis) {
        }

        /// <summary>
        /// Declared virtual so a subclass can override the event accessors. This class never raises
        /// it; only ChangeNumberOfElementsEvent is raised, in SetNumberOfCaseElements.
        /// </summary>
        public virtual event EventHandler<MyCaseNumberChanged> AddOrDeleteNumberOfCasesEvent;
        public event EventHandler<MyCaseNumberChanged> ChangeNumberOfElementsEvent;

        /// <summary>
        /// Default ignores the pose; commands that store a target override this to take it.
        /// </summary>
        public virtual void UpdateTarget(DataTypes.Pose pose) {
        }

        /// <summary>
        /// Default draws nothing and returns null instead of passing the incoming pose through. A
        /// caller chaining poses from one command's Draw to the next must therefore handle null for
        /// commands that do not override it.
        /// </summary>
        public virtual DataTypes.Pose Draw(Canvas canvas, DataTypes.Pose pose, int activeCmd, bool last) {
            return null;
        }
    }
}
