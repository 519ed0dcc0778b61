/*
 * A WPF control that edits the names and the reset and error output states of ten consecutive
 * digital I/O pairs. The constructor wraps each XAML row (two labels, two name boxes, two combo
 * boxes) in a DIOConfig, fills the combos with three localized choices, then sets visibility and
 * labels. Init fills the rows from the current robot and from state arrays at index FirstIOIndex +
 * i. Apply writes the edits back into the caller's arrays at the same indices. Combo positions 0,
 * 1 and 2 map to NO_CHANGE, TRUE and FALSE in both directions.
 */
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration.Project {
    public partial class DIOModuleConfigControl : UserControl {
        /// <summary>
        /// Zero-based array index of the first row, while the labels show it plus one. Setting a
        /// new value relabels the rows but leaves names and states as they are until Init runs
        /// again.
        /// </summary>
        public int FirstIOIndex {
            get {
                return m_firstIOIndex;
            }

            set {
                if (m_firstIOIndex != value) {
                    m_firstIOIndex = value;
                    UpdateLabels();
                }
            }
        }
        /// <summary>
        /// Row count that UpdateVisibility hands to the view model; the setter only stores it.
        /// </summary>
        public int IOCount {
            get {
                return m_IOCount;
            }

            set {
                if (m_IOCount != value) {
                    m_IOCount = value;
                }
            }
        }
        private readonly List<DIOConfig> m_dioConfig = new List<DIOConfig>();
        /// <summary>
        /// Static, so the first instance builds it and every combo of every instance shares it. Its
        /// order must match TranslateToDOutTargetState and TranslateToSelectedIndex.
        /// </summary>
        private static List<String> m_ResetStates;
        /// <summary>
        /// Keeps Apply from writing back rows that Init never filled.
        /// </summary>
        private bool m_isInitialized = false;
        private int m_firstIOIndex = 20; //the default value of 20, is the way we set it up in libCBCan
        private int m_IOCount = 10; //default 10

        public DIOModuleConfigControl() {
            InitializeComponent();
            if (m_ResetStates == null) {
                m_ResetStates = new List<string>() { App.LoadString("DOutTargetState_NoChange"), App.LoadString("DOutTargetState_True"), App.LoadString("DOutTargetState_False") };
            }
            // The order of these adds fixes the mapping, row i to I/O index FirstIOIndex + i.
            m_dioConfig.Add(new DIOConfig(lDOut0, lDIn0, tbDOut0Name, tbDIn0Name, cbDOut0ResetState, cbDOut0ErrorState));
            m_dioConfig.Add(new DIOConfig(lDOut1, lDIn1, tbDOut1Name, tbDIn1Name, cbDOut1ResetState, cbDOut1ErrorState));
            m_dioConfig.Add(new DIOConfig(lDOut2, lDIn2, tbDOut2Name, tbDIn2Name, cbDOut2ResetState, cbDOut2ErrorState));
            m_dioConfig.Add(new DIOConfig(lDOut3, lDIn3, tbDOut3Name, tbDIn3Name, cbDOut3ResetState, cbDOut3ErrorState));
            m_dioConfig.Add(new DIOConfig(lDOut4, lDIn4, tbDOut4Name, tbDIn4Name, cbDOut4ResetState, cbDOut4ErrorState));
            m_dioConfig.Add(new DIOConfig(lDOut5, lDIn5, tbDOut5Name, tbDIn5Name, cbDOut5ResetState, cbDOut5ErrorState));
            m_dioConfig.Add(new DIOConfig(lDOut6, lDIn6, tbDOut6Name, tbDIn6Name, cbDOut6ResetState, cbDOut6ErrorState));
            m_dioConfig.Add(new DIOConfig(lDOut7, lDIn7, tbDOut7Name, tbDIn7Name, cbDOut7ResetState, cbDOut7ErrorState));
            m_dioConfig.Add(new DIOConfig(lDOut8, lDIn8, tbDOut8Name, tbDIn8Name, cbDOut8ResetState, cbDOut8ErrorState));
            m_dioConfig.Add(new DIOConfig(lDOut9, lDIn9, tbDOut9Name, tbDIn9Name, cbDOut9ResetState, cbDOut9ErrorState));

            for(int i = 0; i < m_dioConfig.Count; i++) {
                m_dioConfig[i].SetResetErrorStates(m_ResetStates);
            }

            UpdateVisibility();
            UpdateLabels();
        }

        /// <summary>
        /// Labels are 1-based: with FirstIOIndex 20, the rows read 21 to 30.
        /// </summary>
        private void UpdateLabels() {
            for(int i = 0; i < m_dioConfig.Count; i++) {
                m_dioConfig[i].SetLabels(FirstIOIndex + i + 1);
            }
        }

        private void UpdateVisibility() {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            // Starts from IOCount, so visibility reflects the value at call time. With the
            // defaults, 10 rows are visible.
            int visibleIOsCount = IOCount;
            for(int i = 0; i < m_dioConfig.Count; i++) {
                m_dioConfig[i].SetResetErrorStates(m_ResetStates);
            }
            //in case of SCARACan, we only have the BELBEFEN cards with 7 IOs per board. 
            if(robot?.IsBelbefenCan == true && visibleIOsCount > 7) {
                visibleIOsCount = 7;
            }
            ((DIOModuleConfigControl_ViewModel)DataContext).VisibleRows = visibleIOsCount;
        }

        /// <summary>
        /// Robot names are read by I/O index, and states come from the arrays at that index. Null
        /// or too short arrays give NO_CHANGE, and a missing robot gives the plain names "DOut" and
        /// "DIn".
        /// </summary>
        public void Init(DOutTargetState[] resetStates, DOutTargetState[] errorStates) {
            // Cleared first so that an exception part way through leaves Apply disabled.
            m_isInitialized = false;
            RobotMaster robot = KinematicsManager.Instance.Robot;

            for(int i = 0; i < m_dioConfig.Count; i++) {
                int index = FirstIOIndex + i;
                string doutName = robot?.GetDigitalOutputName(index) ?? "DOut";
                string dinName = robot?.GetDigitalInputName(index) ?? "DIn";
                DOutTargetState resetState = DOutTargetState.NO_CHANGE;
                DOutTargetState errorState = DOutTargetState.NO_CHANGE;
                if(resetStates != null && index < resetStates.Length) {
                    resetState = resetStates[index];
                }
                if(errorStates != null && index < errorStates.Length) {
                    errorState = errorStates[index];
                }
                m_dioConfig[i].SetConfig(doutName, dinName, resetState, errorState);
            }

            UpdateVisibility();

            m_isInitialized = true;
        }

        /// <summary>
        /// The arrays are indexed by absolute I/O index and must be long enough for every row below
        /// 64, or the writes throw. Nothing is written before Init has completed.
        /// </summary>
        public void Apply(ref string[] doutNames, ref string[] dinNames, ref DOutTargetState[] resetStates, ref DOutTargetState[] errorStates) {
            if(m_isInitialized) {
                for(int i = 0; i < m_dioConfig.Count; i++) {
                    int ioIndex = FirstIOIndex + i;
                    // With FirstIOIndex 60, only rows 0 to 3 (indices 60 to 63) are written, and
                    // the rest are skipped.
                    if(ioIndex >= 64) { //we only have 64 IOs ;)
                        break;
                    }
                    // Names are trimmed, so " Gripper " is stored as "Gripper".
                    doutNames[ioIndex] = m_dioConfig[i].m_textBoxDOutName.Text?.Trim();
                    dinNames[ioIndex] = m_dioConfig[i].m_textBoxDInName.Text?.Trim();
                    resetStates[ioIndex] = TranslateToDOutTargetState(m_dioConfig[i].m_comboResetState.SelectedIndex);
                    errorStates[ioIndex] = TranslateToDOutTargetState(m_dioConfig[i].m_comboErrorState.SelectedIndex);
                }
            }
        }

        /// <summary>
        /// The default case shares the branch with 0, so no selection (-1) or any unknown position
        /// is stored as NO_CHANGE.
        /// </summary>
        private DOutTargetState TranslateToDOutTargetState(int selectedIndex) {
            switch(selectedIndex) {
                default:
                case 0:
                    return DOutTargetState.NO_CHANGE;
                case 1:
                    return DOutTargetState.TRUE;
                case 2:
                    return DOutTargetState.FALSE;
            }
        }

        /// <summary>
        /// Holds one row's controls so that the outer class can loop over the rows by index instead
        /// of naming each control.
        /// </summary>
        private class DIOConfig {
            public readonly Label m_labelDOut;
            public readonly Label m_labelDIn;
            public readonly TextBox m_textBoxDOutName;
            public readonly TextBox m_textBoxDInName;
            public readonly ComboBox m_comboResetState;
            public readonly ComboBox m_comboErrorState;

            public DIOConfig(Label labelDOut, Label labelDIn, TextBox textBoxDOutName, TextBox textBoxDInName, ComboBox comboResetState, ComboBox comboErrorState) {
                m_labelDOut = labelDOut;
                m_labelDIn = labelDIn;
                m_textBoxDOutName = textBoxDOutName;
                m_textBoxDInName = textBoxDInName;
                m_comboResetState = comboResetState;
                m_comboErrorState = comboErrorState;
            }

            public void SetLabels(int dioNum) {
                m_labelDOut.Content = App.LoadString("IOConfigDOutLabel", dioNum);
                m_labelDIn.Content = App.LoadString("IOConfigDInLabel", dioNum);
            }

            /// <summary>
            /// Both combos get the same list instance, so their positions mean the same state.
            /// </summary>
            public void SetResetErrorStates(List<String> states) {
                m_comboResetState.ItemsSource = states;
                m_comboErrorState.ItemsSource = states;
            }

            public void SetConfig(string doutName, string dinName, DOutTargetState resetState, DOutTargetState errorState) {
                m_textBoxDOutName.Text = doutName;
                m_textBoxDInName.Text = dinName;
                m_comboResetState.SelectedIndex = TranslateToSelectedIndex(resetState);
                m_comboErrorState.SelectedIndex = TranslateToSelectedIndex(errorState);
            }

            /// <summary>
            /// Any state outside the three listed values selects position 0, which reads back as
            /// NO_CHANGE.
            /// </summary>
            private int TranslateToSelectedIndex(DOutTargetState targetState) {
                switch(targetState) {
                    default:
                    case DOutTargetState.NO_CHANGE:
                        return 0;
                    case DOutTargetState.TRUE:
                        return 1;
                    case DOutTargetState.FALSE:
                        return 2;
                }
            }
        }
    }
}
