using log4net;
using RobotControl;
using RobotControl.DataTypes;
using RobotControl.Scene;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace CollisionDetection
{
    /// <summary>
    /// Class for generating CollisionObject for a Delta robot - parented to CollisionObject
    /// </summary>
    public class CollisionObjectRobotDelta : CollisionObject
    {
        /// <summary>Logger Member</summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly Vector3[] dist = new Vector3[5];

        public CollisionObjectRobotDelta(string nm, string ty)
        {
            name = nm;
            type = ty;
            for (int i = 0; i < 5; i++) primitives.Add(new CollisionPrimitiveMesh(name + "_A" + i.ToString()));
            primitives.Add(new CollisionPrimitiveMesh(name + "_Tool"));
            externalAxisFirstIdx = primitives.Count;
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis1_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis1_2"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis2_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis2_2"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis3_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis3_2"));

            dist[0] = new Vector3(0, 0, 130);
            dist[1] = new Vector3(0, 0, 62.5);
            dist[2] = new Vector3(0, 0, 190);
            dist[3] = new Vector3(0, 0, 220);
            dist[4] = new Vector3(0, 0, 48);

            for (int i = 0; i < 5; i++)
            {
                transMat[i] = new Matrix44();
                transMat[i].SetColumnVector(3, dist[i]);
            }
        }
        /// <summary>
        /// reads kinematics and link dimensions from robot ini
        /// creates the collisionPrimitivesMeshs 
        /// </summary>
        /// <param name="fn">path to ini file</param>
        public override void Init(string fn)//read kinematics and link dimensions from robot ini
        {
            XmlTextReader textReader = null;
            try
            {
                textReader = new XmlTextReader(fn);

                // the file exists, read the values
                textReader.MoveToContent();
                while (textReader.Read())
                {
                    if (textReader.NodeType == XmlNodeType.Element)
                    {
                        if (textReader.Name == "Kinematic")
                        {
                            //length of first renti joint = z0
                            dist[0].z = float.Parse(textReader.GetAttribute("lz0"), System.Globalization.CultureInfo.InvariantCulture);
                            //length of second renti link = x1
                            dist[0].x = float.Parse(textReader.GetAttribute("lx1"), System.Globalization.CultureInfo.InvariantCulture);
                            for (int i = 0; i < 5; i++)
                            {
                                transMat[i] = new Matrix44();
                                transMat[i].SetColumnVector(3, dist[0]);
                            }
                        }
                    }
                }
                textReader.Close();

                string[] temp = fn.Split('\\');
                int q = temp[temp.Length - 1].Length;
                string path = fn.Remove(fn.Length - q);
                string fileName;

                //load all meshes
                fileName = path + "Joint0.obj";
                ((CollisionPrimitiveMesh)primitives[0]).LoadFromFile(fileName);
                fileName = path + "Joint1.obj";
                ((CollisionPrimitiveMesh)primitives[1]).LoadFromFile(fileName);
                ((CollisionPrimitiveMesh)primitives[2]).LoadFromFile(fileName);
                ((CollisionPrimitiveMesh)primitives[3]).LoadFromFile(fileName);
                fileName = path + "Joint3.obj";
                ((CollisionPrimitiveMesh)primitives[4]).LoadFromFile(fileName);

                int totP = 0;
                for (int i = 0; i < 5; i++) totP += ((CollisionPrimitiveMesh)primitives[i]).trisOriginal.Count;
                log.InfoFormat(App.LoadString("RobotCollisionObject_PolygonCount", totP.ToString()));
            }
            catch (Exception e)
            {
                if (textReader != null) textReader.Close();
                log.Error(App.LoadString("RobotCollisionObject_NoIniFile", "CollisionObjectRobotDelta"));
                log.ErrorFormat(e.Message);
            }
            base.Init(fn);
        }
        /// <summary>
        /// method to test collision between two collisionObjects
        /// not implemented yet, always returns 0
        /// </summary>
        /// <param name="co">other collision object</param>
        /// <returns>0 no collision, 1 collision</returns>
        public override int TestCollision(CollisionObject co)
        {
            return 0;
        }
        /// <summary>
        /// method to set position of collisionObject
        /// </summary>
        /// <param name="p">new position of the object</param>
        public override void SetPosition(RobotState p)
        {
            position = new RobotState(p);

            // Calculate base matrix
            Matrix44 offsetMatrix = new Matrix44(OffsetTrans, OffsetOri);

            // Add offset from extcal
            AddLinearAxisPositionOffset(p.axis, ref offsetMatrix);

            // Set position of first segment
            ((CollisionPrimitiveMesh)primitives[0]).SetPosition(offsetMatrix);

            // First arm
            transMat[0].SetRotationDeg(Axis.Y, 90 - p.axis[0]);
            Matrix44 mat2 = transMat[0] * offsetMatrix;
            ((CollisionPrimitiveMesh)primitives[1]).SetPosition(mat2);

            // Second arm
            Matrix44 matTemp = new Matrix44();
            matTemp.SetRotationDeg(Axis.Z, -120);

            transMat[1].SetRotationDeg(Axis.Y, 90 - p.axis[1]);
            mat2 = transMat[1] * matTemp * offsetMatrix;

            ((CollisionPrimitiveMesh)primitives[2]).SetPosition(mat2);

            // Third arm
            // Set rotation
            transMat[2].SetRotationDeg(Axis.Y, 90 - p.axis[2]);

            // Set orientation
            matTemp.SetRotationDeg(Axis.Z, 120);

            mat2 = transMat[2] * matTemp * offsetMatrix;

            ((CollisionPrimitiveMesh)primitives[3]).SetPosition(mat2);

            // Set position of linear axis
            SetPositionLinearAxis(p);
        }
    }

}
