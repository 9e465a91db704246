/*
 * Asks for a second-factor code in a modal dialog bound to an AskTwoFactorModel, shown on its own
 * or hosted by a parent window, and reports whether the user confirmed.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using DevExpress.Xpf.Core;
using MelnoTec.DMS.Connection;
using TorroNix.Models;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.Common.Expression;

namespace TorroNix.Views
{
    /// <summary>
    /// Interaction logic for AskTwoFactor.xaml
    /// </summary>
    public partial class AskTwoFactor : ThemedWindow
    {
        public AskTwoFactor()
        {
            InitializeComponent();
        }

        internal static bool GetSecondFactor(IParentWindow parent, SystemConnection connection, out string code)
        {
            code = null;

            AskTwoFactorModel model = new AskTwoFactorModel();
            // Device trust is neither offered nor preselected, and the code starts empty rather
            // than null.
            model.TrustDevice = model.CanTrustDevice = false;
            model.Code = String.Empty;

            AskTwoFactor dlg = new AskTwoFactor();
            dlg.DataContext = model;
            if (parent == null)
            {
                dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                dlg.ShowDialog();
            }
            else
            {
                parent.HostDialog(dlg);
            }
            // model.Result is read only after the dialog returns; when it is false, code stays
            // null and false is returned.
            if (!model.Result)
                return false;
            code = model.Code;

            return true;
        }
    }
}
