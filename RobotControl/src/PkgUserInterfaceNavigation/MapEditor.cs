/*
 * Collects wall segments for a 2D map from pairs of clicks, and reads and writes them as a small
 * XML file. Each SetPoint call alternates between two steps. One call remembers a start point; the
 * next call closes a Wall from that start to the new point and appends it to m_currentMap, which
 * is public and shared with callers. LoadFromFile replaces the list with the WallSegment elements
 * of a file. SaveToFile asks the user for a path and writes the list with the same element and
 * attribute layout, so a saved map can be loaded back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml;
using Microsoft.Win32;
using RobotControl.DataTypes;

namespace RobotControl.PkgUserInterfaceNavigation
{
    /// <summary>
    /// Line segment between two points; the setters are private, so a wall's ends are fixed by the
    /// constructor.
    /// </summary>
    public struct Wall
    {
        public Wall(Point p1, Point p2)
        {
            PointOne = p1;
            PointTwo = p2;
        }

        public Point PointOne
        {
            get; private set;
        }

        public Point PointTwo
        {
            get; private set;
        }
    }

    public class MapEditor
    {
        /// <summary>
        /// Walls in the order they were completed or read; LoadFromFile and ClearMap empty it, and
        /// SaveToFile writes it in this order.
        /// </summary>
        public List<Wall> m_currentMap = new List<Wall>();

        private Point m_pointOne;
        public Point SecondPoint;

        /// <summary>
        /// True between the first and second click of a wall; FirstPoint only holds a pending start
        /// while this is set.
        /// </summary>
        private bool m_firstPointSet = false;

        public Point FirstPoint
        {
            get { return m_pointOne; }
        }

        public bool FirstPointSet
        {
            get { return m_firstPointSet; }
        }

        public MapEditor()
        {
        }

        /// <summary>
        /// A start point waits for the next call. For example, clicks A, B, C, D yield walls A-B
        /// and C-D; after a fifth click E, no wall is added until a sixth.
        /// </summary>
        public void SetPoint(Point point)
        {
            if (m_firstPointSet)
            {
                SetSecondPoint(point);
            }
            else
            {
                SetFirstPoint(point);
            }
        }

        private void SetFirstPoint(Point point1)
        {
            m_pointOne = new Point(point1.X, point1.Y);
            m_firstPointSet = true;
        }

        private void SetSecondPoint(Point point2)
        {
            var wallSegment = new Wall(m_pointOne, point2);
            m_currentMap.Add(wallSegment);
            m_firstPointSet = false;
        }

        public void LoadFromFile(string filename)
        {
            // Cleared before reading, so if a parse throws, the map keeps only the walls read
            // before the failure.
            m_currentMap.Clear();

            using (XmlTextReader reader = new XmlTextReader(filename))
            {
                // With no resolver, external entities or DTDs referenced by the file are not
                // fetched.
                reader.XmlResolver = null;
                reader.MoveToContent();

                try
                {
                    var InvarCI = CultureInfo.InvariantCulture;

                    while (reader.Read())
                    {
                        if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "WallSegment"))
                        {
                            // A missing attribute passes null to float.Parse, which throws, and
                            // the catch below rethrows it to the caller.
                            float sx = float.Parse(reader.GetAttribute("sx"), InvarCI);
                            float sy = float.Parse(reader.GetAttribute("sy"), InvarCI);
                            float ex = float.Parse(reader.GetAttribute("ex"), InvarCI);
                            float ey = float.Parse(reader.GetAttribute("ey"), InvarCI);

                            var newWall = new Wall(new Point(sx, sy), new Point(ex, ey));
                            m_currentMap.Add(newWall);
                        }
                    }
                }
                catch (System.Exception)
                {
                    throw;
                }
            }
        }

        public string SaveToFile()
        {
            // With no walls, no dialog is shown and an empty string is returned.
            if (m_currentMap.Count() > 0)
            {
                var saveFileDialog = new SaveFileDialog();

                saveFileDialog.Filter = App.LoadString("MapFilesFilter");
                string baseDir = PathSingleton.Instance.MapsBaseDir;
                saveFileDialog.InitialDirectory = baseDir;
                saveFileDialog.RestoreDirectory = true;

                var result = saveFileDialog.ShowDialog();
                if (result == true)
                {
                    using (StreamWriter w = new StreamWriter(saveFileDialog.FileName))
                    {
                        var InvarCI = CultureInfo.InvariantCulture;
                        w.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                        w.WriteLine("<Map>");
                        for (int i = 0; i < m_currentMap.Count; ++i)
                        {
                            Point p1 = m_currentMap[i].PointOne;
                            Point p2 = m_currentMap[i].PointTwo;

                            // N2 with the invariant culture writes two decimals and comma group
                            // separators, so 1234.5 becomes 1,234.50. float.Parse with the
                            // invariant culture accepts the comma, so LoadFromFile reads it back
                            // as 1234.5, though values are rounded to two decimals.
                            string line = " \t<WallSegment sx=\"" + p1.X.ToString("N2", InvarCI) + "\" sy=\"" + p1.Y.ToString("N2", InvarCI) + "\" ex=\"" + p2.X.ToString("N2", InvarCI) + "\" ey=\"" + p2.Y.ToString("N2", InvarCI) + "\" />";
                            w.WriteLine(line);
                        }
                        w.WriteLine("</Map>");
                        w.Flush();
                    }
                }

                return saveFileDialog.SafeFileName;
            }
            else
                return "";
        }

        public void ClearMap()
        {
            m_currentMap.Clear();
        }
    }
}
