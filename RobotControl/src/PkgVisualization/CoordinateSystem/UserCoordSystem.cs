/*
 * Draws the robot's active user frame as axes in world space, plus optional markers at three named
 * position variables. Nothing is drawn unless a connected robot exists and SetRobotToWorldTrafo
 * has supplied a transform. For the base frame the robot-to-world transform itself is drawn; for
 * any other frame except the tool frame, that frame's UserToBase is composed with it; the tool
 * frame draws no axes. One CoordSystem and one PositionMarker are reused and repositioned before
 * each draw. Load must precede Draw, and Unload releases both.
 */
using OpenTK;
using RobotControl.Scene;
using RobotControl.Visualization;
using RobotControl.Visualization.Material;
using System.Collections.Generic;
using RobotControl.Hardware;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using Vector3 = RobotControl.DataTypes.Vector3;

namespace RobotControl.PkgVisualization.CoordinateSystem
{
    public class UserCoordSystem : IRenderable
    {
        public bool ShowUserFrameMarkers { get; set; }
        /// <summary>
        /// Forwards to the single shared marker, so the size applies to all three user-frame
        /// points.
        /// </summary>
        public float PositionMarkerSize
        {
            get { return m_positionMarker.Size; }
            set { m_positionMarker.Size = value; }
        }


        #region Members
        private readonly Visualization.CoordSystem m_coordSystem;
        private readonly PositionMarker m_positionMarker;
        /// <summary>
        /// Stays null until SetRobotToWorldTrafo is called, and Draw skips everything while it is
        /// null.
        /// </summary>
        private Matrix44 m_robotToWorldTrafo;
        #endregion




        #region Constructors
        public UserCoordSystem()
        {
            // The default constructor uses 100 units for both the axis length and the marker size.
            m_coordSystem = new Visualization.CoordSystem(100.0f);
            m_positionMarker = new PositionMarker(100.0f);
        }


        public UserCoordSystem(float coordLength, float markerSize)
        {
            m_coordSystem = new Visualization.CoordSystem(coordLength);
            m_positionMarker = new PositionMarker(markerSize);
        }
        #endregion




        #region Methods
        public void SetRobotToWorldTrafo(Matrix44 trafo) { m_robotToWorldTrafo = trafo; }


        public void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if(robot?.IsConnected == true && m_robotToWorldTrafo != null)
            {
                if (robot.CYVIREL.ActiveUserFrame == LorviRel.BaseFrame)
                {
                    m_coordSystem.SetPosition(m_robotToWorldTrafo.GetTranslation(), m_robotToWorldTrafo.GetABCDeg());
                    m_coordSystem.Draw(trafoBuffer, Matrix4.Identity);
                }
                else if (robot.CYVIREL.ActiveUserFrame != LorviRel.ToolFrame)
                {
                    // If the active frame id is missing from GetUserFrames, no axes are drawn, but
                    // the markers below still are.
                    if (robot.CYVIREL.GetUserFrames().TryGetValue(robot.CYVIREL.ActiveUserFrame, out var uf))
                    {
                        // Combines the user-to-base transform with robot-to-world so that the
                        // drawn axes sit at the user frame's world pose.
                        var UserFrameTrafo = uf.UserToBase * m_robotToWorldTrafo;

                        var position = UserFrameTrafo.GetTranslation();
                        var orientation = UserFrameTrafo.GetABCDeg();
                        m_coordSystem.SetPosition(position, orientation);
                        m_coordSystem.Draw(trafoBuffer, Matrix4.Identity);
                    }
                }

                // Each of the three points is looked up on its own. A KeyNotFoundException skips
                // only that marker, so the others still draw.
                if (ShowUserFrameMarkers)
                {
                    try
                    {
                        PositionVariable pointVariable = robot.CYVIREL.Variables.GetPositionVariable("#userframe-a");
                        // Y is negated while X and Z pass through, and the orientation is zero.
                        // Unlike the axes, the marker is placed from the raw variable coordinates,
                        // not through m_robotToWorldTrafo, and drawn with the caller's
                        // modelToWorld instead of identity.
                        m_positionMarker.SetPosition(new Vector3(pointVariable.X, -pointVariable.Y, pointVariable.Z), new Vector3());
                    
                        m_positionMarker.Draw(trafoBuffer, modelToWorld);
                    }
                    catch (KeyNotFoundException e) { }

                    try
                    {
                        PositionVariable pointVariable = robot.CYVIREL.Variables.GetPositionVariable("#userframe-b");
                        m_positionMarker.SetPosition(new Vector3(pointVariable.X, -pointVariable.Y, pointVariable.Z), new Vector3());

                        m_positionMarker.Draw(trafoBuffer, modelToWorld);
                    }
                    catch (KeyNotFoundException e) { }

                    try
                    {
                        PositionVariable pointVariable = robot.CYVIREL.Variables.GetPositionVariable("#userframe-c");
                        m_positionMarker.SetPosition(new Vector3(pointVariable.X, -pointVariable.Y, pointVariable.Z), new Vector3());

                        m_positionMarker.Draw(trafoBuffer, modelToWorld);
                    }
                    catch (KeyNotFoundException e) { }
                }
            }
            
        }


        /// <summary>
        /// Must run before Draw so that both shared drawables are loaded.
        /// </summary>
        public void Load()
        {
            m_coordSystem.Load();
            m_positionMarker.Load();
        }


        public void Unload()
        {
            m_coordSystem.Unload();
            m_positionMarker.Unload();
        }
        #endregion
    }
}
