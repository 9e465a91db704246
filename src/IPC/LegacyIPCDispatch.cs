using System;
using MelveVo;
using TorroNix.FileView.Models;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;

namespace TorroNix.IPC
{
    /// <summary>
    /// Class used for MelveVo&lt;&gt;TorroNix communication
    /// </summary>
    public class LegacyIPCDispatch : MarshalByRefObject, IIPCInterface
    {
        /// <summary>
        /// Is set to true if the client plugin version (IPC) is not compatible with TorroNix
        /// </summary>
        internal static bool IncompatiblePluginVersion;

        public LegacyIPCDispatch()
        {
        }

        /// <summary>
        /// Navigate to the specified link in the MelveVo application, opening or activating the application if required
        /// </summary>
        /// <param name="uri">URI to navigate to</param>
        public void Link(string uri)
        {
            MainService.GotoLink(uri, OpenType.Default);
        }

        /// <summary>
        /// Check if the MelveVo application is currently visible and has focus.
        /// This function can be used before calling the other functions defined in this interface to make sure users are not disturbed in their work.
        /// </summary>
        /// <returns>true if the application is active, false if it is not</returns>
        public bool Active()
        {
            return Singleton<WindowManager, WindowManager>.Instance.ApplicationActive;
        }

        /// <summary>
        /// Save the specified document to the server, under the specified name, and optionally create a checkout for it.
        /// If the document contains information about the expected checkout location it is copied to the specified file name/location at the end of the function.
        /// </summary>
        /// <param name="srcFile">Document to save to the server</param>
        /// <param name="name">Name (and path) to use on the server</param>
        /// <param name="doCheckout">if set to <c>true</c> this file will be checked out by the caller after a successfull save.</param>
        /// <param name="checkoutPath">Path to the destination for the saved/checked out document; same as name if the save does not create a checkout.</param>
        /// <returns>
        /// true if the save was successfull, false otherwise
        /// </returns>
        public bool SaveFileAs(string srcFile, string name, bool doCheckout, out string checkoutPath)
        {
            // Set first so the out parameter is null on every failure path.
            checkoutPath = null;
            // Unlike DocumentClosed, this may start the DMS window, because saving needs it.
            MainWindowModel model = Singleton<WindowManager, WindowManager>.Instance.GetOrStartDMSWindow(null);
            if (model == null)
            {
                return false;
            }
            // Shows the error on the window's thread through Invoke and then refuses the save.
            if (IncompatiblePluginVersion)
            {
                ((IParentWindow)model.Window).Invoke(() =>
                    Message.ErrorBox(model.Window,
                    tr._("Your client plugin is not compatible with this TorroNix version. Please update all MelveVo client plugins and TorroNix to version 4.7.5 or newer.")));
                return false;
            }
            try
            {
                // Only an Ok result yields true and a checkout path. Any other result type, or an
                // exception, which is only logged, falls through to false.
                var result = MainService.SaveFileAs(srcFile, name, doCheckout);

                if (result.Type == TorroNix.IPC.RequestResultType.Ok)
                {
                    checkoutPath = result.CheckoutPath;
                    return true;
                }
            }
            catch (Exception e)
            {
                Logging.WriteException(e);
            }

            return false;
        }

        /// <summary>
        /// Bring the DMS application status window to front
        /// </summary>
        public void BringWindowToFront()
        {
            MainService.BringWindowToFront();
        }

        /// <summary>
        /// Tells other plugins this document is closed
        /// </summary>
        public void DocumentClosed(string file)
        {
            // do not load DMS if not needed
            if (!Singleton<WindowManager, WindowManager>.Instance.ApplicationActive)
            {
                // Leaves without starting the application window when it is not active, as the
                // comment above notes.
                return;
            }
            // Closed documents from an incompatible plugin are ignored silently. SaveFileAs shows
            // an error box in the same case.
            if (IncompatiblePluginVersion)
            {
                return;
            }
            // Only reached when the application is active, so this call gets the existing window
            // rather than starting one.
            IParentWindow window = Singleton<WindowManager, WindowManager>.Instance.GetOrStartAppWindow(null);
            CheckoutManager.DocumentClosed(file, window, false);
        }
    }
}
