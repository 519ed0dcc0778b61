/*
 * Keeps one scene object's visual and collision representations in step with its pose on the
 * shared Blackboard, looked up by Name and Type. Every operation that depends on position
 * (drawing, line picking and collision testing) first calls UpdatePositionAndState, so callers
 * have no separate update step to remember. Picking results come back through ref arguments, and
 * collision results come back through per-primitive flags on the collision object rather than
 * through the return value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenTK;
using RobotControl.DataTypes;
using RobotControl.Visualization;
using log4net;
using System.Reflection;

namespace RobotControl.Scene
{
    public class SceneElement : IRenderable
    {
        public string Name { get; protected set; } = "";
        public string Type { get; protected set; } = "";

        /// <summary>
        /// visualization object
        /// </summary>
        public VisualizationBase Vis { get; protected set; }
        /// <summary>
        /// When null, the element cannot be picked, is skipped by collision testing and is only
        /// drawn.
        /// </summary>
        public CollisionDetection.CollisionObject Coll { get; protected set; }
        public bool IsSensable { get; set; }        // defines if a element is scannable with e.g. a lidar sensor
        public bool IsCollidable {get; set;} = true; // defines if an element is to be checked for collisions
        public bool IsGravityPulls { get; set; }    // define elements which have to be bound to the floor
        public bool ShowCollisionMesh { get; set; }

        public SceneElement()
        {
        }
        public SceneElement(string name, string type)
        {
            Name = name;
            Type = type;
        }

        /// <summary>
        /// function to retrieve the current position of the sceneElement from the Blackboard and updates the visual representations accordingly
        /// </summary>
        public void UpdatePositionAndState()
        {
            // Any Blackboard failure, such as an unknown Name and Type pair, is logged as a
            // warning and swallowed, so Vis and Coll keep their last pose instead of breaking the
            // draw or test loop.
            try
            {
                int objNr = DataTypes.Blackboard.Instance.GetNr(Name, Type);
                RobotControl.DataTypes.RobotState rs;
                DataTypes.Blackboard.Instance.GetPoseGlobal(objNr, out rs);
                Vis?.SetConfig(rs);
                Coll?.SetPosition(rs);
            }
            catch (Exception ex)
            {
                log.WarnFormat("SceneElement: Could not update position and state: {0}", ex.Message);
            }
        }

        /// <summary>
        /// intersection test of a line defined by a start and end point with the current scene element
        /// </summary>
        /// <param name="ip">the resulting intersection point with the smallest distance from the start point</param>
        /// <returns>-1 in case no intersection has occured, else the result of the intersection test minus one</returns>
        public int TestForSelection(DataTypes.Vector3 start, DataTypes.Vector3 end, ref DataTypes.Vector3 ip, ref float currDist)
        {

            // Elements without collision geometry cannot be picked.
            if (Coll == null) return -1;
            UpdatePositionAndState();
            
            DataTypes.Vector3 ip_local = new DataTypes.Vector3();
            int nrObjects = Coll.TestIntersectionSegment(start, end, ref ip_local);
            // The distance is measured from start; ip and currDist are
            // overwritten only when this hit is closer, so repeated calls across elements keep the
            // closer result.
            float objDist = (ip_local - start).Magnitude();
            if (nrObjects > 0 && objDist < currDist)
            {
                ip = ip_local;
                currDist = objDist;

                DataTypes.RobotState rs = new DataTypes.RobotState(ip);
                int objNr = DataTypes.Blackboard.Instance.GetNr(Name, Type);
                // Returns the intersection count minus one, so a single hit gives 0 and any
                // non-negative result means a hit.
                return nrObjects - 1;
            }
            else
                return -1;

        }

        /// <summary>
        /// Performs a collsion test on the current scene element against a list of scene elements
        /// </summary>
        public int CollisionTest(int ownNr, List<SceneElement> elem)
        {
            // Non-collidable elements and elements without geometry report -1 and leave their
            // flags untouched.
            if (!IsCollidable || Coll == null) return -1;

            UpdatePositionAndState();

            // Flags are reset first so that results from an earlier call do not persist.
            for (int i = 0; i < Coll.primitives.Count; i++)
                Coll.primitives[i].flagCollisionOccured = false;
            for (int i = 0, len = elem.Count; i < len; i++)
            {
                // Every collidable element in the list is tested; the return value of 0 does not
                // say whether anything collided.
                if (elem[i].Coll != null && elem[i].IsCollidable)
                   Coll.TestCollision(elem[i].Coll);
            }

            return 0;
        }

        public void Draw(Visualization.Material.TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {

            UpdatePositionAndState();
            Vis?.Draw(trafoBuffer, modelToWorld);
            if(ShowCollisionMesh)
            {
                // The collision mesh is drawn with the identity matrix rather than with
                // modelToWorld.
                Coll?.Draw(trafoBuffer, Matrix4.Identity);
            }
        }

        /// <summary>
        /// Load prepares only the visual, while Unload releases both the visual and the collision
        /// object.
        /// </summary>
        public void Load() {
            Vis?.Load();
        }
        public void Unload() {
            Vis?.Unload();
            Coll?.Unload();
        }

        /// <summary>
        /// the loggging interface
        /// </summary>
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
