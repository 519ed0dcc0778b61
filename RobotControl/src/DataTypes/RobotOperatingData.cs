namespace RobotControl.DataTypes
{
    /// <summary>Describes the programming orientation for nurbs robot toolpath</summary>
    public enum ProgGenOri
    {
        /// <summary>Orientation = orientation of curve</summary>
        RobotOri, 
        /// <summary>Orientation = perpendicular to surface</summary>
        Normal, 
        /// <summary>Orientation = perpendicular to surface in intersection of both sheets</summary>
        Bisectional
    };

    /// <summary>
    /// Transferstructure of hardwarestatus
    /// </summary>
    public struct HardwareStatus
    {
        /// <summary>Joint Position</summary>
        public double[] jointPosition;
        /// <summary>Motor Currents</summary>
        public double[] currents;
        /// <summary>Div Values</summary>
        public double[] divValues;				
    }
 
}
