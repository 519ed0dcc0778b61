/*
 * Lists three mouse interaction modes; code inside SceneManager resolves InteractionType to its
 * own nested enum instead, which also has Zoom.
 */
using System.Windows.Controls;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using OpenTK.Input;
using log4net;
using RobotControl.Scene;
using RobotControl.DataTypes;
using CollisionDetection;
using RobotControl;
using RobotControl.Visualization;

namespace RobotControl.Scene
{
    public enum InteractionType
    {
        Select,
        Pan,
        Rotate
    }
}
