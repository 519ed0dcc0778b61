/*
 * Holds an ordered list of magnetic markers and moves it between memory, XML track files and the
 * robot controller. Each marker is a count of marker pieces left and right of a track plus an
 * instruction code. Markers are edited through AddMarker, RemoveMarker and Clear, and read through
 * GetMarkerAt, Count or the Markers list. SaveAsXML writes the list as Fork and Station elements,
 * uploads the file to the connected robot and returns the controller-side name; LoadFromXML and
 * UserLoadFromXML clear the list and rebuild it from such a file. Both directions share one
 * encoding: the left and right counts are written as adjacent digits in one Marker attribute and
 * split again by division and remainder by 10, and instruction codes 0, 1 and 2 map to Left, Right
 * and Stop.
 */
using RobotControl.DataTypes;
using Microsoft.Win32;
using RobotControl.Kinematic;
using RobotControl.Programs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace RobotControl.PkgUserInterfaceNavigation.Mission
{
    /// <summary>
    /// structure to mark count left ones, marker position relative to track
    /// and instruction to execute for the mobile platform when it reaches that marker
    /// </summary>
    public struct MagneticMarker
    {
        public MagneticMarker(int left, int right, int instructionID)
        {
            LeftCount = left;
            RightCount = right;
            Instruction = instructionID;
        }

        public int LeftCount
        {
            get; private set;
        }

        public int RightCount
        {
            get; private set;
        }

        /// <summary>
        /// Instruction code: 0 is a Left fork, 1 a Right fork, 2 a Stop at a station, as mapped by
        /// SaveAsXML and LoadFromXML; LoadFromXML stores -1 for any other instruction text.
        /// </summary>
        public int Instruction
        {
            get; private set;
        }
    }
    internal class MagneticTrack
    {
        private List<MagneticMarker> m_markers;

        public List<MagneticMarker> Markers
        { get { return m_markers; } private set { m_markers = value; } }

        public MagneticTrack()
        {
            m_markers = new List<MagneticMarker>();
        }

        /// <summary>
        /// Returns the remote file name after writing and uploading. Returns null when no name was
        /// given and the dialog was cancelled, or when no robot is connected. A non-empty filename
        /// skips the dialog.
        /// </summary>
        public string SaveAsXML(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                // open 'save as' dialog
                SaveFileDialog saveFileDialog = new SaveFileDialog();

                saveFileDialog.Filter = App.LoadString("TrackFilesFilter");
                string baseDir = PathSingleton.Instance.TracksBaseDir;
                saveFileDialog.InitialDirectory = baseDir;
                saveFileDialog.RestoreDirectory = true;

                var result = saveFileDialog.ShowDialog();
                if (result == true)
                {
                    filename = saveFileDialog.FileName;
                }
            }
            if (!string.IsNullOrEmpty(filename))
            {
                var fullFilename = filename;
                RobotMaster rob = KinematicsManager.Instance.Robot;
                // Checked before the file is written, so with no connected robot nothing is
                // written locally either.
                if (rob?.IsConnected != true)
                {
                    return null;
                }
                // Relative names are resolved against the tracks base directory, e.g. a.xml
                // becomes a file a.xml inside TracksBaseDir.
                if (!Path.IsPathRooted(fullFilename))
                {
                    fullFilename = Path.Combine(PathSingleton.Instance.TracksBaseDir, fullFilename);
                }

                // Derived from the programs base directory and the local full path; it is computed
                // before writing and used both as the upload target and as the return value.
                string remoteFilename = ProgramHelper.TranslateToRemoteProgramFileName(PathSingleton.Instance.ProgramsBaseDir, fullFilename);

                using (StreamWriter w = new StreamWriter(fullFilename))
                {
                    var InvarCI = CultureInfo.InvariantCulture;
                    w.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                    w.WriteLine("<!--Track Data for Northwind Automation Magnetic Track follower -->");
                    w.WriteLine("<!--Defines the POIs of a magnetic track, ie points on the magnetic track that -->");
                    w.WriteLine("<!--require some decision of the platform(forks, or special points along where track follow should be aborted-->");
                    w.WriteLine("<!--possible POis are defined below-->");
                    w.WriteLine("<!--markers are pieces of magnetic tape, whose polarity is opposite of the track.The marker position relative to the track is important!-->");
                    w.WriteLine("<!--Example for Marker number: 31->marker consists of one long marker right of the track and 3 on the left.length of right marker must cover all markers on left-->");
                    w.WriteLine("<!--Marker position depends also on move direction of platform!-->");
                    w.WriteLine("<Track>");

                    foreach (var magneticMarker in m_markers)
                    {
                        string line;
                        string instruction, type;
                        switch (magneticMarker.Instruction)
                        {
                            case 0: instruction = "Left"; type = "Fork"; break;
                            case 1: instruction = "Right"; type = "Fork"; break;
                            case 2: instruction = "Stop"; type = "Station"; break;
                            default: instruction = ""; type = ""; break;
                        }
                        // Left and right counts are written back to back, e.g. left 3, right 1
                        // with instruction 0 gives <Fork Marker="31" instruction="Left"/>.
                        line = "<" + type + " Marker=\"" + magneticMarker.LeftCount.ToString("0", InvarCI) + magneticMarker.RightCount.ToString("0", InvarCI) + "\" instruction=\"" + instruction + "\"/>";
                        w.WriteLine(line);
                    }
                    w.WriteLine("</Track>");
                    w.Flush();
                }
                // The upload runs only after the using block has flushed and closed the local
                // file.
                rob.CYVIREL.UploadTrack(fullFilename, remoteFilename);

                // The name the controller knows the track by, which the follow-track step stores.
                return remoteFilename;
            }
            return null;
        }

        /// <summary>
        /// user can select to load track file from xml
        /// </summary>
        /// <returns></returns>
        public string UserLoadFromXML()
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

            dlg.Filter = App.LoadString("TrackFilesFilter");
            dlg.InitialDirectory = PathSingleton.Instance.TracksBaseDir;
            dlg.RestoreDirectory = true;

            // Returns the loaded file's name without its directory, or an empty string if the user
            // cancels; on cancel LoadFromXML is not called, so the current markers stay as they
            // were.
            var result = dlg.ShowDialog();
            if (result == true)
            {
                var fn = dlg.FileName;
                fn = LoadFromXML(fn);
                return fn;
            }
            return "";
        }

        /// <summary>
        /// Function to load a track file from xml
        /// </summary>
        /// <param name="fn"></param>
        public string LoadFromXML(string fn)
        {
            // Markers are cleared even when fn is null or empty; such a call leaves an empty track
            // and returns null for null or an empty string for empty input.
            Clear();
            if (!string.IsNullOrEmpty(fn))
            {
                using (XmlTextReader reader = new XmlTextReader(fn))
                {
                    reader.XmlResolver = null;
                    reader.MoveToContent();

                    try
                    {
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                if (reader.Name == "Station" || reader.Name == "Fork")
                                {
                                    // The attribute holds two digits, e.g. 31 gives left 31/10 = 3
                                    // and right 31%10 = 1. int.Parse here uses the current
                                    // culture, throws on a missing attribute, and the exception
                                    // reaches the caller through the rethrow below.
                                    int marker = int.Parse(reader.GetAttribute("Marker"));
                                    int left = marker / 10;
                                    int right = marker % 10;

                                    string instructionString = reader.GetAttribute("instruction");
                                    // Any text other than Stop, Left or Right, including a missing
                                    // attribute, leaves the code at -1; whether the element was a
                                    // Station or a Fork is not stored.
                                    int instruction = -1;
                                    switch (instructionString)
                                    {
                                        case "Stop": instruction = 2; break;
                                        case "Left": instruction = 0; break;
                                        case "Right": instruction = 1; break;
                                    }

                                    var marker1 = new MagneticMarker(left, right, instruction);
                                    m_markers.Add(marker1);
                                }
                            }
                        }
                    }
                    catch (System.Exception)
                    {
                        throw;
                    }

                }
            }
            return Path.GetFileName(fn);
        }

        public void AddMarker(int left, int right, int instructionID)
        {

            m_markers.Add(new MagneticMarker(left, right, instructionID));
        }

        /// <summary>
        /// The index must lie in 0..Count-1, otherwise the list throws; the same holds for
        /// GetMarkerAt.
        /// </summary>
        public void RemoveMarker(int index)
        {
            m_markers.RemoveAt(index);
        }

        public MagneticMarker GetMarkerAt(int index)
        {
            return m_markers[index];

        }

        public void Clear()
        {
            m_markers.Clear();
        }

        public int Count()
        {
            return m_markers.Count();
        }
    }
}
