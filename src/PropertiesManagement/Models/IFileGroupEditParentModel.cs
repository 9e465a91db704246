/*
 * Contract for the parent of a file group editor: it accepts path navigation, keeps the last root
 * path and supplies a parent window.
 */
using MelnoTec.DMS.ClientPlugin.API;

namespace TorroNix.PropertiesManagement.Models
{
    internal interface IFileGroupEditParentModel
    {
        void OnGotoPath(GotoPath gotoPath);

        GotoPath LastRootPath { get; set; }

        IParentWindow ParentWindow { get; }
    }
}
