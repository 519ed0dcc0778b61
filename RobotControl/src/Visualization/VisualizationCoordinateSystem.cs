/*
 * Draws a coordinate-frame marker in OpenGL immediate mode: three coloured axis bars and a dark
 * cube at the origin. The pose overload positions and rotates the frame inside a Push/Pop pair,
 * then calls the length overload. That overload rotates the current matrix without restoring it.
 * Every shape comes from Cube, which leaves line polygon mode and dark grey as current state;
 * lighting is switched off and left off.
 */
using OpenTK.Graphics.OpenGL;
using RobotControl.DataTypes;

namespace RobotControl.Visualization
{
    class VisualizationCoordinateSystem
    {
        public static void Draw(RobotState position, float length)
        {
            // Translation comes from the fourth column of mat; Y is negated and passed as the
            // third GL argument and Z as the second, so robot Z becomes GL Y.
            double toolX = position.mat[0, 3];
            double toolY = -position.mat[1, 3];
            double toolZ = position.mat[2, 3];

            GL.Disable(EnableCap.Lighting);
            GL.PushMatrix();
            GL.Translate(toolX, toolZ, toolY);
            // Order matters, since rotations do not commute: A about GL Y, negated B about GL Z, C
            // about GL X.
            GL.Rotate((float)position.A, 0f, 1f, 0f);
            GL.Rotate(-(float)position.B, 0f, 0f, 1f);
            GL.Rotate((float)position.C, 1f, 0f, 0f);
            Draw(length);
            GL.PopMatrix();         
        }

        public static void Draw(float length)
        {
            // Each Cube grows along local +Y. With length 1, every bar is 1 wide and 10 long: blue
            // along +Y, red along +X after -90° about Z, green along -Z after a further -90° about
            // X.
            GL.Color3(0f, 0f, 0.8f);
            Cube(length, 10 * length);
            GL.Color3(0.8f, 0f, 0f);
            GL.Rotate(-90, 0f, 0f, 1f);
            Cube(length, 10 * length);
            GL.Color3(0f, 0.8f, 0f);
            GL.Rotate(-90, 1f, 0f, 0f);
            Cube(length, 10 * length);
            GL.Color3(0.1f, 0.1f, 0.1f);
            // Shifting down by 0.6 length centres the 1.2-length grey cube on the origin, spanning
            // -0.6 to +0.6.
            GL.Translate(new OpenTK.Vector3(0,-0.6f*length,0));
            Cube(1.2f*length, 1.2f * length);
        }

        /// <summary>
        /// Six quads form a box from y=0 to height, centred on the Y axis, first filled in the
        /// current colour.
        /// </summary>
        private static void Cube(float width, float height)
        {
            GL.LineWidth(1.0f);
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);

            GL.Begin(PrimitiveType.Quads);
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

            GL.End();

            // The second pass redraws the same quads as outlines, so every face gets dark edges.
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);
            GL.Begin(PrimitiveType.Quads);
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

            GL.End();
        }

    }
}
