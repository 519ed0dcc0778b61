/*
 * Drives a panel of five fixed digital I/O module editors against the current robot and shows only
 * as many as the count spinner asks for. Init must finish before Apply does anything: it reads the
 * output defaults, sets the count from the robot's current module list, hands the defaults to
 * every editor and then sets a flag that Apply checks. Apply first sends the module bus ID list on
 * a worker task, then gathers names and states from all five editors into 64-slot arrays and sends
 * those. A small view model turns one row count into show flags for rows 2 to 10.
 */
using log4net;
using RobotControl.Kinematic;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration.Project
{
    public partial class DIOConfigControl : UserControl
    {
        /// <summary>
        /// Stays false until Init runs to its end, so Apply does nothing while Init is still
        /// awaiting or after Init threw.
        /// </summary>
        private bool m_isInitialized;

        /// <summary>
        /// Both lists are indexed by module number minus one, and the visibility logic relies on
        /// that order matching the "Module 1" to "Module 5" headers.
        /// </summary>
        private readonly List<GroupBox> m_gbDIOModules = new List<GroupBox>();
        private readonly List<DIOModuleConfigControl> m_cfgDIOModules = new List<DIOModuleConfigControl>();

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public DIOConfigControl()
        {
            InitializeComponent();

            m_gbDIOModules.Add(this.gbModule1);
            m_gbDIOModules.Add(this.gbModule2);
            m_gbDIOModules.Add(this.gbModule3);
            m_gbDIOModules.Add(this.gbModule4);
            m_gbDIOModules.Add(this.gbModule5);

            m_cfgDIOModules.Add(this.cfgModule1);
            m_cfgDIOModules.Add(this.cfgModule2);
            m_cfgDIOModules.Add(this.cfgModule3);
            m_cfgDIOModules.Add(this.cfgModule4);
            m_cfgDIOModules.Add(this.cfgModule5);
        }

        /// <summary>
        /// Because this method is async void, callers cannot await it, so every exception is caught
        /// here and shown instead of being thrown.
        /// </summary>
        public async void Init( )
        {
            try
            {
                // Clearing the flag first makes an Apply call that arrives during the await below
                // a no-op.
                this.m_isInitialized = false;

                RobotMaster robot = KinematicsManager.Instance.Robot;
                Tuple<RobotControl.DataTypes.DOutTargetState[], RobotControl.DataTypes.DOutTargetState[]> doutTargetStates = null;
                // When the robot is missing or not connected, no query is made and the editors
                // receive null default arrays.
                if ( robot?.IsConnected == true )
                {
                    try
                    {
                        // A failure here is reported but does not stop initialization, so the
                        // editors still get null states and the flag is still set.
                        doutTargetStates = await robot?.CYVIREL.GetDOutDefaultsAsync( TimeSpan.FromSeconds( 5 ) );
                    }
                    catch ( Exception e )
                    {
                        string sMsg = App.LoadString( "DIOConfigCtrl_GetTargetStatesFailed" , e.Message );
                        log.Error( sMsg );
                        MainWindow.ShowErrorMessage( sMsg , "Error" );
                    }
                }

                // A null robot gives a null count. The explicit visibility update also covers the
                // case where the value does not change and ValueChanged is not raised.
                this.tbDIOModulesCount.Value = robot?.CYVIREL.DigitalIOModules.Count;
                this.UpdateDIOModulesVisibility( );

                // All five editors are initialized, including hidden ones, because Apply reads
                // from every editor.
                foreach ( DIOModuleConfigControl cfgDIOModule in this.m_cfgDIOModules )
                    cfgDIOModule.Init( doutTargetStates?.Item1 , doutTargetStates?.Item2 );

                this.m_isInitialized = true;
            }
            catch ( Exception e )
            {
                string sMsg = App.LoadString( "DIOConfigCtrl_InitFailed" , e.Message );
                log.Error( sMsg );
                MainWindow.ShowErrorMessage( sMsg , "Error" );
            }
        }

        public async void Apply( )
        {
            if ( m_isInitialized )
            {
                try
                {
                    // An empty spinner counts as zero modules.
                    int numIOModulesRequested = this.tbDIOModulesCount.Value ?? 0;
                    // The module count is sent and awaited before the per-channel configuration,
                    // so the two writes reach the robot in that order.
                    await Task.Factory.StartNew( ( ) => ApplyDIOModuleCount( numIOModulesRequested ) );
                    await this.ApplyDIOConfigurationAsync( );
                }
                catch ( Exception e )
                {
                    string sMsg = App.LoadString( "DIOConfigCtrl_ApplyFailed" , e.Message );
                    log.Error( sMsg );
                    MainWindow.ShowErrorMessage( sMsg , "Error" );
                }
            }
        }

        /// <summary>
        /// Builds the bus ID list from the default IDs, cut down to the requested count, with the
        /// leading entries replaced by the IDs of modules the robot already has. For example,
        /// defaults [a,b,c,d,e], a request of 3 and existing modules [x,y] give [x,y,c]. The list
        /// never grows, so a request above the number of defaults yields only that many IDs.
        /// </summary>
        private void ApplyDIOModuleCount( int numIOModulesRequested )
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if ( robot != null )
            {
                List<int> messageIDs = new List<int>( robot.DigitalIOMessageIDsDefault );

                while ( numIOModulesRequested < messageIDs.Count )
                    messageIDs.RemoveAt( messageIDs.Count - 1 );

                List<RobotControl.Hardware.DigitalIOModule> digitalIOModules = robot.CYVIREL.DigitalIOModules;
                for ( int i = 0; i < messageIDs.Count && i < digitalIOModules.Count; i++ )
                    messageIDs[ i ] = digitalIOModules[ i ].MessageID;

                // Every pair is compared, and each matching pair reports its own error, so IDs
                // [7,7,7] produce three messages. If any conflict is found, nothing is sent.
                bool bIdConflict = false;
                for ( int i = 0; i < messageIDs.Count - 1; i++ )
                {
                    for ( int j = i + 1; j < messageIDs.Count; j++ )
                    {
                        if ( messageIDs[ i ] == messageIDs[ j ] )
                        {
                            string sMsg = App.LoadString( "DIOConfigCtrl_CANIDConflict" , messageIDs[ i ] );
                            log.Error( sMsg );
                            MainWindow.ShowErrorMessage( sMsg , "Error" );
                            bIdConflict = true;
                        }
                    }
                }

                if ( !bIdConflict )
                {
                    robot.CYVIREL.SendDIOModules( messageIDs );
                }
            }
            else
                log.Error( $"Could not write DIO module configuration: No robot" );
        }

        /// <summary>
        /// Returns a task so that Apply can await the send. When there is no robot, it returns an
        /// already completed task and only logs the problem.
        /// </summary>
        private Task ApplyDIOConfigurationAsync( )
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if ( robot != null )
            {
                // Each array has 64 channel slots. Slots that no editor fills stay null or default
                // and are sent as they are.
                string[] inputNames = new string[ RobotMaster.DigitalInputCountMax ];
                string[] outputNames = new string[ RobotMaster.DigitalOutputCountMax ];
                RobotControl.DataTypes.DOutTargetState[] resetStates = new RobotControl.DataTypes.DOutTargetState[ RobotMaster.DigitalOutputCountMax ];
                RobotControl.DataTypes.DOutTargetState[] errorStates = new RobotControl.DataTypes.DOutTargetState[ RobotMaster.DigitalOutputCountMax ];
                // All five editors write into the shared arrays, whatever the module count is.
                for ( int i = 0 ; i < this.m_cfgDIOModules.Count ; i++ )
                    this.m_cfgDIOModules[ i ].Apply( ref outputNames , ref inputNames , ref resetStates , ref errorStates );
                return Task.Factory.StartNew( ( ) =>
                {
                    // The default states are sent first, then the input names, then the output
                    // names.
                    robot.CYVIREL.SetDIODefaultStates( resetStates , errorStates );
                    robot.CYVIREL.SetInputNames( inputNames );
                    robot.CYVIREL.SetOutputNames( outputNames );
                } );
            }
            else
                log.Error( $"Could not save DIO config: no robot" );
            return Task.CompletedTask;
        }

        private void tbDIOModulesCount_ValueChanged( object sender , RoutedPropertyChangedEventArgs<object> e )
        {
            this.UpdateDIOModulesVisibility( );
        }

        /// <summary>
        /// An empty count hides every module, and counts above five show all five.
        /// </summary>
        private void UpdateDIOModulesVisibility( )
        {
            int visibleModules = this.tbDIOModulesCount.Value.GetValueOrDefault( );
            for ( int i = 0 ; i < m_gbDIOModules.Count ; i++ )
                m_gbDIOModules[ i ].Visibility = ( i < visibleModules ) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Provides per-row visibility flags for a module editor. Row 1 has no flag, and a change to
    /// VisibleRows raises notifications only for ShowRow2 to ShowRow10, not for VisibleRows itself.
    /// </summary>
    public class DIOModuleConfigControl_ViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        public int VisibleRows 
        {
            get => m_visibleRows;
            set
            {
                // Assigning the current value raises no notifications.
                if ( m_visibleRows != value )
                {
                    m_visibleRows = value;
                    this.PropertyChanged?.Invoke( this , new System.ComponentModel.PropertyChangedEventArgs( nameof( ShowRow2 ) ) );
                    this.PropertyChanged?.Invoke( this , new System.ComponentModel.PropertyChangedEventArgs( nameof( ShowRow3 ) ) );
                    this.PropertyChanged?.Invoke( this , new System.ComponentModel.PropertyChangedEventArgs( nameof( ShowRow4 ) ) );
                    this.PropertyChanged?.Invoke( this , new System.ComponentModel.PropertyChangedEventArgs( nameof( ShowRow5 ) ) );
                    this.PropertyChanged?.Invoke( this , new System.ComponentModel.PropertyChangedEventArgs( nameof( ShowRow6 ) ) );
                    this.PropertyChanged?.Invoke( this , new System.ComponentModel.PropertyChangedEventArgs( nameof( ShowRow7 ) ) );
                    this.PropertyChanged?.Invoke( this , new System.ComponentModel.PropertyChangedEventArgs( nameof( ShowRow8 ) ) );
                    this.PropertyChanged?.Invoke( this , new System.ComponentModel.PropertyChangedEventArgs( nameof( ShowRow9 ) ) );
                    this.PropertyChanged?.Invoke( this , new System.ComponentModel.PropertyChangedEventArgs( nameof( ShowRow10 ) ) );
                }
            }
        }

        /// <summary>
        /// Row n is shown when VisibleRows is at least n, so a value of 4 shows rows 2 to 4 and
        /// hides rows 5 to 10.
        /// </summary>
        public bool ShowRow2 => this.m_visibleRows >= 2;
        public bool ShowRow3 => this.m_visibleRows >= 3;
        public bool ShowRow4 => this.m_visibleRows >= 4;
        public bool ShowRow5 => this.m_visibleRows >= 5;
        public bool ShowRow6 => this.m_visibleRows >= 6;
        public bool ShowRow7 => this.m_visibleRows >= 7;
        public bool ShowRow8 => this.m_visibleRows >= 8;
        public bool ShowRow9 => this.m_visibleRows >= 9;
        public bool ShowRow10 => this.m_visibleRows >= 10;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Starts at 10, so every row is shown until a smaller count is set.
        /// </summary>
        private int m_visibleRows = 10;
    }
}
