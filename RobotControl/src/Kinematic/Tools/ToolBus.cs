/*
 * Tool that takes its State from robotState.toolState on every UpdateState call, ignoring
 * toolAxes.
 */
using System.Collections.Generic;
using RobotControl.DataTypes;
using RobotControl.Hardware;

namespace RobotControl.Kinematic.Tools
{
    public class ToolBus : Tool
    {
        public override void UpdateState(RobotState robotState, List<AxisModule> toolAxes)
        {
            State = robotState.toolState;
        }
    }
}
