/*
 * Turns motion, I/O, audio and file requests into space-separated text commands sent through
 * SendCommand, formatting numbers with the invariant culture, and reads joint, I/O, pose and audio
 * state back out of fields of the class. Request-reply operations (kinematic translation, the wave
 * list, command-channel downloads) follow one pattern: reset a shared field, send a command, then
 * poll every 20 ms on a background task until the field is filled in, the connection drops or a
 * timeout passes. Downloads are filled by ParseDownloadFileInit, ParseDownloadFileChunk and
 * ParseDownloadFileFinished, which write into a temp file. MoveDownloadedFileIfDifferent then
 * places that temp file at the target, prompting on the UI thread when an existing, differing file
 * must not be replaced silently. The "Fast" upload and download variants choose a local file copy,
 * SSH, or the command channel, depending on whether the core runs locally and was started here,
 * and on the board type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Text;
using RobotControl.Kinematic;
using RobotControl.DataTypes;
using RobotControl.Utils;
using RobotControl.PkgUserInterface;
using Renci.SshNet;
using System.Security.Cryptography;
using System.Linq;
using OpenTK;
using RobotControl.Hardware;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Diagnostics.Eventing.Reader;
using System.Windows.Markup;
using System.Windows.Threading;
using log4net;
using System.Runtime.Remoting.Messaging;
using System.Threading.Tasks;
using Vector3 = RobotControl.DataTypes.Vector3;

namespace RobotControl.Hardware
{
    public partial class LorviRel : HardwareProtocol, IDisposable
    {
        private void RequestUserFrames()
        {
            // Fire-and-forget request; no reply is awaited here.
            SendCommand("CMD RequestUserFrames");
        }

        public void SetTool(string toolName = "none", bool showButtons = false)
        {
            // The command is space-separated, so a name with a space or tab would split into extra
            // tokens; such names, and null or empty ones, fall back to "none".
            if (string.IsNullOrEmpty(toolName) || toolName.Contains(' ') || toolName.Contains('\t'))
            {
                toolName = "none";
            }

            // Concatenating a bool yields "True" or "False" as the last token.
            SendCommand("CONFIG SetTool " + toolName + " " + showButtons);
        }

        public void SetJogValues(double[] jogv)
        {
            // Copies exactly nine values into jogValues; jogv must hold at least nine entries or
            // indexing throws, and entries past the ninth are ignored.
            for(int i = 0; i < 9; ++i)
            {
                jogValues[i] = jogv[i];
            }
        }

        public void SetToolState(double state)
        {
            // The invariant culture keeps "." as the decimal separator on any locale, so 0.5 is
            // sent as "0.5" and never as "0,5".
            SendCommand("CMD Gripper " + state.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Sets the gripper state; the same command as <see cref="SetToolState"/>.
        /// </summary>
        public void SetGripper(double state) => SetToolState(state);

        public void SetOverride(double ovr)
        {
            // "F1" rounds to one decimal place, so 50 becomes "50.0" and 12.34 becomes "12.3".
            string cmd = "CMD Override " + ovr.ToString("F1", CultureInfo.InvariantCulture);
            SendCommand(cmd);
        }

        public void MoveToJoint(double a1, double a2, double a3, double a4, double a5, double a6, double e1,
             double e2, double e3, double velocity, double acceleration = 40)
        {
            // Values go out as six robot axes, three external axes, velocity and acceleration, in
            // that fixed order, eleven tokens after "Move Joint".
            var ci = CultureInfo.InvariantCulture;
            var cmd = string.Format("CMD Move Joint {0} {1} {2} {3} {4} {5} {6} {7} {8} {9} {10}", a1.ToString(ci),
                a2.ToString(ci), a3.ToString(ci), a4.ToString(ci), a5.ToString(ci), a6.ToString(ci),
                e1.ToString(ci), e2.ToString(ci), e3.ToString(ci),
                velocity.ToString(ci), acceleration.ToString(ci));
            SendCommand(cmd);
        }

        public void MoveToJointRelative(double a1, double a2, double a3, double a4, double a5, double a6, double e1,
             double e2, double e3, double velocity, double acceleration = 40)
        {
            var ci = CultureInfo.InvariantCulture;
            // Same eleven-value layout as MoveToJoint; only the RelativeJoint keyword differs.
            var cmd = string.Format("CMD Move RelativeJoint {0} {1} {2} {3} {4} {5} {6} {7} {8} {9} {10}", a1.ToString(ci),
                a2.ToString(ci), a3.ToString(ci), a4.ToString(ci), a5.ToString(ci), a6.ToString(ci),
                e1.ToString(ci), e2.ToString(ci), e3.ToString(ci),
                velocity.ToString(ci), acceleration.ToString(ci));
            SendCommand(cmd);
        }

        public void MoveToCart(double x, double y, double z, double a, double b, double c, double e1,
             double e2, double e3, double velocity, string frame = null, double acceleration = 40)
        {
            // A null or empty frame falls back to BaseFrame so the frame token is never missing,
            // which would otherwise shift acceleration into its slot.
            if(string.IsNullOrEmpty(frame))
            {
                frame = BaseFrame;
            }

            var ci = CultureInfo.InvariantCulture;
            // The frame name sits between velocity and acceleration, giving twelve tokens after
            // "Move Cart".
            var cmd = string.Format("CMD Move Cart {0} {1} {2} {3} {4} {5} {6} {7} {8} {9} {10} {11}", x.ToString(ci),
                y.ToString(ci), z.ToString(ci), a.ToString(ci), b.ToString(ci), c.ToString(ci),
                e1.ToString(ci), e2.ToString(ci), e3.ToString(ci),
                velocity.ToString(ci), frame, acceleration.ToString(ci));
            SendCommand(cmd);
        }

        public void MoveToRelativeCart(double x, double y, double z, double a, double b, double c, double e1,
             double e2, double e3, double velocity, string frame = null, double acceleration = 40)
        {
            // Same BaseFrame fallback as MoveToCart, keeping the token count fixed.
            if (string.IsNullOrEmpty(frame))
            {
                frame = BaseFrame;
            }

            var ci = CultureInfo.InvariantCulture;
            // Same twelve-value layout as MoveToCart under the RelativeBase keyword.
            var cmd = string.Format("CMD Move RelativeBase {0} {1} {2} {3} {4} {5} {6} {7} {8} {9} {10} {11}", x.ToString(ci),
                y.ToString(ci), z.ToString(ci), a.ToString(ci), b.ToString(ci), c.ToString(ci),
                e1.ToString(ci), e2.ToString(ci), e3.ToString(ci),
                velocity.ToString(ci), frame, acceleration.ToString(ci));
            SendCommand(cmd);
        }

        public void MoveToStop()
        {
            SendCommand("CMD Move Stop");
        }

        public void SetVirtualBox(bool isActive, Vector3 min, Vector3 max)
        {
            // Bounds are interleaved per axis as min.x max.x min.y max.y min.z max.z after the
            // active flag, not grouped as two corners; the format provider applies the invariant
            // culture to every placeholder.
            var cmd = string.Format(CultureInfo.InvariantCulture, "CONFIG SetVBox {0} {1} {2} {3} {4} {5} {6}", isActive, min.x, max.x, min.y, max.y, min.z, max.z);
            SendCommand(cmd);
        }

        /// <summary>
        /// Appends every joint in array order, so the array length sets the token count; the
        /// SendCommand result is returned so the caller can match it against the reply's MessageID.
        /// </summary>
        private int RequestTranslateToCart(double[] joints)
        {
            StringBuilder cmd = new StringBuilder();
            cmd.Append("KINEMATIC TranslateToCart");
            foreach (double d in joints)
            {
                cmd.Append(' ').Append(d.ToString(CultureInfo.InvariantCulture));
            }
            return SendCommand(cmd.ToString());
        }
        private int RequestTranslateToJoint(Vector3 position, Vector3 orientation)
        {
            StringBuilder cmd = new StringBuilder();

            // Position x y z followed by orientation x y z, six values in total.
            cmd.Append("KINEMATIC TranslateToJoint")
                .Append(' ').Append(position.x.ToString(CultureInfo.InvariantCulture))
                .Append(' ').Append(position.y.ToString(CultureInfo.InvariantCulture))
                .Append(' ').Append(position.z.ToString(CultureInfo.InvariantCulture))
                .Append(' ').Append(orientation.x.ToString(CultureInfo.InvariantCulture))
                .Append(' ').Append(orientation.y.ToString(CultureInfo.InvariantCulture))
                .Append(' ').Append(orientation.z.ToString(CultureInfo.InvariantCulture));
            return SendCommand(cmd.ToString());
        }

        /// <summary>
        /// A missing connection is reported as a faulted task rather than a synchronous throw, so
        /// callers see it when awaiting.
        /// </summary>
        public Task<TranslateKinematicResult> TranslateToCartAsync(double[] joints, TimeSpan timeout)
        {
            if(!IsConnected)
            {
                return Task.FromException<TranslateKinematicResult>(new NotConnectedException());
            }

            return Task.Factory.StartNew(() =>
            {
                // Clearing the shared result before sending means anything the loop sees arrived
                // after this point; TranslateToJointAsync uses the same field.
                m_TranslateKinResult = null;
                var requestID = RequestTranslateToCart(joints);

                var start = DateTime.Now;
                var now = start;
                // Polls every 20 ms, leaves as soon as m_TranslateKinResult is non-null, and
                // throws ConnectionLostException if the link drops while waiting.
                while (m_TranslateKinResult == null && (now - start) < timeout)
                {
                    Thread.Sleep(20);
                    now = DateTime.Now;

                    if(!IsConnected)
                    {
                        throw new ConnectionLostException();
                    }
                }

                // A result carrying another request's MessageID counts as no answer, and so does
                // one seen only after the timeout, e.g. a 2 s timeout with now - start at 2.01 s.
                if (m_TranslateKinResult == null || m_TranslateKinResult.MessageID != requestID || (now - start) >= timeout)
                {
                    throw new RequestTimedOutException("TranslateToCart");
                }

                var Result = m_TranslateKinResult;
                return Result;
            });
        }

        /// <summary>
        /// Same request, poll and MessageID check as TranslateToCartAsync, sending a
        /// TranslateToJoint request and sharing m_TranslateKinResult with it.
        /// </summary>
        public Task<TranslateKinematicResult> TranslateToJointAsync(Vector3 position, Vector3 orientation, TimeSpan timeout)
        {
            if (!IsConnected)
            {
                return Task.FromException<TranslateKinematicResult>(new NotConnectedException());
            }

            return Task.Factory.StartNew(() =>
            {
                m_TranslateKinResult = null;
                var requestID = RequestTranslateToJoint(position, orientation);

                var start = DateTime.Now;
                var now = start;
                while (m_TranslateKinResult == null && (now - start) < timeout)
                {
                    Thread.Sleep(20);
                    now = DateTime.Now;

                    if (!IsConnected)
                    {
                        throw new ConnectionLostException();
                    }
                }

                if (m_TranslateKinResult == null || m_TranslateKinResult.MessageID != requestID || (now - start) >= timeout)
                {
                    throw new RequestTimedOutException("TranslateToJoint");
                }

                var Result = m_TranslateKinResult;
                return Result;
            });
        }

        public override void GetJoints(ref double[] jointValues)
        {
            // Zeroing first leaves any slot without a matching axis at 0.0 instead of holding the
            // caller's old values.
            for (int i = 0; i < jointValues.Length; ++i)
            {
                jointValues[i] = 0.0;
            }
            // The axis lists are read only while the modules read lock is held; the finally
            // guarantees the lock is released even if reading throws.
            m_modulesLock.EnterReadLock();
            try
            {
                // Robot axes fill indices from 0, external axes from 6, and both loops skip axes
                // that do not fit; a 9-slot array with six robot and two external axes ends with
                // slot 8 at 0.0.
                for (int i = 0; i < RobotAxesUnsafe.Count; ++i)
                {
                    if (i < jointValues.Length)
                    {
                        jointValues[i] = RobotAxesUnsafe[i].SetPointPosition;
                    }
                }

                for (int i = 0; i < ExternalAxesUnsafe.Count; ++i)
                {
                    if (6 + i < jointValues.Length)
                    {
                        jointValues[6 + i] = ExternalAxesUnsafe[i].SetPointPosition;
                    }
                }
            }
            finally
            {
                m_modulesLock.ExitReadLock();
            }
        }
        public override void GetJointsPlatform(ref double[] platformValues)
        {
            m_modulesLock.EnterReadLock();
            try
            {
                // Unlike GetJoints, the array is not cleared first, so slots beyond the platform
                // axis count keep whatever the caller put there.
                for (int i = 0; i < PlatformAxesUnsafe.Count; ++i)
                {
                    if (i < platformValues.Length)
                    {
                        platformValues[i] = PlatformAxesUnsafe[i].SetPointPosition;
                    }
                }
            }
            finally
            {
                m_modulesLock.ExitReadLock();
            }
        }

        public override void ResetError()
        {
            log.Info("LorviRel: Reset errors");
            this.SendCmdReset();
        }

        public override void EnableMotor(bool enable)
        {
            if (enable)
            {
                log.Info("Enabling motors");
                this.SendCmdEnable();
            }
            else
            {
                log.Info("Disabling motors");
                this.SendCmdDisable();
            }
        }

        public void GetDigitalInputs(ref bool[] inputs)
        {
            for (int i = 0; i < inputs.Length; ++i)
            {
                // Bit i of DigitalInStates gives input i; a state of 5 (binary 101) sets inputs[0]
                // and inputs[2] true and inputs[1] false.
                inputs[i] = ((long)DigitalInStates & ((long)1 << i)) != 0;
            }
        }

        public void GetDigitalOutputs(ref bool[] outputs)
        {
            for (int i = 0; i < outputs.Length; ++i)
            {
                // Same bit-per-index mapping, read from DigitalOutStates.
                outputs[i] = ((long)DigitalOutStates & ((long)1 << i)) != 0;
            }
        }

        public void GetGlobalSignals(ref bool[] signals)
        {
            for (int i = 0; i < signals.Length; ++i)
            {
                // Signals 0 to 63 come from GsigLower; from 64 upwards GsigUpper is used with the
                // index shifted down by 64, so signal 70 reads bit 6 of GsigUpper.
                if (i < 64)
                {
                    signals[i] = ((long)GsigLower & ((long)1 << i)) != 0;
                }
                else
                {
                    signals[i] = ((long)GsigUpper & ((long)1 << (i - 64))) != 0;
                }
            }
        }

        public void SetDigitalOutput(int num, bool state)
        {
            // When disconnected the call returns silently and nothing is queued for later.
            if (!IsConnected)
            {
                return;
            }
            // The state is written as lowercase "true" or "false", unlike the bool concatenation
            // in SetTool.
            string cmd = "CMD DOUT " + num + " " + (state ? "true" : "false");
            SendCommand(cmd);
        }

        public void SetDigitalInput(int num, bool state)
        {
            // Same silent return when disconnected as SetDigitalOutput.
            if (!IsConnected)
            {
                return;
            }
            string cmd = "CMD DIN " + num + " " + (state ? "true" : "false");
            SendCommand(cmd);
        }

        public void SetGlobalSignal(int channel, bool state)
        {
            // Same silent return when disconnected; the channel number is sent as given.
            if(!IsConnected)
            {
                return;
            }
            string cmd = "CMD GSIG " + channel + " " + (state ? "true" : "false");
            SendCommand(cmd);
        }


        public void Wait(int ms)
        {
            // Spins on a Stopwatch instead of sleeping, so the calling thread stays busy for the
            // whole interval; with ms zero or negative the loop body runs once and returns.
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Reset();
            stopwatch.Start();
            TimeSpan elapsed;
            do
            {
                elapsed = stopwatch.Elapsed;
            }
            while (elapsed.TotalMilliseconds < ms);
            stopwatch.Stop();
        }

        public void GetPositionBase(ref Matrix44 mat)
        {
            // Builds a new Matrix44 from pos and replaces the caller's reference rather than
            // writing into the matrix passed in.
            mat = new Matrix44(pos);
        }

        public void GetPositionUser(ref Matrix44 mat)
        {
            // Same replacement of the caller's reference, built from posUser.
            mat = new Matrix44(posUser);
        }

        public void SendSetActive(bool active)
        {
            if (active)
            {
                log.Info("LorviRel: Requesting connection status change to active");
                this.SendCommand("CMD SetActive true");
            }
            else
            {
                log.Info("LorviRel: Requesting connection status change to passive");
                this.SendCommand("CMD SetActive false");
            }
        }

        public void GetPosePlatform(ref Pose pose)
        {
            // Builds a fresh Pose from platformPosition and platformHeading, replacing the
            // caller's reference.
            pose = new Pose(this.platformPosition, platformHeading);
        }

        public void DeleteFile(string file)
        {
            // Windows separators are turned into forward slashes before the path goes into the
            // command.
            file = file.Replace('\\', '/');

            // A space would split the path across command tokens, so such a delete is refused with
            // a logged error instead of being sent.
            if (file.Contains(' '))
            {
                log.ErrorFormat("LorviRel: Could not delete file '{0}': space in path", file);
                return;
            }

            this.SendCommand("CMD DeleteFile " + file);
        }

        public void UploadFile(string sourceFile, string targetFile,
                               FileTransferMode transferMode)
        {
            // A relative source path is resolved against the current directory; a missing file
            // throws before any command is sent.
            sourceFile = System.IO.Path.GetFullPath(sourceFile);
            if (!System.IO.File.Exists(sourceFile))
            {
                throw new UploadSourceDoesNotExistException(sourceFile, targetFile);
            }

            log.InfoFormat("Uploading file '{0}' to '{1}'", sourceFile, targetFile);

            // Text mode sends the line count in UploadFileInit, then one chunk per line with a
            // running index from 0; ReadAllLines drops the line endings.
            if (transferMode == FileTransferMode.Text)
            {
                var lines = System.IO.File.ReadAllLines(sourceFile);

                this.SendCommand(String.Format("CMD UploadFileInit {0} {1}", targetFile, lines.Length));
                int i = 0;
                foreach (var line in lines)
                {
                    this.SendCommand(String.Format("CMD UploadFileChunk {0} {1}", i++, line));
                }
            }
            else
            {
                // Binary mode base64-encodes slices of at most 102400 bytes, and its
                // UploadFileInit carries a third token "1" that text mode omits.
                var data = System.IO.File.ReadAllBytes(sourceFile);

                int chuckSize = 102400;
                // A 250000-byte file gives ceil(2.44) = 3 chunks of 102400, 102400 and 45200
                // bytes; an empty file gives 0 chunks, so only Init and Finish are sent.
                int chunkCount = (int)Math.Ceiling((double)data.Length / chuckSize);

                this.SendCommand(String.Format("CMD UploadFileInit {0} {1} 1", targetFile, chunkCount));

                for (int i = 0; i < chunkCount; ++i)
                {
                    int start = chuckSize * i;
                    int take = Math.Min(chuckSize, data.Length - start);
                    var base64 = System.Convert.ToBase64String(data, start, take);
                    this.SendCommand(String.Format("CMD UploadFileChunk {0} {1}", i, base64));
                }
            }

            // Sent after the last chunk in both modes to close the sequence.
            this.SendCommand("CMD UploadFileFinish");
        }

        public bool UploadFileFast(string sourceFile, string targetFile)
        {
            sourceFile = System.IO.Path.GetFullPath(sourceFile);

            // When the core runs locally and was started here, the file is copied straight into
            // the core's data directory, overwriting any existing copy without a prompt.
            if (this.IsLocalHost && ConnectionSingleton.Instance.IsCoreStartedByUs)
            {
                try
                {
                    // Forward slashes in the target become backslashes so Path.Combine builds a
                    // local Windows path.
                    string targetPath = System.IO.Path.Combine(ConnectionSingleton.DataDirCoreAbsolute, targetFile.Replace('/', '\\'));
                    log.InfoFormat("Uploading file \"{0}\" to \"{1}\" via local copy...", sourceFile, targetPath);
                    System.IO.File.Copy(sourceFile, targetPath, true);
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Could not copy file \"{0}\" to \"{1}\" via local copy: {2}", sourceFile, targetFile, ex.Message);
                    return false;
                }
            }
            else
            {
                // Raspberry and Phytec boards receive the file over SSH under Data/, and the
                // result of the SSH upload is returned as is.
                if (rServices.GetBoardType() == BoardType.Raspberry || rServices.GetBoardType() == BoardType.Phytec)
                {
                    log.InfoFormat("Uploading file \"{0}\" to \"Data/{1}\" via SSH...", sourceFile, targetFile);
                    return rServices.UploadFileToRemoteServer(sourceFile, "Data/" + targetFile, true);
                }
                else
                {
                    // Any other board falls back to the chunked command-channel upload in binary
                    // mode; only UploadException is caught and turned into false.
                    log.InfoFormat("Uploading file \"{0}\" to \"Data/{1}\" via CYVIREL...", sourceFile, targetFile);
                    try
                    {
                        this.UploadFile(sourceFile, targetFile, FileTransferMode.Binary);
                    }
                    catch (UploadException ex)
                    {
                        log.Error(ex.Message);
                        return false;
                    }
                }
            }
            // Reached after a successful local copy or command-channel upload.
            return true;
        }


        /// <summary>
        /// Uses the same three routes as UploadFileFast, but the local and SSH routes go through a
        /// temp file and MoveDownloadedFileIfDifferent so the overwrite rules apply; any exception
        /// is logged unless silent and reported as false.
        /// </summary>
        public bool DownloadFileFast(string remoteFile, string localFile, TimeSpan timeout, bool warnIfExists, bool silent = false, int xferMode = 1)
        {
            try
            {
                // Converts both slash styles to the local separator so the target path is valid on
                // this machine.
                localFile = localFile.Replace('/', System.IO.Path.DirectorySeparatorChar);

                if (this.IsLocalHost && ConnectionSingleton.Instance.IsCoreStartedByUs)
                {
                    string sourcePath = System.IO.Path.Combine(ConnectionSingleton.DataDirCoreAbsolute, remoteFile.Replace('/', '\\'));
                    if (!silent)
                    {
                        log.InfoFormat("Downloading file \"{0}\" to \"{1}\" via local copy...", sourcePath, localFile);
                    }

                    string tmpPath = null;
                    try
                    {
                        // Copying into a temp file first lets MoveDownloadedFileIfDifferent decide
                        // whether and how the target is replaced.
                        tmpPath = System.IO.Path.GetTempFileName();
                        System.IO.File.Copy(sourcePath, tmpPath, true);

                        MoveDownloadedFileIfDifferent(tmpPath, localFile, warnIfExists);
                    }
                    finally
                    {
                        // The temp file is still present only if it was not moved onto the target,
                        // so it is deleted here on success and failure alike.
                        if (!string.IsNullOrEmpty(tmpPath) && System.IO.File.Exists(tmpPath))
                        {
                            System.IO.File.Delete(tmpPath);
                        }
                    }

                    return true;
                }
                else
                {
                    if (rServices.GetBoardType() == BoardType.Raspberry || rServices.GetBoardType() == BoardType.Phytec)
                    {
                        if (!silent)
                        {
                            log.InfoFormat("Downloading file \"Data/{0}\" to \"{1}\" via SSH...", remoteFile, localFile);
                        }

                        string tmpPath = null;
                        try
                        {
                            tmpPath = System.IO.Path.GetTempFileName();

                            // The SSH download writes into the temp file; the target is touched
                            // only when the download reports success.
                            bool result = rServices.DownloadFileFromRemoteServer("Data/" + remoteFile, tmpPath, true, true);

                            if (result)
                                MoveDownloadedFileIfDifferent(tmpPath, localFile, warnIfExists);

                            return result;
                        }
                        finally
                        {
                            if (!string.IsNullOrEmpty(tmpPath) && System.IO.File.Exists(tmpPath))
                            {
                                System.IO.File.Delete(tmpPath);
                            }
                        }
                    }
                    else
                    {
                        // Other boards use the blocking command-channel download, passing timeout,
                        // warnIfExists and xferMode through.
                        return DownloadFile(remoteFile, localFile, timeout, warnIfExists, xferMode);
                    }
                }
            }
            catch (Exception ex)
            {
                if (!silent)
                {
                    log.ErrorFormat("Could not download file \"{0}\" to \"{1}\": {2}", remoteFile, localFile, ex.Message);
                }
                return false;
            }
        }


        /// <summary>
        /// Expects the transfer mode in the fifth space-separated token; with fewer tokens nothing
        /// changes. Create(...).Dispose() leaves an empty temp file for the chunks to append to.
        /// </summary>
        private void ParseDownloadFileInit(string msg)
        {
            try
            {
                string[] token = msg.Split(' ');

                if (token.Length > 4)
                {
                    m_Download.DownloadMode = int.Parse(token[4], CultureInfo.InvariantCulture);
                    System.IO.File.Create(m_Download.DownloadFileName).Dispose();
                }
            }
            catch (Exception ex)
            {
                // A malformed header ends the download at once as failed, with the exception
                // message recorded.
                m_Download.DownloadSuccess = false;
                m_Download.ErrorMessage = ex.Message;
                m_Download.IsDownloadComplete = true;
            }
        }

        /// <summary>
        /// Drops the first countTokens space-separated tokens and returns the trimmed rest; with
        /// fewer than countTokens + 1 tokens it returns "". "a b c d" with 2 gives "c d", and "a b"
        /// with 2 gives "".
        /// </summary>
        private static string RemoveTokens(string tokenSequence, int countTokens)
        {
            string tokens = tokenSequence.Trim();
            int countRemoved = 0;
            while (countRemoved < countTokens)
            {
                var split = tokens.Split(' ');

                if (split.Length > 1)
                {
                    // Trimming after each cut also swallows repeated spaces, so "a  b" loses "a"
                    // and leaves "b".
                    tokens = tokens.Substring(split[0].Length).Trim();
                    ++countRemoved;
                }
                else
                {
                    return "";
                }
            }
            return tokens;
        }



        private void ParseDownloadFileChunk(string msg)
        {
            try
            {
                // The counter is raised before the chunk is checked, so the first chunk must carry
                // number 0, the second number 1, and so on.
                ++m_Download.ChunkCount;

                switch (m_Download.DownloadMode)
                {
                    case 0: // Text
                        {
                            // Text mode takes the payload after five header tokens, strips the
                            // trailing TOKEN_CRIEND marker, and appends it as one line.
                            string message = RemoveTokens(msg, 5);
                            message = message.Substring(0, message.Length - TOKEN_CRIEND.Length).Trim();
                            using (System.IO.StreamWriter sw = System.IO.File.AppendText(this.m_Download.DownloadFileName))
                            {
                                sw.WriteLine(message);
                            }
                        }
                        break;
                    case 1: // Binary
                        {
                            // Binary mode uses the same payload split; the chunk number is the
                            // last header token in front of the payload.
                            string message = RemoveTokens(msg, 5);

                            int chunkNo = -1;
                            // For "t0 t1 t2 t3 7 QUJD" plus the end marker, the prefix before the
                            // payload without its separating space is "t0 t1 t2 t3 7"; its last
                            // space precedes "7", so chunkNo becomes 7.
                            int n = msg.Substring(0, msg.Length - message.Length - 1).LastIndexOf(' ');
                            if (n >= 0)
                            {
                                chunkNo = int.Parse(msg.Substring(n + 1, msg.Length - message.Length - n - 2).Trim());
                            }

                            // An out-of-sequence number flags a missing chunk, but the data is
                            // still appended; ParseDownloadFileFinished and DownloadFileAsync then
                            // report failure.
                            if (chunkNo + 1 != m_Download.ChunkCount)
                            {
                                m_Download.IsMissingChunk = true;
                            }

                            message = message.Substring(0, message.Length - TOKEN_CRIEND.Length).Trim();
                            // Each chunk is decoded on its own and appended as whole bytes, so
                            // chunk boundaries must match base64 block boundaries as the sender
                            // produced them.
                            var data = Convert.FromBase64String(message);

                            using (var stream = System.IO.File.Open(this.m_Download.DownloadFileName, System.IO.FileMode.Append))
                            {
                                stream.Write(data, 0, data.Length);
                                stream.Flush();
                            }
                        }
                        break;
                    default:
                        // Any mode other than 0 or 1 ends up in the catch below.
                        throw new NotSupportedException();
                }
            }
            catch (Exception ex)
            {
                // Any parse, decode or file error marks the download complete and unsuccessful,
                // which ends the wait loop in DownloadFileAsync.
                log.ErrorFormat("Download via CYVIREL failed: {0}", ex.Message);
                m_Download.DownloadSuccess = false;
                m_Download.IsDownloadComplete = true;
            }
        }

        private void ParseDownloadFileFinished()
        {
            // At this point success is decided by chunk ordering alone.
            m_Download.DownloadSuccess = !m_Download.IsMissingChunk;
            m_Download.IsDownloadComplete = true;
        }

        /// <summary>
        /// Requests the mute status and the list of available wave names from the server-
        /// They are updated in the next cycle.
        /// </summary>
        public void RequestAudioStatus()
        {
            SendCommand("AUDIO Status");
        }

        /// <summary>
        /// Updated by ParseAudioMessage from IsMuted replies, together with IsMutedLastReceived.
        /// </summary>
        public bool IsMuted { get; private set; }

        /// <summary>
        /// @returns The list of available waves which can be played. The list may be incomplete or empty if the robot is switched on or did not respond yet.
        /// </summary>
        public IReadOnlyList<string> AudioWaves => this.m_AudioData.Waves;

        private void ParseAudioMessage(string subMsg)
        {
            // Split() without arguments splits on any whitespace; the message type is the fourth
            // token.
            string[] subParts = subMsg.Split();
            if (subParts.Length > 3)
            {
                var subMsgType = subParts[3];
                if (subMsgType == "Waves")
                {
                    ParseWaves(subMsg);
                }
                else if (subMsgType == "IsMuted")
                {
                    // The fifth token is the flag: 1 means muted, any other integer unmuted, and a
                    // non-numeric token makes int.Parse throw.
                    this.IsMuted = int.Parse(subParts[4]) == 1;
                    this.IsMutedLastReceived = DateTime.Now;
                }
            }
        }


        private void ParseWaves(string msg)
        {
            string[] subParts = msg.Split(' ');

            // The list is replaced wholesale; tokens from index 4 up to but excluding the last
            // become names, so "a b c Waves w1 w2 END" yields w1 and w2.
            this.m_AudioData.Waves.Clear();
            for (int i = 4; i < subParts.Length - 1; ++i)
            {
                this.m_AudioData.Waves.Add(subParts[i]);
            }

            // Clearing IsDownloadingWaveList is what ends the polling loop in GetWaveListAsync,
            // with DownloadWasSuccessful set true.
            this.m_AudioData.IsDownloadingWaveList = false;
            this.m_AudioData.DownloadWasSuccessful = true;
        }


        /// <summary>
        /// Downloads the list of available wave files from the core.
        /// The result is update in the Waves list. @see AudioWaves
        /// </summary>
        /// <param name="timeout">Timeout in case the core does not responds.</param>
        /// <returns>True if the list of wave-files was downloaded successfully</returns>
        public Task<bool> GetWaveListAsync(TimeSpan timeout)
        {
            return Task.Factory.StartNew(() =>
            {
                // WaveListMutex lets one wave-list request run at a time; its release sits in the
                // finally below.
                this.m_AudioData.WaveListMutex.WaitOne();

                try
                {
                    log.Info("Downloading list of wave-files...");
                    // DownloadWasSuccessful starts false, so a timeout returns false unless
                    // ParseWaves has set it true in time.
                    this.m_AudioData.IsDownloadingWaveList = true;
                    this.m_AudioData.DownloadWasSuccessful = false;

                    this.SendCommand("AUDIO ListWaves");

                    var start = DateTime.Now;
                    var now = start;
                    // Ends when the flag is cleared, on timeout, or with ConnectionLostException
                    // when disconnected.
                    while (this.m_AudioData.IsDownloadingWaveList && (now - start) < timeout)
                    {
                        Thread.Sleep(20);
                        now = DateTime.Now;

                        if (!IsConnected)
                        {
                            throw new ConnectionLostException();
                        }
                    }
                    log.Info("Finished downloading list of wave-files.");

                    return this.m_AudioData.DownloadWasSuccessful;
                }
                catch (Exception ex)
                {
                    // Every error, including a lost connection, is logged and reported as false
                    // instead of faulting the task.
                    log.Error("Error while downloading list of wave-files: " + ex.Message);
                    return false;
                }
                finally
                {
                    // The flag is cleared even after an error, before the mutex passes to the next
                    // caller.
                    this.m_AudioData.IsDownloadingWaveList = false;
                    this.m_AudioData.WaveListMutex.ReleaseMutex();
                }
            });
        }

        /// <summary>
        /// Blocks until GetWaveListAsync finishes; an AggregateException is unwrapped so its first
        /// inner exception is rethrown.
        /// </summary>
        public bool GetWaveList(TimeSpan timeout)
        {
            try
            {
                var task = this.GetWaveListAsync(timeout);
                task.Wait();
                return task.Result;
            }
            catch (AggregateException ex)
            {
                if (ex.InnerExceptions.Count > 0)
                {
                    throw ex.InnerExceptions[0];
                }
                else if (ex.InnerException != null)
                {
                    throw ex.InnerException;
                }
                else
                {
                    throw ex;
                }
            }
        }

        public void DownloadAudioFiles(string deviceID, TimeSpan timeout, TimeSpan delay)
        {
            // The local audio folder is deleted and recreated, so files from an earlier download
            // do not remain.
            var audioDir = ConnectionManager.GetLocalAudioDir(deviceID, false);
            if (Directory.Exists(audioDir))
            {
                Directory.Delete(audioDir, true);
            }
            Directory.CreateDirectory(audioDir);

            foreach (var wave in this.AudioWaves)
            {
                // "#none" is skipped; every other wave is fetched from Audio/<name>.wav into the
                // fresh folder with warnIfExists false.
                if (wave != "#none")
                {
                    var fileName = wave + ".wav";
                    var strRemote = "Audio/" + fileName;
                    var strLocal = Path.Combine(audioDir, fileName);

                    try
                    {
                        // The returned bool is not checked here; DownloadFileFast logs its own
                        // failures because silent is false, and delay spaces out the requests.
                        this.DownloadFileFast(strRemote, strLocal, timeout, false, false, 1);
                        Thread.Sleep(delay);
                    }
                    catch (Exception ex)
                    {
                        log.WarnFormat("Could not Download file '{0}': {1}", fileName, ex.Message);
                    }
                }
            }
        }

        public void MuteAudio(bool mute)
        {
            if (mute)
            {
                // 1 mutes and 0 unmutes.
                this.SendCommand("AUDIO SetMute 1");
            }
            else
            {
                this.SendCommand("AUDIO SetMute 0");
            }
        }

        public void SyncMapFiles()
        {
            var availableFiles = new List<string>();
            try
            {
                // Without a robot instance no files are listed, but the maps folder is still
                // created below.
                var robot = KinematicsManager.Instance.Robot;
                if(robot != null)
                {
                    // Lists the remote Maps folder with a 5-second limit and keeps the last path
                    // segment of each name ending in ".xml".
                    var task = robot.CYVIREL.ListFilesAsync("Maps", TimeSpan.FromSeconds(5));
                    task.Wait();
                    foreach (var file in task.Result)
                    {
                        var parts = file.Split('/');
                        if (parts.Length > 0)
                        {
                            var fileName = parts[parts.Length - 1];
                            if (fileName.EndsWith(".xml"))
                            {
                                availableFiles.Add(fileName);
                            }
                        }
                    }
                }
            }
            catch(AggregateException ex)
            {
                // A listing failure returns before any folder creation or download; the
                // AggregateException from task.Wait is unwrapped for its message.
                log.WarnFormat("Could not read maps list: {0}", ex.InnerException?.Message ?? "");
                return;
            }
            catch (Exception ex)
            {
                log.WarnFormat("Could not read maps list: {0}", ex.Message);
                return;
            }

            if (!Directory.Exists(PathSingleton.Instance.MapsBaseDir))
            {
                Directory.CreateDirectory(PathSingleton.Instance.MapsBaseDir);
            }

            foreach (var file in availableFiles)
            {
                // Each map is downloaded with a 10-second timeout and warnIfExists true, so a
                // differing local map goes through the overwrite prompt unless the core was
                // started here.
                var localFile = PathSingleton.Instance.MapsBaseDir + '\\' + file;
                var remFile = "Maps/" + file;
                this.DownloadFileFast(remFile, localFile, TimeSpan.FromSeconds(10), true);
            }
        }


        /// <summary>
        /// Download a file from the core into the local filesystem. The returned task completes when the download is complete.
        /// </summary>
        /// <param name="remoteFile">Name of the file on the CORE, relative to the robot-software dir.</param>
        /// <param name="localFile">Target filename. May include folder names.</param>
        /// <param name="timeout">Timeout until download should be aborted.</param>
        /// <param name="warnIfExists">True if a warning/confirmation dialog should be shown when overwriting.</param>
        public Task<bool> DownloadFileAsync(string remoteFile, string localFile, TimeSpan timeout, bool warnIfExists, int xferMode = 1)
        {
            // This check throws synchronously, before any task exists: an absolute path or one
            // containing a drive colon is rejected.
            if(remoteFile.StartsWith("/") || remoteFile.Contains(':'))
            {
                throw new Exception("Can not download file \"" + remoteFile + "\", path must be relative to Data");
            }

            if(!IsConnected)
            {
                // Disconnection, unlike the path check, is reported as a faulted task.
                return Task.FromException<bool>(new NotConnectedException());
            }

            return Task.Factory.StartNew(() =>
            {
                remoteFile = remoteFile.Replace('\\', '/');
                localFile = localFile.Replace('/', '\\');

                string tempFileName = null;
                DownloadData download = null;

                log.InfoFormat("Downloading file \"{0}\" to \"{1}\" via CYVIREL...", remoteFile, localFile);

                try
                {
                    // The upgradeable read lock is held across the whole transfer, and upgradeable
                    // mode admits a single holder, so downloads run one after another.
                    m_DownloadMutex.EnterUpgradeableReadLock();
                    try
                    {
                        log.InfoFormat("Starting download of file \"{0}\" via CYVIREL", remoteFile);

                        tempFileName = System.IO.Path.GetTempFileName();

                        // The write lock covers only publishing the new DownloadData and sending
                        // the request, so RequestID is stored before the lock is released.
                        m_DownloadMutex.EnterWriteLock();
                        try
                        {
                            // The local download keeps the state available after m_Download is
                            // cleared in the finally below.
                            m_Download = download = new DownloadData();
                            m_Download.DownloadFileName = tempFileName;

                            remoteFile = remoteFile.Replace('\\', '/');
                            m_Download.RequestID = this.SendCommand("CMD DownloadFile " + xferMode.ToString(CultureInfo.InvariantCulture) + " " + remoteFile);
                        }
                        finally
                        {
                            m_DownloadMutex.ExitWriteLock();
                        }

                        var start = DateTime.Now;
                        var now = start;
                        // Ends on completion, on IsDownloadFailed, on timeout, or with
                        // ConnectionLostException when disconnected.
                        while (!m_Download.IsDownloadComplete && !m_Download.IsDownloadFailed && (now - start) < timeout)
                        {
                            Thread.Sleep(20);
                            now = DateTime.Now;

                            if(!IsConnected)
                            {
                                throw new ConnectionLostException();
                            }
                        }

                        // Checks run in the order failed, missing chunk, timeout; a download the
                        // chunk parser ended with an error matches none of them and returns false
                        // below without throwing.
                        if (m_Download.IsDownloadFailed)
                        {
                            throw new Exception(m_Download.ErrorMessage);
                        }

                        if (m_Download.IsMissingChunk)
                        {
                            throw new Exception(App.LoadString("LorviRel_DownloadMissingChunk"));
                        }

                        if ((now - start) >= timeout)
                        {
                            throw new RequestTimedOutException("Download");
                        }
                    }
                    finally
                    {
                        // Clearing m_Download while still holding the lock leaves no old download
                        // state for the next request.
                        m_Download = null;
                        m_DownloadMutex.ExitUpgradeableReadLock();
                    }

                    log.InfoFormat("File \"{0}\" downloaded via CYVIREL", remoteFile);

                    // On success the temp file goes to the target through the overwrite rules; the
                    // outer finally deletes it if it was not moved.
                    if (download.DownloadSuccess)
                        MoveDownloadedFileIfDifferent(tempFileName, localFile, warnIfExists);

                    return download.DownloadSuccess;
                }
                finally
                {
                    // Delete temp file
                    if (!string.IsNullOrEmpty(tempFileName) && System.IO.File.Exists(tempFileName))
                    {
                        System.IO.File.Delete(tempFileName);
                    }
                }
            });
        }

        private bool IsFileContentEqual(string file1, string file2)
        {
            return FileComparer.CompareTextFiles(file1, file2, true, true);
        }

        private void MoveDownloadedFileIfDifferent(string sourceFile, string targetFile, bool warnIfExists)
        {
            // No target yet, so the temp file is simply moved there.
            if (!System.IO.File.Exists(targetFile))
            {
                System.IO.File.Move(sourceFile, targetFile);
            }
            else if (!warnIfExists || ConnectionSingleton.Instance.IsCoreStartedByUs)
            {
                // Overwrite without asking when warnings are off or the core was started here; the
                // old target is deleted first because File.Move does not replace an existing file.
                if (System.IO.File.Exists(targetFile))
                {
                    System.IO.File.Delete(targetFile);
                }
                System.IO.File.Move(sourceFile, targetFile);
            }
            else
            {
                try
                {
                    // Claims targetFile in DownloadFilePromtLockedFiles, retrying every 20 ms
                    // while another thread holds the same path, so one prompt per file is open at
                    // a time; the finally blocks release both locks when break leaves the loop.
                    while (true)
                    {
                        DownloadFilePromtLock.EnterUpgradeableReadLock();
                        try
                        {
                            if (!DownloadFilePromtLockedFiles.Contains(targetFile))
                            {
                                DownloadFilePromtLock.EnterWriteLock();
                                try
                                {
                                    this.DownloadFilePromtLockedFiles.Add(targetFile);
                                    break;
                                }
                                finally
                                {
                                    DownloadFilePromtLock.ExitWriteLock();
                                }
                            }
                        }
                        finally
                        {
                            DownloadFilePromtLock.ExitUpgradeableReadLock();
                        }

                        Thread.Sleep(20);
                    }

                    // With identical content nothing is moved, and the temp file is left for the
                    // caller to delete.
                    if (!IsFileContentEqual(sourceFile, targetFile))
                    {
                        // Dispatcher.Invoke runs the prompt on the UI thread and blocks this
                        // worker until it returns.
                        MainWindow.Instance.Dispatcher.Invoke(() => {
                            DownloadFileOverwritePrompt.ShowAndUpdate(sourceFile, targetFile);
                        });
                    }
                }
                finally
                {
                    // The claim is released in every case, including when the comparison or the
                    // prompt throws.
                    DownloadFilePromtLock.EnterWriteLock();
                    try
                    {
                        if (this.DownloadFilePromtLockedFiles.Contains(targetFile))
                        {
                            this.DownloadFilePromtLockedFiles.Remove(targetFile);
                        }
                    }
                    finally
                    {
                        DownloadFilePromtLock.ExitWriteLock();
                    }
                }
            }
        }

        /// <summary>
        /// Blocks until DownloadFileAsync ends and rethrows the first inner exception of an
        /// AggregateException; the synchronous path-check exception from DownloadFileAsync
        /// propagates directly.
        /// </summary>
        public bool DownloadFile(string remoteFile, string localFile, TimeSpan timeout, bool warnIfExists, int xferMode = 1)
        {
            try
            {
                var task = this.DownloadFileAsync(remoteFile, localFile, timeout, warnIfExists, xferMode);
                task.Wait();
                return task.Result;
            }
            catch (AggregateException ex)
            {
                if (ex.InnerExceptions.Count > 0)
                {
                    throw ex.InnerExceptions[0];
                }
                else if(ex.InnerException != null)
                {
                    throw ex.InnerException;
                }
                else
                {
                    throw ex;
                }
            }
        }
    }
}
