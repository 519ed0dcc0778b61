/*
 * Draws the six faces of an axis-aligned box using three Grid instances, each drawn twice per
 * frame at the two opposite bounds with a different color. SetPosition forwards the box bounds to
 * the three grids, reads back the ordered bounds and gives all three the same line interval. Load
 * and Unload forward to the grids. Because one grid serves two faces, Draw sets each grid's
 * LineColor right before drawing it.
 */
using System;

using OpenTK;
using OpenTK.Graphics;

using RobotControl.DataTypes;
using RobotControl.Visualization.Material;
using RobotControl.Scene;

using Matrix4 = OpenTK.Matrix4;
using Vector3 = RobotControl.DataTypes.Vector3;

namespace RobotControl.Visualization
{
    /// <summary>
    /// A GridBox consists of 6 grids drawn in a cube like form
    /// </summary>
    public class GridBox : IRenderable
    {
        private bool m_isLoaded;

        public bool IsVisible { get; set; } = true;

        #region Color for the lines of the single grids
        public Vector3 LineColorXMin { get; set; } = new Vector3();
        public Vector3 LineColorXMax { get; set; } = new Vector3();
        public Vector3 LineColorYMin { get; set; } = new Vector3();
        public Vector3 LineColorYMax { get; set; } = new Vector3();
        public Vector3 LineColorZMin { get; set; } = new Vector3();
        public Vector3 LineColorZMax { get; set; } = new Vector3();
        #endregion

        // dimensions of the gridbox
        private float m_XMin;
        private float m_XMax;
        private float m_YMin;
        private float m_YMax;
        private float m_ZMin;
        private float m_ZMax;

        // each of the single grids
        private readonly Grid m_gridXY = new Grid();
        private readonly Grid m_gridXZ = new Grid();
        private readonly Grid m_gridYZ = new Grid();

        public GridBox(bool isVisible = true)
        {
            ResetPosition();
            IsVisible = isVisible;
        }

        public void ResetPosition()
        {
            SetPosition(-1000, 1000, -1000, 1000, -1000, 1000);
        }

        public void SetPosition(float xMin, float xMax, float yMin, float yMax, float zMin, float zMax)
        {
            // Each grid gets the pair of box ranges that spans its plane; the YZ grid takes z as
            // its first axis and y as its second.
            m_gridXY.SetPosition(xMin, xMax, yMin, yMax, true);
            m_gridXZ.SetPosition(xMin, xMax, zMin, zMax, true);
            m_gridYZ.SetPosition(zMin, zMax, yMin, yMax, true);

            // Read back from the grids rather than from the arguments because Grid swaps reversed
            // bounds; box z comes from the first axis of the YZ grid.
            m_XMin = m_gridXY.PositionXMin;
            m_XMax = m_gridXY.PositionXMax;
            m_YMin = m_gridXY.PositionYMin;
            m_YMax = m_gridXY.PositionYMax;
            m_ZMin = m_gridYZ.PositionXMin;
            m_ZMax = m_gridYZ.PositionXMax;

            // take the maximum of all lineIntervals
            float newLineInterval = Math.Max(m_gridXY.LineInterval, Math.Max(m_gridXZ.LineInterval, m_gridYZ.LineInterval));

            // Overriding LineInterval after SetPosition still takes effect, because each grid
            // rebuilds lazily in its next Draw and reads the final value then. For example, spans
            // of x 6000, y 2000 and z 2000 give 1000, 1000 and 100, so all three grids use 1000.
            m_gridXY.LineInterval = m_gridXZ.LineInterval = m_gridYZ.LineInterval = newLineInterval;
        }

        public virtual void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            // A grid whose own Load failed returns from its Draw without drawing, even when the
            // box is loaded.
            if (!m_isLoaded || !IsVisible) return;

            // z = const
            m_gridXY.LineColor = LineColorZMin;
            // Box z runs along model Y here, so each z face is the XY grid shifted along Y by one
            // of the z bounds.
            Matrix4 trafoXY = Matrix4.CreateTranslation(0, m_ZMin, 0) * modelToWorld;
            m_gridXY.Draw(trafoBuffer, trafoXY);
            // z = const (opposite)
            m_gridXY.LineColor = LineColorZMax;
            Matrix4 trafoXYOpp = Matrix4.CreateTranslation(0, m_ZMax, 0) * modelToWorld;
            m_gridXY.Draw(trafoBuffer, trafoXYOpp);

            // y = const
            m_gridXZ.LineColor = LineColorYMin;
            // The XZ grid is given a quarter turn about X and shifted along -Z by a y bound; the
            // face at -m_YMax gets LineColorYMin, and the face at -m_YMin gets LineColorYMax.
            Matrix4 trafoXZ = Matrix4.CreateRotationX(MathHelper.DegreesToRadians(90)) * Matrix4.CreateTranslation(0, 0, -m_YMax) * modelToWorld;
            m_gridXZ.Draw(trafoBuffer, trafoXZ);
            // y = const (opposite)
            m_gridXZ.LineColor = LineColorYMax;
            Matrix4 trafoXZOpp = Matrix4.CreateRotationX(MathHelper.DegreesToRadians(90)) * Matrix4.CreateTranslation(0, 0, -m_YMin) * modelToWorld;
            m_gridXZ.Draw(trafoBuffer, trafoXZOpp);

            // x = const
            m_gridYZ.LineColor = LineColorXMin;
            // The YZ grid is given a quarter turn about Z and shifted along X by the x bounds.
            Matrix4 trafoYZ = Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(90)) * Matrix4.CreateTranslation(m_XMin, 0, 0) * modelToWorld;
            m_gridYZ.Draw(trafoBuffer, trafoYZ);
            // x = const (opposite)
            m_gridYZ.LineColor = LineColorXMax;
            Matrix4 trafoYZOpp = Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(90)) * Matrix4.CreateTranslation(m_XMax, 0, 0) * modelToWorld;
            m_gridYZ.Draw(trafoBuffer, trafoYZOpp);
        }

        public void Load()
        {
            if (!m_isLoaded)
            {
                m_gridXY.Load();
                m_gridXZ.Load();
                m_gridYZ.Load();
                // Set even if a grid failed to load; such a grid then stays invisible.
                m_isLoaded = true;
            }
        }

        public void Unload()
        {
            if (m_isLoaded)
            {
                // Mark as unloaded BEFORE deleting, so no one tries to acces deleted objects and crashes
                m_isLoaded = false;
                m_gridXY.Unload();
                m_gridXZ.Unload();
                m_gridYZ.Unload();
            }
        }
    }
}
