/*
 * One material of a material library (see OBJMaterialLibrary): the ambient, diffuse and specular
 * colours, the specular exponent and the roughness and metalness of the physically based shader.
 * A value the file does not give keeps the default of the scene's fallback material.
 */
using RobotControl.DataTypes;

namespace RobotControl.Visualization.CAD
{
    public class ObjMaterial
    {
        public string name;

        /// <summary>
        /// Ambient (Ka), diffuse (Kd) and specular (Ks) colour, r, g, b in [0..1].
        /// </summary>
        public Vector3 ka = new Vector3(0.1, 0.1, 0.1);
        public Vector3 kd = new Vector3(0.8, 0.8, 0.8);
        public Vector3 ks = new Vector3(0.1, 0.1, 0.1);

        /// <summary>
        /// Specular exponent (Ns), roughness (Pr) and metalness (Pm).
        /// </summary>
        public float ns = 32f;
        public float pr = 0.8f;
        public float pm = 0.0f;

        public ObjMaterial(string name)
        {
            this.name = name;
        }
    }
}
