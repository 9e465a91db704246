/*
 * Backs a window that shows the end-user licence text, read once from an embedded resource when
 * the model is built. The user can copy the selected part to the clipboard, open the whole text in
 * the shell's default viewer, or print it. Opening and printing both write the text to a new temp
 * file, add the path to Program.TempFiles and launch it on a pool thread. Accepted drives the
 * label in ButtonText, and Close asks the window service to close the window.
 */
using MelnoTec.Common;
using MelnoTec.Common.WPF;
using MelnoTec.DMS;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.ClientPlugin.Base;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace TorroNix.Models {
	class StartupModel : ViewModelBase {
		/// <summary>
		/// Owner window for every error message the commands show, including the ones raised from
		/// pool threads.
		/// </summary>
		private IParentWindow m_ParentWindow;

		internal StartupModel(IParentWindow parentWindow) {
			m_ParentWindow = parentWindow;
			this.Accepted = false;
			this.EULA = Helper.GetContentOfResourceFile("MelveVo.Resources.MelveVo.EULA.txt", true);
		}

		public IHelperService HelperService { get { return GetService<IHelperService>(); } }

		public string EULA {
			get { return GetValue<string>("EULA"); }
			set { SetValue(value, "EULA"); }
		}

		public string SelectedText {
			get { return GetValue<string>("SelectedText"); }
			set { SetValue(value, "SelectedText"); }
		}

		public bool Accepted {
			get { return GetValue<bool>("Accepted"); }
			set {
				// Setting Accepted also raises a change for ButtonText, because that label is
				// computed from Accepted and has no stored value of its own.
				SetValue(value, "Accepted");
				RaisePropertyChanged("ButtonText");
			}
		}

		public string ButtonText {
			get {
				if (this.Accepted)
					return tr._("Schließen");
				else
					return tr._("Programm beenden");
			}
		}

		[Command]
		public void OpenExternal() {
			// Picks EULA_ plus a random number from 0 to 65534 padded to five digits, so 42 gives
			// EULA_00042.txt, and picks again while a file of that name exists in the temp folder.
			string Filename;
			do {
				Filename = @"EULA_" + string.Format("{0:00000.####}", new Random().Next(0, 0xFFFF)) + ".txt";
			} while (File.Exists(Path.GetTempPath() + Filename));
			var path = Path.GetTempPath() + Filename;
			var psi = new System.Diagnostics.ProcessStartInfo(path);
			psi.UseShellExecute = true;

			// A write failure ends the command before the path is registered or launched;
			// FileMode.Create truncates any file that appeared after the name check.
			try {
				using (FileStream fs = new FileStream(path, FileMode.Create)) {
					using (StreamWriter sw = new StreamWriter(fs, System.Text.Encoding.UTF8)) {
						sw.Write(EULA);
					}
				}
			} catch (Exception ex) {
				Message.Error(m_ParentWindow, 79, ex, null,
				tr._("Die Datei '{0}' konnte nicht in das temporäre Verzeichnis des Benuzters geschrieben werden.\n\n{1}", Filename, ex.Unwrap().Message));
				return;
			}

			// The path is added to the program-wide temp list only once.
			if (!Program.TempFiles.Contains(path))
				Program.TempFiles.Add(path);

			// The shell launch runs on a pool thread and does not hold up the caller; if it fails,
			// the error is reported from that thread and the written file stays registered.
			ThreadPool.QueueUserWorkItem(a => {
				System.Diagnostics.Process process = new System.Diagnostics.Process();
				try {
					process.StartInfo = psi;
					process.Start();
				} catch (Exception ex) {
					Message.Error(m_ParentWindow, 20, ex, null,
						tr._("Die Datei '{0}' konnte nicht gestartet werden.\n\n{1}", Filename, ex.Unwrap().Message));
				}
			});
		}

		public bool CanOpenExternal() { return true; }


		[Command]
		public void Copy() {
			string txt = SelectedText;
			// The same string goes in as plain and Unicode text, and the true argument keeps the
			// data on the clipboard after the program exits.
			var obj = new System.Windows.DataObject();
			obj.SetData(System.Windows.DataFormats.Text, txt);
			obj.SetData(System.Windows.DataFormats.UnicodeText, txt);
			System.Windows.Clipboard.SetDataObject(obj, true);
		}

		public bool CanCopy() {
			return !string.IsNullOrEmpty(SelectedText);
		}

		[Command]
		public void Print() {
			string Filename;
			do {
				Filename = @"EULA_" + string.Format("{0:00000.####}", new Random().Next(0, 0xFFFF)) + ".txt";
			} while (File.Exists(Path.GetTempPath() + Filename));
			var path = Path.GetTempPath() + Filename;
			// The shell verbs are checked before anything is written, so a file type that cannot
			// be printed leaves no temp file behind.
			if (!ShellExecuteVerbs.GetVerbsForFile(path).Contains("print")) {
				Message.ErrorBox(m_ParentWindow, tr._("Die Datei '{0}' kann nicht gedruckt werden.", Filename));
				return;
			}
			var psi = new System.Diagnostics.ProcessStartInfo(path);
			psi.UseShellExecute = true;
			psi.Verb = "print";

			try {
				using (FileStream fs = new FileStream(path, FileMode.Create)) {
					using (StreamWriter sw = new StreamWriter(fs, System.Text.Encoding.UTF8)) {
						sw.Write(EULA);
					}
				}
			} catch (Exception ex) {
				Message.Error(m_ParentWindow, 79, ex, null,
				tr._("Die Datei '{0}' konnte nicht in das temporäre Verzeichnis des Benuzters geschrieben werden.\n\n{1}", Filename, ex.Unwrap().Message));
				return;
			}

			if (!Program.TempFiles.Contains(path))
				Program.TempFiles.Add(path);

			ThreadPool.QueueUserWorkItem(a => {
				System.Diagnostics.Process process = new System.Diagnostics.Process();
				try {
					process.StartInfo = psi;
					process.Start();
				} catch (Exception ex) {
					Message.Error(m_ParentWindow, 20, ex, null,
						tr._("Die Datei '{0}' konnte nicht gestartet werden.\n\n{1}", Filename, ex.Unwrap().Message));
				}
			});
		}

		public bool CanPrint() {
			// Enablement looks up the verbs for the fixed name EULA.txt, because the temp file
			// name is chosen only when Print runs.
			return ShellExecuteVerbs.GetVerbsForFile("EULA.txt").Contains("print");
		}


		[Command]
		public void Close() {
			// If no window service is registered, the call is skipped and nothing closes.
			HelperService?.CloseWindow();
		}

		public bool CanClose() { return true; }
	}
}
