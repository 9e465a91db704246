/*
 * Shows a software-update dialog in one of two forms. The installed form offers install or
 * remind-later, or a download option when the signature check fails. The portable form offers an
 * optional download. Each form builds a SimpleTaskDialogModel inside an action queued on the
 * parent window with InvokeAsync and hosts it there. The supplied callback runs only when the
 * user's result is Yes.
 */
using TorroNix.Models;
using MelnoTec.Common;
using MelnoTec.Common.WPF;
using MelnoTec.Common.WPF.Models;
using MelnoTec.DMS.ClientPlugin.API;
using System;
using System.Collections.Generic;

namespace TorroNix
{
    internal static class UpdateDisplayHelper
    {
        /// <summary>
        /// Skips a new request while one is being dispatched. It is cleared in the finally block
        /// right after the dialog action is queued, so it covers only the duration of that call.
        /// </summary>
        private static bool _isDisplayingUpdateInformation = false;

        /// <summary>
        /// asInstalled selects the installer dialog; otherwise the portable dialog is shown.
        /// </summary>
        public static void ShowUpdateInformation(IParentWindow wnd, Dictionary<string, string> updateInformation, bool asInstalled, Action callback = null)
        {
            try
            {
                if (!_isDisplayingUpdateInformation)
                {
                    _isDisplayingUpdateInformation = true;

                    if (asInstalled)
                        ShowInstalledUpdateInformation(wnd, updateInformation, callback);
                    else
                        ShowPortableUpdateInformation(wnd, updateInformation, callback);
                }
            }
            finally 
            {
                _isDisplayingUpdateInformation = false;
            }
        }

        private static void ShowInstalledUpdateInformation(IParentWindow parentWindow, Dictionary<string, string> updateInformation, Action callback)
        {
            Action action = new Action(() =>
            {
                var model = new SimpleTaskDialogModel(tr._("Software Update"))
                {
                    CheckBoxVisible = false
                };

                // With a valid signature the user can install now (Yes) or postpone (No).
                // Otherwise an error text is shown and the only button is Download (Yes).
                if (updateInformation.IsValidSignature())
                {
                    model.AddControl(new Models.SimpleTaskHTMLLabel
                    {
                        Text = updateInformation.Title(),
                        Description = updateInformation.InfoMessageInstaller(),
                    });

                    model.AddControl(new MelnoTec.Common.WPF.Models.SimpleTaskButton
                    {
                        Text = tr._("Install now"),
                        Description = tr._("Warning: All applications will be closed automatically to perform the update."),
                        Result = SimpleTaskResult.Yes,
                    });

                    model.AddControl(new MelnoTec.Common.WPF.Models.SimpleTaskButton
                    {
                        Text = tr._("Remind me later"),
                        Description = tr._("You will be informed again at next logon."),
                        Result = SimpleTaskResult.No,
                    });
                }
                else
                {
                    model.AddControl(new Models.SimpleTaskHTMLLabel
                    {
                        Text = updateInformation.Title(),
                        Description = tr._("Error") + @"<br/><br/>" + updateInformation.InfoMessageInstaller(),
                    });

                    model.AddControl(new MelnoTec.Common.WPF.Models.SimpleTaskButton
                    {
                        Text = tr._("Download"),
                        Result = SimpleTaskResult.Yes,
                    });
                }

                var taskDialog = new SimpleTaskDialog { DataContext = model };

                parentWindow.HostDialog(taskDialog);

                // The result is read after HostDialog returns. Yes runs the callback, and any
                // other result does nothing.
                if (model.Result == SimpleTaskResult.Yes)
                {
                    callback?.Invoke();
                }
            });

            parentWindow.InvokeAsync(action);
        }

        private static void ShowPortableUpdateInformation(IParentWindow wnd, Dictionary<string, string> updateInformation, Action callback)
        {
            var action = new Action(() =>
            {
                // The default button offers "Remind me later" and the result starts as None, so
                // closing the dialog without choosing Download does not run the callback.
                var model = new SimpleTaskDialogModel(tr._("Software Update"))
                {
                    ButtonText = tr._("Remind me later"),
                    Result = SimpleTaskResult.None,
                };

                model.AddControl(new Models.SimpleTaskHTMLLabel
                {
                    Text = updateInformation.Title(),
                    Description = updateInformation.InfoMessagePortable(),
                });

                // The Download button is added only when the update information carries a
                // non-blank link name; without it Yes cannot be chosen.
                if (!string.IsNullOrWhiteSpace(updateInformation.LinkName()))
                    model.AddControl(new MelnoTec.Common.WPF.Models.SimpleTaskButton
                    {
                        Text = tr._("Download"),
                        Result = SimpleTaskResult.Yes,
                    });

                var taskDialog = new SimpleTaskDialog { DataContext = model };

                wnd.HostDialog(taskDialog);

                if (model.Result == SimpleTaskResult.Yes)
                {
                    callback?.Invoke();
                }
            });

            wnd.InvokeAsync(action);
        }
    }
}
