/*
 * Keeps a file name as a change-notifying property: the setter stores a new name and raises
 * PropertyChanged naming FileName, and assigning the current name again does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using log4net.Plugin;
using RobotControl.DataTypes;
using RobotControl.Programs;
using RobotControl.Kinematic;
using System.ComponentModel.Design;
using System.Windows.Media.Media3D;
using System.CodeDom;
using System.Linq.Expressions;
using System.Security.RightsManagement;

namespace RobotControl.ProgramEditor
{
    public class CommandCtrl_Sub_ViewModel : INotifyPropertyChanged
    {
        private string _filename;
        public string FileName
        {
            get
            {
                return _filename;
            }
            set
            {
                // Comparing contents first means a repeated assignment of the same name raises no
                // second notification.
                if (_filename != value)
                {
                    _filename = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FileName)));
                }
            }
        }


        /// <summary>
        /// Raised with "FileName" as the property name each time the stored name changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
