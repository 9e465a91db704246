/*
 * Contract for a folder's properties model. It exposes the connection, the id, an editable name,
 * info for the folder and its parent, the type, versioning and OCR switches, and a general
 * properties model.
 */
using TorroNix.PropertiesManagement.Models.ObjectModels;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.Progress;

namespace TorroNix.PropertiesManagement.Models
{
    internal interface IFolderPropertyObjectModel
    {
        string Id { get; }

        string FolderName { get; set; }

        bool CanSaveChanges { get; }

        FolderInfo FolderInfo { get; }

        FolderInfo ParentFolderInfo { get; }

        SystemConnection Connection { get; }

        string FolderType { get; }

        bool CreateVersionCreate { get; set; }
        bool CreateVersionCheckin { get; set; }

        bool AutomaticOCR { get; set; }

        PropertiesObjectModelBase PropertiesObjectModel { get; }

        void Reload();

        /// <summary>
        /// Saving takes a progress parent window, so any caller must supply a window to report
        /// progress to.
        /// </summary>
        void SaveChanges(IProgressParentWindow pgWin);
    }
}
