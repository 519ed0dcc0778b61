/*
 * Adds program file handling, project configuration, network settings, app management and
 * amplifier firmware parameter backup to the robot protocol class. Each operation sends a text
 * command through SendCommand. Where an answer is needed, a background task clears a shared result
 * field, sends the request and polls that field every 20 ms. The wait ends when the field is
 * filled, the connection drops (ConnectionLostException) or the timeout passes
 * (RequestTimedOutException). Some answers stay cached in fields once received, so later calls
 * return them without asking again. File listings and save acknowledgements are matched to their
 * request by the ID that SendCommand returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Threading;

using log4net;

using RobotControl.DataTypes;
using RobotControl.PkgUserInterface.Message;
using RobotControl.Programs;

namespace RobotControl.Hardware
{
    public partial class LorviRel : HardwareProtocol
    {
        /// <summary>
        /// Request the list of files contained in a remote robot control folder.
        /// </summary>
        /// <param name="remoteFolder">Relative path to robot control folder. All backslashes will be converted to slashes.</param>
        public Task<IReadOnlyList<string>> ListFilesAsync( string remoteFolder, TimeSpan timeout )
        {
            // Fails at once with a faulted task when there is no connection, so no thread is
            // started; callers see NotConnectedException when they await.
            if( !IsConnected )
                return Task.FromException<IReadOnlyList<string>>( new NotConnectedException() );
            // Runs on a thread-pool thread because the wait below blocks with Thread.Sleep between
            // polls.
            return Task<IReadOnlyList<string>>.Factory.StartNew( (Func<IReadOnlyList<string>>) delegate ()
            {
                ListFilesData obj;

                // Sending and registering share one write lock, so no code holding
                // m_ListFilesMutex can see this request ID sent but not yet present in
                // m_ListFilesData.
                m_ListFilesMutex.EnterWriteLock();
                try
                {                
                    // Backslashes become slashes, so a folder given as Programs\Sub goes into the
                    // command text as Programs/Sub.
                    remoteFolder = remoteFolder.Replace( '\\', '/' );
                    // The returned value is the request ID that keys the reply entry; a negative
                    // value is treated as a failed send.
                    int res = SendCommand( "CMD ListFiles " + remoteFolder );
                    if( res < 0 )
                        throw new NotConnectedException();
                    // Dictionary.Add throws on a key already present, so a request ID must not
                    // repeat while an earlier entry with it is still registered.
                    obj = new ListFilesData( res );
                    m_ListFilesData.Add( res, obj );
                }
                finally
                {
                    m_ListFilesMutex.ExitWriteLock();
                }

                try
                {
                    // timeStamp2 stays at the start time while timestamp1 is refreshed on each
                    // pass, so a 1 s timeout allows about 50 polls of 20 ms before giving up.
                    for( DateTime timestamp1 = DateTime.Now, timeStamp2 = timestamp1; timestamp1 - timeStamp2 < timeout; timestamp1 = DateTime.Now )
                    {
                        Thread.Sleep( 20 );
                        m_ListFilesMutex.EnterReadLock();
                        try
                        {
                            // A request marked complete with neither data nor an error message
                            // does not end the loop; polling continues until the timeout.
                            if( obj.IsRequestComplete )
                            {
                                // The list is copied to an array while the read lock is held, so
                                // the caller gets a snapshot that is independent of the shared
                                // object.
                                if( obj.Data != null )
                                    return obj.Data.ToArray();
                                else if( !String.IsNullOrEmpty( obj.ErrorMessage ) )
                                    throw new RequestFailedException( "ListFiles", obj.ErrorMessage );
                            }
                        }
                        finally
                        {
                            m_ListFilesMutex.ExitReadLock();
                        }
                        // Checked after every poll, so a dropped connection ends the wait early
                        // instead of running out the whole timeout.
                        if( !IsConnected )
                            throw new ConnectionLostException();
                    }
                    // Reached only when the time runs out without a result or an error.
                    throw new RequestTimedOutException( "ListFiles" );
                }
                finally
                {
                    // The entry is removed on every exit path (result, error, timeout or lost
                    // connection), so m_ListFilesData does not keep finished requests.
                    m_ListFilesMutex.EnterWriteLock();
                    try
                    {
                        m_ListFilesData.Remove( obj.RequestID );
                    }
                    finally
                    {
                        m_ListFilesMutex.ExitWriteLock();
                    }
                }
            } );
        }

        /// <summary>
        /// Asks for either the position variable names or the number variable names and waits for
        /// them in m_VariableNames; on timeout the task returns null rather than throwing.
        /// </summary>
        public Task<string[]> GetVariableNamesAsync( bool requestPositions, TimeSpan timeout )
        {
            if( !IsConnected )
                return Task.FromException<string[]>( new NotConnectedException() );
            return Task.Factory.StartNew<string[]>( delegate ()
            {
                // The mutex serializes whole requests, so a second caller cannot clear
                // m_VariableNames while the first is still waiting; the reader-writer lock only
                // guards single reads and writes of the field.
                m_VariableNamesMutex.WaitOne();
                try
                {
                    m_VariableNamesLock.EnterWriteLock();
                    try
                    {
                        // Cleared before sending, so a list left over from an earlier request is
                        // not taken as the answer to this one.
                        m_VariableNames = null;
                    }
                    finally
                    {
                        m_VariableNamesLock.ExitWriteLock();
                    }

                    if( requestPositions )
                        SendCommand( "VAR GetPosVariableList" );
                    else
                        SendCommand( "VAR GetNrVariableList" );

                    var startTimestamp = DateTime.Now;
                    bool waiting = true;
                    while( waiting )
                    {
                        Thread.Sleep( 20 );
                        if( !IsConnected )
                            throw new ConnectionLostException();
                        var currentTimestamp = DateTime.Now;
                        m_VariableNamesLock.EnterReadLock();
                        try
                        {
                            // Waiting stops when a list has arrived or the timeout has passed; the
                            // connection check above ends it earlier on a disconnect.
                            waiting = m_VariableNames == null && currentTimestamp - startTimestamp < timeout;
                        }
                        finally
                        {
                            m_VariableNamesLock.ExitReadLock();
                        }
                    }
                    // The value is either the received array or still null after a timeout.
                    return m_VariableNames;
                }
                finally
                {
                    m_VariableNamesMutex.ReleaseMutex();
                }
            } );
        }

        /// <summary>
        /// Upload a program file to the Programs folder of the currently connected robot.
        /// </summary>
        /// <param name="sourceFile">Local file, relative paths are resolved against the local programs folder.</param>
        /// <param name="targetFile">Filename with path relative to the robot Programs folder.</param>
        public void UploadProgram( string sourceFile, string targetFile, FileTransferMode transferMode = FileTransferMode.Text )
        {
            // Empty names are rejected with exceptions that carry both the source and the target
            // name.
            if( string.IsNullOrEmpty( sourceFile ) )
                throw new UploadInvalidSourceFileName( sourceFile, targetFile );
            if( string.IsNullOrEmpty( targetFile ) )
                throw new UploadInvalidTargetFileName( sourceFile, targetFile );

            // A relative source such as Sub\Main becomes ProgramsBaseDir\Sub\Main; GetFullPath
            // then turns it into an absolute path with any .. segments resolved.
            if( !Path.IsPathRooted( sourceFile ) )
                sourceFile = Path.Combine( PathSingleton.Instance.ProgramsBaseDir, sourceFile );
            sourceFile = Path.GetFullPath( sourceFile );

            // The target is always placed under the robot's Programs folder, so Sub/Main is sent
            // as Programs/Sub/Main.
            string remoteFile = "Programs/" + targetFile;
            UploadFile( sourceFile, remoteFile, transferMode );
        }

        /// <summary>
        /// Download a program file from the Programs folder of the currently connected robot.
        /// </summary>
        /// <param name="remoteFile">Filename with path relative to the robot Programs folder.</param>
        /// <param name="localFile">Local file, relative paths are resolved against the local programs folder.</param>
        public Task<bool> DownloadProgramAsync( string remoteFile, string localFile, TimeSpan timeout )
        {
            // Unlike uploads, empty names give a log entry and a completed false result, not an
            // exception.
            if( string.IsNullOrEmpty( remoteFile ) || string.IsNullOrEmpty( localFile ) )
            {
                log.Error( "Could not download program file, source or target filename is empty" );
                return Task.FromResult( false );
            }

            // Relative local paths resolve against ProgramsBaseDir, as they do for uploads.
            if( !Path.IsPathRooted( localFile ) )
                localFile = Path.Combine( PathSingleton.Instance.ProgramsBaseDir, localFile );

            // The remote name gets the Programs/ prefix, mirroring UploadProgram.
            string remotePath = "Programs/" + remoteFile;
            return DownloadFileAsync( remotePath, localFile, timeout, true, 1 );
        }

        /// <summary>
        /// Download a main program and all programs it references from the currently connected robot.
        /// </summary>
        public Task DownloadProgramWithSubprogramsAsync( string mainProgramFile, bool copyPathFiles )
        {
            // The whole sequence runs on one worker thread and blocks on each download's Result in
            // turn, so the files are fetched one after another.
            return Task.Factory.StartNew( delegate ()
            {
                // Files already in downloadedFiles are skipped in the loop below. The main
                // program's local path is added first, so a subprogram list that names the main
                // file again does not fetch it twice.
                HashSet<string> downloadedFiles = new HashSet<string>();
                string mainFile = mainProgramFile;
                // An empty name ends the task quietly, without an exception.
                if( string.IsNullOrEmpty( mainFile ) )
                    return;

                if( !Path.IsPathRooted( mainFile ) )
                    mainFile = Path.Combine( PathSingleton.Instance.ProgramsBaseDir, mainFile );

                // The main program comes first because its local copy is what GetAllSubprograms
                // reads to find the referenced files. If it fails, nothing else is downloaded.
                if( !DownloadProgramAsync( mainProgramFile, mainFile, TimeSpan.FromSeconds( 10 ) ).Result )
                {
                    log.ErrorFormat( "Failed to download main program '{0}' from robot.", mainFile );
                    return;
                }

                log.InfoFormat( "Successfully downloaded main program '{0}' from robot", mainFile );
                downloadedFiles.Add( mainFile );

                HashSet<string> subprograms;
                HashSet<string> pathFiles;
                // Fills two sets, the referenced subprograms and the referenced path files, from
                // the main program just written to disk.
                ProgramHelper.GetAllSubprograms( mainFile, out subprograms, out pathFiles );
                if( copyPathFiles )
                    subprograms.UnionWith( pathFiles );

                foreach( string subprogram in subprograms )
                {
                    if( downloadedFiles.Contains( subprogram ) )
                        continue;

                    // Subprogram entries are local paths. MakeProgramFileRelative turns them into
                    // names relative to Data/Programs/, which DownloadProgramAsync prefixes with
                    // Programs/ for the robot, while the file is written back to the same local
                    // path.
                    string relativeFile = ProgramHelper.MakeProgramFileRelative( subprogram, "Data/Programs/" );
                    // Each download may wait up to 10 s. A failure is only logged and the loop
                    // moves on to the next file.
                    if( DownloadProgramAsync( relativeFile, subprogram, TimeSpan.FromSeconds( 10 ) ).Result )
                    {
                        log.InfoFormat( "Successfully downloaded program '{0}' from robot.", relativeFile );
                        downloadedFiles.Add( relativeFile );
                    }
                    else
                        log.ErrorFormat( "Failed to download program '{0}' from robot.", relativeFile );
                }
            } );
        }

        /// <summary>
        /// Upload several program files, keys are the local files and values the remote files.
        /// </summary>
        public void UploadPrograms( Dictionary<string, string> filenames )
        {
            // Uploads run one after another in dictionary order; an exception from one upload
            // stops the ones that follow.
            foreach( KeyValuePair<string, string> entry in filenames )
                UploadProgram( entry.Key, entry.Value, FileTransferMode.Text );
        }

        /// <summary>
        /// Load a program on the currently connected robot over CYVIREL interface.
        /// </summary>
        /// <param name="programName">Filename with path relative to the robot Programs folder.</param>
        public bool LoadProgram(string programName, bool showErrorDialog)
        {
            // An empty name is logged and, on request, shown in a dialog; no command is sent.
            if( string.IsNullOrEmpty( programName ) )
            {
                log.Error( "Could not load program file, filename is empty" );
                if( showErrorDialog )
                    RobotControl.PkgUserInterface.Message.MessageDialog.ShowError( App.LoadString( "LorviRel_LoadProgram_Empty" ), App.LoadString( "LorviRel_LoadProgram_Title" ) );
                return false;
            }

            // The name is appended unquoted to a space-separated command line, so a name
            // containing a space is refused.
            if ( programName.Contains(" ") )
            {
                log.ErrorFormat( "Could not load program file '{0}', invalid character", programName );
                if( showErrorDialog )
                    RobotControl.PkgUserInterface.Message.MessageDialog.ShowError( App.LoadString( "LorviRel_LoadProgram_InvalidChar", programName ), App.LoadString( "LorviRel_LoadProgram_Title" ) );
                return false;
            }

            log.InfoFormat( "Loading program '{0}'...", programName );
            // True only means the command was sent. Whether the robot actually loaded the program
            // is not awaited, and the SendCommand result is not checked.
            SendCommand( "CMD LoadProgram " + programName );
            return true;            
        }

        /// <summary>
        /// Send a logic program to the currently connected robot over CYVIREL interface.
        /// </summary>         
        /// <param name="programName">Filename with path relative to the Logics folder.</param>
        public bool LoadLogicProgram(string programName)
       { 
            // Same checks as LoadProgram, but failures are only logged, with no dialog.
            if (string.IsNullOrEmpty(programName))
            {
                log.Error("Could not load logic program, file filename is empty");
                return false;
            }

            if ( programName.Contains(" ") )
            {
                log.ErrorFormat( "Can not load logic program file '{0}', invalid character", programName );
                return false;
            }

            log.InfoFormat( "Loading logic program '{0}' to robot control", programName );
            // As with LoadProgram, the return value reports that the command was sent, not that
            // the robot accepted it.
            SendCommand( "CMD LoadLogicProgram " + programName );
            return true;
        }

        public void DeleteProgramFile( string fn )
        {
            // The name is sent as given, with no empty or space check and no wait for a reply.
            string args = "CMD DeleteProgramFromFileSystem " + fn;
            SendCommand( args );
        }

        private void RequestProjectConfigInfo()
        {
            // Only sends the request; GetProjectConfigInfoAsync waits for the answer to appear in
            // m_ProjectConfigInfo.
            SendCommand( "INFO GetProjectInfo" );
        }

        public void SetProjectConfigInfo(string robotName, string configAuthor)
        {
            // Both values pass through StringUtils.EscapeBackslash and are wrapped in double
            // quotes, so a robot name with spaces stays one argument.
            SendCommand( String.Format( "INFO SetProjectInfo \"{0}\" \"{1}\"", StringUtils.EscapeBackslash( robotName ), StringUtils.EscapeBackslash( configAuthor ) ) );     
        }
        public Task<GeneralProjectConfigInfo> GetProjectConfigInfoAsync( TimeSpan timeout )
        {
            if( !IsConnected )
                return Task.FromException<GeneralProjectConfigInfo>( new NotConnectedException() );
            return Task<GeneralProjectConfigInfo>.Factory.StartNew( (Func<GeneralProjectConfigInfo>) delegate ()
            {
                // Cleared before the request, so only a reply stored after this point ends the
                // wait.
                m_ProjectConfigInfo = null;
                RequestProjectConfigInfo();

                var currentTimestamp = DateTime.Now;
                var startTimestamp = currentTimestamp;
                while( m_ProjectConfigInfo == null && currentTimestamp - startTimestamp < timeout )
                {
                    Thread.Sleep( 20 );
                    if( !IsConnected )
                        throw new ConnectionLostException();
                    currentTimestamp = DateTime.Now;
                }
                // Throws when no info arrived, and also when the last check found the time already
                // used up.
                if( m_ProjectConfigInfo == null || currentTimestamp - startTimestamp >= timeout )
                    throw new RequestTimedOutException( "ProjectInfo" );
                return m_ProjectConfigInfo;
            } );
        }

        public int RequestSaveConfig()
        {
            // Returns the command ID that SaveConfigAsync uses to find the acknowledgement; a
            // negative value means the send failed.
            return SendCommand("CMD SaveConfig");
        }

        public void SetViewportCamera(float xPos, float yPos, float zPos, double yRot, double zRot, double pivotDistance)
        {
            // Invariant culture fixes the decimal separator, so 1.5 is sent as 1.5 and not as 1,5
            // on a system with a German locale.
            CultureInfo invariant = CultureInfo.InvariantCulture;

            // The three positions are floats and the two rotations and the pivot distance are
            // doubles; all six are sent space-separated in this order.
            string data = String.Format("CONFIG SetView {0} {1} {2} {3} {4} {5}", xPos.ToString(invariant), yPos.ToString(invariant), zPos.ToString(invariant), 
                yRot.ToString(invariant), zRot.ToString(invariant), pivotDistance.ToString(invariant));
            SendCommand(data);
        }

        public Task SaveConfigAsync( TimeSpan timeout )
        {
            if( !IsConnected )
                return Task.FromException( new NotConnectedException() );
            return Task.Factory.StartNew( (Action) delegate ()
            {
                // The start time is taken before sending, so only an acknowledgement stamped later
                // than this counts. An older entry stored under the same ID from an earlier save
                // is ignored.
                DateTime initialTimestamp = DateTime.Now;
                DateTime currentTimestamp = initialTimestamp;

                // A negative ID means the request never went out, so there is nothing to wait for.
                int res = RequestSaveConfig();
                if( res < 0 )
                    throw new Exception( "Failed to send SaveConfig request" );
                // Waits until CmdAcknowledgements holds an entry for this ID that is newer than
                // the start time, or until the timeout passes.
                while( ( !CmdAcknowledgements.ContainsKey( res ) || !( CmdAcknowledgements[res].m_timestamp > initialTimestamp ) ) && currentTimestamp - initialTimestamp < timeout )
                {
                    Thread.Sleep(20);
                    if( !IsConnected )
                        throw new ConnectionLostException();
                    currentTimestamp = DateTime.Now;
                }
                if( !CmdAcknowledgements.ContainsKey( res ) || !( CmdAcknowledgements[res].m_timestamp > initialTimestamp ))
                    throw new RequestTimedOutException( "SaveConfig" );
                // An acknowledgement that reports failure becomes an exception carrying the
                // robot's error text.
                if( !CmdAcknowledgements[res].m_success )
                    throw new Exception( CmdAcknowledgements[res].m_errorMessage );
                return;
            } );
        }
        public Task<Tuple<int,int>> GetEmbeddedConfiguratorVersionAsync( TimeSpan timeout )
        {
            // Once m_embeddedConfiguratorFound is set, the stored major and minor version are
            // returned at once, without a new request.
            if( !IsConnected )
                return Task.FromException<Tuple<int,int>>( new NotConnectedException() );
            else if( m_embeddedConfiguratorFound != null )
                return Task.FromResult(new Tuple<int,int>(m_embeddedConfiguratorVersionMajor, m_embeddedConfiguratorVersionMinor));
            return Task.Factory.StartNew( (Func<Tuple<int,int>>) delegate ()
            {
                SendCommand( "CONFIG GetEmbeddedConfiguratorVersion" );

                var currentTimestamp = DateTime.Now;
                var startTimestamp = currentTimestamp;
                // The timeout is checked at the top of each pass, before sleeping. With a zero
                // timeout, 0 > 0 is false on the first pass, so at least one 20 ms poll happens.
                while( m_embeddedConfiguratorFound == null )
                {
                    if( currentTimestamp - startTimestamp > timeout )
                        throw new RequestTimedOutException( "GetEmbeddedConfiguratorVersion" );
                    Thread.Sleep( 20 );
                    if( !IsConnected )
                        throw new ConnectionLostException();
                    currentTimestamp = DateTime.Now;
                }
                return new Tuple<int,int>(m_embeddedConfiguratorVersionMajor, m_embeddedConfiguratorVersionMinor);
            });
        }
        public Task<Tuple<bool,string>> IsWiFiConfigSupportedAsync( TimeSpan timeout )
        {
            // The support flag and its error message are cached. Once the flag is non-null, later
            // calls reuse it without asking the robot again.
            if( !IsConnected )
                return Task.FromException<Tuple<bool,string>>( new NotConnectedException() );
            else if( m_isWiFiConfigSupported != null )
                return Task.FromResult(new Tuple<bool,string>( (bool)m_isWiFiConfigSupported, m_isWiFiConfigSupportedErrorMsg ));
            return Task.Factory.StartNew( (Func<Tuple<bool,string>>) delegate ()
            {
                SendCommand( "CONFIG IsWiFiConfigSupported" );

                var currentTimestamp = DateTime.Now;
                var startTimestamp = currentTimestamp;
                // Same wait pattern as the configurator version: the timeout check comes before
                // each sleep, and the flag is not reset before sending.
                while( m_isWiFiConfigSupported == null )
                {
                    if( currentTimestamp - startTimestamp > timeout )
                        throw new RequestTimedOutException( "IsWiFiConfigSupported" );
                    Thread.Sleep( 20 );
                    if( !IsConnected )
                        throw new ConnectionLostException();
                    currentTimestamp = DateTime.Now;
                }
                return new Tuple<bool,string>( (bool)m_isWiFiConfigSupported, m_isWiFiConfigSupportedErrorMsg );
            });
        }
        public Task<Tuple<bool,string>> IsEthernetConfigSupportedAsync( TimeSpan timeout )
        {
            // Same caching as the WiFi support check, kept in the separate Ethernet fields.
            if (!IsConnected)
                return Task.FromException<Tuple<bool,string>>(new NotConnectedException());
            else if (m_isEthernetConfigSupported != null)
                return Task.FromResult(new Tuple<bool,string>( (bool)m_isEthernetConfigSupported, m_isEthernetConfigSupportedErrorMsg ));
            return Task.Factory.StartNew((Func<Tuple<bool,string>>)delegate ()
            {
                SendCommand("CONFIG IsEthernetConfigSupported");

                var currentTimestamp = DateTime.Now;
                var startTimestamp = currentTimestamp;
                while (m_isEthernetConfigSupported == null)
                {
                    if (currentTimestamp - startTimestamp > timeout)
                        throw new RequestTimedOutException("IsEthernetConfigSupported");
                    Thread.Sleep(20);
                    if (!IsConnected)
                        throw new ConnectionLostException();
                    currentTimestamp = DateTime.Now;
                }
                return new Tuple<bool,string>( (bool)m_isEthernetConfigSupported, m_isEthernetConfigSupportedErrorMsg );
            });
        }

        public Task<WiFiStatus> GetWiFiStatusAsync( TimeSpan timeout )
        {
            if (!IsConnected)
                return Task.FromException<WiFiStatus>(new NotConnectedException());
            return Task.Factory.StartNew((Func<WiFiStatus>) delegate ()
            {
                // Unlike the support checks, WiFiState is cleared on every call, so each call asks
                // the robot again for the current status.
                WiFiState = null;
                SendCommand("CONFIG GetWiFiStatus");

                var currentTimestamp = DateTime.Now;
                var startTimestamp = currentTimestamp;
                while (WiFiState == null)
                {
                    if (currentTimestamp - startTimestamp > timeout)
                        throw new RequestTimedOutException("GetWiFiStatus");
                    Thread.Sleep(20);
                    if (!IsConnected)
                        throw new ConnectionLostException();
                    currentTimestamp = DateTime.Now;
                }
                return (WiFiStatus)WiFiState;
            });
        }

        public Task<StaticIPConfig> GetStaticIPConfigAsync( TimeSpan timeout )
        {
            if (!IsConnected)
                return Task.FromException<StaticIPConfig>(new NotConnectedException());
            return Task.Factory.StartNew((Func<StaticIPConfig>)delegate()
            {
                // Cleared on every call, like WiFiState, so the answer always reflects a reply to
                // this request.
                StaticIPConfiguration = null;
                SendCommand("CONFIG GetStaticIPConfiguration");

                var currentTimestamp = DateTime.Now;
                var startTimestamp = currentTimestamp;
                while (StaticIPConfiguration == null)
                {
                    if (currentTimestamp - startTimestamp > timeout)
                        throw new RequestTimedOutException("GetStaticIPConfiguration");
                    Thread.Sleep(20);
                    if (!IsConnected)
                        throw new ConnectionLostException();
                    currentTimestamp = DateTime.Now;
                }
                return (StaticIPConfig)StaticIPConfiguration;
            });
        }

        // can send a command to update app list, result will come async
        public void RequestAppList()
        {
            SendCommand("APP List");
        }

        // sends command to backup app, result will come async
        private void RequestAppBackup(string appName)
        {
            // The app name is placed between APP and the action word without quoting.
            SendCommand( "APP " + appName + " Backup" );
        }

        public void SendAppSplitScreen(string appName, bool splitScreen)
        {
            // bool.ToString yields True or False, and that form is what goes into the command.
            SendCommand( "APP " + appName + " SplitScreen " + splitScreen.ToString() );
        }

        public Task GetAppBackupAsync( string appName, string targetZipFile, TimeSpan timeout)
        {
            if (!IsConnected)
                return Task.FromException(new NotConnectedException());
            return Task.Factory.StartNew(delegate ()
            {
                // Cleared before the request, so only a reply stored after this point ends the
                // wait.
                m_AppBackup = null;
                RequestAppBackup(appName);

                var currentTimestamp = DateTime.Now;
                var startTimestamp = currentTimestamp;
                while( m_AppBackup == null && currentTimestamp - startTimestamp < timeout )
                {
                    Thread.Sleep(20);
                    if (!IsConnected)
                        throw new ConnectionLostException();
                    currentTimestamp = DateTime.Now;
                }
                if( m_AppBackup == null || currentTimestamp - startTimestamp >= timeout )
                    throw new RequestTimedOutException( "APP Backup" );
                // m_AppBackup holds one reply regardless of which app it is for, so a reply for
                // another app is rejected instead of being downloaded.
                if( m_AppBackup.m_appName != appName )
                    throw new Exception( App.LoadString( "LorviRel_AppBackupWrongApp" ) );
                // A reply that reports failure becomes an exception carrying the robot's error
                // text.
                if( !m_AppBackup.IsSuccess )
                    throw new Exception( m_AppBackup.m_errorMessage );
                // The zip named in the reply is then fetched with the same timeout, so the whole
                // call can take up to about twice the timeout.
                if( !DownloadFileFast( m_AppBackup.m_zipFile, targetZipFile, timeout, false ) )
                    throw new Exception( App.LoadString( "LorviRel_FileDownloadFailed", m_AppBackup.m_zipFile ) );
            } );
        }

        // sends command to install app, async answer with command APP InstallFeedback
        public bool SendAppInstall(string file)
        {
            try
            {
                // A new GUID name for each upload keeps packages in Apps/Temp from overwriting
                // each other, for example when the same zip is sent twice.
                string filename = Guid.NewGuid() + ".zip";
                // Any exception from the upload or the send ends in the catch below, which turns
                // it into a logged false result.
                bool success = UploadFileFast(file, "Apps/Temp/" + filename);
                if( success )
                    SendCommand("APP Install Apps/Temp/" + filename);
                else
                {
                    log.ErrorFormat("Failed to send app installation package to robot control");
                    return false;
                }
            }
            catch (Exception err)
            {
                log.ErrorFormat("Failed to send app install command to robot control: {0}", err.Message);
                return false;
            }
            return true;
        }

        // sends command to update app, async answer with command APP InstallFeedback
        public bool SendAppUpdate(string file)
        {
            try
            {
                // Same upload as SendAppInstall; only the command word Update differs.
                string filename = Guid.NewGuid() + ".zip";
                bool success = UploadFileFast(file, "Apps/Temp/" + filename);
                if( success )
                    SendCommand("APP Update Apps/Temp/" + filename);
                else
                {
                    log.ErrorFormat("Failed to send app update package to robot control");
                    return false;
                }
            }
            catch (Exception err)
            {
                log.ErrorFormat("Failed to send app update command to robot control: {0}", err.Message);
                return false;
            }
            return true;
        }

        // starts install or update and waits for it to finish (or fail)
        public Task<AppInstallFeedback> InstallAppAsync(string file, TimeSpan timeout, bool update = false)
        {
            // Installing and updating need an active connection, not just a connected one; a
            // passive connection fails before anything is uploaded.
            if (!IsConnected)
                return Task.FromException<AppInstallFeedback>(new NotConnectedException());
            else if (!IsConnectionActive)
                return Task.FromException<AppInstallFeedback>(new Exception(App.LoadString("CYVIRELException_ConnectionPassive")));
            return Task.Factory.StartNew<AppInstallFeedback>(delegate ()
            {
                // Cleared before the upload, so only feedback arriving for this install ends the
                // wait.
                m_AppInstallFeedback = null;
                bool success;
                if (update) success = SendAppUpdate(file);
                else success = SendAppInstall(file);
                // A false result means the package upload or the command send failed, and it
                // becomes an exception here.
                if( !success )
                    throw new Exception( App.LoadString( "LorviRel_AppInstallSendZipFailed" ) );

                var currentTimestamp = DateTime.Now;
                var startTimestamp = currentTimestamp;
                while (m_AppInstallFeedback == null && currentTimestamp - startTimestamp < timeout)
                {
                    Thread.Sleep(20);
                    if (!IsConnected)
                        throw new ConnectionLostException();
                    currentTimestamp = DateTime.Now;
                }
                // Feedback is returned as received, including one that reports a failed install;
                // only a missing reply is turned into a timeout.
                if( m_AppInstallFeedback == null || currentTimestamp - startTimestamp >= timeout )
                    throw new RequestTimedOutException( "APP " + ( update ? "Update" : "Install" ) );
                return m_AppInstallFeedback;
            } );
        }

        // starts update and waits for install to finish (or fail)
        public Task<AppInstallFeedback> UpdateAppAsync(string file, TimeSpan timeout)
        {
            // Same flow as an install, with the Update command word.
            return InstallAppAsync(file, timeout, true);
        }

        public void SendAppEnable(string appName, bool enabled)
        {
            // The app name is sent as given; unlike SendAppRemove, there is no space check here.
            SendCommand("APP " + appName + (enabled ? " Enable" : " Disable"));
        }

        public void SendAppRemove(string appName)
        {
            // A name containing a space is dropped silently: nothing is sent and nothing is
            // logged.
            if( !appName.Contains(' ') )
                SendCommand("APP " + appName + " Remove");
        }

        public Task<List<AppStatus>> GetAppListAsync(TimeSpan timeout)
        {
            if (!IsConnected)
                return Task.FromException<List<AppStatus>>(new NotConnectedException());
            return Task.Factory.StartNew<List<AppStatus>>(delegate () 
            {
                // Cleared before the request, so the wait ends only on a list received after this
                // call.
                AppStatusList = null;
                RequestAppList();

                var currentTimestamp = DateTime.Now;
                var startTimestamp = currentTimestamp;
                while (AppStatusList == null && currentTimestamp - startTimestamp < timeout)
                {
                    Thread.Sleep(20);
                    if (!IsConnected)
                        throw new ConnectionLostException();
                    currentTimestamp = DateTime.Now;
                }
                if (AppStatusList == null || currentTimestamp - startTimestamp >= timeout)
                    throw new RequestTimedOutException( "APP List" );
                return AppStatusList;
            } );
        }

        private void EnableCanBridge()
        {
            log.Info("Enabling CAN bridge...");
            // Switched on and off around module access in GetFirmwareParameters.
            SendCommand( "CANBridge SwitchOn" );
        }

        private void DisableCanBridge()
        {
            log.Info("Disabling CAN bridge...");
            SendCommand( "CANBridge SwitchOff" );
        }

        /// <summary>
        /// Reads the amplifier parameters of all axes over the CAN bridge and writes them to a
        /// file. Returns the written path, or ERROR on failure or incomplete read; the parameters
        /// out value is assigned on every path.
        /// </summary>
        public override string GetFirmwareParameters( string file, bool flagMsgBox, out RobotControl.Hardware.AmpParameter.AmpParameterSet[] parameters )
        {
            if (!IsConnected)
            {
                string msg = App.LoadString("LorviRel_GetAmpParameterNotConnectedMsg");
                string msgTitle = App.LoadString("LorviRel_ConnErrorTitle");
                log.Error("Can not read firmware parameters when not connected!");
                MessageDialog.ShowError(msg, msgTitle);
                // With no connection, no request is made: an empty array and ERROR are returned
                // after the dialog.
                parameters = new AmpParameter.AmpParameterSet[0];
                return "ERROR";
            }
            else
            {
                log.Info("");
                log.Info("LorviRel: Creating backup of firmware parameters...");
                bool isComplete = true;
                try
                {
                    // An empty axis list throws inside the try, so the error path and the finally
                    // that switches the bridge off still run, even though the bridge was never
                    // switched on.
                    List<AxisModule> axes = AllAxes;
                    if( axes.Count == 0 )
                        throw new Exception( App.LoadString( "LorviRel_GetAmpParameterNoModules" ) );

                    // The wait cursor is pushed here and popped in the finally, so it is restored
                    // even when reading fails.
                    MainWindow.Instance.PushCursorWait();
                    try
                    {
                        EnableCanBridge();
                        log.Info("Testing connection to modules...");
                        bool anySuccessful = false;
                        // Modules are tried in order until one answers, and one answer is enough
                        // to proceed. Modules that fail before it are logged with their ID in
                        // two-digit hex, for example 0x0A.
                        foreach (AxisModule module in axes)
                        {
                            if (TestCANModuleConnection(module.MessageID) == false)
                                log.Error(App.LoadString("LorviRel_GetAmpParameterNoResponse", "0x" + module.MessageID.ToString("X2")));
                            else
                            {
                                anySuccessful = true;
                                break;
                            }
                        }
                        if( !anySuccessful )
                            throw new Exception( App.LoadString( "LorviRel_GetAmpParameterNoResponse_Any" ) );

                        bool isIncomplete;
                        // isIncomplete reports that not every joint delivered its parameters; the
                        // sets that were read are still written to the file.
                        parameters = AmpParameter.ParameterInterface.ReadFromJoints( this, axes.ToArray(), out isIncomplete );
                        isComplete = !isIncomplete;
                        // WriteToFile takes file by ref and may change it, so the logged and
                        // returned path is the one actually written.
                        int setsWritten = AmpParameter.ParameterInterface.WriteToFile(ref file, parameters, isIncomplete);
                        log.InfoFormat( "Parameter file with {0} sets written to {1}", setsWritten, file );
                    }
                    finally
                    {
                        MainWindow.Instance.PopCursor();
                    }
                }
                catch (Exception err)
                {
                    // Any failure is logged, reported through OnParameterFileError and a dialog,
                    // and returns ERROR with an empty array, discarding any sets already read.
                    string msg = App.LoadString("LorviRel_GetAmpParameterReadErrorMsg") + " " + err.Message;
                    log.Error(msg);
                    OnParameterFileError(file, err.Message);
                    MessageDialog.ShowError(msg);
                    file = "ERROR";
                    parameters = new AmpParameter.AmpParameterSet[0];
                    return file;
                }
                finally
                {
                    // Runs after both success and failure, so the bridge is switched off before
                    // any dialog below is shown.
                    DisableCanBridge();
                }
                // An incomplete read still shows the folder of the written file and raises
                // OnParameterFileWritten, but the caller receives ERROR instead of the path.
                if( !isComplete )
                {
                    string msg = App.LoadString( "LorviRel_GetAmpParameterIncompleteMsg" );
                    string msgTitle = App.LoadString( "LorviRel_GetAmpParameterIncompleteTitle" );
                    log.Error( msg );
                    msg += Environment.NewLine;
                    msg += file;
                    RobotControl.PkgUserInterface.DirectoryMessageDialog.ShowDialog( msg, msgTitle, Path.GetDirectoryName( file ) );
                    OnParameterFileWritten( file );
                    file = "ERROR";
                }
                else if( flagMsgBox )
                {
                    string msg = App.LoadString( "LorviRel_GetAmpParameterSuccessMsg" );
                    string msgTitle = App.LoadString( "LorviRel_GetAmpParameterSuccessTitle" );
                    log.Info( msg );
                    msg += Environment.NewLine;
                    msg += file;
                    RobotControl.PkgUserInterface.DirectoryMessageDialog.ShowDialog( msg, msgTitle, Path.GetDirectoryName( file ) );
                    OnParameterFileWritten( file );
                }
                return file;
            }
        }

        public override void SetFirmwareParameters( string file )
        {
            log.Info("");
            log.InfoFormat( "Setting new firmware parameters from file {0}", file );
            // Parameter sets come from the file; the overload below writes them to the modules and
            // reports the affected axes in axisString.
            AmpParameter.AmpParameterSet[] parameters = AmpParameter.ParameterInterface.ReadFromFile( file );
            log.InfoFormat("{0} parameter sets read from file '{1}'", parameters.Length, file);
            string axisString;
            // When the overload returns false, this method shows nothing and writes no update log.
            if (SetFirmwareParameters(parameters, out axisString))
            {
                string logtxt = string.Format("Updating firmware parameters from file '{0}', axes: ", file);
                // Each set's CAN ID is added in two-digit hex, so IDs 1 and 26 give axes:  0x01
                // 0x1A in the update log.
                foreach (var p in parameters)
                    logtxt += " 0x" + p.canId.ToString("X2");
                rServices.WriteUpdateLog(logtxt);
                string msg =
                        App.LoadString( "LorviRel_SetAmpParameterSuccess1" ) + Environment.NewLine +
                        axisString + Environment.NewLine + Environment.NewLine +
                        App.LoadString( "LorviRel_SetAmpParameterSuccess2" ) + Environment.NewLine +
                        file;
                string msgTitle = App.LoadString( "LorviRel_SetAmpParameterSuccessTitle" );
                MessageDialog.ShowInfo( msg, msgTitle );
            }
        }
    }
}
