/*
 * Small adapter types used by the client. ResolveLinkResult holds a query, a link handler and
 * flags, and passes them on to that handler. SafeClipboard wraps WPF clipboard calls so that a
 * failure becomes a neutral value instead of an exception. The two scan-import wrappers turn a
 * ScanImportResult and its element lists into read-only interface views. SeparatorAction is an
 * inert toolbar and menu entry that marks a divider. None of these types share state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using DevExpress.Xpf.Docking;
using MelnoTec.Common.WPF;
using TorroNix.Properties;
using MelnoTec.Common.Base;
using MelnoTec.Common.GUI;
using MelnoTec.DMS.App.Connect;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.ClientPlugin.Base;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using System.ServiceModel;
using MelnoTec.DMS.Connection.Contracts;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using MelnoTec.Common.Expression;
using MelnoTec.DMS.Connection.DataContainer;
using ScanGui;
using System.Web;
using DevExpress.Xpf.Core;
using MelnoTec.Mapping;
using TorroNix.Reports;
using MelnoTec.DMS.PAC;
using System.Media;
using DevExpress.XtraPrinting.Drawing;
using MelnoTec.Common.Helper;
using MelnoTec.Common.Types;

namespace TorroNix
{
    /// <summary>
    /// Immutable after construction: the query, handler and flags are fixed, and Process only
    /// forwards them.
    /// </summary>
    internal class ResolveLinkResult
    {
        private readonly ILinkHandler handler;
        private readonly string query;
        private readonly LinkFlags flags;
        public ResolveLinkResult(string query, ILinkHandler handler, LinkFlags flags = LinkFlags.None)
        {
            this.query = query;
            this.handler = handler;
            this.flags = flags;
        }

        public ILinkHandler Handler => handler;
        public string Query => query;

        public LinkFlags Flags => flags;

        /// <summary>
        /// Passes the stored query and flags, together with the caller's open type and parent
        /// window, to the handler. If the handler is null, the null-conditional call does nothing,
        /// and no exception is raised.
        /// </summary>
        public void Process(IParentWindow pwin, LinkOpenType type = LinkOpenType.Automatic)
        {
            (Handler)?.ProcessLink(Query, type, pwin, Flags);
        }
    }

    /// <summary>
    /// Each method catches every exception and returns a fallback value. Callers therefore cannot
    /// tell an empty clipboard from a failed read.
    /// </summary>
    internal static class SafeClipboard
    {
        public static string GetText()
        {
            try
            {
                return Clipboard.GetText();
            }
            catch
            {
            }
            // An empty string rather than null lets callers use string members on the result
            // without a null check.
            return string.Empty;
        }

        public static System.Windows.IDataObject GetDataObject()
        {
            try
            {
                return Clipboard.GetDataObject();
            }
            catch
            {
            }
            // Unlike GetText, this returns null on failure, so callers must check for it.
            return null;
        }

        public static bool ContainsData(string format)
        {
            try
            {
                return Clipboard.ContainsData(format);
            }
            catch
            {
            }
            // False here means either that the format is absent or that the query failed.
            return false;
        }


    }

    /// <summary>
    /// A null source is tolerated: Count becomes 0, and Name and Detail become null.
    /// </summary>
    internal sealed class ScanImportElementResultWrapper : IScanImportElementResult
    {
        private readonly ScanImportElementResult source;

        public ScanImportElementResultWrapper(ScanImportElementResult result)
        {
            this.source = result;
        }

        public int Count => this.source?.Count ?? 0;

        public string Name => this.source?.Name;

        public string Detail => this.source?.Detail;
    }

    internal sealed class ScanImportResultWrapper : IScanImportResult
    {
        public ScanImportResultWrapper(ScanImportResult result)
        {
            // A null result or a null list becomes an empty array, so none of the three properties
            // is ever null. For example, a null result gives three empty lists. The ToArray calls
            // take a snapshot, so later changes to the source lists are not reflected.
            this.Sucessfull = (result?.Sucessfull ?? new List<ScanImportElementResult>())
                .Select(a => new ScanImportElementResultWrapper(a)).ToArray();

            this.Failed = (result?.Failed ?? new List<ScanImportElementResult>())
                .Select(a => new ScanImportElementResultWrapper(a)).ToArray();

            this.Invalid = (result?.Invalid ?? new List<ScanImportElementResult>())
                .Select(a => new ScanImportElementResultWrapper(a)).ToArray();
        }

        public IReadOnlyList<IScanImportElementResult> Sucessfull { get; }

        public IReadOnlyList<IScanImportElementResult> Failed { get; }

        public IReadOnlyList<IScanImportElementResult> Invalid { get; }
    }

    /// <summary>
    /// Every member except Type reports disabled, nameless, iconless and childless, and
    /// PerformAction does nothing. IsSeparator being true is the only thing that marks this entry
    /// as a divider.
    /// </summary>
    public class SeparatorAction : IToolbarAction, IMenuAction
    {
        public SeparatorAction(ToolbarEntryType type)
        {
            Type = type;
        }

       public ImageSource Icon => null;

        public string IconName => null;

        public bool IsDefault => false;

        public bool IsEnabled => false;

        public string Name => string.Empty;

        public void PerformAction()
        {
        }

        public bool IsSeparator => true;

        public IEnumerable<IAction> ChildActions => null;

        public bool HasAction => false;

        public bool SupportsCheck => false;

        public bool IsChecked => false;

        public string ToolTip => string.Empty;

        ToolbarEntryType _Type;
        /// <summary>
        /// Set only by the constructor; the private setter keeps it fixed afterward.
        /// </summary>
        public ToolbarEntryType Type { get => _Type; private set => _Type = value; }
    }

}
