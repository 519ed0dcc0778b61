/*
 * Drives the main screen's tab bar: every tab RadioButton's Checked handler calls
 * UpdateSelectedTab. That method picks the ribbon page and sets the visibility of the backstage,
 * the status-bar content, the robot scene, the mobile platform map and any plug-in controls.
 * Plug-ins first register a ribbon, which creates a tab button, and may then register a main
 * control that is either full-width or split-screen beside the scene. The public registration and
 * layout calls are re-queued on the UI thread with Dispatcher.BeginInvoke when called from another
 * thread. LastSelectedTab and LastShownContent remember the state from before the backstage
 * opened, so CloseBackstage and the logo can return to it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using log4net;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface.Apps;
using RobotControl.PkgUserInterface.Apps.Elements.Ribbon;
using RobotControl.PkgUserInterface.Configuration;
using RobotControl.PkgUserInterface.HoverArea;
using RobotControl.PkgUserInterface.MainView.Ribbon;
using RobotControl.PkgUserInterface.RobotStatusBar;
using RobotControl.PkgUserInterfaceNavigation;
using RobotControl.Scene;

namespace RobotControl.PkgUserInterface
{
	public partial class MainControl : UserControl
	{
		public MainView.Backstage Backstage => ContentBackstage;

		/// <summary>
		/// Last checked tab other than File, recorded at the end of UpdateSelectedTab; null until
		/// such a tab has been checked, in which case CloseBackstage falls back to ButtonStart and
		/// Logo_Click does nothing.
		/// </summary>
		private RadioButton LastSelectedTab;
		/// <summary>
		/// First visible child of ContentGrid other than the backstage, recorded at the end of
		/// UpdateSelectedTab and restored by CloseBackstage for the Help and Expert tabs.
		/// </summary>
		private Control LastShownContent;

		public MainControl()
		{
			InitializeComponent();
			// UpdateSelectedTab returns early until IsInitialized is true, so tab changes made
			// before initialization completes are ignored and only later ones lay out the content.
			UpdateSelectedTab();

			ContentBackstage.ShowRobotViewRequest += ShowRobotView;
			Blackboard.Instance.ExpertModeChanged += UpdateExpertMode;
			UpdateExpertMode();

			// Its thread reports kinematic errors to the status tile and sounds the error sound.
			Blackboard.Instance.KinErrorHandler.Start();

			ProjectManager.Instance.ProjectLoaded += OnProjectLoaded;
			// Called once directly so the platform button matches the current robot even if a
			// project was loaded before this subscription.
			OnProjectLoaded();

			// Applies the hover area's current closed state to the border margin once at startup.
			HoverArea_IsClosedChanged(m_HoverArea.IsClosed);

			SetHoverAreaHorizontalAlignment(Blackboard.Instance.StartUpConfiguration.MoveAreaHorizontalAlignment);

			// The start screen covers the main screen until the user connects or picks a
			// simulation, as long as the start-up settings ask for it.
			SetStartScreenOpen(Blackboard.Instance.StartUpConfiguration.ShowStartScreen);
		}

		public SceneControl RobotScene => ContentRobotScene;

		public MobilePlatformUserControl MobilePlatformMap => ContentMobilePlatformMap;

        public bool IsBackstageOpen => ContentBackstage?.IsVisible ?? false; 

        private void OnProjectLoaded()
		{
			// Invoke runs the body on the UI thread and blocks the caller until it finishes; the
			// platform tab button is collapsed when there is no robot or it has no platform.
			Dispatcher.Invoke(() =>
			{
				ShowMotionTab();
                bool hasPlatform = KinematicsManager.Instance.Robot?.HasPlatform ?? false;
                ButtonPlatform.Visibility = hasPlatform ? Visibility.Visible : Visibility.Collapsed;
            });
        }

		public bool IsRobotTabShown => ContentRobotScene.IsVisible;

		public bool IsMobilePlatformTabShown => ContentMobilePlatformMap.IsVisible;

        public void ShowBackstage(MainView.Backstage.View view = MainView.Backstage.View.Any)
		{
			// Checking ButtonFile raises ButtonFile_Checked, which runs UpdateSelectedTab to show
			// the backstage; if File is already checked no event fires and only the backstage view
			// changes.
			ContentBackstage.ShowView(view);
			ButtonFile.IsChecked = true;
		}

		public void ShowConfiguration(ConfigurationControl.Section section)
		{
			// The section is selected before the configuration view is shown.
			ContentBackstage.ContentConfiguration.ShowSection(section);
			ShowBackstage(MainView.Backstage.View.Configuration);
		}

		public void ShowMotionTab()
		{
			ButtonStart.IsChecked = true;
		}

		/// <summary>
		/// Handler for the backstage's ShowRobotView request; returning to the motion tab leaves
		/// the backstage.
		/// </summary>
		private void ShowRobotView()
		{
			ButtonStart.IsChecked = true;
		}


		private void UpdateExpertMode()
		{
			ButtonExpert.Visibility = Blackboard.Instance.ExpertMode ? Visibility.Visible : Visibility.Collapsed;
			// Showing or hiding the Expert button changes the tab bar's width, so the scroll
			// arrows are recomputed.
			UpdateMenuBarScrollButtonVisibility();
		}

		private void UpdateSelectedTab()
		{
			if(!IsInitialized)
			{
				return;
			}
			try
			{
				// Everything defaults to collapsed; each branch turns on only what its tab needs,
				// and the values are applied together further down.
				bool showMainContent = true;
				Visibility backstageVisibility = Visibility.Collapsed;
				Visibility scrollViewVisibility = Visibility.Collapsed;
				Visibility robotSceneVisibility = Visibility.Collapsed;
				Visibility mobilePlatformMapVisibility = Visibility.Collapsed;
				Control showMainControl = null;

				if(ButtonFile.IsChecked == true)
				{
					Ribbon.HideRibbon();
					backstageVisibility = Visibility.Visible;
				}
				else if (ButtonView.IsChecked == true)
				{
					Ribbon.ShowView();
					scrollViewVisibility = Visibility.Visible;
					robotSceneVisibility = Visibility.Visible;
				}
				else if (ButtonStart.IsChecked == true)
				{
					Ribbon.ShowMotion();
					scrollViewVisibility = Visibility.Visible;
					robotSceneVisibility = Visibility.Visible;
				}
				else if (ButtonPlatform.IsChecked == true)
				{
					Ribbon.ShowMobilePlatform();
					scrollViewVisibility = Visibility.Visible;
					mobilePlatformMapVisibility = Visibility.Visible;
				}
                else if (ButtonExtras.IsChecked == true)
                {
                    Ribbon.ShowExtras();
                    // Extras, Expert, Help and ribbon-only or split-screen apps keep whatever
                    // content is already up: if the robot scene or map is visible, showMainContent
                    // is false and no visibility changes. Example: going from Platform (map
                    // visible) to Help leaves the map shown.
                    showMainContent = !ContentRobotScene.IsVisible && !ContentMobilePlatformMap.IsVisible;
                    scrollViewVisibility = Visibility.Visible;
					robotSceneVisibility = Visibility.Visible;
                }
				else if (ButtonExpert.IsChecked == true)
				{
					Ribbon.ShowExpert();
					showMainContent = !ContentRobotScene.IsVisible && !ContentMobilePlatformMap.IsVisible;
					scrollViewVisibility = Visibility.Visible;
					robotSceneVisibility = Visibility.Visible;
				}
				else if (ButtonHelp.IsChecked == true)
				{
					Ribbon.ShowHelp();
					showMainContent = !ContentRobotScene.IsVisible && !ContentMobilePlatformMap.IsVisible;
					scrollViewVisibility = Visibility.Visible;
					robotSceneVisibility = Visibility.Visible;
				}
				else
				{
					// Plug-in tabs: the first app whose button is checked wins. With no main
					// control it behaves like Extras; a full-size control replaces the robot
					// scene; a split-screen control behaves like Extras and is shown beside the
					// scene by the loop below.
					foreach (KeyValuePair<string, AppControlParameters> pair in AppControlsMain)
					{
						if(pair.Value.MenuButton.IsChecked == true)
						{
							Ribbon.ShowApp(pair.Key);
							if (pair.Value.MainControl == null)
							{
								showMainContent = !ContentRobotScene.IsVisible && !ContentMobilePlatformMap.IsVisible;
								scrollViewVisibility = Visibility.Visible;
								robotSceneVisibility = Visibility.Visible;
							}
							else if (!(pair.Value?.IsSplitScreen ?? true))
							{
								showMainControl = pair.Value.MainControl;
								scrollViewVisibility = Visibility.Visible;
								showMainContent = true;
							}
							else
							{
								showMainContent = !ContentRobotScene.IsVisible && !ContentMobilePlatformMap.IsVisible;
								scrollViewVisibility = Visibility.Visible;
								robotSceneVisibility = Visibility.Visible;
							}
							break;
						}
					}
				}

				if (showMainContent)
				{
					ContentBackstage.Visibility = backstageVisibility;
					ContentWithStatusbar.Visibility = scrollViewVisibility;
					ContentRobotScene.Visibility = robotSceneVisibility;
					ContentMobilePlatformMap.Visibility = mobilePlatformMapVisibility;

					// The chosen full-size control is shown. Every split-screen control is shown
					// whenever the robot scene or map is visible, so several split-screen apps
					// appear together. All other app controls are collapsed, and the splitter
					// appears only if at least one split-screen control is visible.
					bool bThereIsASplitScreenApp = false;
					foreach (KeyValuePair<string, AppControlParameters> pair in AppControlsMain)
					{
						if (pair.Value.MainControl != null)
						{
							if (pair.Value.MainControl == showMainControl)
							{
								pair.Value.MainControl.Visibility = Visibility.Visible;
							}
							else if (pair.Value.IsSplitScreen && (robotSceneVisibility == Visibility.Visible || mobilePlatformMapVisibility == Visibility.Visible))
							{
                                pair.Value.MainControl.Visibility = Visibility.Visible;
								bThereIsASplitScreenApp = true;
							}
							else
							{
								pair.Value.MainControl.Visibility = Visibility.Collapsed;
							}
						}
					}
					ContentGridSplitterApps.Visibility = bThereIsASplitScreenApp ? Visibility.Visible : Visibility.Collapsed;
				}

				// Records the first checked tab in bar order; File is skipped so LastSelectedTab
				// keeps the tab that was active before the backstage opened.
				foreach(RadioButton tabButton in spTabButtons.Children)
				{
					if(tabButton.IsChecked == true)
					{
						if(tabButton == ButtonFile)
						{
							break;
						}
						LastSelectedTab = tabButton;
						break;
					}
				}

				// Records the first visible content in ContentGrid child order, again skipping the
				// backstage.
				foreach (Control content in ContentGrid.Children)
				{
					if (content.IsVisible)
					{
						if (content == ContentBackstage)
						{
							break;
						}
						LastShownContent = content;
						break;
					}
				}
			}
			catch(Exception e)
			{
				// Only the message is logged and the exception is swallowed; visibility values
				// already assigned before the failure stay in effect.
				log.ErrorFormat("Exception while updating the tab selection: {0}", e.Message);
			}
		}

		public void CloseBackstage()
		{
			// From another thread the call is queued with BeginInvoke and returns before the
			// backstage actually closes.
			if(!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new Action(CloseBackstage));
				return;
			}

			RadioButton showMenu = ButtonStart;

			// LastSelectedTab is used only if it is still in the tab bar; a removed plug-in tab
			// falls back to ButtonStart.
			foreach(RadioButton tabButton in spTabButtons.Children)
			{
				if(tabButton == LastSelectedTab)
				{
					showMenu = LastSelectedTab;
					break;
				}
			}
			// While the backstage is open the scene and map are collapsed, so Help or Expert would
			// otherwise switch to the robot scene. Making the remembered content visible first
			// makes UpdateSelectedTab keep it. Example: Platform, then Expert, then File, then
			// close: the map is made visible, then Expert is checked and leaves the map shown.
			if (showMenu == ButtonHelp || showMenu == ButtonExpert)
			{
				Control showContent = ContentRobotScene;
				foreach (Control content in ContentGrid.Children)
				{
					if(content == LastShownContent)
					{
						showContent = LastShownContent;
						break;
					}
				}
				showContent.Visibility = Visibility.Visible;
			}
			// Checking this tab raises its Checked handler, which runs UpdateSelectedTab.
			showMenu.IsChecked = true;
		}

		/// <summary>
		/// Backstage views in the order of the backstage's tab buttons; the tab index of
		/// SetBackstageOpen counts in this order (0 = connect, 1 = simulation).
		/// </summary>
		private static readonly MainView.Backstage.View[] BackstageTabViews =
		{
			MainView.Backstage.View.ConnectRemote,
			MainView.Backstage.View.ProjectSelection,
			MainView.Backstage.View.Configuration,
			MainView.Backstage.View.AccessRemoteConfiguration,
			MainView.Backstage.View.FirmwareParameterConfiguration,
			MainView.Backstage.View.Referencing,
			MainView.Backstage.View.ShutdownAndRestart,
			MainView.Backstage.View.License,
			MainView.Backstage.View.About
		};

		/// <summary>
		/// Opens the backstage on the given tab (-1 keeps its current view) or closes it again;
		/// closing does nothing while the backstage is not open. May be called from any thread.
		/// </summary>
		public void SetBackstageOpen(bool open, int tab = -1)
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new Action<bool, int>(SetBackstageOpen), open, tab);
				return;
			}

			if (!open)
			{
				if (ButtonFile.IsChecked == true)
				{
					CloseBackstage();
				}
				return;
			}
			ShowBackstage(tab >= 0 && tab < BackstageTabViews.Length ? BackstageTabViews[tab] : MainView.Backstage.View.Any);
		}

		/// <summary>
		/// Shows or hides the start screen that covers the whole main screen. May be called from
		/// any thread.
		/// </summary>
		public void SetStartScreenOpen(bool open)
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new Action<bool>(SetStartScreenOpen), open);
				return;
			}
			StartScreen.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>
		/// The project configuration shown in the backstage.
		/// </summary>
		public ConfigurationControl ConfigProjectControl => ContentBackstage.ContentConfiguration;

		/// <summary>
		/// Selects the project configuration in the backstage without opening it; SetBackstageOpen
		/// opens it.
		/// </summary>
		public void ShowProjecConfiguration()
		{
			ContentBackstage.ShowView(MainView.Backstage.View.Configuration);
		}

		private void Logo_Click(object sender, RoutedEventArgs e)
		{
			// The logo toggles between the backstage and the last used tab.
			if(ButtonFile.IsChecked == true)
			{
				if(LastSelectedTab != null)
				{
					LastSelectedTab.IsChecked = true;
				}
			}
			else
			{
				ButtonFile.IsChecked = true;
			}
		}

		private void ButtonFile_Checked(object sender, RoutedEventArgs e)
		{
			UpdateSelectedTab();
		}

		private void ButtonView_Checked(object sender, RoutedEventArgs e)
		{
			UpdateSelectedTab();
		}

		private void ButtonStart_Checked(object sender, RoutedEventArgs e)
		{
			UpdateSelectedTab();
		}

		private void ButtonPlatform_Checked(object sender, RoutedEventArgs e)
		{
			UpdateSelectedTab();
		}

		private void ButtonExtras_Checked(object sender, RoutedEventArgs e)
		{
			UpdateSelectedTab();
		}

		private void ButtonExpert_Checked(object sender, RoutedEventArgs e)
		{
			UpdateSelectedTab();
		}

		private void ButtonHelp_Checked(object sender, RoutedEventArgs e)
		{
			UpdateSelectedTab();
		}

		private void ButtonApp_Checked(object sender, RoutedEventArgs e)
		{
			// Only reacts to RadioButtons whose Tag holds a string, as set on plug-in tab buttons
			// during ribbon registration.
			if (!(sender is RadioButton button) || !(button.Tag is string str))
			{
				return;
			}

			UpdateSelectedTab();
		}

		private void TabButtonScrollLeft_Click(object sender, RoutedEventArgs e)
		{
			if(TabButtonScrollView.HorizontalOffset > 0)
			{
				// Each click scrolls by a quarter of the File button's width and only when not
				// already at the left edge.
				TabButtonScrollView.ScrollToHorizontalOffset(TabButtonScrollView.HorizontalOffset - ButtonFile.ActualWidth / 4);
			}
		}

		private void TabButtonScrollRight_Click(object sender, RoutedEventArgs e)
		{
			// Only scrolls when not already at the right edge; the step is again a quarter of the
			// File button's width.
			if (TabButtonScrollView.HorizontalOffset < TabButtonScrollView.ScrollableWidth)
			{
				TabButtonScrollView.ScrollToHorizontalOffset(TabButtonScrollView.HorizontalOffset + ButtonFile.ActualWidth / 4);
			}
		}

		private void TabButtonScrollView_ScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			// Before Loaded, a change is skipped unless the viewport or extent grew by at least
			// 0.1; the comparisons are signed, so shrinking counts as no change.
			if(!IsLoaded && e.ViewportWidthChange < 0.1 && e.ExtentWidthChange < 0.1)
			{
				// do not handle initial (incorrect) width calculation
				return;
			}
			UpdateMenuBarScrollButtonVisibility();
		}

		private void UpdateMenuBarScrollButtonVisibility()
		{
			// Arrows are needed when the grid width minus both arrow widths is narrower than all
			// tabs. Example: grid 800, arrows 30 each, leaves 740; an extent of 900 shows them.
			bool showButtons = (TabButtonGrid.ActualWidth - TabButtonScrollLeft.ActualWidth - TabButtonScrollRight.ActualWidth) < TabButtonScrollView.ExtentWidth;
			bool showLeft = TabButtonScrollView.HorizontalOffset < 1;
			bool showRight = TabButtonScrollView.HorizontalOffset > (TabButtonScrollView.ScrollableWidth - 1);
			// Hidden rather than Collapsed keeps the arrow's layout slot at either scroll end, so
			// the tab strip does not shift. Within 1 px of an end counts as being at that end.
			Visibility vLeft = showLeft ? Visibility.Hidden : Visibility.Visible;
			Visibility vRight = showRight ? Visibility.Hidden : Visibility.Visible;
			TabButtonScrollLeft.Visibility = showButtons ? vLeft : Visibility.Collapsed;
			TabButtonScrollRight.Visibility = showButtons ? vRight : Visibility.Collapsed;
		}

		/// <summary>
		/// Per-plug-in state: its tab button, ribbon page, optional main control and whether that
		/// control is split-screen. Id matches the dictionary key.
		/// </summary>
		private class AppControlParameters
		{
			public string Id;
			public RadioButton MenuButton;
			public AppDefinedRibbon Ribbon;
			public AppDefinedControl MainControl;
			public bool IsSplitScreen;
		}

		/// <summary>
		/// Keyed by plug-in id; an entry exists only after a ribbon is registered, and
		/// RegisterAppMainUI requires one.
		/// </summary>
		private readonly Dictionary<string, AppControlParameters> AppControlsMain = new Dictionary<string, AppControlParameters>();

		public void RegisterAppRibbon(string id, AppDefinedRibbon appRibbon)
		{
			if(!Dispatcher.CheckAccess())
			{
				// BeginInvoke returns before registration; a later RegisterAppMainUI call from the
				// same thread is queued at the same priority and runs afterwards.
				Dispatcher.BeginInvoke(new AppRibbonInvoker(InvokeRegisterAppRibbon), id, appRibbon);
				return;
			}
			InvokeRegisterAppRibbon(id, appRibbon);
		}

		private void InvokeRegisterAppRibbon(string id, AppDefinedRibbon appRibbon)
		{
			// An empty or null id is ignored, and a null ribbon means unregistering the ribbon
			// together with its main UI.
			if (id == null || id.Length == 0)
			{
				return;
			}

			if (appRibbon == null)
			{
				UnregisterAppRibbonAndMainUI(id);
				return;
			}

			AppControlParameters parameters;
			if (AppControlsMain.ContainsKey(id))
			{
				log.InfoFormat("Replacing app ribbon \"{0}\"", id);
				parameters = AppControlsMain[id];
				// For a known id the existing button is removed and later reinserted, and the old
				// ribbon page is replaced; the button's header text is left as it was.
				spTabButtons.Children.Remove(parameters.MenuButton);
				Ribbon.RemoveAppRibbon(parameters.Id);
				parameters.Ribbon = appRibbon;
			}
			else
			{
				log.InfoFormat("Registering app ribbon \"{0}\"", id);
				parameters = new AppControlParameters();
				parameters.Id = id;
				parameters.Ribbon = appRibbon;
				parameters.MenuButton = new RadioButton();
				parameters.MenuButton.Content = parameters.Ribbon.Header;
				parameters.MenuButton.Style = (Style)Resources["MainTabHeader"];
				parameters.MenuButton.Checked += ButtonApp_Checked;
				parameters.MenuButton.Tag = id;
				AppControlsMain.Add(id, parameters);
			}

			Ribbon.AddAppRibbon(parameters.Id, parameters.Ribbon);
			// Plug-in tabs are inserted before the last two children of the tab bar; the count is
			// taken after any removal above. Example: 9 children gives index 7.
			int pos = spTabButtons.Children.Count - 2;
			spTabButtons.Children.Insert(pos, parameters.MenuButton);
		}

		public void UnregisterAppRibbonAndMainUI(string id)
		{
			if(!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new AppStringInvoker(InvokeUnregisterAppRibbonAndMainUI), id);
				return;
			}
			InvokeUnregisterAppRibbonAndMainUI(id);
		}

		private void InvokeUnregisterAppRibbonAndMainUI(string id)
		{
			// The main control is removed first, through the same path used to register one with
			// null.
			UnregisterAppUIMain(id);

			if (AppControlsMain.ContainsKey(id))
			{
				log.InfoFormat("Removing app ribbon \"{0}\"", id);
				AppControlParameters parameters = AppControlsMain[id];
				// Switch to HOME if this item is the one highlighted at this moment
				if (parameters.MenuButton.IsChecked == true)
				{
					// Switches away before the button is removed so the ribbon does not stay on
					// the removed app's page.
					ShowMotionTab();
				}
				// Remove button
				if (spTabButtons.Children.Contains(parameters.MenuButton))
				{
					spTabButtons.Children.Remove(parameters.MenuButton);
				}
				// Remove ribbon content
				Ribbon.RemoveAppRibbon(parameters.Id);
				// The ribbon reference is cleared before the entry itself is dropped from the
				// dictionary.
				AppControlsMain[id].Ribbon = null;
				// Remove apps tab item itself
				AppControlsMain.Remove(id);
			}
		}

		public void RegisterAppMainUI(string id, AppDefinedControl appControl, bool splitscreen = false)
		{
			if(!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new AppControlInvoker(InvokeRegisterAppMainUI), id, appControl, splitscreen);
				return;
			}
			InvokeRegisterAppMainUI(id, appControl, splitscreen);
		}

		private void InvokeRegisterAppMainUI(string id, AppDefinedControl appControl, bool splitscreen = false)
		{
			if(id == null || id.Length == 0)
			{
				return;
			}

			if (AppControlsMain.ContainsKey(id))
			{
				AppControlParameters parameters = AppControlsMain[id];
				// The split-screen flag is updated for any known id, even when no control is added
				// or replaced.
				parameters.IsSplitScreen = splitscreen;

				if (parameters.MainControl == null && appControl != null)
				{
					if(parameters.MainControl == null)
					{
						log.InfoFormat("Registering app main UI \"{0}\"", id);
					}
					else // parameters.MainControl != null
					{
						log.InfoFormat("Updating app main UI \"{0}\"", id);
						// remove main control
						if (ContentGrid.Children.Contains(parameters.MainControl))
						{
							ContentGrid.Children.Remove(parameters.MainControl);
						}
					}

					// New control: split-screen controls occupy only column 2 of ContentGrid,
					// full-size ones span columns 0 to 2. Its visibility is set by the
					// UpdateSelectedTab call at the end of this method.
					parameters.Id = id;
					parameters.MainControl = appControl;

					if (AppControlsMain.ContainsKey(id))
					{
						AppControlsMain[id] = parameters;
					}
					else
					{
						AppControlsMain.Add(id, parameters);
					}

					// add main control to the user interface
					if (splitscreen)
					{
						ContentGrid.Children.Add(appControl);
						Grid.SetRow(appControl, 0);
						Grid.SetColumn(appControl, 2);
						Grid.SetColumnSpan(appControl, 1);
					}
					else
					{
						appControl.Visibility = Visibility.Collapsed;
						ContentGrid.Children.Add(appControl);
						Grid.SetRow(appControl, 0);
						Grid.SetColumn(appControl, 0);
						Grid.SetColumnSpan(appControl, 3);
					}
				}
				else if (parameters.MainControl != null)
				{
					if (appControl == null)
					{
						log.InfoFormat("Removing app main UI \"{0}\"", id);
					}
					else
					{
						log.InfoFormat("Replacing app main UI \"{0}\"", id);
					}

					// When replacing or removing a visible control, the robot scene is shown in
					// its place. A replacement inherits the old control's visibility, so an app
					// that is currently showing stays on screen.
					bool bUpdateLayout = parameters.MainControl.Visibility == Visibility.Visible;
					if(bUpdateLayout)
					{
						// Switch back to Robot Scene if this item is the one highlighted at this moment
						parameters.MainControl.Visibility = Visibility.Collapsed;
						ContentRobotScene.Visibility = Visibility.Visible;
					}
					ContentGrid.Children.Remove(parameters.MainControl);
					parameters.MainControl = appControl;
					if (appControl != null)
					{
						if (splitscreen)
						{
							appControl.Visibility = bUpdateLayout ? Visibility.Visible : Visibility.Collapsed;
							ContentGrid.Children.Add(appControl);
							Grid.SetRow(appControl, 0);
							Grid.SetColumn(appControl, 2);
							Grid.SetColumnSpan(appControl, 1);
						}
						else
						{
							appControl.Visibility = bUpdateLayout ? Visibility.Visible : Visibility.Collapsed;
							ContentGrid.Children.Add(appControl);
							Grid.SetRow(appControl, 0);
							Grid.SetColumn(appControl, 0);
							Grid.SetColumnSpan(appControl, 3);
						}
					}
				}
				// Recomputes all content visibility for the current tab after any change.
				UpdateSelectedTab();
			}
			else
			{
				if (appControl != null)
				{
					// A null control for an unknown id is silently ignored; only an attempt to add
					// a control is logged as an error.
					log.ErrorFormat("Can not register app main UI \"{0}\", please register ribbon first", id);
				}
			}
		}

		public void UnregisterAppUIMain(string id)
		{
			// Passing null as the control removes the app's main UI and keeps its ribbon and tab.
			RegisterAppMainUI(id, null, false);
		}

		private void HoverArea_IsClosedChanged(bool isClosed)
		{
			if (isClosed)
			{
				// The bottom margin of 20 is applied only while the hover area is open.
				HoverAreaBorder.Margin = new Thickness(20, 0, 20, 0);
			}
			else
			{
				HoverAreaBorder.Margin = new Thickness(20, 0, 20, 20);
			}
		}

        public void SetHoverAreaHorizontalAlignment(bool alignRight = true)
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new System.Action<bool>(SetHoverAreaHorizontalAlignment), alignRight);
				return;
			}
			// The aligned side gets a fixed 500 px column and the other side a star column that
			// takes the remaining width. Example: alignRight gives columns [*, 500], with the
			// border in column 1 and aligned right.
			double width_px = 500;

          
            if (alignRight)
            {
                HoverColumn1.Width = new GridLength(1, GridUnitType.Star);
                HoverColumn2.Width = new GridLength(width_px);
                Grid.SetColumn(HoverAreaBorder, 1);
            }
			else
            {
                HoverColumn1.Width = new GridLength(width_px);
                HoverColumn2.Width = new GridLength(1, GridUnitType.Star);
                Grid.SetColumn(HoverAreaBorder, 0);
            }
            HoverAreaBorder.HorizontalAlignment = alignRight ? HorizontalAlignment.Right : HorizontalAlignment.Left;

        }

        /// <summary>
        /// Typed delegates so BeginInvoke can pass the arguments through to the Invoke methods on
        /// the UI thread.
        /// </summary>
        private delegate void AppControlInvoker(string id, AppDefinedControl item, bool splitscreen);

        private delegate void AppRibbonInvoker(string id, AppDefinedRibbon item);

        private delegate void AppStringInvoker(string str);

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		
	}
}
