/*
 * Converts between a point and barycentric weights (u, v, w) for triangle a, b, c: ToBarycentric
 * projects p onto the triangle's plane and solves for weights summing to 1, and FromBarycentric
 * rebuilds the point from them.
 */
namespace CollisionDetection
{
    class Barycentrics
    {
        public static RobotControl.DataTypes.Vector3 FromBarycentric(RobotControl.DataTypes.Vector3 a, RobotControl.DataTypes.Vector3 b, RobotControl.DataTypes.Vector3 c, float u, float v, float w)
        {
            return (1 - v - w) * a + v * b + w * c;
        }

        public static float[] ToBarycentric(RobotControl.DataTypes.Vector3 a, RobotControl.DataTypes.Vector3 b, RobotControl.DataTypes.Vector3 c, RobotControl.DataTypes.Vector3 p )
        {
            float[]   result = new float[3];
            
                float dotAA, dotAB, dotBB, dotRA, dotRB, denominator;
            float u, v, w;

            RobotControl.DataTypes.Vector3 r = p - a;
            RobotControl.DataTypes.Vector3 A = b - a;
            RobotControl.DataTypes.Vector3 B = c - a;

            dotAA = RobotControl.DataTypes.Vector3.Dot(A, A);
            dotAB = RobotControl.DataTypes.Vector3.Dot(A, B);
            dotBB = RobotControl.DataTypes.Vector3.Dot(B, B);
            dotRA = RobotControl.DataTypes.Vector3.Dot(r, A);
            dotRB = RobotControl.DataTypes.Vector3.Dot(r, B);
            // Zero when the edges A and B are collinear, so the float divisions below give
            // infinity or NaN.
            denominator = dotAA * dotBB - dotAB * dotAB;

            // Cramer's rule on r·A = v·AA + w·AB and r·B = v·AB + w·BB; for a=(0,0,0), b=(1,0,0),
            // c=(0,1,0), p=(0.25,0.5,0) this gives v=0.25, w=0.5, u=0.25.
            v = (dotBB * dotRA - dotAB * dotRB) / denominator;
            w = (dotAA * dotRB - dotAB * dotRA) / denominator;
            u = 1.0f - v - w;
            result[0] = u;
            result[1] = v;
            result[2] = w;
            return result;
        }
    }
}
