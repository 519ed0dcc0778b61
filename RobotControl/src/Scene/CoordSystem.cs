/*
 * Draws a pickable 3D coordinate-frame handle and turns mouse drags into distances along the
 * picked axis. SetPosition stores a pose and places three oriented boxes and six collision meshes
 * there. UpdateGraphics draws the handle at that pose: ring or arrow meshes through the scene's
 * shaders, or coloured quad boxes with fixed-function calls in simple mode. TestForSelection casts a mouse
 * segment against the boxes or meshes, returns the hit axis (0 for none) and stores a drag line
 * for it. Move then compares two successive mouse rays against that line. The needed order is
 * LoadCAD (run by the constructors), then SetPosition, then TestForSelection, then Move for each
 * drag step.
 */
using System;

using log4net;
using OpenTK.Graphics.OpenGL;

using RobotControl.DataTypes;
using RobotControl.Visualization;

using CollisionDetection;
using Line = RobotControl.DataTypes.Line;


namespace RobotControl.Scene
{
    /// <summary>
    /// Holds one handle; all state is per instance and is set through SetPosition and
    /// TestForSelection, with no locking.
    /// </summary>
    public class CoordSystem
    {
        /// <summary>
        /// When true, picking and drawing use the three boxes and quad geometry instead of the
        /// loaded meshes.
        /// </summary>
        private bool flagSimple;
        /// <summary>
        /// Chooses between the ring meshes (true) and the arrow meshes (false), for both drawing
        /// and picking.
        /// </summary>
        public bool flagRotation;

        /// <summary>
        /// Pose built in SetPosition; its matrix places the boxes and the collision meshes.
        /// </summary>
        private RobotState position;
        /// <summary>
        /// Translation and A, B, C angles in degrees as last passed to SetPosition;
        /// DrawCoordinateSystem reads them every frame.
        /// </summary>
        private Vector3 xyz = new Vector3();
        private Vector3 abc = new Vector3();

        public double size = 100;
        private int currentAxis;
        /// <summary>
        /// Drag line of the last hit in TestForSelection; it stays null until the first hit, so
        /// Move needs a prior successful selection.
        /// </summary>
        private Line lcs;

        /// <summary>
        /// Oriented boxes along each axis. Besides serving for simple-mode picking, their centres
        /// and axes always supply the drag line in TestForSelection, even in mesh mode.
        /// </summary>
        public CollisionPrimitiveOBB cubeX;
        public CollisionPrimitiveOBB cubeY;
        public CollisionPrimitiveOBB cubeZ;

        /// <summary>
        /// Visible meshes indexed 0 = X, 1 = Y, 2 = Z; the matching collision meshes below are
        /// loaded from the same files.
        /// </summary>
        private CADModel[] cadTranslation = new CADModel[3];
        private CADModel[] cadRotation = new CADModel[3];

        private CollisionPrimitiveMesh[] cadCollisionTranslation = new CollisionPrimitiveMesh[3];
        private CollisionPrimitiveMesh[] cadCollisionRotation = new CollisionPrimitiveMesh[3];

        private DateTime hitTime;
        private DateTime hitTime2;
        private DateTime hitTime3;

        /// <summary>
        /// Handle length in scene units; it sets the box offsets and scales the simple-mode
        /// geometry.
        /// </summary>
        private float length = 300;

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Loads the meshes at 100 percent and keeps the default length of 300; box extents and
        /// pose stay as constructed until SetPosition is called.
        /// </summary>
        public CoordSystem()
        {
            cubeX = new CollisionPrimitiveOBB();
            cubeY = new CollisionPrimitiveOBB();
            cubeZ = new CollisionPrimitiveOBB();

            hitTime = DateTime.Now;
            hitTime2 = DateTime.Now;
            hitTime3 = DateTime.Now;

            LoadCAD(100);
        }

        /// <summary>
        /// Sizes the boxes from length, then passes length to LoadCAD as the resize percentage. For
        /// example, length 300 gives e values of 156 along the box's own axis and 18 across it.
        /// </summary>
        public CoordSystem(float length)
        {
            this.length = length;

            cubeX = new CollisionPrimitiveOBB();
            cubeY = new CollisionPrimitiveOBB();
            cubeZ = new CollisionPrimitiveOBB();

            cubeX.e.x = 0.52f * length;
            cubeX.e.y = 0.06f * length;
            cubeX.e.z = 0.06f * length;

            cubeY.e.x = 0.06f * length;
            cubeY.e.y = 0.52f * length;
            cubeY.e.z = 0.06f * length;

            cubeZ.e.x = 0.06f * length;
            cubeZ.e.y = 0.06f * length;
            cubeZ.e.z = 0.52f * length;

            // Ensures position exists before the first SetPosition call.
            position = new RobotState(0, 0, 0);

            hitTime = DateTime.Now;

            LoadCAD(length);
        }

        /// <summary>
        /// Reads each axis mesh twice, once as a drawable model and once as a collision mesh, then
        /// scales them all. Any exception is logged and not rethrown, so on failure the arrays may
        /// be only partly filled.
        /// </summary>
        public void LoadCAD(double length)
        {
            // Meshes are read from the Cell subfolder of the shared data directory; the trailing
            // backslash lets file names be appended directly.
            string visDir = System.IO.Path.Combine(PathSingleton.Instance.DataDirectory, "Cell") + "\\";

            try
            {
                // For translation
                cadTranslation[0] = new CADModel();
                cadTranslation[0].ReadFile(visDir + "CSTranslationX.obj");
                // FlipMesh is applied only to the drawable models, never to the collision copies.
                cadTranslation[0].FlipMesh(true);
                cadTranslation[1] = new CADModel();
                cadTranslation[1].ReadFile(visDir + "CSTranslationY.obj");
                cadTranslation[1].FlipMesh(true);
                cadTranslation[2] = new CADModel();
                cadTranslation[2].ReadFile(visDir + "CSTranslationZ.obj");
                cadTranslation[2].FlipMesh(true);

                cadCollisionTranslation[0] = new CollisionPrimitiveMesh();
                cadCollisionTranslation[0].LoadFromFile(visDir + "CSTranslationX.obj");
                cadCollisionTranslation[1] = new CollisionPrimitiveMesh();
                cadCollisionTranslation[1].LoadFromFile(visDir + "CSTranslationY.obj");
                cadCollisionTranslation[2] = new CollisionPrimitiveMesh();
                cadCollisionTranslation[2].LoadFromFile(visDir + "CSTranslationZ.obj");

                // For rotation
                cadRotation[0] = new CADModel();
                cadRotation[0].ReadFile(visDir + "CSRotationRX.obj");
                cadRotation[0].FlipMesh(true);
                cadRotation[1] = new CADModel();
                cadRotation[1].ReadFile(visDir + "CSRotationRY.obj");
                cadRotation[1].FlipMesh(true);
                cadRotation[2] = new CADModel();
                cadRotation[2].ReadFile(visDir + "CSRotationRZ.obj");
                cadRotation[2].FlipMesh(true);

                cadCollisionRotation[0] = new CollisionPrimitiveMesh();
                cadCollisionRotation[0].LoadFromFile(visDir + "CSRotationRX.obj");
                cadCollisionRotation[1] = new CollisionPrimitiveMesh();
                cadCollisionRotation[1].LoadFromFile(visDir + "CSRotationRY.obj");
                cadCollisionRotation[2] = new CollisionPrimitiveMesh();
                cadCollisionRotation[2].LoadFromFile(visDir + "CSRotationRZ.obj");

                // Called inside the try, so a failed load also skips the scaling.
                Resize(length);
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not load coordinate system visualization: {0}", e.Message);
            }
        }

        /// <summary>
        /// Scales the visible meshes by percent but moves the collision meshes only two fifths of
        /// the way from 100, so pick targets change size less than what is drawn.
        /// </summary>
        public void Resize(double percent)
        {
            // Worked values: percent 50 gives 100 - 50/2.5 = 80, percent 100 gives 100, and
            // percent 300 gives 100 + 200/2.5 = 180.
            double percentCollision = 100.0 - ((100.0 - percent) / 2.5);

            cadTranslation[0].Resize(percent);
            cadTranslation[1].Resize(percent);
            cadTranslation[2].Resize(percent);

            cadCollisionTranslation[0].Resize(percentCollision);
            cadCollisionTranslation[1].Resize(percentCollision);
            cadCollisionTranslation[2].Resize(percentCollision);

            cadRotation[0].Resize(percent);
            cadRotation[1].Resize(percent);
            cadRotation[2].Resize(percent);

            cadCollisionRotation[0].Resize(percentCollision);
            cadCollisionRotation[1].Resize(percentCollision);
            cadCollisionRotation[2].Resize(percentCollision);
        }

        /// <summary>
        /// t is the translation and o holds the A, B, C angles in degrees. New vectors are stored,
        /// so the handle does not follow later changes the caller makes to its own objects.
        /// </summary>
        public void SetPosition(Vector3 t, Vector3 o)
        {
            xyz = new Vector3(t);
            abc = new Vector3(o);
            position = new RobotState(xyz);
            // The rotation matrix is set from the angles, and the angles are also kept on the
            // state itself.
            position.mat.SetRotationABCDeg(o.x, o.y, o.z);
            position.A = o.x;
            position.B = o.y;
            position.C = o.z;

            // Coordinate box
            RobotState posCopy = new RobotState(position);
            // Each box centre is shifted half a length along one axis. Matrix columns 0, 1 and 2
            // hold the rotated axis directions, and column 3 holds the translation. With length
            // 300 and no rotation, cubeX moves 150 along X.
            posCopy.mat[0, 3] += (float)(0.5 * length * posCopy.mat[0, 0]);
            posCopy.mat[1, 3] += (float)(0.5 * length * posCopy.mat[1, 0]);
            posCopy.mat[2, 3] += (float)(0.5 * length * posCopy.mat[2, 0]);
            cubeX.SetPosition(posCopy.mat);

            // A fresh copy is taken for each axis, so the offsets never accumulate.
            posCopy = new RobotState(position);
            posCopy.mat[0, 3] += (float)(0.5 * length * posCopy.mat[0, 1]);
            posCopy.mat[1, 3] += (float)(0.5 * length * posCopy.mat[1, 1]);
            posCopy.mat[2, 3] += (float)(0.5 * length * posCopy.mat[2, 1]);
            cubeY.SetPosition(posCopy.mat);

            posCopy = new RobotState(position);
            posCopy.mat[0, 3] += (float)(0.5 * length * posCopy.mat[0, 2]);
            posCopy.mat[1, 3] += (float)(0.5 * length * posCopy.mat[1, 2]);
            posCopy.mat[2, 3] += (float)(0.5 * length * posCopy.mat[2, 2]);
            cubeZ.SetPosition(posCopy.mat);

            // Meshes
            cadCollisionTranslation[0].SetPosition(position.mat);
            // The collision meshes sit at the pose itself, unlike the boxes, which are shifted.
            cadCollisionTranslation[1].SetPosition(position.mat);
            cadCollisionTranslation[2].SetPosition(position.mat);
            cadCollisionRotation[0].SetPosition(position.mat);
            cadCollisionRotation[1].SetPosition(position.mat);
            cadCollisionRotation[2].SetPosition(position.mat);
        }

        /// <summary>
        /// Takes the previous and the current mouse ray, each given as near and far points. Each
        /// ray is reduced by ClosestPoint against the stored drag line, and the result is 40 times
        /// the difference of the two values.
        /// </summary>
        public double Move(Vector3 lastNear, Vector3 lastFar, Vector3 near, Vector3 far)
        {
            Line mouseRay = new Line(lastNear, lastFar);
            Line objRay = new Line(near, far);

            double lastLambda = lcs.ClosestPoint(mouseRay);

            double lambda = lcs.ClosestPoint(objRay);

            return 40 * (double)(lambda - lastLambda);
        }

        /// <summary>
        /// Called per frame with the stored pose; passing false for depthTest lets the handle show
        /// through other geometry.
        /// </summary>
        public void UpdateGraphics(bool depthTest)
        {
            DrawCoordinateSystem(xyz, abc, length, depthTest);

            // Simple mode also draws the three pick boxes.
            if (flagSimple)
            {
                cubeX.UpdateGraphics(true);
                cubeY.UpdateGraphics(true);
                cubeZ.UpdateGraphics(true);
            }
        }

        /// <summary>
        /// Maps robot coordinates into the OpenGL frame. The translation goes in as (x, z, -y), and
        /// the rotations about GL Y, -Z and X apply A, B and C to match that axis swap.
        /// </summary>
        private void DrawCoordinateSystem(Vector3 t, Vector3 o, float length, bool depthTest)
        {
            double x, y, z;

            x = t.x;
            y = -t.y;
            z = t.z;

            // Depth testing is always re-enabled at the end, whatever its state was before this
            // call.
            if (!depthTest)
            {
                GL.Disable(EnableCap.DepthTest);
            }

            // The matrix push and pop keep the handle's transforms out of the rest of the scene.
            GL.PushMatrix();

            GL.Disable(EnableCap.Lighting);

            GL.Translate(x, z, y);

            GL.Rotate((float)o.x, 0.0f, 1.0f, 0.0f);
            GL.Rotate(-(float)o.y, 0.0f, 0.0f, 1.0f);
            GL.Rotate((float)o.z, 1.0f, 0.0f, 0.0f);

            if (!flagSimple)
            {
                // The meshes are drawn through the scene's transformation buffer at the pose the
                // matrix stack has here: moved to (x, z, y), then turned about Y, -Z and X.
                OpenTK.Matrix4 pose = OpenTK.Matrix4.CreateRotationX(OpenTK.MathHelper.DegreesToRadians((float)o.z))
                    * OpenTK.Matrix4.CreateRotationZ(OpenTK.MathHelper.DegreesToRadians(-(float)o.y))
                    * OpenTK.Matrix4.CreateRotationY(OpenTK.MathHelper.DegreesToRadians((float)o.x))
                    * OpenTK.Matrix4.CreateTranslation((float)x, (float)z, (float)y);
                Visualization.Material.TransformationBuffer trafoBuffer = SceneManager.Instance.TransformationBuffer;

                if (flagRotation)
                {
                    cadRotation[0].Draw(trafoBuffer, pose, VizMode.Smooth);
                    cadRotation[1].Draw(trafoBuffer, pose, VizMode.Smooth);
                    cadRotation[2].Draw(trafoBuffer, pose, VizMode.Smooth);
                }
                else
                {
                    cadTranslation[0].Draw(trafoBuffer, pose, VizMode.Smooth);
                    cadTranslation[1].Draw(trafoBuffer, pose, VizMode.Smooth);
                    cadTranslation[2].Draw(trafoBuffer, pose, VizMode.Smooth);
                }
            }
            else
            {
                // Each box is drawn along local +Y, with a rotation between boxes. Blue comes
                // first, then red after -90 degrees about Z, then green after a further -90
                // degrees about X.
                GL.Color3(0.0f, 0.0f, 0.8f);
                Cube(0.1f * length, length);

                GL.Color3(0.8f, 0.0f, 0.0f);
                GL.Rotate(-90, 0.0f, 0.0f, 1.0f);
                Cube(0.1f * length, length);

                GL.Color3(0.0f, 0.8f, 0.0f);
                GL.Rotate(-90, 1.0f, 0.0f, 0.0f);
                Cube(0.1f * length, length);

                GL.Color3(0.1f, 0.1f, 0.1f);
                // Shifting by -0.06 length centres the 0.12-length origin cube on the origin along
                // the current Y, since Cube grows from y = 0 upward.
                GL.Translate(new OpenTK.Vector3(0, -0.06f * length, 0));
                Cube(0.12f * length, 0.12f * length);
            }

            GL.PopMatrix();
            GL.Enable(EnableCap.DepthTest);
        }

        /// <summary>
        /// Draws a square box of the given width across X and Z, centred on the Y axis and running
        /// from y = 0 to height. A filled pass in the current colour comes first, then an outline
        /// pass in dark grey, which leaves grey as the current colour.
        /// </summary>
        private static void Cube(float width, float height)
        {
            GL.LineWidth(1.0f);
            // Resets to fill first, since the previous call leaves front faces in line mode.
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);

            GL.Begin(PrimitiveType.Quads);  // Draw The Cube Using quads
            GL.Vertex3(width / 2, height, -width / 2);
            GL.Vertex3(width / 2, height, width / 2);
            GL.Vertex3(-width / 2, height, width / 2);
            GL.Vertex3(-width / 2, height, -width / 2);

            GL.Vertex3(width / 2, height, width / 2);
            GL.Vertex3(width / 2, height, -width / 2);
            GL.Vertex3(width / 2, 0f, -width / 2);
            GL.Vertex3(width / 2, 0f, width / 2);

            GL.Vertex3(-width / 2, height, width / 2);
            GL.Vertex3(width / 2, height, width / 2);
            GL.Vertex3(width / 2, 0f, width / 2);
            GL.Vertex3(-width / 2, 0f, width / 2);

            GL.Vertex3(width / 2, 0f, width / 2);
            GL.Vertex3(width / 2, 0f, -width / 2);
            GL.Vertex3(-width / 2, 0f, -width / 2);
            GL.Vertex3(-width / 2, 0f, width / 2);

            GL.Vertex3(-width / 2, height, -width / 2);
            GL.Vertex3(-width / 2, height, width / 2);
            GL.Vertex3(-width / 2, 0f, width / 2);
            GL.Vertex3(-width / 2, 0f, -width / 2);

            GL.Vertex3(width / 2, height, -width / 2);
            GL.Vertex3(-width / 2, height, -width / 2);
            GL.Vertex3(-width / 2, 0f, -width / 2);
            GL.Vertex3(width / 2, 0f, -width / 2);
            GL.End();       // End Drawing The Cube

            // Draws the same six faces again with reversed vertex order, as outlines on front
            // faces only.
            GL.PolygonMode(MaterialFace.Front, PolygonMode.Line);

            GL.Begin(PrimitiveType.Quads);  // Draw The Cube Using quads
            GL.Color3(0.1f, 0.1f, 0.1f);
            GL.Vertex3(width / 2, height, -width / 2);
            GL.Vertex3(-width / 2, height, -width / 2);
            GL.Vertex3(-width / 2, height, width / 2);
            GL.Vertex3(width / 2, height, width / 2);

            GL.Vertex3(width / 2, height, width / 2);
            GL.Vertex3(width / 2, 0f, width / 2);
            GL.Vertex3(width / 2, 0f, -width / 2);
            GL.Vertex3(width / 2, height, -width / 2);

            GL.Vertex3(-width / 2, height, width / 2);
            GL.Vertex3(-width / 2, 0f, width / 2);
            GL.Vertex3(width / 2, 0f, width / 2);
            GL.Vertex3(width / 2, height, width / 2);

            GL.Vertex3(width / 2, 0f, width / 2);
            GL.Vertex3(-width / 2, 0f, width / 2);
            GL.Vertex3(-width / 2, 0f, -width / 2);
            GL.Vertex3(width / 2, 0f, -width / 2);

            GL.Vertex3(-width / 2, height, -width / 2);
            GL.Vertex3(-width / 2, 0f, -width / 2);
            GL.Vertex3(-width / 2, 0f, width / 2);
            GL.Vertex3(-width / 2, height, width / 2);

            GL.Vertex3(width / 2, height, -width / 2);
            GL.Vertex3(width / 2, 0f, -width / 2);
            GL.Vertex3(-width / 2, 0f, -width / 2);
            GL.Vertex3(-width / 2, height, -width / 2);
            GL.End();       // End Drawing The Cube
        }

        /// <summary>
        /// Tests the segment from start to end against X, then Z, then Y. The first hit wins, so
        /// overlapping targets resolve in that order. On a hit it builds lcs from the box centre c
        /// to 50 times the box axis on either side, for Move to use.
        /// </summary>
        public int TestForSelection(Vector3 start, Vector3 end, ref Vector3 ip)
        {
            int flagCoordinate = 0;

            Vector3 intersectPoint = new Vector3();

            // Simple mode picks against the boxes; otherwise it uses the collision meshes of the
            // mode currently drawn.
            if (flagSimple)
            {
                // X
                if (cubeX.TestIntersectionWithSegment(start, end, ref intersectPoint) >= 0)
                {
                    flagCoordinate = 1;
                    // The line runs from c - 50·u[0] to c + 50·u[0].
                    lcs = new Line(cubeX.c - 50.0 * cubeX.u[0], cubeX.c + 50.0 * cubeX.u[0]);
                    hitTime = DateTime.Now;
                }
                else
                // Z
                if (cubeZ.TestIntersectionWithSegment(start, end, ref intersectPoint) >= 0)
                {
                    flagCoordinate = 3;
                    lcs = new Line(cubeZ.c - 50.0 * cubeZ.u[2], cubeZ.c + 50.0 * cubeZ.u[2]);
                    hitTime3 = DateTime.Now;
                }
                else
                // Y
                if (cubeY.TestIntersectionWithSegment(start, end, ref intersectPoint) >= 0)
                {
                    flagCoordinate = 2;
                    lcs = new Line(cubeY.c - 50.0 * cubeY.u[1], cubeY.c + 50.0 * cubeY.u[1]);
                    hitTime2 = DateTime.Now;
                }
            }
            else
            {
                if (!flagRotation)
                {
                    if (cadCollisionTranslation[0].TestIntersectionWithSegment(start, end, ref intersectPoint) >= 0.0)
                    {
                        flagCoordinate = 1;
                        // Mesh hits still take their drag line from the boxes, so SetPosition must
                        // have run for the line to lie on the handle.
                        lcs = new Line(cubeX.c - 50.0 * cubeX.u[0], cubeX.c + 50.0 * cubeX.u[0]);
                        hitTime = DateTime.Now;
                    }
                    else
                    if (cadCollisionTranslation[2].TestIntersectionWithSegment(start, end, ref intersectPoint) >= 0)
                    {
                        flagCoordinate = 3;
                        lcs = new Line(cubeZ.c - 50.0 * cubeZ.u[2], cubeZ.c + 50.0 * cubeZ.u[2]);
                        hitTime3 = DateTime.Now;
                    }
                    else
                    if (cadCollisionTranslation[1].TestIntersectionWithSegment(start, end, ref intersectPoint) >= 0)
                    {
                        flagCoordinate = 2;
                        lcs = new Line(cubeY.c - 50.0 * cubeY.u[1], cubeY.c + 50.0 * cubeY.u[1]);
                        hitTime2 = DateTime.Now;
                    }
                }
                else
                {
                    if (cadCollisionRotation[0].TestIntersectionWithSegment(start, end, ref intersectPoint) >= 0.0)
                    {
                        flagCoordinate = 3;
                        lcs = new Line(cubeX.c - 50.0 * cubeX.u[0], cubeX.c + 50.0 * cubeX.u[0]);
                        hitTime = DateTime.Now;
                    }
                    else if (cadCollisionRotation[2].TestIntersectionWithSegment(start, end, ref intersectPoint) >= 0.0)
                    {
                        flagCoordinate = 1;
                        lcs = new Line(cubeZ.c - 50.0 * cubeZ.u[2], cubeZ.c + 50.0 * cubeZ.u[2]);
                        hitTime3 = DateTime.Now;
                    }
                    else if (cadCollisionRotation[1].TestIntersectionWithSegment(start, end, ref intersectPoint) >= 0.0)
                    {
                        flagCoordinate = 2;
                        lcs = new Line(cubeY.c - 50.0 * cubeY.u[1], cubeY.c + 50.0 * cubeY.u[1]);
                        hitTime2 = DateTime.Now;
                    }
                }
            }

            // Stored as well as returned, so the last picked axis is kept in the instance.
            currentAxis = flagCoordinate;

            if (flagCoordinate != 0)
            {
                ip = intersectPoint;
            }

            // Returning 0 means nothing was hit, and lcs keeps the line from any earlier hit.
            return flagCoordinate;
        }
    }
}
