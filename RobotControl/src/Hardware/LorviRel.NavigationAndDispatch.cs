/*
 * Parses framed text messages from a robot controller connection, sends space-separated command
 * strings back, and moves mission, map and track files to and from the robot. ParseString cuts
 * each framed message out of an incoming buffer and routes it by its third field to a subtype
 * parser. The sensor and navigation parsers here copy their numbers into the SensorMaster and
 * NavigationMaster singletons. Outgoing commands write numbers in invariant culture and pass the
 * text to SendCommand. The upload and download helpers resolve relative local names against
 * PathSingleton base directories and prefix remote names with "Missions/", "Maps/" or "Tracks/".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using RobotControl.DataTypes;
using RobotControl.Hardware.Camera;
using RobotControl.Kinematic;
using RobotControl.Navigation;
using RobotControl.Sensors;
using log4net;


namespace RobotControl.Hardware
{
    public partial class LorviRel : HardwareProtocol, IDisposable
    {
        #region Parsing and Handling incoming Messages

        /// <summary>
        /// Returns the active user frame name in lower case, read under the read lock of
        /// m_ProtectUserFrames.
        /// </summary>
        public string ActiveUserFrame
        {
            get
            {
                m_ProtectUserFrames.EnterReadLock();
                // The finally block releases the read lock even if m_ActiveUserFrame is null and
                // ToLower throws, so a failed read cannot leave the lock held.
                try
                {
                    return m_ActiveUserFrame.ToLower();
                }
                finally
                {
                    m_ProtectUserFrames.ExitReadLock();
                }
            }
        }

        public void ResetUserVariables()
        {
            SendCommand("CMD ResetUserVars");
        }
        /// <summary>
        /// The variable name goes into the command unquoted between single spaces, so it is sent
        /// exactly as given.
        /// </summary>
        public void DeletePersistentVariable(string varName)
        {
            string msgArg = "CMD DeleteVariable " + varName;
            SendCommand(msgArg);
        }

        /// <summary>
        /// msgArg is appended verbatim after the command word, so the caller must already have
        /// formatted every field it carries.
        /// </summary>
        public void CreateNewPersistentVariable(string msgArg)
        {
            SendCommand("CMD CreateNewVariable " + msgArg);
        }

        /// <summary>
        /// The old and new names are joined with single spaces and sent unquoted, old name first.
        /// </summary>
        public void ChangeVariableName(string oldName, string newName)
        {
            string msgArg = "CMD ChangeVariableName " + oldName + " " + newName;
            SendCommand(msgArg);
        }
        public void ChangeNumVariable(string varName, double value)
        {
            // The "0.0" format keeps one decimal place, so 3.14159 is sent as "3.1" and 7 as
            // "7.0"; finer precision does not reach the robot.
            string msgArg = "CMD ChangeNumVariable " + varName + " " + value.ToString("0.0", CultureInfo.InvariantCulture);
            SendCommand(msgArg);
        }

        /// <summary>
        /// Appends every element of position after the name, each with one decimal place; for
        /// example [1.24, 2, -3.06] gives "CMD ChangePosVariable p 1.2 2.0 -3.1". An empty list
        /// sends only the name.
        /// </summary>
        public void ChangePositionVariable(string varName, IReadOnlyList<double> position)
        {
            string msgArg = "CMD ChangePosVariable " + varName;
            foreach (double val in position)
            {
                msgArg += " " + val.ToString("0.0", CultureInfo.InvariantCulture);
            }
            SendCommand(msgArg);
        }

        /*Request sensor readings that are independent of robot type*/
        private void RequestSensorReadings()
        {
            // Each flag is checked separately, so both requests go out when both sensors are
            // enabled. ParseSensorMsg handles the CONTOUR and POINTCLOUD subtypes.
            if (SensorMaster.Instance.PointcloudSensor)
            {
                SendCommand("SENSOR RequestPointcloud");
            }
            if(SensorMaster.Instance.ContourSensor)
            {
                SendCommand("SENSOR RequestContour");
            }
        }

        /// <summary>
        /// Handles SENSOR messages whose field 3 is CONTOUR, POINTCLOUD or Voltage. Fields 0 to 2
        /// hold the frame header and the message type, and the last field must be the end marker.
        /// Any other subtype is ignored.
        /// </summary>
        private void ParseSensorMsg(string msg)
        {
            string[] split = msg.Split(' ');
            // A message without the end marker as its last field is logged and dropped without any
            // parsing.
            if(split.Last()!= "CRIEND")
            {
                log.Info("Message inclomplete!");
                return;
            }

            List<Vector3> pclPoints = new List<Vector3>();

            // Field 3 is only read when there are more than three fields, so a header-only message
            // does nothing here.
            if (split.Length > 3)
            {
                if (split[3] == "CONTOUR")
                {
                    // Field 4 is the expected point count and field 5 the missed point count;
                    // field 5 also becomes m_NumThreshPoints.
                    int numPoints = int.Parse(split[4]);
                    int numMissedPoints = int.Parse(split[5]);
                    SensorMaster.Instance.m_NumThreshPoints = int.Parse(split[5], CultureInfo.InvariantCulture);
                    int numPointsAdded = 0;
                    // The x,y pairs start at field 6, and the bound Length - 2 keeps the final end
                    // marker out of the pairs. Example: 11 fields holding two points read pairs at
                    // 6 and 8, then stop at i = 10.
                    for (int i = 6; i < split.Length - 2; i += 2)
                    {
                        double x = double.Parse(split[i], CultureInfo.InvariantCulture);
                        double y = double.Parse(split[i + 1], CultureInfo.InvariantCulture);
                        Vector3 cpoint = new Vector3(x, y, 0);
                        pclPoints.Add(cpoint);
                        numPointsAdded++;
                    }
                    // Only a mismatch is logged. The contour is stored anyway: with 10 expected, 2
                    // missed and 12 parsed, 12 - 2 = 10 matches and nothing is logged.
                    if ((numPointsAdded - numMissedPoints)!= numPoints)
                    {
                        log.WarnFormat("CYVIREL Client : expected {0} points but received {1}", numPoints, (numPointsAdded - numMissedPoints));
                    }
                    SensorMaster.Instance.UpdateContour(pclPoints);
                }
                else if (split[3] == "POINTCLOUD")
                {
                    // The stored cloud is cleared before parsing, so if a number fails to parse
                    // the cloud is left empty rather than holding the old points.
                    SensorMaster.Instance.ClearPointcloud();
                    // x,y,z triples start at field 5, so field 4 is never read. Points get z from
                    // the message, unlike contour points, which get z = 0.
                    for (int i = 5; i < split.Length - 2; i += 3)
                    {
                        double x = double.Parse(split[i], CultureInfo.InvariantCulture);
                        double y = double.Parse(split[i + 1], CultureInfo.InvariantCulture);
                        double z = double.Parse(split[i + 2], CultureInfo.InvariantCulture);
                        Vector3 cpoint = new Vector3(x, y, z);
                        pclPoints.Add(cpoint);
                    }
                    SensorMaster.Instance.UpdatePointcloud(pclPoints);
                }
                else if(split[3] == "Voltage")
                {
                    // Field 4 holds the voltage as an invariant-culture float.
                    float vol = float.Parse(split[4], CultureInfo.InvariantCulture);
                    SensorMaster.Instance.UpdateVoltage(vol);
                }
            }
        }

        /// <summary>
        /// These navigation commands take no arguments and are sent as fixed strings.
        /// </summary>
        public void StartMission()
        {
            SendCommand(@"NAVIGATION StartMission");
        }
        public void PauseMission()
        {
            SendCommand(@"NAVIGATION PauseMission");
        }
        public void StopMission()
        {
            SendCommand(@"NAVIGATION StopMission");
        }
        public void SetAddToGrid()
        {
            SendCommand(@"NAVIGATION SetAddToGrid");
        }

        /// <summary>
        /// The file name is appended unquoted after a single space.
        /// </summary>
        public void LoadMap(string filename)
        {
            SendCommand(@"NAVIGATION LoadMap " + filename);
        }

        /// <summary>
        /// Sends x, y and HeadingDeg in default invariant formatting, so they keep more than the
        /// one decimal place the variable commands use.
        /// </summary>
        public void SendPoseSearchSeed(Pose searchSeed)
        {
            string msg = @"NAVIGATION PoseSearchSeed ";
            msg += searchSeed.x.ToString(CultureInfo.InvariantCulture) + " " +
                searchSeed.y.ToString(CultureInfo.InvariantCulture) + " " +
                searchSeed.HeadingDeg.ToString(CultureInfo.InvariantCulture);
            SendCommand(msg);
        }

        public void ClearMap()
        {
            SendCommand(@"NAVIGATION ClearMap");
        }

        private void RequestMarkerPoses()
        {
            SendCommand(@"NAVIGATION RequestMarkerPoses");
        }

        /// <summary>
        /// The download returned by DownloadMapsAsync is not awaited, so it runs in the background
        /// right after the save command is sent, and its outcome is only logged.
        /// </summary>
        public void RequestSaveMap(string filename)
        {
            SendCommand(@"NAVIGATION SaveMap " + filename);
            DownloadMapsAsync(filename);
        }

        private void RequestNavigationData()
        {
            SendCommand(@"NAVIGATION RequestData");
        }


        /// <summary>
        /// The flag goes out as 1 for true and 0 for false.
        /// </summary>
        public void FreezeMapping(bool freeze)
        {
            if (freeze)
            {
                SendCommand(@"NAVIGATION freezeMapping 1");
            }
            else
            {
                 SendCommand(@"NAVIGATION freezeMapping 0");
            }
         }

        private void RequestVoltage()
        {
            SendCommand("SENSOR RequestVoltage");

        }

        private void RequestOccupancyGrid()
        {
            SendCommand("NAVIGATION RequestGrid");
        }
        /// <summary>
        /// Handles NAV messages by subtype in field 3. The checks are separate ifs, not else-ifs,
        /// so each subtype is tested in turn. Any index or parse failure throws out to ParseString,
        /// which logs it.
        /// </summary>
        private void ParseNavigationMsg(string msg)
        {
            string[] split = msg.Split(' ');
            // Degrees-to-radians factor, applied to TARGETMARKER and CoordinateChange angles only;
            // Particles and SLAMParameters values are used as received.
            double alpha = Math.PI / 180;

            // A message whose last field is not the end marker is logged and dropped before field
            // 3 is read.
            if (split.Last() != "CRIEND")
            {
                log.Info("Message inclomplete!");
                return;
            }
            // Field 4 carries the occupancy grid as Base64 text, decoded by BitmapEncoder before
            // it is passed to SensorMaster.
            if (split[3] == "GRID")
            {

                string msgBase64 = (split[4]);
                SensorMaster.Instance.SetOccGrid(BitmapEncoder.DecodeBase64(msgBase64));
     
            }
            // Field 4 onward holds x, y, angle triples, and each triple becomes one Pose in the
            // list.
            if (split[3] == "Particles")
            {   
                List<Pose> particles = new List<Pose>();
                // With 4 header fields, k triples and the end marker there are 5 + 3k fields; the
                // last triple starts at Length - 4, and the next i = Length - 1 fails i < Length -
                // 2.
                for (int i = 4; i < split.Length - 2; i += 3)
                {
                    double x = double.Parse(split[i], CultureInfo.InvariantCulture);
                    double y = double.Parse(split[i + 1], CultureInfo.InvariantCulture);
                    double angle = double.Parse(split[i + 2], CultureInfo.InvariantCulture);
                    Pose particle = new Pose(x, y, angle);
                    particles.Add(particle);
                }
                var robot = KinematicsManager.Instance.Robot;
                // The platform sensor pose is only overwritten when a robot exists and at least
                // one particle arrived; it takes the last triple in the message.
                if (robot != null && particles.Count > 0)
                {
                    if (robot != null) robot.RobotState.platformPositionSensor = particles.Last();
                }

                // The list is passed by reference, so the caller's particles variable could point
                // elsewhere after the call.
                NavigationMaster.Instance.SetParticles(ref particles);

            }
            // Field 5 is the map error and field 7 the mapping flag. Line segments begin at field
            // 8, four numbers each: start x, start y, end x, end y.
            if (split[3] == "LineMap")
            {

                //lines
                List<Vector3> linePoints = new List<Vector3>();
                float mapError = float.Parse(split[5], CultureInfo.InvariantCulture);
                int mapping = int.Parse(split[7]);
                // Each segment adds two Vector3 at z = 0, start then end, so consumers read the
                // list in consecutive pairs.
                for (int i = 8; i < split.Length - 3; i += 4)
                {
                    double xS = double.Parse(split[i], CultureInfo.InvariantCulture);
                    double yS = double.Parse(split[i + 1], CultureInfo.InvariantCulture);
                    double xE = double.Parse(split[i + 2], CultureInfo.InvariantCulture);
                    double yE = double.Parse(split[i + 3], CultureInfo.InvariantCulture);

                    linePoints.Add(new Vector3(xS, yS, 0));
                    linePoints.Add(new Vector3(xE, yE, 0));
                }
                // Only the value 1 marks the map as frozen; any other integer clears it.
                NavigationMaster.Instance.MapFrozen = mapping == 1 ? true : false;
                NavigationMaster.Instance.SetLinePoints(linePoints);
                NavigationMaster.Instance.MapQuality = mapError;
            }
            // Same four-number segment layout as LineMap but starting at field 4, with no error or
            // flag fields.
            if (split[3] == "RawFeatures")
            {

                //lines
                List<Vector3> linePoints = new List<Vector3>();

                for (int i = 4; i < split.Length - 3; i += 4)
                {
                    double xS = double.Parse(split[i], CultureInfo.InvariantCulture);
                    double yS = double.Parse(split[i + 1], CultureInfo.InvariantCulture);
                    double xE = double.Parse(split[i + 2], CultureInfo.InvariantCulture);
                    double yE = double.Parse(split[i + 3], CultureInfo.InvariantCulture);

                    linePoints.Add(new Vector3(xS, yS, 0));
                    linePoints.Add(new Vector3(xE, yE, 0));
                }
                NavigationMaster.Instance.SetRawFeatures(linePoints);
            }
            // Fields 4 onward are read in a fixed order, and SLAMParametersReceived is only called
            // after all parses succeed.
            if (split[3] == "SLAMParameters")
            {
                NavigationMaster nm = NavigationMaster.Instance;
                nm.UpdatePeriod = int.Parse(split[4], CultureInfo.InvariantCulture);
                nm.MappingParticleCount = int.Parse(split[5], CultureInfo.InvariantCulture);
                nm.SearchParticleCount = int.Parse(split[6], CultureInfo.InvariantCulture);
                nm.MaxNeighbourDist = float.Parse(split[7], CultureInfo.InvariantCulture);
                nm.PointsPerFeature = int.Parse(split[8], CultureInfo.InvariantCulture);
                nm.ResidualFactor = float.Parse(split[9], CultureInfo.InvariantCulture);
                nm.Lambda = float.Parse(split[10], CultureInfo.InvariantCulture);
                nm.AngularResolution = float.Parse(split[11], CultureInfo.InvariantCulture);
                nm.AngleDiffMatching = float.Parse(split[12], CultureInfo.InvariantCulture);
                nm.AngleDiffPruning = float.Parse(split[13], CultureInfo.InvariantCulture);
                nm.LocalMapSize = float.Parse(split[14], CultureInfo.InvariantCulture);
                nm.AvgLineDistance = float.Parse(split[15], CultureInfo.InvariantCulture);
                nm.AvgLineDistPruning = float.Parse(split[16], CultureInfo.InvariantCulture);
                nm.MotionStandardDeviation = float.Parse(split[17], CultureInfo.InvariantCulture);
                nm.WeightRho = float.Parse(split[18], CultureInfo.InvariantCulture);
                nm.WeightTheta = float.Parse(split[19], CultureInfo.InvariantCulture);
                nm.FineTuneThreshold = float.Parse(split[20], CultureInfo.InvariantCulture);
                nm.TerminationThreshold = float.Parse(split[21], CultureInfo.InvariantCulture);

                // These three lines run last, so the values that stay are fields 20, 21 and 22.
                // That is the order in which SendNewSLAMParameters writes MinimumFeatureLength,
                // FineTuneThreshold and TerminationThreshold.
                nm.MinimumFeatureLength = float.Parse(split[20], CultureInfo.InvariantCulture);
                nm.FineTuneThreshold = float.Parse(split[21], CultureInfo.InvariantCulture);
                nm.TerminationThreshold = float.Parse(split[22], CultureInfo.InvariantCulture);

                SLAMParametersReceived();
            }

            // Fields 5 and 7 are integers passed through to IntermediateGoals with the coordinate
            // list.
            if(split[3] == "INTERMEDIATEGOALS")
            {
                int wg = int.Parse(split[5]);
                int suc = int.Parse(split[7]);
                List<Vector3> intermediateCoordinates = new List<Vector3>();
                intermediateCoordinates.Clear();
                // x,y pairs start at field 8; the bound Length - 1 stops before the end marker
                // when the pairs fill the message exactly.
                for (int i = 8;i < split.Length-1;i += 2)
                {
                    double xS = double.Parse(split[i], CultureInfo.InvariantCulture);
                    double yS = double.Parse(split[i + 1], CultureInfo.InvariantCulture);                  

                    Vector3 currCoord = new Vector3(xS, yS, 0);

                    intermediateCoordinates.Add(currCoord);
                }
                IntermediateGoals(wg, ref intermediateCoordinates, suc);    
            }

            // Field 4 onward holds x, y and a heading in degrees, converted to radians with alpha.
            if(split[3] == "TARGETMARKER")
            {
                List<Pose> targetMarkerPoses = new List<Pose>();
                targetMarkerPoses.Clear();

                for (int i=4;i<split.Length-1;i+=3)
                {
                    double xS = double.Parse(split[i], CultureInfo.InvariantCulture);
                    double yS = double.Parse(split[i+1], CultureInfo.InvariantCulture);
                    double angle = double.Parse(split[i+2], CultureInfo.InvariantCulture);
                    Pose currTarget = new Pose(xS,yS,angle*alpha);
                    targetMarkerPoses.Add(currTarget);
                }
                // The whole MarkerPoses list is replaced, so markers missing from this message are
                // dropped.
                NavigationMaster.Instance.MarkerPoses = targetMarkerPoses;
            }

            // Boolean.TryParse accepts true or false in any letter case; any other text leaves
            // FoundPoseInMap unchanged.
            if (split[3] == "FoundPoseInMap")
            {
                bool newValue = false;
                if (Boolean.TryParse(split[4], out newValue))
                {
                    NavigationMaster.Instance.FoundPoseInMap = newValue;
                }
            }

            // Fields 4 to 6 hold x, y and a heading in degrees. The resulting pose goes only to
            // OnMapPoseChange subscribers, and nothing happens if there are none.
            if (split[3] == "CoordinateChange")
            {
                double xS = double.Parse(split[4], CultureInfo.InvariantCulture);
                double yS = double.Parse(split[5], CultureInfo.InvariantCulture);
                double angle = double.Parse(split[6], CultureInfo.InvariantCulture);

                Pose locPose = new Pose(xS, yS, angle * alpha);

                OnMapPoseChange?.Invoke(locPose);
            }
        }
    
        /// <summary>
        /// Writes the NavigationMaster parameters in the order the SLAMParameters branch reads
        /// them, each in default invariant formatting after one space.
        /// </summary>
        public void SendNewSLAMParameters()
        {
            NavigationMaster nm = NavigationMaster.Instance;

            string msg = "NAVIGATION UpdateSLAMParameters";
            msg += @" " + nm.UpdatePeriod.ToString(CultureInfo.InvariantCulture);
            msg += @" " + nm.MappingParticleCount.ToString(CultureInfo.InvariantCulture);
            msg += @" " + nm.SearchParticleCount.ToString(CultureInfo.InvariantCulture);
            msg += @" " + nm.MaxNeighbourDist.ToString(CultureInfo.InvariantCulture);
            msg += @" " + nm.PointsPerFeature.ToString(CultureInfo.InvariantCulture);
            msg += @" " + nm.ResidualFactor.ToString(CultureInfo.InvariantCulture);
            msg += @" " + nm.Lambda.ToString(CultureInfo.InvariantCulture);
            msg += @" " + nm.AngularResolution.ToString(CultureInfo.InvariantCulture);
            msg += @" " + nm.AngleDiffMatching.ToString(CultureInfo.InvariantCulture);
            msg += @" " + nm.AngleDiffPruning.ToString(CultureInfo.InvariantCulture);
            msg += @" " + nm.LocalMapSize.ToString(CultureInfo.InvariantCulture);
            msg += @" " + nm.AvgLineDistance.ToString(CultureInfo.InvariantCulture);
            msg += @" " + nm.AvgLineDistPruning.ToString(CultureInfo.InvariantCulture);
            msg += @" " + nm.MotionStandardDeviation.ToString(CultureInfo.InvariantCulture);
            msg += @" " + nm.WeightRho.ToString(CultureInfo.InvariantCulture);
            msg += @" " + nm.WeightTheta.ToString(CultureInfo.InvariantCulture);
            msg += @" " + nm.MinimumFeatureLength.ToString(CultureInfo.InvariantCulture);
            msg += @" " + nm.FineTuneThreshold.ToString(CultureInfo.InvariantCulture);
            msg += @" " + nm.TerminationThreshold.ToString(CultureInfo.InvariantCulture);
            
            // The full outgoing parameter line is logged at info level before it is sent.
            log.Info(msg);

            SendCommand(msg);

        }

        public void RequestSetPose()
        {
            SendCommand(@"NAVIGATION SetPoseToSensorPose");
        }

        public void RequestSLAMParameters()
        {
            SendCommand(@"NAVIGATION RequestSLAMParameters");
        }

        /// <summary>
        /// Only goal.x and goal.y are sent; the pose heading is not part of the command.
        /// </summary>
        public void SendAlignMapCMD(Pose goal)
        {
            string msg = @"NAVIGATION AlignMap ";
            msg += goal.x.ToString(CultureInfo.InvariantCulture);
            msg += " ";
            msg += goal.y.ToString(CultureInfo.InvariantCulture);
            SendCommand(msg);
        }

        #endregion

        #region UploadHelper

        /// <summary>
        /// Relative source names are resolved against MissionsBaseDir, and the remote name is
        /// always "Missions/" + targetFile. Example: "a.xml" reads MissionsBaseDir\a.xml and is
        /// sent as "Missions/a.xml".
        /// </summary>
        public bool UploadMission(string sourceFile, string targetFile)
        {
            if (string.IsNullOrEmpty(sourceFile) || string.IsNullOrEmpty(targetFile))
            {
                log.Error("Could not upload program file, source or target filename is empty");
                return false;
            }

            // If source file has no absolute path
            if (!Path.IsPathRooted(sourceFile))
            {
                // try to find it in the program base path
                sourceFile = Path.Combine(PathSingleton.Instance.MissionsBaseDir,sourceFile);
            }
            

            // all files to upload are specified relative to the robot's installation directory, which already ends with
            // Robot. Hence all files in Robot\Missions should simply be referenced with the beginning 'Missions'.
            string robotTargetFile = "Missions/"+ targetFile;

            // Only UploadException is turned into false; any other exception from UploadFile
            // reaches the caller.
            try
            {
                UploadFile(sourceFile, robotTargetFile, FileTransferMode.Text);
                return true;
            }
            catch (UploadException e)
            {
                log.ErrorFormat("Upload failed: {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Works out the remote map name relative to the local maps folder and returns it through
        /// mapNameRemote in every branch, even when the upload then fails. mapName must not be
        /// null, because Replace is called on it directly.
        /// </summary>
        public bool UploadMap(string mapName, out string mapNameRemote)
        {
            // Make our maps directory an absolute path so that we can test is mapName is absolute.
            string absMapsBasedir = PathSingleton.Instance.MapsBaseDir.Replace('\\', '/');
            string relMapName = mapName.Replace('\\', '/');

            // Gives absMapsBasedir exactly one trailing slash when MapsBaseDir had none. A
            // MapsBaseDir that already ends in a separator keeps its single slash.
            if (absMapsBasedir.Length > 0 && !absMapsBasedir.EndsWith("/"))
            {
                absMapsBasedir += '/';
            }

            // Always appends a slash. For "C:\Maps" this gives "C:/Maps/", and "C:/Maps/sub/m.map"
            // then becomes "sub/m.map".
            string pathWithSlash = PathSingleton.Instance.MapsBaseDir.Replace('\\', '/') + '/';

            // Test if mapName is absolute and starts with our absolute maps basedir.
            if (relMapName.StartsWith(pathWithSlash))
            {
                // If so, convert the absolute name of the map to be relative to the our maps folder
                mapNameRemote = relMapName.Substring(pathWithSlash.Length);
            }
            // Test if it is absolute at all.
            else if (absMapsBasedir.Length > 0 && relMapName.StartsWith(absMapsBasedir) && relMapName.Length > absMapsBasedir.Length)
            {
                // Reached when MapsBaseDir already ended in a separator, so pathWithSlash had a
                // doubled slash and did not match. With "C:/Maps/" and "C:/Maps/x.map", 8
                // characters are cut, leaving "x.map".
                int removeChars = absMapsBasedir.Length;
                if (absMapsBasedir[absMapsBasedir.Length - 1] != '/')
                    removeChars++;
                mapNameRemote = relMapName.Substring(removeChars);
            }
            else if (Path.IsPathRooted(relMapName))
            {
                // An absolute path outside the maps folder keeps only its file name, so
                // "D:/other/m.map" becomes "Maps/m.map" on the robot.
                mapNameRemote = Path.GetFileName(relMapName);
            }
            else
            {
                // if not, assume it's a filename relative to our maps folder.
                mapNameRemote = relMapName;
            }

            // Putting it all together, the remote file name is "Maps/" + the filename of the file relative to our maps folder.
            string robotTargetFile = "Maps/" + mapNameRemote;

            // The local path is resolved after the remote name is built, so a relative name keeps
            // its subfolders in both places.
            if (!Path.IsPathRooted(mapName))
            {
                mapName = Path.Combine(PathSingleton.Instance.MapsBaseDir, mapName);
            }

            try
            {
                UploadFile(mapName, robotTargetFile, FileTransferMode.Text);
                return true;
            }
            catch (UploadException e)
            {
                log.ErrorFormat("Upload failed: {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Same path rules as UploadMission but under MapsBaseDir and "Maps/".
        /// </summary>
        public bool UploadSimulationMap(string sourceFile, string targetFile)
        {
            if (string.IsNullOrEmpty(sourceFile) || string.IsNullOrEmpty(targetFile))
            {
                log.Error("Could not upload program file, source or target filename is empty");
                return false;
            }

            // If source file has no absolute path
            if (!Path.IsPathRooted(sourceFile))
            {
                // try to find it in the program base path
                sourceFile = Path.Combine(PathSingleton.Instance.MapsBaseDir, sourceFile);
            }


            // all files to upload are specified relative to the robot's installation directory, which already ends with
            // Robot. Hence all files in Robot\Maps should simply be referenced with the beginning 'Maps'.
            string robotTargetFile = "Maps/" + targetFile;

            try
            {
                UploadFile(sourceFile, robotTargetFile, FileTransferMode.Text);
                // The switch command is sent only after UploadFile returns without throwing, and
                // it uses targetFile without the "Maps/" prefix.
                SendCommand("NAVIGATION SwitchSimulationMap " + targetFile);
                return true;
            }
            catch (UploadException e)
            {
                log.ErrorFormat("Upload failed: {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Same path rules as UploadMission but under TracksBaseDir and "Tracks/".
        /// </summary>
        public bool UploadTrack(string sourceFile, string targetFile)
        {
            if (string.IsNullOrEmpty(sourceFile) || string.IsNullOrEmpty(targetFile))
            {
                log.Error("Could not upload Track file, source or target filename is empty");
                return false;
            }

            // If source file has no absolute path
            if (!Path.IsPathRooted(sourceFile))
            {
                // try to find it in the program base path
                sourceFile = Path.Combine(PathSingleton.Instance.TracksBaseDir, sourceFile);
            }


            // all files to upload are specified relative to the robot's installation directory, which already ends with
            // Robot. Hence all files in Robot\Tracks should simply be referenced with the beginning 'Tracks'.
            string robotTargetFile = "Tracks/" + targetFile;

            try
            {
                UploadFile(sourceFile, robotTargetFile, FileTransferMode.Text);
                return true;
            }
            catch (UploadException e)
            {
                log.ErrorFormat("Upload failed: {0}", e.Message);
                return false;
            }
        }

        #endregion

        #region Mission Handling

        /// <summary>
        /// The mission name is appended unquoted after a single space.
        /// </summary>
        public void LoadMission(string missionName)
        {
            SendCommand("CMD LoadMission " + missionName);
        }

        public void RemoveMission()
        {
            SendCommand("CMD DeleteMission");
        }
        #endregion

        #region DownloadHelper

        /// <summary>
        /// Runs on the thread pool and does nothing when mainProgramFile is null or empty. The
        /// local path is resolved against MissionsBaseDir, while the remote path is "Missions/" +
        /// mainProgramFile as given.
        /// </summary>
        public Task DownloadMissionAsync(string mainProgramFile)
        {
            // The worker blocks on DownloadFileAsync(...).Result with a ten-second TimeSpan.
            // Success or failure is only logged, and an exception thrown there faults the returned
            // Task instead of reaching the caller directly.
            return Task.Factory.StartNew(() =>
            {
                string filesToDownloadString = mainProgramFile;

                if (!string.IsNullOrEmpty(filesToDownloadString))
                {
                    

                    // If source file has no absolute path
                    if (!Path.IsPathRooted(filesToDownloadString))
                    {
                        // try to find it in the program base path
                        filesToDownloadString = Path.Combine(PathSingleton.Instance.MissionsBaseDir, filesToDownloadString);
                    }

                    if (string.IsNullOrEmpty(mainProgramFile) || string.IsNullOrEmpty(filesToDownloadString))
                    {
                        log.Error("Could not download program file, source or target filename is empty");
                    }

                    // If source file has no absolute path
                    if (!Path.IsPathRooted(filesToDownloadString))
                    {
                        // try to find it in the program base path
                        filesToDownloadString = Path.Combine(PathSingleton.Instance.MissionsBaseDir, filesToDownloadString);
                    }


                    // all files to download are specified relative to the robot's installation directory, which already ends with
                    // '/Robot/'. Hence all files in Robot/Missions should simply be referenced with the beginning 'Missions'.
                    string robotSourceFile = "Missions/" + mainProgramFile;

                    // Send file transfer request.
                    if (DownloadFileAsync(robotSourceFile, filesToDownloadString, TimeSpan.FromSeconds(10), false, 1).Result)
                    {
                        log.InfoFormat("Downloaded Mission '{0}'!", mainProgramFile);
                    }
                    else
                    {
                        log.ErrorFormat("Failed to download main program '{0}' from robot.", filesToDownloadString);
                    }
                }
            });
        }

        /// <summary>
        /// Same flow as DownloadMissionAsync but with MapsBaseDir locally and "Maps/" on the robot.
        /// RequestSaveMap calls it right after sending the save command.
        /// </summary>
        public Task DownloadMapsAsync(string mapFile)
        {
            return Task.Factory.StartNew(() =>
            {
                string filesToDownloadString = mapFile;

                if (!string.IsNullOrEmpty(filesToDownloadString))
                {
                    // If source file has no absolute path
                    if (!Path.IsPathRooted(filesToDownloadString))
                    {
                        // try to find it in the program base path
                        filesToDownloadString = Path.Combine(PathSingleton.Instance.MapsBaseDir, filesToDownloadString);
                    }

                    if (string.IsNullOrEmpty(mapFile) || string.IsNullOrEmpty(filesToDownloadString))
                    {
                        log.Error("Could not download map file, source or target filename is empty");
                    }


                    // If source file has no absolute path
                    if (!Path.IsPathRooted(filesToDownloadString))
                    {
                        // try to find it in the program base path
                        filesToDownloadString = Path.Combine(PathSingleton.Instance.MapsBaseDir, filesToDownloadString);
                    }


                    // all files to download are specified relative to the robot's installation directory, which already ends with
                    // '/Robot/'. Hence all files in Robot/Maps should simply be referenced with the beginning 'Maps'.
                    string robotSourceFile = "Maps/" + mapFile;

                    // Send file transfer request.
                    if (DownloadFileAsync(robotSourceFile, filesToDownloadString, TimeSpan.FromSeconds(10), false, 1).Result)
                    {
                        log.InfoFormat("Download Map '{0}'!", mapFile);
                    }
                    else
                    {
                        log.ErrorFormat("Failed to download map '{0}' from robot.", filesToDownloadString);
                    }
                }
            });
        }

        #endregion

        /// <summary>
        /// Cuts each framed message from the first start token to the first end token and routes it
        /// by field 2. The first message seen while not connected and not stopping marks the
        /// connection as up. Any exception is logged and ends processing of the rest of msg.
        /// </summary>
        private void ParseString(string msg)
        {
            try
            {
                string msg_rest = msg;
                int numMessagesParsed = 0;
                // Text after the last end token stays in msg_rest, which is a local, and is
                // dropped when the method returns.
                while(msg_rest.Contains(TOKEN_CRIEND))
                {
                    // Runs at most once per connection: IsConnected becomes true, a version query
                    // is sent, and the configuration request starts on a pool thread only when
                    // this instance is the current robot's CYVIREL client.
                    if (!IsConnected && !IsStopRequested)
                    {
                        IsConnected = true;
                        SendCommand("CMD GetVersion");
                        // Pull the controller configuration off the read thread (for the robot's own client, not a connect probe)
                        if (KinematicsManager.Instance.Robot?.CYVIREL == this)
                            Task.Factory.StartNew(RequestConfigurationServices);
                    }
                    // If no start token exists, i_start is -1 and Substring throws, so the error
                    // is logged and the rest of the buffer is skipped.
                    int i_start = msg_rest.IndexOf(TOKEN_CRISTART);
                    int i_end = msg_rest.IndexOf(TOKEN_CRIEND) + TOKEN_CRIEND.Length;
                    int msg_length = i_end - i_start;
                    string msg_parse = msg_rest.Substring(i_start, msg_length);
                    // Removes everything up to the end of this message, including any text before
                    // the start token, so the next pass begins at the following frame.
                    msg_rest = msg_rest.Remove(0, i_end);
                    numMessagesParsed++;

                    //Msg always Cristart, Robotid, Msgtype
                    string[] msgFields = msg_parse.Trim().Split(' ');
                    // A frame with fewer than three fields or a wrong first field ends the whole
                    // method, so later messages in the same buffer are not parsed.
                    if (msgFields.Length < 3 || msgFields[0] != LorviRel.TOKEN_CRISTART)
                    {
                        return;
                    }

                    switch (msgFields[2])
                    {
                        case "APP":
                            this.ParseApp(msg_parse);
                            break;
                        case "AUDIO":
                            this.ParseAudioMessage(msg_parse);
                            break;
                        case "CAMINFO":
                            this.ParseCameraInformation(msg_parse);
                            break;
                        case "CANBridge":
                            this.ParseCANMessage(msg_parse);
                            break;
                        case "CMD":
                            this.ParseCmdMessage(msg_parse);
                            break;
                        case "CMDERROR":
                            this.ParseCmdErrorMessage(msg_parse);
                            break;
                        case "CMDACK":
                            this.ParseCmdAckMessage(msg_parse);
                            break;
                        case "CONFIG":
                            this.ParseConfigurationMessage(msg_parse);
                            break;
                        case "CYCLESTAT":
                            this.ParseCycleStatisticsMessage(msg_parse);
                            break;
                        case "PLTFEXECACK":
                            this.ParsePltfExecAck(msg_parse);
                            break;
                        case "PLTFEXECEND":
                            // Platform execution end only raises MissionCompleted, if anyone has
                            // subscribed.
                            MissionCompleted?.Invoke();
                            break;
                        case "EXECACK":
                        case "EXECEND":
                        case "EXECPAUSE":
                        case "EXECERROR":
                            this.ParseExecMessage(msg_parse);
                            break;
                        case "GRIPPERSTATE":
                            this.ParseGripperState(msg_parse);
                            break;
                        case "INFO":
                            this.ParseInformation(msg_parse);
                            break;
                        case "KINEMATIC":
                            this.ParseKinematic(msg_parse);
                            break;
                        case "LICENSE":
                            this.ParseLicenseMessage(msg_parse);
                            break;
                        case "LOGMSG":
                            this.ParseLogMessage(msg_parse);
                            break;
                        case "MESSAGE":
                            this.ParseMessage(msg_parse);
                            break;
                        case "OPINFO":
                            this.ParseOpInfoMessage(msg_parse);
                            break;
                        case "RUNSTATE":
                            this.ParseRunState(msg_parse);
                            break;
                        case "STATUS":
                            this.ParseStatusString(msg_parse);
                            break;
                        case "USERFRAMES":
                            this.ParseUserFrames(msg_parse);
                            break;
                        case "SENSOR":
                            this.ParseSensorMsg(msg_parse);
                            break;
                        case "NAV":
                            this.ParseNavigationMsg(msg_parse);
                            break;
                        case "VARINFO":
                        case "VARLIST":
                        case "VARIABLES":
                        case "VARERROR":
                            this.ParseVarInformation(msg_parse);
                            break;
                        // Platform pause and error messages are accepted without any action.
                        case "PLTFEXECPAUSE":
                            break;
                        case "PLTFEXECERROR":
                            break;
                        // Unknown types are logged with the full frame, and parsing continues with
                        // the next message.
                        default:
                            log.ErrorFormat("Unknown CYVIREL message: {0}", msg_parse);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // The log shows the whole original buffer, not just the frame that failed.
                log.ErrorFormat("Could not parse CYVIREL message '{0}': {1}", msg, ex.Message);
            }
        }
    }
}
