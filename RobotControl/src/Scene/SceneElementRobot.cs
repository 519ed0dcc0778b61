/*
 * Builds the scene element for one robot. It reads the robot's description file to find its
 * kinematic type, then creates a matching visualization object and collision object, passes the
 * placement offsets to both, initializes both from the same file and updates the element's state.
 * The offsets are stored here and copied to whichever object exists whenever they change, which
 * keeps the visual and collision models placed together. Later calls add a tool, mobile platform,
 * linear axis or two-axis table. Tools and platforms go only to the visualization, while axes and
 * tables go to both objects. A missing object is logged rather than thrown, which happens whenever
 * the kinematic type was not recognized.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Xml;
using log4net;
using RobotControl.DataTypes;
using RobotControl.Kinematic.Tools;
using RobotControl.Hardware;

namespace RobotControl.Scene
{
    public class SceneElementRobot : SceneElement
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Both offsets start as constructed vectors, so the getters return a non-null value even
        /// before Init.
        /// </summary>
        private DataTypes.Vector3 m_offsetTrans = new DataTypes.Vector3();
        private DataTypes.Vector3 m_offsetOri = new DataTypes.Vector3();

        public DataTypes.Vector3 OffsetTrans
        {
            get
            {
                return m_offsetTrans;
            }

            set
            {
                // The value is stored and forwarded only when it differs from the current one. A
                // null Vis or Coll is skipped, so offsets set before Init are only kept here.
                if (m_offsetTrans != value)
                {
                    m_offsetTrans = value;
                    if (Vis != null)
                    {
                        Vis.OffsetTrans = m_offsetTrans;
                    }
                    if (Coll != null)
                    {
                        Coll.OffsetTrans = m_offsetTrans;
                    }
                }
            }
        }

        public DataTypes.Vector3 OffsetOri
        {
            get
            {
                return m_offsetOri;
            }

            set
            {
                if (m_offsetOri != value)
                {
                    m_offsetOri = value;
                    if (Vis != null)
                    {
                        Vis.OffsetOri = m_offsetOri;
                    }
                    if (Coll != null)
                    {
                        Coll.OffsetOri = m_offsetOri;
                    }
                }
            }
        }

        /// <summary>
        /// Forward slashes in the type become backslashes, and the last path segment names the
        /// file. For example, type "Group/ArmA" gives Type "Group\ArmA", robotName "ArmA" and file
        /// RobotBaseDir\Group\ArmA\ArmA.xml.
        /// </summary>
        public void Init(String name, String type, DataTypes.Vector3 offsetTrans, DataTypes.Vector3 offsetOri)
        {
            Name = name;
            Type = type.Replace('/', '\\');

            String robotName = Type.Split('\\').Last();
            String robotFile = System.IO.Path.Combine(DataTypes.PathSingleton.Instance.RobotBaseDir, Type, robotName + ".xml");
            // This default matches none of the branches below. A file that cannot be opened, or
            // that has no Kinematic element, therefore ends in the unknown-type log with neither
            // object created.
            String kinematicsType = "StandardSixAxis";
            try
            {

                using (XmlTextReader xr = new XmlTextReader(robotFile))
                {
                    // Scans forward to the first element named Kinematic anywhere in the file and
                    // takes its Type attribute. Later Kinematic elements are ignored. A missing
                    // attribute yields null, which also matches no branch.
                    xr.MoveToContent();
                    while (xr.Read())
                    {
                        if (xr.NodeType == XmlNodeType.Element && xr.Name == "Kinematic")
                        {
                            kinematicsType = xr.GetAttribute("Type");
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Read or parse errors are only logged. Init continues with whatever
                // kinematicsType held when the error occurred.
                log.ErrorFormat("SceneElementRobot: Cannot find correct kinematics type: {0}", e.Message);
            }
            // The name and normalized type are registered before any object is built, even when
            // the kinematic lookup failed.
            DataTypes.Blackboard.Instance.AddEntry(Name, Type);

            // Matching is exact and case-sensitive. Several branches accept two spellings that map
            // to the same pair of objects.
            if (kinematicsType == "Cartesian1Axis")
            {
                Vis = new Visualization.VisualizationRobotCartesian1Axis(Name, Type);
                Coll = new CollisionDetection.CollisionObjectRobotCartesian1Axis(name, type);
            }
            else if (kinematicsType == "Cartesian2AxisLine")
            {
                Vis = new Visualization.VisualizationRobotCartesian2AxisLine(Name, Type);
                Coll = new CollisionDetection.CollisionObjectRobotCartesian2AxisLine(name, type);
            }
            else if (kinematicsType == "Cartesian2AxisPlane")
            {
                Vis = new Visualization.VisualizationRobotCartesian2AxisPlane(Name, Type);
                Coll = new CollisionDetection.CollisionObjectRobotCartesian2AxisPlane(name, type);
            }
            else if (kinematicsType == "Cartesian3Axis" || kinematicsType == "Cartesian")
            {
                Vis = new Visualization.VisualizationRobotCartesian3Axis(Name, Type);
                Coll = new CollisionDetection.CollisionObjectRobotCartesian3Axis(name, type);
            }
            else if (kinematicsType == "RebelKid")
            {
                Vis = new Visualization.VisualizationRobotRebelKid(Name, Type);
                Coll = new CollisionDetection.CollisionObjectRobotRebelKid(name, type);
            }
            else if (kinematicsType == "ArticulatedArm6Axis" || kinematicsType == "StandardSixAxisPlus")
            {
                Vis = new Visualization.VisualizationRobotArticulatedArm6Axis(Name, Type);
                Coll = new CollisionDetection.CollisionObjectRobotArticulatedArm6Axis(name, type);
            }
            else if (kinematicsType == "ArticulatedArm5Axis" || kinematicsType == "BELBEFENMover5")
            {
                Vis = new Visualization.VisualizationRobotArticulatedArm5Axis(Name, Type);
                Coll = new CollisionDetection.CollisionObjectRobotArticulatedArm5Axis(name, type);
            }
            else if (kinematicsType == "ArticulatedArm4Axis" || kinematicsType == "BELBEFENMover4")
            {
                Vis = new Visualization.VisualizationRobotArticulatedArm4Axis(Name, Type);
                Coll = new CollisionDetection.CollisionObjectRobotArticulatedArm4Axis(name, type);
            }
            else if (kinematicsType == "ArticulatedArm3Axis" || kinematicsType == "BELBEFENMover3")
            {
                Vis = new Visualization.VisualizationRobotArticulatedArm3Axis(Name, Type);
                Coll = new CollisionDetection.CollisionObjectRobotArticulatedArm4Axis(name, type);
            }
            else if (kinematicsType == "Cartesian3AxisPlane" || kinematicsType == "BELBEFEN3AxisPlane")
            {
                Vis = new Visualization.VisualizationRobot3AxisPlane(Name, Type);
                Coll = new CollisionDetection.CollisionObjectRobot3AxisPlane(name, type);
            }
            else if (kinematicsType == "WireRobot")
            {
                Vis = new Visualization.VisualizationRobotWireRobot(Name, Type);
                Coll = new CollisionDetection.CollisionObjectRobotWireRobot(name, type);
            }
            else if (kinematicsType == "DeltaRotatory")
            {
                Vis = new Visualization.VisualizationRobotDeltaRot(Name, Type);
                Coll = new CollisionDetection.CollisionObjectRobotDeltaRot(name, type);
            }
            else if (kinematicsType == "DeltaLinear")
            {
                Vis = new Visualization.VisualizationRobotDeltaLinear(Name, Type);
                Coll = new CollisionDetection.CollisionObjectRobotDeltaLinear(name, type);
            }
            else if (kinematicsType == "Delta2Linear")
            {
                Vis = new Visualization.VisualizationRobotDelta2Linear(Name, Type);
                Coll = new CollisionDetection.CollisionObjectRobotDelta2Linear(name, type);
            }
            else if (kinematicsType == "SCARA-LRRR")
            {
                Vis = new Visualization.VisualizationRobotSCARALRRR(Name, Type);
                Coll = new CollisionDetection.CollisionObjectRobotSCARALRRR(name, type);
            }
            else if (kinematicsType == "SCARA-RRLR")
            {
                Vis = new Visualization.VisualizationRobotSCARARRLR(Name, Type);
                Coll = new CollisionDetection.CollisionObjectRobotSCARARRLR(name, type);
            }
            else if (kinematicsType == "SCARA-RRR")
            {
                Vis = new Visualization.VisualizationRobotSCARARRR(Name, Type);
                Coll = new CollisionDetection.CollisionObjectRobotSCARARRR(name, type);
            }
            else if (kinematicsType == "SeparateJointsLinear" || kinematicsType == "SeparateJoints")
            {
                Vis = new Visualization.VisualizationRobotSeparateJointsLinear(Name, Type);
                Coll = new CollisionDetection.CollisionObjectRobotSeparateJointsLinear(name, type);
            }
            else if (kinematicsType == "SeparateJointsRotational")
            {
                Vis = new Visualization.VisualizationRobotSeparateJointsRotational(Name, Type);
                Coll = new CollisionDetection.CollisionObjectRobotSeparateJointsRotational(name, type);
            }
            else if (kinematicsType == "Palletizer")
            {
                Vis = new Visualization.VisualizationRobotPalletizer(Name, Type);
                Coll = new CollisionDetection.CollisionObjectRobotPalletizer(name, type);
            }
            else if (kinematicsType == "Special001")
            {
                Vis = new Visualization.VisualizationRobotSpecial001(Name, Type);
                Coll = new CollisionDetection.CollisionObjectRobotSpecial001(name, type);
            }
            else if (kinematicsType == "RobotKinematicGeneric_LCA_BASICS_0103")
            {
                Vis = new Visualization.VisualizationRobotSixAxisModular(Name, Type);
                Coll = new CollisionDetection.CollisionObjectRobotSixAxisModular(name, type);
            }
            else
            {
                log.ErrorFormat("SceneElementRobot: Visualization type '{0}' not known", kinematicsType);
            }

            // New vectors are built from the arguments and assigned through the setters. Because
            // the objects already exist at this point, the setters can forward the offsets to
            // them.
            OffsetTrans = new DataTypes.Vector3(offsetTrans);
            OffsetOri = new DataTypes.Vector3(offsetOri);

            // Both objects are initialized from the same description file, after their offsets
            // have been set.
            if (Vis != null)
            {
                Vis.Init(robotFile);
            }
            if (Coll != null)
            {
                Coll.Init(robotFile);
            }

            // Called even when neither object could be created.
            UpdatePositionAndState();
        }

        /// <summary>
        /// Tools attach only to the visual model, and only when it is a VisualizationRobot.
        /// Otherwise the call is logged and ignored.
        /// </summary>
        public void AttachToolElement(Tool tool)
        {
            if (Vis is Visualization.VisualizationRobot vis)
                vis.SetTool(tool);
            else
                log.Error("SceneElementRobot: Could not add tool element: vis is not initialized!");
        }

        /// <summary>
        /// Does nothing, and logs nothing, when there is no robot visualization.
        /// </summary>
        public void RemoveToolElement()
        {
            if (Vis is Visualization.VisualizationRobot vis)
                vis.RemoveTool();
        }

        /// <summary>
        /// Like tools, platforms go only to a VisualizationRobot. The collision object is not told
        /// about them.
        /// </summary>
        public void AddMobilePlatform(string type, string path)
        {
            if (Vis is Visualization.VisualizationRobot robotVis)
                robotVis.SetMobilePlatform(type, path);
            else
                log.Error("SceneElementRobot: Could not add mobile platform: vis is not initialized or not a robot!");
        }

        /// <summary>
        /// Visual and collision objects are updated independently. A missing one is logged but does
        /// not stop the other from receiving the axis.
        /// </summary>
        public void AddLinearAxis(ExternalAxis axis)
        {
            
            if (Vis != null)
            {
                Vis?.AddLinearAxis(axis);
            } else
            {
                log.Error("SceneElementRobot: Could not add linear axis: vis is not initialized!");
            }
            if (Coll != null)
            {
                Coll.AddLinearAxis(axis);
            } else
            {
                log.Error("SceneElementRobot: Could not add linear axis: coll is not initialized!");
            }
                
        }

        /// <summary>
        /// The table type, offsets and parameter file are passed unchanged to both objects, each
        /// checked separately so one missing object does not block the other.
        /// </summary>
        public void AddTwoAxisTable(string type, DataTypes.Vector3 ot, DataTypes.Vector3 oo, string parameterFile)
        {
            if (Vis != null)
            {
                Vis?.AddTwoAxisTable(type, ot, oo, parameterFile);
            }
            else
            {
                log.Error("SceneElementRobot: Could not add two axis table: vis is not initialized!");
            }
            if (Coll != null)
            {
                Coll?.AddTwoAxisTable(type, ot, oo, parameterFile);
            }
            else
            {
                log.Error("SceneElementRobot: Could not add two axis table: coll is not initialized!");
            }

        }
    }
}
