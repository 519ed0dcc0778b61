/*
 * Keeps a sub-program call command and two text boxes in sync. UpdateLogic copies the command's
 * description and file name into the boxes, and each TextChanged handler writes the user's edit
 * back between SignalBeginEdit and SignalEndEdit and raises a caption change. The browse button
 * opens a file dialog whose FileOk handler rejects files outside the edited program's folder, or
 * outside the programs base folder if that program has no path yet. The chosen file is stored
 * relative to that folder, and the validator's ParentDir follows the same folder.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Controls;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface;
using RobotControl.PkgUserInterface.Message;
using RobotControl.Programs;

namespace RobotControl.ProgramEditor
{
	/// <summary>
	/// Interaction logic for CommandCtrl_Sub.xaml
	/// </summary>
	public partial class CommandCtrl_Sub : CommandCtrl
	{
		CommandSub MyCommand = null;
		public CommandSub Command
		{
			get { return MyCommand; }
			set
			{
				MyCommand = value;
				UpdateLogic();
			}
		}

		public override Command GenericCommand
		{
			get { return Command; }
		}

		ProgramCtrl m_programCtrl;

		protected override void UpdateLogic()
		{
			// Setting Text below fires the TextChanged handlers, which write the same values back
			// into the command; IsUpdating is raised around these assignments.
			IsUpdating = true;
			if (MyCommand == null)
			{
				MyDescription.Text = "";
				MyFilename.Text = "";
			}
			else
			{
				MyDescription.Text = MyCommand.Description;
				MyFilename.Text = MyCommand.FileName;
			}
			IsUpdating = false;
		}

		public override string Caption
		{
			get 
			{
				if(MyCommand == null)
					return "";
				string Caption = "";
				// With FileName "a.xml" and Description "x" the caption is the loaded string for
				// "a.xml" followed by " - x"; with only a description it starts with " - ".
				if(MyCommand.FileName != "")
					Caption += App.LoadString("CommandCtrl_Sub_Caption", MyCommand.FileName);
				if(MyCommand.Description != "")
					Caption += " - " + MyCommand.Description;
				return Caption;
			}
		}

		/// <summary>
		/// Элемент управления команды вызова подпрограммы
		/// </summary>
		/// <param name="command"> Команда вызова подпрограммы </param>
		/// <param name="kinematicInfo"> Кинематика робота </param>
		/// <param name="programCtrl"> Редактор программы, содержащей команду </param>
		public CommandCtrl_Sub(CommandSub command, KinematicInfo kinematicInfo, ProgramCtrl programCtrl) : base(kinematicInfo)
		{
			InitializeComponent();
			// The field is set directly rather than through Command, so UpdateLogic runs once,
			// after the validator's ParentDir is set.
			MyCommand = command;
			m_programCtrl = programCtrl;
			string ProgramDir = Path.GetDirectoryName(m_programCtrl.FileName);
			valFileExists.ParentDir = ProgramDir;
			UpdateLogic();
		}

		/// <summary>
		/// Ввод комментария
		/// </summary>
		private void MyDescription_TextChanged(object sender, System.EventArgs e)
		{
			if (MyCommand != null)
			{
				SignalBeginEdit();
				MyCommand.Description = MyDescription.Text;
				SignalCaptionChanged();
				SignalEndEdit();
			}
		}

		private void MyFilename_TextChanged(object sender, EventArgs e)
		{
			SetFileName(MyFilename.Text);
			string ProgramDir = Path.GetDirectoryName(m_programCtrl.FileName);
			valFileExists.ParentDir = ProgramDir;
		}

		private void SetFileName(string filename)
		{
			if (MyCommand != null)
			{
				SignalBeginEdit();
				MyCommand.FileName = filename;
				SignalCaptionChanged();
				SignalEndEdit();
			}
		}

		private void MyBrowseButton_Click(object sender, System.EventArgs e)
		{
			OpenFileDialog Dlg = new OpenFileDialog();
			Dlg.Filter = App.LoadString("ProgramFilesFilter");
			Dlg.DefaultExt = "*.xml";
			Dlg.CheckFileExists = true;
			Dlg.CheckPathExists = true;
			Dlg.Multiselect = false;
			Dlg.ShowReadOnly = true;

			Dlg.InitialDirectory = PathSingleton.Instance.ProgramsBaseDir;

			Dlg.FileName = MyFilename.Text;

			Dlg.FileOk += Dlg_FileOk;

			if(Dlg.ShowDialog() == true)
			{
				string FullFilename = Path.GetFullPath(Dlg.FileName);

				string ProgramDir = string.IsNullOrEmpty(m_programCtrl.FileName)
					? PathSingleton.Instance.ProgramsBaseDir
					: Path.GetDirectoryName(m_programCtrl.FileName);

				string Filename;
				// With ProgramDir "C:\P" and "C:\P\sub\a.xml", the + 1 skips the separator and
				// gives "sub\a.xml"; otherwise only the bare file name is kept.
				if (FullFilename.StartsWith(ProgramDir))
					Filename = FullFilename.Substring((ProgramDir.Length + 1));
				else
					Filename = Path.GetFileName(FullFilename);

				SetFileName(Filename);

				// Запишем допустимую директорию для данной команды
				valFileExists.ParentDir = ProgramDir;

				// This assignment fires MyFilename_TextChanged, which calls SetFileName again with
				// the same value.
				MyFilename.Text = Filename;
			}
		}

		void Dlg_FileOk(object sender, CancelEventArgs e)
		{
			Uri BaseUri;

			string ProgramDir = Path.GetDirectoryName(m_programCtrl.FileName);
			// The base folder is used when the program has no directory yet.
			if (!string.IsNullOrEmpty(ProgramDir))
				BaseUri = new Uri(ProgramDir + "\\");
			else // Если это только что созданный шаблон, до сохранения
				BaseUri = new Uri(PathSingleton.Instance.ProgramsBaseDir + "\\");

			FileDialog dialog = sender as FileDialog;
			if (BaseUri.IsBaseOf(new Uri(dialog.FileName)))
			{
				e.Cancel = false;
			}
			else
			{
				MessageDialog.ShowError(
					App.LoadString("ProgramEditorInvalidFolder", BaseUri.AbsolutePath),
					App.LoadString("ProgramEditorInvalidFolderMsgBoxTitle"),
					true, MessageDialog.Buttons.OK, true);
				// Cancelling keeps the dialog open so the user can pick another file.
				e.Cancel = true;
			}
		}
	}
}
