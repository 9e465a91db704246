/*
 * Runs a server-side import of a data stream into a destination item as a background job and feeds
 * the base class's progress UI. StartJob locks the destination entry, starts the import and
 * returns the job id. Each callback that ends the job (finished, canceled, error, exception)
 * releases that lock again. The IBgProgressCommunication members forward polling, cancel and
 * resume requests to the connection, but only for the job this instance started. When the job
 * halts with a skipped-version message, a dialog on the UI thread asks whether to import the
 * version, and the answer goes back as resume arguments.
 */
namespace TorroNix
{
	using TorroNix.SystemItems;
	using MelnoTec.Common;
	using MelnoTec.Common.WPF;
	using MelnoTec.Common.WPF.Models;
	using MelnoTec.DMS.ClientPlugin.API;
	using MelnoTec.DMS.Connection;
	using MelnoTec.DMS.Connection.Types;
	using MelnoTec.SME.GUI.Contracts;
	using MelnoTec.SME.GUI.Progress;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Windows;

	internal class ImportBgProgress : BgProgressBase, IBgProgressCommunication
	{
		private BaseItem destItem;
		private Stream data;
		private string dataPassword;
		private SystemConnection trans;
		/// <summary>
		/// Lock held from StartJob until the job ends; null when no lock is held, which makes
		/// ReleaseLock a no-op.
		/// </summary>
		private EntryLock lck;
		/// <summary>
		/// Id returned by the server import, or -1 after a failed start; the communication methods
		/// compare incoming ids against it.
		/// </summary>
		private int bgJob;
		private DateTime progressCouner = DateTime.Now;

		public ImportBgProgress(IProgressParentWindow pwin, BaseItem destination, Stream data, string password)
			: base(pwin)
		{
			destItem = destination;
			this.data = data;
			dataPassword = password;
			trans = destination.Connection;
		}

		/// <summary>
		/// Disposes the lock at most once and swallows any error from disposing, so every end path
		/// can call it, even repeatedly, without throwing.
		/// </summary>
		private void ReleaseLock()
		{
			try
			{
				if (lck != null)
				{
					lck.Dispose();
					lck = null;
				}
			}
			catch
			{ }
		}

		private int RunBgImport() => destItem.Connection.DMSXImport(destItem.Id, data, dataPassword);

		protected override int StartJob(out IBgProgressCommunication comm)
		{
			comm = this;

			try
			{
				if (destItem != null)
				{
					// The destination is locked before the import starts, and every path that does
					// not hand a running job to the base class releases it again.
					lck = destItem.Connection.AcquireLock(destItem.Id, true);
				}

				try
				{
					bgJob = RunBgImport();
				}
				catch (UnauthorizedAccessException ex)
				{
					// An access error at start is shown in a plain error box; bgJob becomes -1,
					// which the method then returns.
					bgJob = -1;
					ReleaseLock();
					Message.ErrorBox(ParentWindow, ex.Message);
				}

				return bgJob;
			}
			catch (DMSSessionLostException)
			{
				// A lost session releases the lock and returns -1 without showing any message.
				ReleaseLock();

				return -1;
			}
			catch (Exception ex)
			{
				// Any other failure releases the lock and reports error id 44 with the unwrapped
				// exception message.
				ReleaseLock();

				/// $Exception.Connection.ImportBgProgress# <translate>{0}</translate>
				/// ErrorId=44
				/// <param name="0">Exception text</param>
				/// <remarks>Please do not adjust {0}</remarks>
				Message.Error(ParentWindow, 44, ex, null, "Exception.Connection.ImportBgProgress#".tr(ex.Unwrap().Message));

				return -1;
			}
		}

		/// <summary>
		/// The base class calls one of these four callbacks when the job ends; each releases the
		/// lock, and the error and exception paths also report ids 47 and 48.
		/// </summary>
		protected override void JobFinished(Dictionary<string, string> args)
		{
			ReleaseLock();
		}

		protected override void JobCanceled()
		{
			ReleaseLock();
		}

		protected override void JobError(DMSException rex)
		{
			ReleaseLock();

			/// $Exception.Connection.ImportBgProgress# <translate>{0}</translate>
			/// ErrorId=47
			/// <param name="0">Exception text</param>
			/// <remarks>Please do not adjust {0}</remarks>
			Message.Error(ParentWindow, 47, rex, null, "Exception.Connection.ImportBgProgress#".tr(rex.Message));
		}

		protected override void JobException(Exception ex)
		{
			ReleaseLock();

			/// $Exception.Connection.ImportBgProgress# <translate>{0}</translate>
			/// ErrorId=48
			/// <param name="0">Exception text</param>
			/// <remarks>Please do not adjust {0}</remarks>
			Message.Error(ParentWindow, 48, ex, null, "Exception.Connection.ImportBgProgress#".tr(ex.Unwrap().Message));
		}

		/// <summary>
		/// Maps a server action name to the lines shown in the progress window. Per-document
		/// actions append the args value under "file", or an empty string when it is absent, and
		/// unknown actions yield null.
		/// </summary>
		protected override string[] GetProgressLines(string action, Dictionary<string, string> args)
		{
			string file = string.Empty;

			if (args.ContainsKey("file"))
				file = args["file"];

			if (action == "ARCHIVE")
				return new string[] { "Archiving.Files".tr() };

			if (action == "KEYWORDING")
				return new string[] { "Inserting.Data".tr() };

			if (action == "skipped-version-reldoc")
				return new string[] { "Import.DocumentInfo".tr(), file };

			if (action == "Lookup")
				return new string[] { "Import.DocumentContent".tr(), file };

			if (action == "Content")
				return new string[] { "Import.DocumentData".tr(), file };

			if (action == "Version")
				return new string[] { "Import.DocumentVersion".tr(), file };

			if (action == "Reload")
				return new string[]
				{
					"Import.ReloadDocuments".tr(),
					file
				};

			return null;
		}

		/// <summary>
		/// Only the job started here is polled; any other id returns null, and cancel and resume
		/// below likewise ignore foreign ids.
		/// </summary>
		public Notification[] GetJobNotifications(int id)
		{
			if (id == bgJob)
				return trans.GetJobNotifications(id);

			return null;
		}

		public void CancelBackgroundJob(int id)
		{
			if (id == bgJob)
				trans.CancelBackgroundJob(id);
		}

		public void ResumeBackgroundJob(int id, Dictionary<string, string> args)
		{
			if (id == bgJob)
				trans.ResumeBackgroundJob(id, args);
		}

		/// <summary>
		/// Decides how a halted job continues: ret stays null and false is returned unless the halt
		/// is a skipped-version message, in which case the user's choice decides.
		/// </summary>
		protected override bool JobHalt(Dictionary<string, string> args, DMSException res, out Dictionary<string, string> ret)
		{
			// Every halt argument is flattened to key='value' text and passed with the error
			// report for diagnosis.
			List<string> tmp = new List<string>();

			foreach (KeyValuePair<string, string> kvp in args)
			{
				tmp.Add(kvp.Key + "='" + kvp.Value + "'");
			}

			ret = null;

			// A halt without message-type is error 45, and any type other than skipped-version is
			// error 76.
			if (!args.ContainsKey("message-type"))
			{
				/// $Error.Connection.JobHaltMessageType# Job halted with an unknown message type.
				/// ErrorId=45
				Message.Error(ParentWindow,
							  45,
							  null,
							  tmp,
							  "Error.Connection.JobHaltMessageType#".tr());

				return false;
			}

			if (args["message-type"] != "skipped-version")
			{
				/// ErrorId=76
				Message.Error(ParentWindow,
							  76,
							  null,
							  tmp,
							  "Error.Connection.JobHaltMessageType#".tr());
				return false;
			}

			return DisplaySkippedVersionHaltMessage(args, out ret);
		}

		/// <summary>
		/// Shows the skipped-version dialog and turns the choice into resume arguments. It returns
		/// false with ret null when the user aborts, and on OK returns true with message-type set
		/// to import-version.
		/// </summary>
		private bool DisplaySkippedVersionHaltMessage(Dictionary<string, string> args, out Dictionary<string, string> ret)
		{
			List<string> tmp = new List<string>();

			foreach (KeyValuePair<string, string> kvp in args)
			{
				tmp.Add(kvp.Key + "='" + kvp.Value + "'");
			}

			ret = null;

			if (args["message-type"] != "skipped-version")
			{
				/// ErrorId=76
				Message.Error(ParentWindow,
							  76,
							  null,
							  tmp,
							  "Error.Connection.JobHaltMessageType#".tr());
				return false;
			}

			// Starts as Abort, so the method reports abort unless the dialog sets another result.
			SimpleTaskResult result = SimpleTaskResult.Abort;

			Action displayAction = () =>
			{
				SimpleTaskDialogModel model = new SimpleTaskDialogModel("txtPasswordImportCap".tr())
				{
					CheckBoxVisible = false
				};

				string reldoc = null;
				if (args.ContainsKey("skipped-version-reldoc"))
					reldoc = args["skipped-version-reldoc"];

				string subdoc = null;
				if (args.ContainsKey("skipped-version-subdoc"))
					subdoc = args["skipped-version-subdoc"];

				// The related-document text is preferred over the sub-document file name; with
				// neither, a generic sentence is shown.
				if (!string.IsNullOrEmpty(reldoc))
				{
					/// $TxtSkippetVerReldoc# You are about to import the following document version:
					model.AddControl(new SimpleTaskLabel()
					{
						Text = "TxtSkippetVerReldoc#".tr(),
						Description = reldoc
					});
				}
				else if (!string.IsNullOrEmpty(subdoc))
				{
					/// $TxtSkippedVer# You are about to import a document with the following file name:
					model.AddControl(new SimpleTaskLabel()
					{
						Text = "TxtSkippedVer#".tr(),
						Description = subdoc
					});
				}
				else
				{
					/// $TxtSkippedVer2# You are about to import a document.
					model.AddControl(new SimpleTaskLabel()
					{
						Text = "TxtSkippedVer2#".tr(),
						Description = string.Empty
					});
				}

				/// $TxtSkippedVer3# Skipped documents:
				model.AddControl(new SimpleTaskLabel()
				{
					Text = string.Empty,
					Description = "TxtSkippedVer3#".tr()
				});

				/// $SimpleTask.ImportDocument# Import document
				/// $SimpleTaskDescription.ImportDocument# Import a document from the sending system. 
				model.AddControl(new SimpleTaskButton()
				{
					Text = "SimpleTask.ImportDocument#".tr(),
					Description = "SimpleTaskDescription.ImportDocument#".tr(),
					Result = SimpleTaskResult.OK
				});

				/// $SimpleTask.CancelImportDocument# Cancel document import
				/// $SimpleTaskDescription.CancelImportDocument# Cancel the import of the document in this source system.
				model.AddControl(new SimpleTaskButton()
				{
					Text = "SimpleTask.CancelImportDocument#".tr(),
					Description = "SimpleTaskDescription.CancelImportDocument#".tr(),
					Result = SimpleTaskResult.Abort
				});

				SimpleTaskDialog diag = new SimpleTaskDialog()
				{
					DataContext = model
				};

				((IParentWindow)ParentWindow).HostDialog(diag);

				// The closure writes the captured result, which is read after the action has run.
				result = model.Result;
			};

			// The dialog is hosted on the window's thread, so the action is marshalled there when
			// called from another thread.
			if (((IParentWindow)ParentWindow).InvokeRequired)
				((IParentWindow)ParentWindow).Invoke(displayAction);
			else
				displayAction();

			if (result == SimpleTaskResult.Abort)
				return false;

			// Any result other than Abort or OK yields true with an empty dictionary.
			ret = new Dictionary<string, string>();

			if (result == SimpleTaskResult.OK)
				ret["message-type"] = "import-version";

			return true;
		}
	}
}
