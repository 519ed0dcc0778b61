/*
 * Holds a camera name for data binding. It raises PropertyChanged only when the name actually
 * changes.
 */
using RobotControl.Hardware.Camera;
using RobotControl.PkgLanguage;
using RobotControl.PkgUserInterface.Configuration;
using RobotControl.ProgramEditor.Validation;
using System;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration
{
    public class CameraUSBListEntryControl_ViewModel : CameraNameUnique_ViewModel, System.ComponentModel.INotifyPropertyChanged
    {
        private String _cameraName;
        public String CameraName
        {
            get
            {
                return _cameraName;
            }
            set
            {
                // String equality is ordinal, so assigning the same text raises no event.
                if (_cameraName != value)
                {
                    _cameraName = value;
                    // The null-conditional call does nothing when nothing is subscribed. nameof
                    // keeps the reported property name matching the property.
                    this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CameraName)));
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
}
