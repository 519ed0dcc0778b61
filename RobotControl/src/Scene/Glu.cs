/*
 * The two GLU-style helpers the scene needs: UnProject maps a window position with a depth value
 * back into world space from the view and projection matrices of the last frame (column-major
 * float arrays, as OpenGL stores them), and DrawCoordinateSystem draws a pose as three coloured
 * axis lines with the fixed-function pipeline into the current matrix stack.
 */
using OpenTK.Graphics.OpenGL;
using RobotControl.DataTypes;

namespace RobotControl.Scene
{
    /// <summary>
    /// Stand-alone replacements for gluUnProject and a small axis-cross drawer.
    /// </summary>
    public static class Glu
    {
        /// <summary>
        /// Maps the window coordinates (wx, wy, wz) to object coordinates (x, y, z), like
        /// gluUnProject. mv and proj are 4x4 matrices in column-major order, vp is the viewport
        /// (x, y, width, height) and wz is the depth in [0, 1]. Returns 1 on success and 0 when the
        /// matrices cannot be inverted or the point lies at infinity; the outputs are then kept.
        /// </summary>
        public static int UnProject(double wx, double wy, double wz, float[] mv, float[] proj, int[] vp, ref double x, ref double y, ref double z)
        {
            if (mv == null || proj == null || vp == null || mv.Length < 16 || proj.Length < 16 || vp.Length < 4 || vp[2] == 0 || vp[3] == 0)
            {
                return 0;
            }

            // final = proj * mv (column-major: element (row r, column c) is at c * 4 + r)
            double[] final = new double[16];
            for (int c = 0; c < 4; c++)
            {
                for (int r = 0; r < 4; r++)
                {
                    double sum = 0.0;
                    for (int k = 0; k < 4; k++)
                    {
                        sum += proj[k * 4 + r] * mv[c * 4 + k];
                    }
                    final[c * 4 + r] = sum;
                }
            }

            double[] inverse = new double[16];
            if (!Invert(final, inverse))
            {
                return 0;
            }

            // Window to normalized device coordinates in [-1, 1]
            double[] ndc =
            {
                2.0 * (wx - vp[0]) / vp[2] - 1.0,
                2.0 * (wy - vp[1]) / vp[3] - 1.0,
                2.0 * wz - 1.0,
                1.0
            };

            double[] result = new double[4];
            for (int r = 0; r < 4; r++)
            {
                result[r] = inverse[r] * ndc[0] + inverse[4 + r] * ndc[1] + inverse[8 + r] * ndc[2] + inverse[12 + r] * ndc[3];
            }

            if (result[3] == 0.0)
            {
                return 0;
            }

            x = result[0] / result[3];
            y = result[1] / result[3];
            z = result[2] / result[3];
            return 1;
        }

        /// <summary>
        /// Draws the frame of pose (robot coordinates) as lines of length size: x red, y green, z
        /// blue, in the axes of the OpenGL scene.
        /// </summary>
        public static void DrawCoordinateSystem(Matrix44 pose, int size)
        {
            Vector3 t = (pose * Vector3.Zero).ToOpenGL();
            Vector3 x = (pose * new Vector3(size, 0, 0)).ToOpenGL();
            Vector3 y = (pose * new Vector3(0, size, 0)).ToOpenGL();
            Vector3 z = (pose * new Vector3(0, 0, size)).ToOpenGL();

            GL.Disable(EnableCap.Lighting);
            GL.LineWidth(2.0f);
            GL.Begin(PrimitiveType.Lines);

            GL.Color3(1.0f, 0.0f, 0.0f);
            GL.Vertex3(t.x, t.y, t.z);
            GL.Vertex3(x.x, x.y, x.z);

            GL.Color3(0.0f, 1.0f, 0.0f);
            GL.Vertex3(t.x, t.y, t.z);
            GL.Vertex3(y.x, y.y, y.z);

            GL.Color3(0.0f, 0.0f, 1.0f);
            GL.Vertex3(t.x, t.y, t.z);
            GL.Vertex3(z.x, z.y, z.z);

            GL.End();
        }

        /// <summary>
        /// Inverts the 4x4 matrix m into inv by Gauss-Jordan elimination with partial pivoting;
        /// false if m is singular.
        /// </summary>
        private static bool Invert(double[] m, double[] inv)
        {
            double[,] a = new double[4, 8];
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    // column-major input: element (r, c) is at c * 4 + r
                    a[r, c] = m[c * 4 + r];
                    a[r, c + 4] = r == c ? 1.0 : 0.0;
                }
            }

            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < 4; r++)
                {
                    if (System.Math.Abs(a[r, col]) > System.Math.Abs(a[pivot, col]))
                    {
                        pivot = r;
                    }
                }
                if (System.Math.Abs(a[pivot, col]) < 1e-300)
                {
                    return false;
                }
                if (pivot != col)
                {
                    for (int c = 0; c < 8; c++)
                    {
                        double tmp = a[col, c];
                        a[col, c] = a[pivot, c];
                        a[pivot, c] = tmp;
                    }
                }

                double div = a[col, col];
                for (int c = 0; c < 8; c++)
                {
                    a[col, c] /= div;
                }
                for (int r = 0; r < 4; r++)
                {
                    if (r == col)
                    {
                        continue;
                    }
                    double factor = a[r, col];
                    if (factor != 0.0)
                    {
                        for (int c = 0; c < 8; c++)
                        {
                            a[r, c] -= factor * a[col, c];
                        }
                    }
                }
            }

            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    inv[c * 4 + r] = a[r, c + 4];
                }
            }
            return true;
        }
    }
}
