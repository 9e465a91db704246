/*
 * Runs a background delete of a set of entries through a system connection and settles each halt
 * the server raises during that job. StartJob hands the entry identifiers to the connection and
 * registers the connection as the job's communication channel. When the job halts, JobHalt looks
 * up the affected item and shows a task dialog on the UI thread. It turns the user's choice into a
 * small "Retry"/"Abort" answer dictionary, or returns false to stop. GetProgressLines turns
 * progress arguments into two display lines. A flag kept on the instance lets a one-time "ignore
 * dependencies" choice carry over to later halts in the same job.
 */
using MelnoTec.Common.WPF;
using MelnoTec.Common.WPF.Models;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.SME.GUI.Progress;
using TorroNix.Models;
using TorroNix.SystemItems;
using MelnoTec.Common;
using System;
using System.Collections.Generic;

namespace TorroNix
{
    class DeleteBgProgress : BgProgressBase
    {
        /// <summary>
        /// Entry identifiers, passed unchanged to DeleteEntries when the job starts.
        /// </summary>
        String[] deletes;
        /// <summary>
        /// Set once the user has both ticked "Ignore all dependencies" and chosen to stop a
        /// checkout. Later halts for linked, checked-out files then skip the dialog and stop the
        /// checkout straight away.
        /// </summary>
        bool donotneedstop = false;
        /// <summary>
        /// Used both as the job's communication channel and to resolve the item named in each halt.
        /// </summary>
        SystemConnection conn;

        DateTime startTime = DateTime.Now;

        /// <summary>
        /// Only stores its arguments; no server work happens until StartJob runs.
        /// </summary>
        public DeleteBgProgress(IProgressParentWindow pwin, SystemConnection connection, String[] deleteItems) : base(pwin)
        {
            conn = connection;
            deletes = deleteItems;
        }

        /// <summary>
        /// Returns whatever DeleteEntries returns, or -1 when the call throws. A lost session and a
        /// cancellation give -1 with no message; any other exception is shown to the user first.
        /// </summary>
        protected override int StartJob(out IBgProgressCommunication comm)
        {
            comm = null;
            try
            {
                // comm is assigned before the call, so the channel is already set when
                // DeleteEntries runs. If DeleteEntries throws, comm still holds the connection.
                comm = conn;
                return conn.DeleteEntries(deletes);
            }
            catch (DMSSessionLostException)
            {
                return -1;
            }
            catch (OperationCanceledException)
            {
                return -1;
            }
            catch (Exception ex)
            {
                // Unwrap is used so the user sees the inner cause rather than a wrapper
                // exception's text.
                Message.Error(this.ParentWindow, 61, ex, null, tr._("Error while deleting items. {0}", ex.Unwrap().Message));
            }
            return -1;
        }

        protected override void JobFinished(Dictionary<string, string> args)
        {
        }

        /// <summary>
        /// Returns false when the halt cannot be handled or the user cancels. Otherwise it returns
        /// true and fills ret with "SimpleTaskResult" set to "Retry" or "Abort", plus
        /// "IgnoreDependencies"="true" when the box was ticked.
        /// </summary>
        protected override bool JobHalt(Dictionary<string, string> args, DMSException rex, out Dictionary<string, string> ret)
        {
            // Each argument is flattened to key='value' so the internal-error messages below can
            // show the full halt context.
            List<string> vars = new List<string>();
            foreach (var kvp in args)
            {
                vars.Add(kvp.Key + "='" + kvp.Value + "'");
            }
            ret = null;

            // A halt is handled only when "name" is "delete" or "destroy" and "delItem" names the
            // item. Any other shape is reported as an internal error and ends the handling with
            // false.
            if (!args.ContainsKey("name") ||
                (args["name"] != "delete" && args["name"] != "destroy") ||
                !args.ContainsKey("delItem"))
            {
                Message.Error(this.ParentWindow, 62, null, vars, tr._("Internal error while starting deletion!"));
                return false;
            }

            // Find deleted item
            BaseItem deleteItem = conn.GetItem(args["delItem"]);
            // An identifier the connection cannot resolve also ends handling with false after an
            // error message.
            if (deleteItem == null)
            {
                Message.Error(this.ParentWindow, 63, null, vars, tr._("Internal error - cannot delete object!"));
                return false;
            }

            // Ensure item has data for language mapping (toString)
            Helper.EnsureHasData(deleteItem);

            // Prepare task dialog
            string desc = null;
            // The server exception's message wins over an "exception" argument, which is used only
            // when no exception object was passed.
            if (rex != null)
            {
                desc = rex.Message;
            }
            else if (args.ContainsKey("exception"))
            {
                desc = args["exception"];
            }

            // With no text, the prompt alone is shown. Otherwise it is appended on a new line, so
            // "Item locked" becomes "Item locked\nDo you want to proceed?".
            if (String.IsNullOrEmpty(desc))
            {
                desc = tr._("Do you want to proceed?");
            }
            else
            {
                desc = desc + "\n" + tr._("Do you want to proceed?");
            }

            // Cancel is the starting value; the dialog lambda overwrites it on both of its exit
            // paths.
            SimpleTaskResult result = SimpleTaskResult.Cancel;
            // Captured by the lambda below and read after it has run, together with result.
            bool ignoreDependencies = false;

            // Builds and shows the dialog inside a lambda so the same code can run directly or be
            // marshalled to the UI thread.
            Action showDlg = () =>
            {
                // Build task dialog
                SimpleTaskDialogModel dlg;
                // Folders get a fixed set of controls: a label, an info button that yields Ok, and
                // a button that yields Retry.
                if (deleteItem is FolderItem)
                {
                    dlg = new SimpleTaskDialogModel(tr._("Delete folder"));
                    // For an ItemLinked error the prepared text, including the proceed question,
                    // is replaced by a fixed folder message.
                    if (rex != null && rex.Type == RequestResultType.ItemLinked)
                    {
                        desc = tr._("There are some files left in this folder.");
                    }
                    dlg.AddControl(new SimpleTaskLabel { Text = tr._("The folder could not be deleted."), Description = desc });
                    dlg.AddControl(new SimpleTaskInfoButton { Text = tr._("What should I know about this folder?"), Description = tr._("See which document or documents are in this folder."), Infos = Helper.GenButtonInfos(deleteItem, null), Result = SimpleTaskResult.Ok });
                    dlg.AddControl(new SimpleTaskButton { Text = tr._("Don't delete"), Description = tr._("Cancel deletion of this folder."), Result = SimpleTaskResult.Retry });
                }
                else
                {
                    // The result is null for items that are neither folders nor files; the checks
                    // below allow for that.
                    FileItem deleteFileItem = deleteItem as FileItem;
                    // For an ItemLinked error the server text is likewise replaced by a fixed
                    // inheritance message.
                    if (rex != null && rex.Type == RequestResultType.ItemLinked)
                    {
                        desc = tr._("This file is being watched by other objects (inheritance).");
                    }
                    dlg = new SimpleTaskDialogModel(tr._("Problem while deleting file"));
                    dlg.AddControl(new SimpleTaskLabel { Text = tr._("This document cannot be deleted."), Description = desc });

                    // The stop-checkout offer appears only when the item is linked, is a file, and
                    // has a checkout the CheckoutManager knows about.
                    if (rex != null && rex.Type == RequestResultType.ItemLinked && deleteFileItem != null && CheckoutManager.FindCheckout(deleteFileItem) != null)
                    {
                        // Leaving the lambda here skips the dialog entirely. ignoreDependencies
                        // therefore stays false for this halt, and ret below will not carry
                        // "IgnoreDependencies".
                        if (donotneedstop)
                        {
                            result = SimpleTaskResult.Cancel2;
                            return;
                        }
                        else
                        {
                            dlg.AddControl(new SimpleTaskInfoButton { Text = tr._("Stop checkout on this document and delete the document"), Description = tr._("Stop the checkout of this document and delete the document"), Infos = Helper.GenButtonInfos(deleteItem, null), Result = SimpleTaskResult.Cancel2 });
                            // This button yields Ok, which the evaluation below turns into
                            // "Abort".
                            dlg.AddControl(new SimpleTaskButton { Text = tr._("Don't delete"), Description = tr._("Cancel deletion of this document."), Result = SimpleTaskResult.Ok });
                        }
                    }
                    else
                    {
                        dlg.AddControl(new SimpleTaskInfoButton { Text = tr._("What should I know about this document?"), Description = tr._("See where this document is being used by other objects."), Infos = Helper.GenButtonInfos(deleteItem, null), Result = SimpleTaskResult.Ok });
                    }

                    // The extra version button is added only for non-file items, files whose
                    // MaxVersion is zero, or expired files.
                    if (deleteFileItem == null || deleteFileItem.MaxVersion.IsZero || deleteFileItem.State == FileState.Expired)
                    {
                        // The button's wording depends on the halt name; both variants yield
                        // Retry.
                        if (args["name"] == "destroy")
                        {
                            dlg.AddControl(new SimpleTaskButton { Text = tr._("Destroy document version"), Description = tr._("Destroy the current version of this document."), Result = SimpleTaskResult.Retry });
                        }
                        else
                        {
                            dlg.AddControl(new SimpleTaskButton { Text = tr._("Don't delete"), Description = tr._("Cancel deletion of this document version."), Result = SimpleTaskResult.Retry });
                        }
                    }
                }
                // The checkbox is shown for every dialog built here, so any answer can carry the
                // ignore-dependencies choice.
                dlg.CheckBoxText = tr._("Ignore all dependencies");
                dlg.CheckBoxVisible = true;
                // Set task dialog on UI thread
                var td = new SimpleTaskDialog { DataContext = dlg };
                // result and ignoreDependencies are read from the model right after hosting, so
                // the dialog's outcome is read once it has closed.
                this.ParentWindow.HostDialog(td);
                result = dlg.Result;
                ignoreDependencies = dlg.CheckBoxChecked;
            };
            // Called from the background job, the dialog must run on the UI thread. Reading result
            // afterwards relies on Invoke finishing the lambda before it returns.
            if (this.ParentWindow.InvokeRequired)
            {
                this.ParentWindow.Invoke(showDlg);
            }
            else
            {
                showDlg();
            }

            // This latch is set only by the combination of the ticked box and the stop-checkout
            // choice. It then stays set for the rest of this instance's life.
            if (ignoreDependencies && result == SimpleTaskResult.Cancel2)
            {
                donotneedstop = true;
            }

            // Evaluate result
            if (result == SimpleTaskResult.Cancel)
            {
                // user wants to abort
                return false;
            }
            // Stop-checkout path: stop the checkout if one is still found, then ask for a retry.
            if (result == SimpleTaskResult.Cancel2)
            {
                // The checkout is looked up again here, since the lambda's early return may have
                // skipped the dialog without one being chosen.
                Checkout set = CheckoutManager.FindCheckout(deleteItem);
                if (set != null)
                {
                    try
                    {
                        set.Stop(this.ParentWindow, false);
                    }
                    catch (Exception ex)
                    {
                        // A failure to stop the checkout is shown but does not change the answer;
                        // the retry is still requested.
                        Message.ErrorBox(this.ParentWindow, tr._("Error while trying to stop checkout on document in order to delete: {0}", ex.Unwrap().Message));
                    }
                }
                // retry
                ret = new Dictionary<string, string>();
                // Retry is returned whether or not the stop succeeded.
                ret["SimpleTaskResult"] = "Retry";
            }
            else if (result == SimpleTaskResult.Retry)
            {
                // retry
                ret = new Dictionary<string, string>();
                ret["SimpleTaskResult"] = "Retry";
            }
            else
            {
                // time to quit
                ret = new Dictionary<string, string>();
                // Ok from the info buttons, and any value other than Cancel, Cancel2 or Retry,
                // ends the job with "Abort".
                ret["SimpleTaskResult"] = "Abort";
            }

            // Added on top of either "Retry" or "Abort".
            if (ignoreDependencies)
            {
                ret["IgnoreDependencies"] = "true";
            }

            // true means an answer was produced in ret; the false exits above leave ret null.
            return true;
        }

        /// <summary>
        /// Reports a server-side error raised during the job, using the unwrapped inner message.
        /// </summary>
        protected override void JobError(DMSException rex)
        {
            Message.Error(this.ParentWindow, 64, rex, null, tr._("Error while deleting items. {0}", rex.Unwrap().Message));
        }

        /// <summary>
        /// Reports any other exception raised during the job, using the unwrapped inner message.
        /// </summary>
        protected override void JobException(Exception ex)
        {
            Message.Error(this.ParentWindow, 65, ex, null, tr._("Error while deleting items. {0}", ex.Unwrap().Message));
        }

        /// <summary>
        /// Maps a progress action to two display lines, or null for actions it does not know.
        /// "delete" needs args["id"], and the indexer throws if that key is missing.
        /// </summary>
        protected override string[] GetProgressLines(string action, Dictionary<string, string> args)
        {
            if (action == "delete")
            {
                var ret = new string[] { tr._("Deleting item..."), "\t" + conn.Name + args["id"] };
                return ret;
            }
            else if (action == "bulk_delete")
            {
                string[] ret;
                // On OS major version 6 or higher a counted headline is shown; on older versions
                // the raw "deleted" value is shown instead.
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    ret = new String[2];
                    // The total is deleted plus not_deleted; a missing or non-numeric value adds
                    // nothing. For example, deleted=3 and not_deleted=2 give "Deleting 5
                    // documents...".
                    int docs2delete = 0;
                    try
                    {
                        docs2delete += int.Parse(args["deleted"]);
                    }
                    catch { }
                    try
                    {
                        docs2delete += int.Parse(args["not_deleted"]);
                    }
                    catch {}
                    // If "item" or "id" is missing, the indexer throws and is caught here. The
                    // matching array entry then stays null, and the array is still returned.
                    try
                    {
                        ret[0] = tr.P_("Deleting {0} document", "Deleting {0} documents...",docs2delete, docs2delete);
                        ret[1] = tr._("Current document: {0}", "\t" + conn.Name + args["item"] + args["id"]);
                    }
                    catch
                    {
                    }
                    return ret;
                }
                else
                {
                    ret = new String[2];
                    try
                    {
                        // The "deleted" argument is shown as it arrives, without parsing.
                        ret[0] = args["deleted"];
                        ret[1] = tr._("Current document: {0}", "\t" + conn.Name + args["item"] + args["id"]);
                    }
                    catch
                    {
                    }
                    return ret;
                }
            }
            else
            {
                return null;
            }
        }
    }
}
