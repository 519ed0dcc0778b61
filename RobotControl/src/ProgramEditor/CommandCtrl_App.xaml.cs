/*
 * Lets the user choose an app, one of its functions and that function's parameters for a program
 * step, and stores the choices in the step. A view model holds two key/label lists and the
 * selected items, bound two-way to the comboboxes. The form rebuilds these in a fixed chain, apps,
 * then the functions of the selected app, then the parameter control, and writes the selected keys
 * back into the command. Names stored in the command that no loaded app provides stay visible as
 * extra marked entries, and change handlers act only after the constructor's first fill.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RobotControl.Apps;
using RobotControl.Kinematic;
using RobotControl.PkgProgramEditor.AppCommand;
using RobotControl.Programs;

namespace RobotControl.ProgramEditor
{

    /// <summary>
    /// Represents an item with a key and a label, e.g a combobox
    /// </summary>
    public class KeyLabel
    {
        /// <summary>
        /// Key is what gets stored in the command and matched by the view model; Label is only
        /// shown.
        /// </summary>
        public string Key { get; set; }
        public string Label { get; set; }

        public KeyLabel(string key, string label)
        {
            Key = key;
            Label = label;
        }

        /// <summary>
        /// The comboboxes have no display path, so this return value is the text they show.
        /// </summary>
        public override string ToString()
        {
            return Label;
        }
    }


    /// <summary>
    /// View Model represents data that should be displayed to UI
    /// </summary>
    public class CommandCtrl_App_ViewModel : INotifyPropertyChanged
    {

        // UI Lists

        public ObservableCollection<KeyLabel> Apps { get; set; } = new ObservableCollection<KeyLabel>();
        public ObservableCollection<KeyLabel> AppFunctions { get; set; } = new ObservableCollection<KeyLabel>();


        private KeyLabel _appItem;
        private KeyLabel _appFunctionItem;

        // UI selections

        public KeyLabel AppItem
        {
            get => _appItem;
            set
            {
                // Items are compared by reference, so two KeyLabels with equal Key are still
                // different selections.
                if (_appItem != value)
                {
                    _appItem = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AppItem)));
                }
            }
        }

        public KeyLabel AppFunctionItem
        {
            get => _appFunctionItem;
            set
            {
                if (_appFunctionItem != value)
                {
                    _appFunctionItem = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AppFunctionItem)));
                }
            }
        }

        // UI Keys

        public string AppKey
        {
            // An absent selection reads as an empty string, never null.
            get => AppItem?.Key ?? "";
            set
            {
                // Selects the first item whose Key matches; if none matches, the current selection
                // is kept rather than cleared, e.g. setting "B" while Apps holds only "A" leaves
                // AppItem as it was.
                var newItems = Apps.Where(a => a.Key == value);
                if (newItems.Any())
                {
                    AppItem = newItems.First();
                }
            }
        }


        public string AppFunctionKey
        {
            get => AppFunctionItem?.Key ?? "";
            set
            {
                var newItems = AppFunctions.Where(a => a.Key == value);
                if (newItems.Any())
                {
                    AppFunctionItem = newItems.First();
                }
            }
        }

        /// <summary>
        /// Falls back to the first listed app, or to no selection when the list is empty, in which
        /// case AppKey reads as empty.
        /// </summary>
        public void ResetSelectedApp()
        {
            if (Apps.Any())
            {
                AppItem = Apps.First();
            }
            else
            {
                AppItem = null;
            }
        }

        public void ResetSelectedAppFunction()
        {
            if (AppFunctions.Any())
            {
                AppFunctionItem = AppFunctions.First();
            }
            else
            {
                AppFunctionItem = null;
            }
        }

        /// <summary>
        /// Event if any property has changed, to be connected to UI
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Interaction logic for CommandCtrl_App.xaml
    /// </summary>
    public partial class CommandCtrl_App : CommandCtrl
    {
        private readonly CommandApp MyCommand;

        /// <summary>
        /// Placeholders built once from the names the command held at construction; their Key is
        /// the stored name, so key matching still finds them, and their Label adds a not-loaded or
        /// not-available marker.
        /// </summary>
        private readonly KeyLabel OriginalApp;
        private readonly KeyLabel OriginalFunction;

        /// <summary>
        /// False until the constructor's first fill is done, so the selection, text and parameter
        /// events raised while the lists are filled do not write into the command.
        /// </summary>
        private bool IsInited = false;

        /// <summary>
        /// View model assigned as data context of the form
        /// </summary>
        private CommandCtrl_App_ViewModel ViewModel => (CommandCtrl_App_ViewModel)DataContext;


        /// <summary>
        /// Constructor
        /// </summary>
        public CommandCtrl_App(CommandApp command, KinematicInfo kinematicInfo)
            : base(kinematicInfo)
        {
            InitializeComponent();

            MyCommand = command;

            appFunctionControl.ParameterChanged += ParameterChanged;

            // Create a keylabel item out of the stored app data, to make sure we can also display non-existing app functions that are part of the program file
            if (!String.IsNullOrEmpty(MyCommand?.AppName))
            {
                OriginalApp = new KeyLabel(MyCommand.AppName, MyCommand.AppName + " " + App.LoadString("CommandCtrl_App_NotLoaded"));
            }
            if (!String.IsNullOrEmpty(MyCommand?.FunctionName))
            {
                OriginalFunction = new KeyLabel(MyCommand.FunctionName, MyCommand.FunctionName + " " + App.LoadString("CommandCtrl_App_NotAvailable"));
            }
            
            UpdateLogic();
            IsInited = true;
        }




        /// <summary>
        /// Generic command type for this base class
        /// </summary>
        public override Command GenericCommand
        {
            get { return MyCommand; }
        }




        /// <summary>
        /// Updates content of the form from the linked command data
        /// </summary>
        override protected void UpdateLogic()
        {
            IsUpdating = true;

            // First clear, then assign. Otherwise, the data source may
            // reset the key values when the new lists are in place.
            UpdateAppList();
            

            // Write description
            if (MyCommand == null)
            {
                MyDescription.Text = "";
            }
            else
            {
                MyDescription.Text = MyCommand.Description;
            }

            IsUpdating = false;
        }

        /// <summary>
        /// Update the app list with all known apps
        /// </summary>
        private void UpdateAppList()
        {
            // Clearing the bound list drops the combobox selection, which the two-way binding can
            // pass on to AppItem as null; the selection is set again from the command further
            // down.
            ViewModel.Apps.Clear();
            // Add an item with missing app information if there is missing information
            if (OriginalApp != null && !AppManager.Instance.Apps.ContainsKey(OriginalApp.Key))
            {
                // A stored app that is not loaded is listed first, ahead of the sorted apps.
                ViewModel.Apps.Add(OriginalApp);
            }

            // Sorted list with ordered apps
            SortedList<string, KeyLabel> appsSorted = new SortedList<string, KeyLabel>();
            // First sort apps by label
            foreach (var appEntry in AppManager.Instance.Apps)
            {
                // Apps without functions are left out; a command naming such a loaded app gets no
                // placeholder either, so AppKey finds no match and the command keeps its stored
                // AppName.
                if (appEntry.Value.AppFunctions.Count > 0)
                {
                    // Keyed by Label so the list is ordered by what the user sees; SortedList.Add
                    // throws ArgumentException when two listed apps share a label.
                    appsSorted.Add(appEntry.Value.Label, new KeyLabel(appEntry.Value.Id, appEntry.Value.Label));
                }
            }
            // Then add apps
            foreach (var keyLabel in appsSorted.Values)
            {
                ViewModel.Apps.Add(keyLabel);
            }

            // Restore selection if available
            if (!String.IsNullOrEmpty(MyCommand.AppName))
            {
                ViewModel.AppKey = MyCommand.AppName;
            }
            else
            {
                // With no stored app, the first app is chosen and written into the command, or an
                // empty name when the list is empty.
                ViewModel.ResetSelectedApp();
                MyCommand.AppName = ViewModel.AppKey;
            }

            UpdateAppFunctionList();
        }

        /// <summary>
        /// Update the app functions list with all known apps
        /// </summary>
        private void UpdateAppFunctionList()
        {
            ViewModel.AppFunctions.Clear();

            // Read only after the app selection has been restored, which is why the app list must
            // be rebuilt first.
            string selectedApp = ViewModel.AppKey;

            // Sorted list with ordered app functions as key-value pairs
            SortedList<string, KeyLabel> appFunctionsSorted = new SortedList<string, KeyLabel>();

            // The function placeholder appears only while the originally stored app is selected,
            // and only if that app is not loaded or no longer offers the function; it sorts under
            // its own label text.
            if (OriginalApp != null && OriginalApp.Key == selectedApp && OriginalFunction != null)
            {
                if (!AppManager.Instance.Apps.ContainsKey(OriginalApp.Key) || !AppManager.Instance.Apps[OriginalApp.Key].AppFunctions.ContainsKey(OriginalFunction.Key))
                {
                    appFunctionsSorted.Add(OriginalFunction.Label, OriginalFunction);

                }
            }
            if (!string.IsNullOrEmpty(selectedApp) && AppManager.Instance.Apps.ContainsKey(selectedApp))
            {
                foreach (var appFunctionEntity in AppManager.Instance.Apps[selectedApp].AppFunctions)
                {
                    // Ordered by Label with Name as Key; two functions of one app with the same
                    // label make Add throw ArgumentException.
                    appFunctionsSorted.Add(appFunctionEntity.Value.Label, new KeyLabel(appFunctionEntity.Value.Name, appFunctionEntity.Value.Label));
                }
            }

            // Add to view model
            foreach (var keyLabel in appFunctionsSorted.Values)
            {
                ViewModel.AppFunctions.Add(keyLabel);
            }

            // Restore selection if available
            if (!String.IsNullOrEmpty(MyCommand.FunctionName))
            {
                ViewModel.AppFunctionKey = MyCommand.FunctionName;
            }
            else
            {
                ViewModel.ResetSelectedAppFunction();
                // With no stored function, for example right after an app change, the first listed
                // function is chosen and written back.
                MyCommand.FunctionName = ViewModel.AppFunctionKey;
            }

            UpdateAppParametersList();
        }

        private void UpdateAppParametersList()
        {
            string selectedApp = ViewModel.AppKey;
            string selectedFunction = ViewModel.AppFunctionKey;
            // A placeholder app or function still has its stored name as key, so it is passed on
            // here just like a loaded one.
            if (!String.IsNullOrEmpty(selectedApp) && !String.IsNullOrEmpty(selectedFunction))
            {
                appFunctionControl.SetAppFunction(selectedApp, selectedFunction, MyCommand);
            }
            else
            {
                appFunctionControl.SetNoFunction();
            }
        }


        public override string Caption
        {
            get
            {
                if (MyCommand == null)
                {
                    return "";
                }

                // Labels come from the view model, so a placeholder's marker text shows in the
                // caption too.
                string appLabel = ViewModel.AppItem?.Label ?? "";
                string appFunctionLabel = ViewModel.AppFunctionItem?.Label ?? "";

                string caption = App.LoadString("CommandCtrl_App_Caption", appLabel, appFunctionLabel);
                if (MyCommand.Description != "")
                {
                    caption = caption + " - " + MyCommand.Description;
                }

                return caption;
            }
        }

        /// <summary>
        /// Changed command description
        /// </summary>
        private void MyDescription_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The IsInited check keeps the Text assignment made by UpdateLogic during construction
            // from counting as an edit.
            if (MyCommand != null && IsInited)
            {
                SignalBeginEdit();
                MyCommand.Description = MyDescription.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }


        private void cbAppName_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MyCommand != null && IsInited)
            {
                SignalBeginEdit();
                // FunctionName is cleared before the rebuild so that UpdateAppFunctionList takes
                // its fallback and picks the new app's first function instead of matching the old
                // name against the new list.
                MyCommand.AppName = ViewModel.AppKey ?? "";
                MyCommand.FunctionName = "";

                UpdateAppFunctionList();

                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void cbAppName_TextInput(object sender, TextCompositionEventArgs e)
        {
            if (MyCommand != null && IsInited)
            {
                SignalBeginEdit();
                // Same steps as the selection handler, for text typed into the combobox.
                MyCommand.AppName = ViewModel.AppKey ?? "";
                MyCommand.FunctionName = "";

                UpdateAppFunctionList();

                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void cbAppFunction_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MyCommand != null && IsInited)
            {
                SignalBeginEdit();
                // Only the parameter control is rebuilt; the app and function lists stay as they
                // are.
                MyCommand.FunctionName = ViewModel.AppFunctionKey ?? "";
                UpdateAppParametersList();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void cbAppFunction_TextInput(object sender, TextCompositionEventArgs e)
        {
            if (MyCommand != null && IsInited)
            {
                SignalBeginEdit();
                MyCommand.FunctionName = ViewModel.AppFunctionKey ?? "";
                UpdateAppParametersList();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void ParameterChanged(string key, string value)
        {
            if (MyCommand != null && IsInited)
            {
                SignalBeginEdit();
                // The complete parameter set is read back from the control and replaces
                // FunctionParameters, so each single change stores every parameter.
                MyCommand.FunctionParameters = appFunctionControl.GetAllParameters();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

    }
}
