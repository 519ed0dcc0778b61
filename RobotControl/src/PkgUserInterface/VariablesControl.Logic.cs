/*
 * Keeps two stacked panels of number and position variable controls in step with the variable
 * names reported by the current robot's CYVIREL client, filtered by one shared name filter. Robot
 * events, the filter checkboxes and loading all lead either to a full rebuild in
 * InitializeVariables or to an incremental sync in the Update*VariablesList methods. Both paths
 * run on the UI thread and keep each SortedList field holding the same controls as its panel.
 * Clicking a control stores its name as SelectedVariable in the view model. Apply, Delete and the
 * Return and Delete keys then act on that name, send value writes, renames or deletions to the CYVIREL
 * client, and clear the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using RobotControl.DataTypes;
using RobotControl.Hardware;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface.Message;

namespace RobotControl.PkgUserInterface
{
   //--------------------------------------------------------------------------
   // VariablesControl
   //--------------------------------------------------------------------------

   /// <summary>
   /// VariablesControl shows a resizable stack of variable controls for all variable types.
   /// Additionally it provides buttons to create new variables and apply changes.
   /// In order to display and edit values it communicates with the robot.
   /// </summary>
   public partial class VariablesControl
   {
      /// <summary>
      /// Maps each shown variable name to its control; it holds only names that passed
      /// m_variableNameFilter and must always match the children of PositionVariableList.
      /// </summary>
      private readonly SortedList<String, PositionVariableControl> m_PositionVariables = new SortedList<String, PositionVariableControl>();
      /// <summary>
      /// Same rule as the position map, for NumberVariableList; both maps are used to look up the
      /// control behind SelectedVariable.
      /// </summary>
      private readonly SortedList<String, NumberVariableControl> m_NumberVariables = new SortedList<String, NumberVariableControl>();
      /// <summary>
      /// A single filter instance shared by the rebuild, the incremental sync and the checkbox
      /// handlers, so all of them show the same subset of names.
      /// </summary>
      private readonly FooterArea.VariableNameFilter m_variableNameFilter = new FooterArea.VariableNameFilter();

      //----------------------------------------------------------------------
      // VariablesControl()
      //----------------------------------------------------------------------

      public VariablesControl()
      {
         // This call is required by the designer.
         InitializeComponent();

         // Robot events are attached in OnLoaded rather than here, so every time the control is
         // loaded it subscribes again and rebuilds from the robot's current lists.
         Loaded += OnLoaded;
         Unloaded += OnUnloaded;

         // All four sections start collapsed; the -/+ buttons and the New buttons open them later.
         ActionsList.Visibility = Visibility.Collapsed;
         FiltersList.Visibility = Visibility.Collapsed;
         PositionVariableList.Visibility = Visibility.Collapsed;
         NumberVariableList.Visibility = Visibility.Collapsed;

         // Copies the filter's defaults into the checkboxes and runs a first sync; setting
         // IsChecked to true raises the Checked handlers, which write the same value back to the
         // filter.
         UpdateFilterCheckboxes();
      }

      private void OnLoaded(Object sender, RoutedEventArgs e)
      {
         // Changes made while the control was unloaded were never observed, so InitializeVariables
         // below rebuilds both lists from scratch after subscribing.
         KinematicsManager.Instance.RobotListChanged += OnRobotListChanged;
         KinematicsManager.Instance.ConnectionChanged += OnConnectionChanged;
         KinematicsManager.Instance.NumberVariableAdded += OnNumberVariableAdded;
         KinematicsManager.Instance.NumberVariableRemoved += OnNumberVariableRemoved;
         KinematicsManager.Instance.PositionVariableAdded += OnPositionVariableAdded;
         KinematicsManager.Instance.PositionVariableRemoved += OnPositionVariableRemoved;
         InitializeVariables();
      }

      private void OnUnloaded(Object sender, RoutedEventArgs e)
      {
         KinematicsManager.Instance.RobotListChanged -= OnRobotListChanged;
         KinematicsManager.Instance.ConnectionChanged -= OnConnectionChanged;
         KinematicsManager.Instance.NumberVariableAdded -= OnNumberVariableAdded;
         KinematicsManager.Instance.NumberVariableRemoved -= OnNumberVariableRemoved;
         KinematicsManager.Instance.PositionVariableAdded -= OnPositionVariableAdded;
         KinematicsManager.Instance.PositionVariableRemoved -= OnPositionVariableRemoved;
      }

      /// <summary>
      /// The event arguments are ignored; the whole number list is re-synced against the robot's
      /// names, so a single add or remove cannot leave the list out of step.
      /// </summary>
      private void OnNumberVariableAdded(String variableName, Double newValue)
      {
         UpdateNumberVariablesList();
      }
      private void OnNumberVariableRemoved(String variableName)
      {
         UpdateNumberVariablesList();
      }
      private void OnPositionVariableAdded(String variableName, PositionVariable posVar)
      {
         UpdatePositionVariablesList();
      }
      private void OnPositionVariableRemoved(String variableName)
      {
         UpdatePositionVariablesList();
      }

      /// <summary>
      /// Incremental sync: removes shown controls whose names are no longer present or no longer
      /// pass the filter, then adds missing ones, and leaves existing controls untouched.
      /// </summary>
      private void UpdatePositionVariablesList()
      {
         // Panel children may only be touched on the thread that owns them, so an off-thread call
         // re-runs on the UI thread and waits for it with Invoke.
         if (!Dispatcher.CheckAccess())
         {
            Dispatcher.Invoke(new Action(UpdatePositionVariablesList));
            return;
         }

         IEnumerable<String> names;
         String[] shownNames;
         // Null when there is no robot or the robot has no CYVIREL client; in that case both sets are
         // empty, shown controls are kept and nothing is added.
         RobotControl.Hardware.LorviRel cyvirel = KinematicsManager.Instance.Robot?.CYVIREL;

         if (cyvirel != null)
         {
           // A deferred LINQ query: it is evaluated again on every Contains call and in the second
           // loop, each time reading the robot's list and the filter as they are then.
           names = cyvirel.Variables.PositionVariableNames.Where(name => m_variableNameFilter.CheckName(name));
           // Copied into an array because RemovePositionVariable changes m_PositionVariables
           // inside the loop, and enumerating its Keys directly while it changes would throw.
           shownNames = m_PositionVariables.Keys.ToArray();
         }
         else
         {
            names = new List<String>();
            shownNames = new String[0];
         }

         // Example: shown {A, B} and filtered robot names {B, C}; this loop removes A, the next
         // adds C, and B keeps its existing control.
         foreach (String variableName in shownNames)
         {
            if (!names.Contains(variableName))
            {
               RemovePositionVariable(variableName);            
            }
         }

         foreach (String variableName in names)
         {
            if (!m_PositionVariables.ContainsKey(variableName))
               AddPositionVariable(variableName);
         }
      }

      /// <summary>
      /// Same sync as UpdatePositionVariablesList, applied to number variables, m_NumberVariables
      /// and NumberVariableList.
      /// </summary>
      private void UpdateNumberVariablesList()
      {
         if (!Dispatcher.CheckAccess())
         {
            Dispatcher.Invoke(new Action(UpdateNumberVariablesList));
            return;
         }

         IEnumerable<String> names;
         String[] shownNames;
         // When null, nothing is removed and nothing is added, so the shown number controls stay
         // as they are.
         RobotControl.Hardware.LorviRel cyvirel = KinematicsManager.Instance.Robot?.CYVIREL;

         if (cyvirel != null)
         {
           names = cyvirel.Variables.NumberVariableNames.Where(name => m_variableNameFilter.CheckName(name));
           // Snapshot taken for the same reason as in the position sync: RemoveNumberVariable
           // edits the map during the loop.
           shownNames = m_NumberVariables.Keys.ToArray();
         }
         else
         {
            names = new List<String>();
            shownNames = new String[0];
         }

         foreach (String variableName in shownNames)
         {
            if (!names.Contains(variableName))
            {
               RemoveNumberVariable(variableName);            
            }
         }

         foreach (String variableName in names)
         {
            if (!m_NumberVariables.ContainsKey(variableName))
               AddNumberVariable(variableName);
         }
      }

      /// <summary>
      /// Builds one control, registers it in the map and inserts it into the panel at its sorted
      /// place, without rebuilding the rest of the list.
      /// </summary>
      private void AddPositionVariable(String variableName)
      {
         try
         {
            // Drops any control already registered under this name first; otherwise SortedList.Add
            // below would throw on the duplicate key.
            RemovePositionVariable(variableName);
            AlphanumericComparer alphanumericComparer = new AlphanumericComparer(true);
            // Create new VariableControl
            PositionVariableControl newPositionVariable = new PositionVariableControl();

            // Do not update while constructing! It is updated when the Program is set anyway.
            newPositionVariable.DoNotUpdate = true;
            newPositionVariable.ClickedOn += VariableSelected;
            newPositionVariable.Variable = variableName;
            newPositionVariable.Margin = new Thickness(0, 2, 0, 2);
            newPositionVariable.DoNotUpdate = false;

            // The map uses its own default key order; the order the user sees comes only from the
            // insertion index found below.
            m_PositionVariables.Add(variableName, newPositionVariable);

            // Insert sorted alphabetically into stack panel
            int index = 0;
            // Finds the first child that AlphanumericComparer places at or after the new name;
            // example: if the first two children compare below the new name and the third does
            // not, index ends at 2, and if all compare below, index equals Count and the control
            // is appended.
            for (index = 0; index < PositionVariableList.Children.Count; index++)
            {
               // Children that are not PositionVariableControl are skipped, so they neither stop
               // the scan nor move the index.
               if(PositionVariableList.Children[index] is PositionVariableControl posVar)
                  if (alphanumericComparer.Compare(posVar.Variable, variableName) >= 0)
                     break;
            }

            PositionVariableList.Children.Insert(index, newPositionVariable);

            // OnChange is attached only after the control is in the panel; ClickedOn was attached
            // before Variable was set.
            newPositionVariable.OnChange += VariableChanged;
            // Re-evaluates the user-variable flag after every add, against the robot's full name
            // lists.
            AreUserVarsDefined();
         }
         catch (Exception ex)
         {
            // Only the exception message is logged; the exception does not reach the caller, so
            // one bad name does not stop the rest of a sync.
            log.ErrorFormat("Exception in {0}: {1}", nameof(VariablesControl), ex.Message);
         }
      }

      /// <summary>
      /// Same steps as AddPositionVariable, but nothing happens at all when no robot is present.
      /// </summary>
      private void AddNumberVariable(String variableName)
      {
         RobotMaster robot = KinematicsManager.Instance.Robot;
         if (robot != null)
         {
            try
            {
               RemoveNumberVariable(variableName);
               AlphanumericComparer alphanumericComparer = new AlphanumericComparer(true);

               // Create new VariableControl
               NumberVariableControl newNumberVariable = new NumberVariableControl();

               // Do not update while constructing! It is updated when the Program is set anyway.
               newNumberVariable.DoNotUpdate = true;
               newNumberVariable.ClickedOn += VariableSelected;
               newNumberVariable.Variable = variableName;
               newNumberVariable.Margin = new Thickness(0, 2, 0, 2);
               newNumberVariable.DoNotUpdate = false;

               m_NumberVariables.Add(variableName, newNumberVariable);

               // Insert sorted alphabetically into stack panel
               int index = 0;
               for (index = 0; index < NumberVariableList.Children.Count; index++)
               {
                  if(NumberVariableList.Children[index] is NumberVariableControl numVar)
                     if (alphanumericComparer.Compare(numVar.Variable, variableName) >= 0)
                        break;
               }

               NumberVariableList.Children.Insert(index, newNumberVariable);

               newNumberVariable.OnChange += VariableChanged;
               AreUserVarsDefined();
            }
            catch (Exception ex)
            {
               log.ErrorFormat("Exception in {0}: {1}", nameof(VariablesControl), ex.Message);
            }               
         }
      }
      /// <summary>
      /// Detaches both handlers before dropping the control, so a removed control no longer calls
      /// VariableSelected or VariableChanged; an unknown name is ignored.
      /// </summary>
      private void RemoveNumberVariable(String variableName)
      {
         if (m_NumberVariables.ContainsKey(variableName))
         {
            NumberVariableControl numberControl = m_NumberVariables[variableName];
            numberControl.ClickedOn -= VariableSelected;
            numberControl.OnChange -= VariableChanged;

            m_NumberVariables.Remove(variableName);
            NumberVariableList.Children.Remove(numberControl);
            AreUserVarsDefined();
         }
      }
      /// <summary>
      /// Position counterpart of RemoveNumberVariable, with the same rules: handlers detached, map
      /// and panel entries removed, flag refreshed.
      /// </summary>
      private void RemovePositionVariable(String variableName)
      {
         if (m_PositionVariables.ContainsKey(variableName))
         {
            PositionVariableControl positionControl = m_PositionVariables[variableName];
            positionControl.ClickedOn -= VariableSelected;
            positionControl.OnChange -= VariableChanged;

            m_PositionVariables.Remove(variableName);
            PositionVariableList.Children.Remove(positionControl);
            AreUserVarsDefined();
         }
      }

      /// <summary>
      /// Sets UserVarsDefined in the view model to true when any position or number name on the
      /// robot passes IsUserVar, whatever the current filter shows; false when no robot is present.
      /// </summary>
      private void AreUserVarsDefined()
      {
         Boolean varsDefined = false;

         RobotMaster robot = KinematicsManager.Instance.Robot;
         if (robot != null)
         {
            IEnumerable<String> positionNames = robot.CYVIREL.Variables.PositionVariableNames;
            IEnumerable<String> numberNames = robot.CYVIREL.Variables.NumberVariableNames;
            varsDefined = positionNames.Any(s => FooterArea.VariableNameFilter.IsUserVar(s)) ||
                           numberNames.Any(s => FooterArea.VariableNameFilter.IsUserVar(s));
         }

         ((VariablesControl_ViewModel)DataContext).UserVarsDefined = varsDefined;
      }

      //----------------------------------------------------------------------
      // Events
      //----------------------------------------------------------------------
      private void OnRobotListChanged()
      {
         // A change in the robot list can swap the robot whose variables are shown, so both lists
         // are rebuilt in full instead of synced.
         InitializeVariables();
      }

      private void OnConnectionChanged(Boolean isConnected)
      {
         // Marshalled with BeginInvoke, so the caller does not wait for the UI thread; the New
         // buttons are only enabled while a connection exists.
         if (!Dispatcher.CheckAccess())
         {
            Dispatcher.BeginInvoke(new Action<Boolean>(OnConnectionChanged), isConnected);
            return;
         }

         bAddPosVariable.IsEnabled = isConnected;
         bAddNumVariable.IsEnabled = isConnected;
      }

      /// <summary>
      /// Full rebuild: clears both maps and panels, then fills them again from the robot's names in
      /// sorted order.
      /// </summary>
      private void InitializeVariables()
      {
         if (!Dispatcher.CheckAccess())
         {
            // Queued on the UI thread without waiting; the rebuild happens later, so the caller
            // returns before the lists change.
            Dispatcher.BeginInvoke(new Action(InitializeVariables));
            return;
         }

         // Both maps and panels are cleared first, so without a robot both lists end up empty; in
         // that case UserVarsDefined keeps its previous value.
         PositionVariableList.Children.Clear();
         m_PositionVariables.Clear();
         NumberVariableList.Children.Clear();
         m_NumberVariables.Clear();

         if (KinematicsManager.Instance.Robot is RobotMaster robot)
         {
            IEnumerable<String> positionNames = robot.CYVIREL.Variables.PositionVariableNames;
            IEnumerable<String> numberNames = robot.CYVIREL.Variables.NumberVariableNames;
            
            // Names are sorted with the same AlphanumericComparer used by AddPositionVariable, so
            // appending in this order gives the same layout as inserting one by one.
            foreach (String name in positionNames.OrderBy(v => v, new AlphanumericComparer(true)))
            {
               if (m_variableNameFilter.CheckName(name))
               {
                  PositionVariableControl positionVariableControl = new PositionVariableControl();
                  positionVariableControl.DoNotUpdate = true;
                  positionVariableControl.ClickedOn += VariableSelected;
                  positionVariableControl.Variable = name;
                  positionVariableControl.Margin = new Thickness(0, 2, 0, 2);
                  positionVariableControl.DoNotUpdate = false;

                  m_PositionVariables.Add(name, positionVariableControl);

                  PositionVariableList.Children.Add(positionVariableControl);
                  positionVariableControl.OnChange += VariableChanged;
               }
            }

            // Same build steps as the position loop above, for number variables; names rejected by
            // the filter get no control.
            foreach (String name in numberNames.OrderBy(v => v, new AlphanumericComparer(true)))
            {
               if (m_variableNameFilter.CheckName(name))
               {
                  NumberVariableControl numberVariableControl = new NumberVariableControl();
                  numberVariableControl.DoNotUpdate = true;
                  numberVariableControl.ClickedOn += VariableSelected;
                  numberVariableControl.Variable = name;
                  numberVariableControl.Margin = new Thickness(0, 2, 0, 2);
                  numberVariableControl.DoNotUpdate = false;

                  m_NumberVariables.Add(name, numberVariableControl);

                  NumberVariableList.Children.Add(numberVariableControl);
                  numberVariableControl.OnChange += VariableChanged;
               }
            }
            // Called once after both lists are built rather than after each control.
            AreUserVarsDefined();
         }
      }

      //----------------------------------------------------------------------
      // Filter settings Methods
      //----------------------------------------------------------------------
      private void UpdateFilterCheckboxes()
      {
         // Copies the filter state into the checkboxes and then syncs both lists to that state.
         cbFilterSystemVariables.IsChecked = m_variableNameFilter.ShowSystemVariables;
         cbFilterUserFrameVariables.IsChecked = m_variableNameFilter.ShowUserFrameVariables;
         cbFilterModbusVariables.IsChecked = m_variableNameFilter.ShowModbusVariables;
         cbFilterUserDefinedVariables.IsChecked = m_variableNameFilter.ShowUserDefinedVariables;
         UpdateNumberVariablesList();
         UpdatePositionVariablesList();
      }
      /// <summary>
      /// Each Checked/Unchecked pair sets one category flag on the shared filter and re-syncs both
      /// lists, since a category can contain both number and position names.
      /// </summary>
      private void cbFilterSystemVariables_Checked(Object sender, System.Windows.RoutedEventArgs e)
      {
         // Toggles raised before the control has finished initializing are ignored.
         if (!IsInitialized)
            return;
         m_variableNameFilter.ShowSystemVariables = true;
         UpdateNumberVariablesList();
         UpdatePositionVariablesList();
      }
      private void cbFilterSystemVariables_Unchecked(Object sender, System.Windows.RoutedEventArgs e)
      {
         if (!IsInitialized)
            return;
         m_variableNameFilter.ShowSystemVariables = false;
         UpdateNumberVariablesList();
         UpdatePositionVariablesList();
      }
      private void cbFilterUserFrameVariables_Checked(Object sender, System.Windows.RoutedEventArgs e)
      {
         if (!IsInitialized)
            return;
         m_variableNameFilter.ShowUserFrameVariables = true;
         UpdateNumberVariablesList();
         UpdatePositionVariablesList();
      }
      private void cbFilterUserFrameVariables_Unchecked(Object sender, System.Windows.RoutedEventArgs e)
      {
         if (!IsInitialized)
            return;
         m_variableNameFilter.ShowUserFrameVariables = false;
         UpdateNumberVariablesList();
         UpdatePositionVariablesList();
      }
      private void cbFilterModbusVariables_Checked(Object sender, System.Windows.RoutedEventArgs e)
      {
         if (!IsInitialized)
            return;
         m_variableNameFilter.ShowModbusVariables = true;
         UpdateNumberVariablesList();
         UpdatePositionVariablesList();
      }
      private void cbFilterModbusVariables_Unchecked(Object sender, System.Windows.RoutedEventArgs e)
      {
         if (!IsInitialized)
            return;
         m_variableNameFilter.ShowModbusVariables = false;
         UpdateNumberVariablesList();
         UpdatePositionVariablesList();
      }
      private void cbFilterUserDefinedVariables_Checked(Object sender, System.Windows.RoutedEventArgs e)
      {
         if (!IsInitialized)
            return;
         m_variableNameFilter.ShowUserDefinedVariables = true;
         UpdateNumberVariablesList();
         UpdatePositionVariablesList();
      }
      private void cbFilterUserDefinedVariables_Unchecked(Object sender, System.Windows.RoutedEventArgs e)
      {
         if (!IsInitialized)
            return;
         // Also clears the selected name in the view model before the lists are re-synced; the
         // controls' own select state is not changed here.
         m_variableNameFilter.ShowUserDefinedVariables = false;
         ((VariablesControl_ViewModel)DataContext).SelectedVariable = "";
         UpdateNumberVariablesList();
         UpdatePositionVariablesList();
      }



      //----------------------------------------------------------------------
      // Methods
      //----------------------------------------------------------------------

      private void bResetVariables_Clicked(Object sender, RoutedEventArgs e)
      {
         RobotMaster robot = KinematicsManager.Instance.Robot;
         if (robot != null)
         {
            // The CYVIREL client resets the robot's user variables; this panel only clears its
            // selection and changes no controls itself.
            robot.CYVIREL.ResetUserVariables();
            ((VariablesControl_ViewModel)DataContext).SelectedVariable = "";
         }
      }

      /// <summary>
      /// The view model's Changed flag mirrors whether the last edit was valid; the Return key
      /// applies changes only while it is true.
      /// </summary>
      private void VariableChanged(Boolean changeValid)
      {
         ((VariablesControl_ViewModel)DataContext).Changed = changeValid;
      }

      /// <summary>
      /// Makes varName the single selection: the Changed flag is reset, every other control is
      /// unselected, and the matching control is selected only if CheckEditable allows it,
      /// otherwise it is left as it was.
      /// </summary>
      private void VariableSelected(String varName)
      {
         VariablesControl_ViewModel vm = (VariablesControl_ViewModel)DataContext;
         vm.Changed = false;
         vm.SelectedVariable = varName;

         foreach (NumberVariableControl variable in m_NumberVariables.Values)
         {
            if (variable.Variable == vm.SelectedVariable)
            {
               if(FooterArea.VariableNameFilter.CheckEditable(varName))
                  variable.Select();
            }
            else
            {
               variable.Unselect();
            }
         }

         foreach (PositionVariableControl variable in m_PositionVariables.Values)
         {
            if (variable.Variable == vm.SelectedVariable)
            {
               if (FooterArea.VariableNameFilter.CheckEditable(varName))
                  variable.Select();
            }
            else
            {
               variable.Unselect();
            }
         }
      }

      private void bDeleteSelectedVariable_Clicked(Object sender, RoutedEventArgs e)
      {
         DeleteSelectedVariable();
      }

      /// <summary>
      /// Deletes the selected variable on the robot under the name the robot currently knows, then
      /// clears the selection.
      /// </summary>
      private void DeleteSelectedVariable()
      {
         RobotMaster robot = KinematicsManager.Instance.Robot;
         if (robot != null)
         {
            VariablesControl_ViewModel vm = (VariablesControl_ViewModel)DataContext;
        
            String oldName = "";

            // Number variables are checked first; when a name exists in both maps, the number
            // variable is the one deleted.
            if (m_NumberVariables.ContainsKey(vm.SelectedVariable))
            {
               NumberVariableControl_ViewModel numVM = (NumberVariableControl_ViewModel)m_NumberVariables[vm.SelectedVariable].DataContext;
               // A non-empty OldName means a rename has been typed but not applied, so the robot
               // still knows the variable by OldName; example: OldName "x1", VariableName "speed"
               // deletes "x1".
               oldName = String.IsNullOrEmpty(numVM.OldName) ? numVM.VariableName : numVM.OldName;
            }
            else if (m_PositionVariables.ContainsKey(vm.SelectedVariable))
            {
               PositionVariableControl_ViewModel posVM = (PositionVariableControl_ViewModel)m_PositionVariables[vm.SelectedVariable].DataContext;
               oldName = String.IsNullOrEmpty(posVM.OldName) ? posVM.VariableName : posVM.OldName;
            }

            //Check if oldName is empty before calling into DeletePersistentVariable
            if (!String.IsNullOrEmpty(oldName))
            {
               robot.CYVIREL.DeletePersistentVariable(oldName);
            }
            // Cleared even when the name matched no control and nothing was sent to the robot.
            vm.SelectedVariable = "";
         }
      }

      /// <summary>
      /// Exact, case-sensitive match against both position and number names, so a number variable
      /// cannot take a position variable's name or the reverse; false when no robot is present.
      /// </summary>
      private Boolean IsNameTaken(String varName)
      {
         RobotMaster robot = KinematicsManager.Instance.Robot;
         Boolean nameTaken = false;

         if (robot != null)
         {
            IEnumerable<String> positionNames = robot.CYVIREL.Variables.PositionVariableNames;
            IEnumerable<String> numberNames = robot.CYVIREL.Variables.NumberVariableNames;

            nameTaken = positionNames.Any(s => s.Equals(varName)) || numberNames.Any(s => s.Equals(varName));
         }
         return nameTaken;
      }

      private void ProgramAndVariableControl_KeyPressed(Object sender, System.Windows.Input.KeyEventArgs e)
      {
         VariablesControl_ViewModel vm = (VariablesControl_ViewModel)DataContext;
         // Return applies only when a variable is selected and its edit is valid; Delete deletes
         // the selected variable without asking.
         if (e.Key == System.Windows.Input.Key.Return)
         {
            if(!String.IsNullOrEmpty(vm.SelectedVariable))
            {
               if(vm.Changed)
               {
                  InvokeApplyChanges();
               }
            }
         }
         else if(e.Key == System.Windows.Input.Key.Delete)
         {
            if (!String.IsNullOrEmpty(vm.SelectedVariable))
            {
               DeleteSelectedVariable();
            }
         }
      }
      private void bApplyChanges_Clicked(Object sender, RoutedEventArgs e)
      {
         InvokeApplyChanges();
      }

      /// <summary>
      /// Writes the edited value under the old name, then, when the name was edited, renames the
      /// variable once the new name is found free and, unless the old name starts with
      /// "unnamedvariable", the user confirms.
      /// </summary>
      private void InvokeApplyChanges()
      {
         RobotMaster robot = KinematicsManager.Instance.Robot;
         if (robot != null)
         {
            VariablesControl_ViewModel vm = (VariablesControl_ViewModel)DataContext;

            String oldName = "";
            String newName = "";

            // Find out if its a num variable
            if (m_NumberVariables.ContainsKey(vm.SelectedVariable))
            {
               // Example: OldName empty and VariableName "speed" give oldName "speed" and newName
               // "", so only the value is written; OldName "x1" and VariableName "speed" write the
               // value to "x1" and set newName to "speed".
               NumberVariableControl_ViewModel numVM = (NumberVariableControl_ViewModel)m_NumberVariables[vm.SelectedVariable].DataContext;
               oldName = String.IsNullOrEmpty(numVM.OldName) ? numVM.VariableName : numVM.OldName;
               // The value is written before any rename, so it reaches the robot even when the
               // rename is then refused or the name is taken.
               robot.CYVIREL.ChangeNumVariable(oldName, numVM.Value);
               newName = String.IsNullOrEmpty(numVM.OldName) ? "" : numVM.VariableName;
               m_NumberVariables[vm.SelectedVariable].Unselect();
            }
            else if(m_PositionVariables.ContainsKey(vm.SelectedVariable))
            {
               PositionVariableControl_ViewModel posVM = (PositionVariableControl_ViewModel)m_PositionVariables[vm.SelectedVariable].DataContext;
               oldName = String.IsNullOrEmpty(posVM.OldName) ? posVM.VariableName : posVM.OldName;
               // The position values are read from the view model's VariableValues and sent under
               // the old name, the same way as number values.
               robot.CYVIREL.ChangePositionVariable(oldName, posVM.VariableValues.GetValues());
               newName = String.IsNullOrEmpty(posVM.OldName) ? "" : posVM.VariableName;
               m_PositionVariables[vm.SelectedVariable].Unselect();
            }

            // An empty newName means no rename was typed, so the name checks and dialogs are
            // skipped.
            if(!String.IsNullOrEmpty(newName))
            {
               // The new name is checked across both kinds; if it is taken, only a warning is
               // shown and the old name stays.
               if (IsNameTaken(newName))
               {
                  MessageDialog.ShowWarning(App.LoadString("ProgramVariableControl_NameTakenWarning", oldName, newName), null, true, MessageDialog.Buttons.OK, true);
               }
               else
               {
                  Boolean changeNameResult = false;
                  // an unnamedvariable gets the name assigned automatically by the simulator, a warning is therefore useless.
                  if(oldName.StartsWith("unnamedvariable"))
                  {
                     changeNameResult = true;
                  }
                  else
                  {
                     // The rename goes ahead only when the user answers Yes; any other answer
                     // keeps the old name.
                     var result =  MessageDialog.ShowQuestion(App.LoadString("ProgramAndVariableControl_ConfirmNameChange", oldName, newName),
                                          App.LoadString("ProgramAndVariableControl_ConfirmNameChangeTitle"), true, MessageDialog.Buttons.YesNo, false);
                     if(result.Result == MessageDialog.ButtonResult.Yes)
                     {
                        changeNameResult = true;
                     }
                  }
                  if(changeNameResult)
                  {
                     // Sent only after the name check and the confirmation have passed; the old
                     // name identifies the variable on the robot.
                     robot.CYVIREL.ChangeVariableName(oldName, newName);
                  }
               }
            }
            // The selection and the Changed flag are cleared whatever the outcome, including a
            // refused or failed rename, and when the selected name matched no control.
            vm.SelectedVariable = "";
            vm.Changed = false;
         }
      }

      /// <summary>
      /// The -/+ pairs only switch Visibility; the lists behind a collapsed section are still kept
      /// in sync.
      /// </summary>
      private void bHideActions_Click(Object sender, RoutedEventArgs e)
      {
         ActionsList.Visibility = Visibility.Collapsed;
      }
      private void bShowActions_Click(Object sender, RoutedEventArgs e)
      {
         ActionsList.Visibility = Visibility.Visible;
      }
      private void bHideFilters_Click(Object sender, RoutedEventArgs e)
      {
         FiltersList.Visibility = Visibility.Collapsed;
      }
      private void bShowFilters_Click(Object sender, RoutedEventArgs e)
      {
         FiltersList.Visibility = Visibility.Visible;
      }
      private void bHidePosVariables_Click(Object sender, RoutedEventArgs e)
      {
         PositionVariableList.Visibility = Visibility.Collapsed;
      }
      private void bShowPosVariables_Click(Object sender, RoutedEventArgs e)
      {
         PositionVariableList.Visibility = Visibility.Visible;
      }
      private void bHideNumVariables_Click(Object sender, RoutedEventArgs e)
      {
         NumberVariableList.Visibility = Visibility.Collapsed;
      }
      private void bShowNumVariables_Click(Object sender, RoutedEventArgs e)
      {
         NumberVariableList.Visibility = Visibility.Visible;
      }

      private void bAddPosVariable_Click(Object sender, RoutedEventArgs e)
      {
         RobotMaster robot = KinematicsManager.Instance.Robot;
         if (robot != null)
         {
            // Only asks the CYVIREL client for a new "Position" variable; the list entry is added
            // later by the PositionVariableAdded handler, not here.
            robot.CYVIREL.CreateNewPersistentVariable("Position");
         }
         // Opened even when no robot is present, so any control later added to the list is
         // visible.
         PositionVariableList.Visibility = Visibility.Visible;
      }
      private void bAddNumVariable_Click(Object sender, RoutedEventArgs e)
      {
         RobotMaster robot = KinematicsManager.Instance.Robot;
         if (robot != null)
         {
            // Requests a new "Number" variable; as with positions, the control is added through
            // the NumberVariableAdded handler.
            robot.CYVIREL.CreateNewPersistentVariable("Number");
         }
         NumberVariableList.Visibility = Visibility.Visible;
      }
      private delegate void VariableInvoker(String variableName);
   }
}
