/*
 * Builds a DMS action link that asks for a folder to be created under a given folder id, and
 * rebuilds it whenever one of four option flags changes. Each flag setter calls UpdateActionLink
 * only when SetProperty reports a real change. The link is a DMSActionLink serialized to JSON,
 * encoded as UTF-8 and turned into text by TorroNix.ActionLink.CreateLink for the given
 * connection.
 */
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using Newtonsoft.Json;
using System;
using System.Text;
using System.Windows;

namespace TorroNix.Models
{
    internal class CreateFolderActionLinkModel : BindableClass
    {
        private string m_folderId;
        private SystemConnection m_connection;

        public CreateFolderActionLinkModel(SystemConnection connection, string folderId)
        {
            m_connection = connection;
            m_folderId = folderId;
            // The flags are set after the connection and folder id, because a changed flag
            // rebuilds the link from those two fields.
            ShowDestinationDialog = false;
            DoVersion = true;
            ShowVersionDialog = true;
            DoArchive = false;
        }

        public bool ShowDestinationDialog { get => GetProperty(() => ShowDestinationDialog); set { if (SetProperty(() => ShowDestinationDialog, value)) UpdateActionLink(); } }

        public bool DoVersion { get => GetProperty(() => DoVersion); set { if (SetProperty(() => DoVersion, value)) UpdateActionLink(); } }

        public bool ShowVersionDialog { get => GetProperty(() => ShowVersionDialog); set { if (SetProperty(() => ShowVersionDialog, value)) UpdateActionLink(); } }

        public bool DoArchive { get => GetProperty(() => DoArchive); set { if (SetProperty(() => DoArchive, value)) UpdateActionLink(); } }

        public string ActionLink { get => GetProperty(() => ActionLink); set => SetProperty(() => ActionLink, value); }

        public void UpdateActionLink()
        {
            var link = new DMSActionLink();
            link.Action = ActionLinkKeys.CreateFolderACT;
            // Param is four characters in fixed order: destination dialog, version, version
            // dialog, archive. The constructor defaults give "0110".
            link.Param = (ShowDestinationDialog ? "1" : "0") + (DoVersion ? "1" : "0") + (ShowVersionDialog ? "1" : "0") + (DoArchive ? "1" : "0");
            link.Data = m_folderId;
            var byte_array = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(link));
            this.ActionLink = TorroNix.ActionLink.CreateLink(m_connection, byte_array, LinkKeys.ActionLinkKey);
        }
    }
}
