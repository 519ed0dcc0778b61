/*
 * Provides a modal or modeless WPF message window and reports the button that closed it through
 * Result. The static Show helpers move the call onto the main window's dispatcher, build the
 * dialog, and then show it. While a dialog with the same text stays open through a helper with
 * preventDuplicates set, later calls with that text get a dialog that is never shown. A shared set
 * guarded by a reader/writer lock tracks these open texts, and Dlg_Closed removes a text when its
 * dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using log4net;
using log4net.Core;
using System.Threading;

namespace RobotControl.PkgUserInterface.Message
{
	/// <summary>
	/// Interaction logic for MessageDialog.xaml
	/// </summary>
	public partial class MessageDialog : Window
	{
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		public static readonly string TitleDefault = "";
		public static readonly string TitleInfoDefault = "Information";
		public static readonly string TitleWarningDefault = "Warning";
		public static readonly string TitleErrorDefault = "Error";
		public static readonly string TitleQuestionDefault = "Question";

		/// <summary>
		/// Holds the message texts of dialogs that are open through a helper with preventDuplicates
		/// set. The key is the text alone, so an error and a warning with equal text count as
		/// duplicates.
		/// </summary>
		private static readonly HashSet<string> s_errorMessagesCurrentlyShown = new HashSet<string>();
		private static readonly ReaderWriterLockSlim s_errorMessagesCurrentlyShownLock = new ReaderWriterLockSlim();

		public string Message { get; private set; }
		public ButtonResult Result { get; private set; }

		public enum ButtonResult
		{
			None = 0x00,
			Closed = 0x01,
			// Ok or Cancel
			OK = 0x02,
			Cancel = 0x03,
			// Yes or No
			Yes = 0x04,
			No = 0x05
		}

		public enum Buttons
		{
			// Ok enabled
			OK = 0x00,
			// Ok and Cancel enabled
			OKCancel = 0x01,
			// Only Cancel enabled
			Cancel = 0x02,
			// No and Yes enabled
			NoYes = 0x03,
			// Yes and No enabled
			YesNo = 0x04,
			// Yes No and Cancel enabled
			YesNoCancel = 0x05
		}

		public enum Symbol
		{
			None = 0x00,
			Info = 0x01,
			Warn = 0x02,
			Question = 0x03,
			Error = 0x04
		}


		public MessageDialog(string message = "Insert message here.", string title = "", Symbol symbol = Symbol.Info, Buttons buttons = Buttons.OK)
		{
			this.InitializeComponent();
			try
			{
				// If setting the owner throws InvalidOperationException, the dialog stays unowned
				// and construction goes on.
				base.Owner = MainWindow.Instance;
			}
			catch(InvalidOperationException)
			{
				// Nothing to be done here. (MainWindow == null)
				// Shudn't happened by our usage. only if dialog is created before Main Window
			}

			// Stored unchanged so that Dlg_Closed can remove exactly the key that the Show helper
			// added.
			this.Message = message;

			this.UpdateTitle(title);
			this.UpdateSymbol(symbol);
			this.UpdateMessage(message);
			this.UpdateButtons(buttons);

			base.Closed += OnClosed;
		}


		private void UpdateSymbol(Symbol symbol)
		{
		}


		/// <summary>
		/// Compares by value, so a caller passing the literal "Warning" also gets the localized
		/// warning title, and null or "" gives the localized application name. Any other text is
		/// used as given. If loading a string throws, the raw title is used, and that can be empty.
		/// </summary>
		private void UpdateTitle(string title)
		{
			try
			{
				if (String.IsNullOrEmpty(title))
					base.Title = App.LoadString("SWName");
				else if (title == TitleInfoDefault)
					base.Title = App.LoadString("InfoMsgBoxTitle");
				else if (title == TitleErrorDefault)
					base.Title = App.LoadString("ErrorMsgBoxTitle");
				else if (title == TitleWarningDefault)
					base.Title = App.LoadString("WarningMsgBoxTitle");
				else if (title == TitleQuestionDefault)
					base.Title = App.LoadString("QuestionMsgBoxTitle");
				else
					base.Title = title;
			}
			catch (Exception ex)
			{
				log.ErrorFormat("Could not set message dialog title: {0}", ex.Message);
				base.Title = title;
			}
		}

		private void UpdateMessage(string message)
		{
			// RemoveEmptyEntries drops blank lines, so "A\r\n\r\nB" gives two text blocks. Each
			// block is spaced 12 units below the previous one and wraps.
			char[] splitChar = { '\r', '\n' };
			string[] msgLines = message.Split(splitChar, StringSplitOptions.RemoveEmptyEntries);

			this.spMessage.Children.Clear();

			foreach (string line in msgLines)
			{
				TextBlock txt = new TextBlock();
				txt.Text = line;
				txt.Margin = new Thickness(0, 12, 0, 0);
				txt.TextWrapping = TextWrapping.Wrap;
				this.spMessage.Children.Add(txt);
			}
		}

		private void UpdateButtons(Buttons buttons)
		{
			// Every button is hidden first, so only the chosen set ends up visible; unknown enum
			// values fall through to the OK layout.
			this.bOkay.Visibility = Visibility.Collapsed;
			this.bCancel.Visibility = Visibility.Collapsed;
			this.bYes.Visibility = Visibility.Collapsed;
			this.bNo.Visibility = Visibility.Collapsed;

			switch (buttons)
			{
				default:
				case Buttons.OK:
					this.bOkay.Visibility = Visibility.Visible;
					this.bOkay.IsDefault = true;
					break;
				case Buttons.OKCancel:
					this.bOkay.Visibility = Visibility.Visible;
					this.bCancel.Visibility = Visibility.Visible;
					this.bOkay.IsDefault = true;
					this.bCancel.IsCancel = true;
					break;
				case Buttons.Cancel:
					this.bCancel.Visibility = Visibility.Visible;
					this.bCancel.IsDefault = true;
					this.bCancel.IsCancel = true;
					break;
				// IsDefault answers Enter and IsCancel answers Escape; here No takes both, so
				// either key gives No.
				case Buttons.NoYes:
					this.bYes.Visibility = Visibility.Visible;
					this.bNo.Visibility = Visibility.Visible;
					this.bNo.IsDefault = true;
					this.bNo.IsCancel = true;
					break;
				case Buttons.YesNo:
					this.bYes.Visibility = Visibility.Visible;
					this.bNo.Visibility = Visibility.Visible;
					this.bYes.IsDefault = true;
					this.bNo.IsCancel = true;
					break;
				// Yes answers Enter while Cancel answers Escape.
				case Buttons.YesNoCancel:
					this.bYes.Visibility = Visibility.Visible;
					this.bNo.Visibility = Visibility.Visible;
					this.bCancel.Visibility = Visibility.Visible;
					this.bYes.IsDefault = true;
					this.bCancel.IsCancel = true;
					break;
			}
		}

		/// <summary>
		/// Button handlers set Result before calling Close, so only a close without a button, such
		/// as from the title bar, lands here as Closed.
		/// </summary>
		private void OnClosed(object sender, EventArgs e)
		{
			if (this.Result == ButtonResult.None)
				this.Result = ButtonResult.Closed;
		}

		private void bOkay_Click(object sender, RoutedEventArgs e)
		{
			this.Result = ButtonResult.OK;
			this.Close();

		}

		private void bCancel_Click(object sender, RoutedEventArgs e)
		{
			this.Result = ButtonResult.Cancel;
			this.Close();
		}

		private void bNo_Click(object sender, RoutedEventArgs e)
		{
			this.Result = ButtonResult.No;
			this.Close();
		}

		private void bYes_Click(object sender, RoutedEventArgs e)
		{
			this.Result = ButtonResult.Yes;
			this.Close();
		}

		/// <summary>
		/// Removes the entry under the write lock and detaches itself, so the same text can be
		/// shown again afterwards.
		/// </summary>
		private static void Dlg_Closed(object sender, EventArgs e)
		{
			var dlg = (MessageDialog)sender;
			s_errorMessagesCurrentlyShownLock.EnterWriteLock();
			try
			{
				s_errorMessagesCurrentlyShown.Remove(dlg.Message);
				dlg.Closed -= Dlg_Closed;
			}
			finally
			{
				s_errorMessagesCurrentlyShownLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Called off the UI thread, it re-enters through a synchronous Dispatcher.Invoke, so the
		/// caller waits for the result; for a modal dialog that means waiting until it closes. A
		/// null title becomes the info default and is then localized in the constructor.
		/// </summary>
		public static MessageDialog ShowInfo(string message, string title = null, bool isModal = true, Buttons buttons = Buttons.OK, bool preventDuplicates = true)
		{
			if (!MainWindow.Instance.Dispatcher.CheckAccess())
				return MainWindow.Instance.Dispatcher.Invoke(() => ShowInfo(message, title, isModal, buttons, preventDuplicates));

			if (title == null)
				title = TitleInfoDefault;

			var ret = new MessageDialog(message, title, MessageDialog.Symbol.Info, buttons);

			// Handle duplicate error messages
			if (preventDuplicates)
			{
				s_errorMessagesCurrentlyShownLock.EnterWriteLock();
				try
				{
					// A duplicate returns a dialog that is built but never shown, so its Result
					// stays None.
					if (s_errorMessagesCurrentlyShown.Contains(message))
						return ret;

					// The check and the add happen under one write lock, so two callers with the
					// same text cannot both get past.
					s_errorMessagesCurrentlyShown.Add(message);
					ret.Closed += Dlg_Closed;
				}
				finally
				{
					s_errorMessagesCurrentlyShownLock.ExitWriteLock();
				}
			}

			// ShowDialog blocks until the window closes, so Result is final on return; Show
			// returns at once with Result still None.
			if (isModal)
				ret.ShowDialog();
			else
				ret.Show();

			return ret;
		}

		/// <summary>
		/// Same flow as ShowInfo, with the warning default title and symbol.
		/// </summary>
		public static MessageDialog ShowWarning(string message, string title = null, bool isModal = true, Buttons buttons = Buttons.OK, bool preventDuplicates = true)
		{
			if (!MainWindow.Instance.Dispatcher.CheckAccess())
				return MainWindow.Instance.Dispatcher.Invoke(() => ShowWarning(message, title, isModal, buttons, preventDuplicates));

			if (title == null)
				title = TitleWarningDefault;

			var ret = new MessageDialog(message, title, MessageDialog.Symbol.Warn, buttons);

			// Handle duplicate error messages
			if (preventDuplicates)
			{
				s_errorMessagesCurrentlyShownLock.EnterWriteLock();
				try
				{
					if (s_errorMessagesCurrentlyShown.Contains(message))
						return ret;

					s_errorMessagesCurrentlyShown.Add(message);
					ret.Closed += Dlg_Closed;
				}
				finally
				{
					s_errorMessagesCurrentlyShownLock.ExitWriteLock();
				}
			}

			if (isModal)
				ret.ShowDialog();
			else
				ret.Show();

			return ret;
		}

		/// <summary>
		/// Same flow as ShowInfo, with the error default title and symbol.
		/// </summary>
		public static MessageDialog ShowError(string message, string title = null, bool isModal = true,
			Buttons buttons = Buttons.OK, bool preventDuplicates = true)
		{
			if (!MainWindow.Instance.Dispatcher.CheckAccess())
				return MainWindow.Instance.Dispatcher.Invoke(() => ShowError(message, title, isModal, buttons, preventDuplicates));

			if (title == null)
				title = TitleErrorDefault;

			var ret = new MessageDialog(message, title, MessageDialog.Symbol.Error, buttons);

			// Handle duplicate error messages
			if (preventDuplicates)
			{
				s_errorMessagesCurrentlyShownLock.EnterWriteLock();
				try
				{
					if (s_errorMessagesCurrentlyShown.Contains(message))
						return ret;

					s_errorMessagesCurrentlyShown.Add(message);
					ret.Closed += Dlg_Closed;
				}
				finally
				{
					s_errorMessagesCurrentlyShownLock.ExitWriteLock();
				}
			}

			if (isModal)
				ret.ShowDialog();
			else
				ret.Show();

			return ret;
		}

		/// <summary>
		/// Unlike the other helpers it defaults to Yes/No buttons and to no duplicate check, so
		/// repeated questions are each shown.
		/// </summary>
		public static MessageDialog ShowQuestion(string message, string title = null, bool isModal = true, Buttons buttons = Buttons.YesNo, bool preventDuplicates = false)
		{
			if (!MainWindow.Instance.Dispatcher.CheckAccess())
				return MainWindow.Instance.Dispatcher.Invoke(() => ShowQuestion(message, title, isModal, buttons, preventDuplicates));

			if (title == null)
				title = TitleQuestionDefault;

			var ret = new MessageDialog(message, title, MessageDialog.Symbol.Question, buttons);

			// Handle duplicate error messages
			if (preventDuplicates)
			{
				s_errorMessagesCurrentlyShownLock.EnterWriteLock();
				try
				{
					if (s_errorMessagesCurrentlyShown.Contains(message))
						return ret;

					s_errorMessagesCurrentlyShown.Add(message);
					ret.Closed += Dlg_Closed;
				}
				finally
				{
					s_errorMessagesCurrentlyShownLock.ExitWriteLock();
				}
			}

			if (isModal)
				ret.ShowDialog();
			else
				ret.Show();

			return ret;
		}
	} // class
} // namespace
