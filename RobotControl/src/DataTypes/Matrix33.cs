/*
 * Holds a 3x3 float matrix row by row in a nine-entry array, with entry (r,c) at index 3*r+c. It
 * supports construction, indexed access, row and column extraction, the determinant,
 * multiplication by a column vector, and a two-unknown solver. SolveLinear2 works on a copy made
 * by the copy constructor, so the receiver is left unchanged.
 */
using System;
using System.Diagnostics;

namespace RobotControl.DataTypes
{
    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    public class Matrix33
    {
        public float[] mat = new float[9];

        /// <summary>
        /// Builds the identity: all zeros, then ones at indices 0, 4 and 8.
        /// </summary>
        public Matrix33()
        {
            for (int i = 0; i < 9; i++)
            {
                mat[i] = 0.0f;
            }
            mat[0] = 1.0f;
            mat[1 * 3 + 1] = 1.0f;
            mat[2 * 3 + 2] = 1.0f;
        }

        public Matrix33(Matrix33 orig)
        {
            for (int i = 0; i < 9; i++)
            {
                mat[i] = orig.mat[i];
            }
        }

        /// <summary>
        /// Places x, y and z as columns 0, 1 and 2, so multiplying by (1,0,0) gives x back.
        /// </summary>
        public Matrix33(Vector3 x, Vector3 y, Vector3 z)
        {
            mat[0] = x.x;
            mat[3] = x.y;
            mat[6] = x.z;

            mat[1] = y.x;
            mat[4] = y.y;
            mat[7] = y.z;

            mat[2] = z.x;
            mat[5] = z.y;
            mat[8] = z.z;
        }


        /// <summary>
        /// Row-major access that throws for any row or column outside 0..2, even when 3*r+c would
        /// still land inside the array.
        /// </summary>
        public float this[int r,int c]
        {
            get
            {
                if (r < 0 || r > 2 || c < 0 || c > 2)
                {
                    throw new System.IndexOutOfRangeException();
                }
                return mat[3 * r + c];
            }
            set
            {
                if (r < 0 || r > 2 || c < 0 || c > 2)
                {
                    throw new System.IndexOutOfRangeException();
                }
                mat[3 * r + c] = value;
            }
        }

        public float this[int i]
        {
            get
            {
                return mat[i];
            }
            set
            {
                mat[i] = value;
            }
        }

        public Vector3 GetColumnVector(int col)
        {
            return new Vector3(this[0, col], this[1, col], this[2, col]);
        }
        public Vector3 GetRowVector(int row)
        {
            return new Vector3(this[row, 0], this[row, 1], this[row, 2]);
        }

        /// <summary>
        /// Rule of Sarrus on the row-major entries: three down-right diagonal products minus three
        /// down-left ones.
        /// </summary>
        public float Determinant()
        {
            return
                mat[0] * mat[4] * mat[8] +
                mat[1] * mat[5] * mat[6] +
                mat[2] * mat[3] * mat[7] -
                (
                mat[2] * mat[4] * mat[6] +
                mat[0] * mat[5] * mat[7] +
                mat[1] * mat[3] * mat[8]);
        }

        /// <summary>
        /// Treats v as a column vector; each component is a matrix row dotted with v.
        /// </summary>
        public static Vector3 operator *(Matrix33 m, Vector3 v)
        {
            return new Vector3
            {
                x = m[0, 0] * v.x + m[0, 1] * v.y + m[0, 2] * v.z,
                y = m[1, 0] * v.x + m[1, 1] * v.y + m[1, 2] * v.z,
                z = m[2, 0] * v.x + m[2, 1] * v.y + m[2, 2] * v.z
            };
        }

        /// <summary>
        /// Reads columns 0 and 1 as the coefficients of x and y, and column 2 as the right side of
        /// three equations. It returns (x, y, 0) and true, or false. A near-zero column is handled
        /// first; otherwise rows are eliminated. For example, rows [1,1,3],[2,-1,0],[0,0,0] give
        /// x=1, y=2.
        /// </summary>
        public bool SolveLinear2(out Vector3 result)
        {
            Matrix33 mat = new Matrix33(this);
            // With column 0 near zero, x is 0, and every row with a usable y coefficient must
            // agree on y within 0.0001, or the method returns false. If no row has one, control
            // falls through.
            if (mat.GetColumnVector(0).MagnitudeQ() < 0.0001)
            {
                double solutionForFirst = 0;
                bool hasFirstSolution = false;
                for (int i = 0; i < 3; i++)
                {
                    if (Math.Abs(mat[i, 1]) > 0.0001)
                    {
                        double solution = mat[i, 2] / mat[i, 1];
                        if (hasFirstSolution && Math.Abs(solution - solutionForFirst) > 0.0001)
                        {
                            result = new Vector3();
                            return false;
                        }
                        else
                        {
                            solutionForFirst = solution;
                            hasFirstSolution = true;
                        }
                    }
                }
                if (hasFirstSolution)
                {
                    result = new Vector3(0, solutionForFirst, 0);
                    return true;
                }
            }
            // Same check with the roles swapped: y is 0 and x comes from column 0.
            if (mat.GetColumnVector(1).MagnitudeQ() < 0.0001)
            {
                double solutionForSecond = 0;
                bool hasSecondSolution = false;
                for (int i = 0; i < 3; i++)
                {
                    if (Math.Abs(mat[i, 0]) > 0.0001)
                    {
                        double solution = mat[i, 2] / mat[i, 0];
                        if (hasSecondSolution && Math.Abs(solution - solutionForSecond) > 0.0001)
                        {
                            result = new Vector3();
                            return false;
                        }
                        else
                        {
                            solutionForSecond = solution;
                            hasSecondSolution = true;
                        }
                    }
                }
                if (hasSecondSolution)
                {
                    result = new Vector3(solutionForSecond, 0, 0);
                    return true;
                }
            }

            // rightmostRow stays int.MaxValue until the first row with a nonzero x coefficient;
            // that row becomes the pivot.
            int rightmostRow = int.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(mat[i, 0]) > 0.0001)
                {
                    if (rightmostRow == int.MaxValue)
                    {
                        rightmostRow = i;
                    }
                    // Scales the row so its x coefficient is 1, e.g. [2,-1,0] becomes [1,-0.5,0].
                    mat[i, 1] = mat[i, 1] / mat[i, 0];
                    mat[i, 2] = mat[i, 2] / mat[i, 0];
                    mat[i, 0] = 1.0f;
                }
                if (rightmostRow != int.MaxValue && rightmostRow != i)
                {
                    // Only rows just normalized to 1 pass; subtracting the pivot clears their x,
                    // e.g. [1,-0.5,0] minus [1,1,3] gives [0,-1.5,-3].
                    if (mat[i, 0] > 0.5)
                    {
                        mat[i, 0] = 0;
                        mat[i, 1] = mat[i, 1] - mat[rightmostRow, 1];
                        mat[i, 2] = mat[i, 2] - mat[rightmostRow, 2];
                    }
                }
            }
            double vy = 0;
            if (rightmostRow == int.MaxValue)
            {
                // first column is all zero
                result = new Vector3();
                return false;
            }
            // y comes from the first non-pivot row, in row order, with a usable y coefficient;
            // otherwise it stays 0. In the example, -3/-1.5 gives 2.
            if (rightmostRow != 0 && Math.Abs(mat[0, 1]) > 0.0001)
            {
                vy = mat[0, 2] / mat[0, 1];
            }
            else if (rightmostRow != 1 && Math.Abs(mat[1, 1]) > 0.0001)
            {
                vy = mat[1, 2] / mat[1, 1];
            }
            else if (rightmostRow != 2 && Math.Abs(mat[2, 1]) > 0.0001)
            {
                vy = mat[2, 2] / mat[2, 1];
            }

            // Back-substitutes into the pivot row: 3 - 2*1 = 1.
            double vx = mat[rightmostRow, 2] - vy * mat[rightmostRow, 1];
            result = new Vector3(vx, vy, 0);
            return true;
        }

        /// <summary>
        /// Shows a copy with entries below 1e-6 in magnitude as 0, formatted as {{a, b, c}, {d, e,
        /// f}, {g, h, i}} in invariant culture.
        /// </summary>
        public string DebuggerDisplay
        {
            get
            {
                Matrix33 m = new Matrix33(this);
                for (int i = 0; i < 9; i++)
                {
                    if (Math.Abs(m[i]) < 0.000001)
                    {
                        m[i] = 0;
                    }
                }
                System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
                return $"{{{{{m[0, 0].ToString(inv)}, {m[0, 1].ToString(inv)}, {m[0, 2].ToString(inv)}}}, {{{m[1, 0].ToString(inv)}, {m[1, 1].ToString(inv)}, {m[1, 2].ToString(inv)}}}, {{{m[2, 0].ToString(inv)}, {m[2, 1].ToString(inv)}, {m[2, 2].ToString(inv)}}}}}";
            }
        }

    }
}
