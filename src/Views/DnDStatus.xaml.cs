/*
 * Shows drag-and-drop feedback: assigning a DndState flag combination to State picks a message
 * index and an icon name. GetMessageText turns the index into translated singular or plural text,
 * and both results are written to labelContainer and iconContainer. Update takes precedence over
 * the file, folder and operation flags, while the version and archive flags only append extra
 * lines and swap the icon. DnDStatusIcon holds the icon name as its content string.
 */
using System.Windows;
using MelnoTec.Common;

namespace TorroNix.Views
{
    /// <summary>
    /// Interaction logic for DnDStatus.xaml
    /// </summary>
    public partial class DnDStatus : Window
    {
        public DnDStatus()
        {
            InitializeComponent();
        }

        private DndState _state;
        public DndState State
        {
            get
            {
                return _state;
            }
            set
            {
                // Assigning the current value again does nothing, so the texts are rebuilt only on
                // an actual change.
                if (value != _state)
                {
                    _state = value;
                    UpdateState();
                }
            }
        }

        private void UpdateState()
        {
            string image = string.Empty;
            int messageIndex = 0;
            bool pVersion = false;
            bool pArchive = false;
            bool single = true;
            // With Update set, file, folder and operation flags are ignored: the text is the
            // update message, single stays true, and the icon is Refresh, PlusVersion or
            // PlusArchive.
            if ((_state & DndState.Update) != 0)
            {
                image = "Refresh";
                messageIndex = 1;
                if ((_state & DndState.CreateVersion) != 0)
                {
                    pVersion = true;
                    image = "PlusVersion";
                    if ((_state & DndState.CreateArchive) != 0)
                    {
                        pArchive = true;
                        image = "PlusArchive";
                    }
                }
            }
            else
            {
                bool file = false;
                bool folder = false;
                // Folders without files set folder, one file sets file, and several files set file
                // and plural; a mix of files and folders, or no item flags, sets neither and is
                // plural. For example, Folder | File | Copy gives index 7 and the Copy icon.
                if ((_state & (DndState.Folder | DndState.Folders)) != 0)
                {
                    if ((_state & (DndState.File | DndState.Files)) == 0)
                    {
                        // only folders
                        folder = true;
                        // Folder alone stays singular, while any combination with Folders is
                        // plural.
                        single = (_state & DndState.Folders) == 0;
                    }
                    else
                    {
                        single = false;
                    }
                }
                else if ((_state & DndState.File) != 0)
                {
                    // only file
                    file = true;
                }
                else if ((_state & DndState.Files) != 0)
                {
                    // multiple files
                    file = true;
                    single = false;
                }
                else
                {
                    single = false;
                }

                // Precedence is Add, Copy, Link, then Move when none is set; indexes 2, 5 and 8
                // are the file variants, 3, 6 and 9 the folder ones, 4, 7 and 10 the rest, while
                // Link always uses 11.
                if ((_state & DndState.Add) != 0)
                {
                    messageIndex = file ? 2 : (folder ? 3 : 4);
                    image = "Add";
                }
                else if ((_state & DndState.Copy) != 0)
                {
                    messageIndex = file ? 5 : (folder ? 6 : 7);
                    image = "Copy";
                }
                else if ((_state & DndState.Link) != 0)
                {
                    messageIndex = 11;
                    image = "Link";
                }
                else
                {
                    messageIndex = file ? 8 : (folder ? 9 : 10);
                    image = "Move";
                }

                // CreateArchive counts only together with CreateVersion, and the later flag
                // decides the icon.
                if ((_state & DndState.CreateVersion) != 0)
                {
                    pVersion = true;
                    image = "PlusVersion";
                    if ((_state & DndState.CreateArchive) != 0)
                    {
                        pArchive = true;
                        image = "PlusArchive";
                    }
                }
            }
            labelContainer.Text = GetMessageText(messageIndex, single, pVersion, pArchive);
            iconContainer.IconName = image;
        }

        // ReSharper disable StringLiteralTypo
        private static string GetMessageText(int messageIndex, bool single, bool pVersion, bool pArchive )
        {
            string text = string.Empty;
            // tr.P_ gets 1 for a single item and 2 otherwise; for example, Files with no operation
            // flag gives index 8 and plural 2.
            int plural = single ? 1 : 2;
            // An index outside 1 to 11, such as the initial 0, leaves the base text empty.
            switch (messageIndex)
            {
                case 1:
                    text = tr._("DnDStateUpdate");
                    break;
                case 2:// drop single file into folder
                    text = tr.P_("DnDStateAdd", "DnDStateAdd2", plural);
                    break;
                case 3: // drop single folder into folder
                    text = tr.P_("DnDStateAdd", "DnDStateAdd3", plural);
                    break;
                case 4: // drop single or multiple files into folder
                    text = tr.P_("DnDStateAdd", "DnDStateAdd4", plural);
                    break;
                case 5: // copy single file into folder
                    text = tr.P_("DnDStateCopy", "DnDStateAdd2", plural);
                    break;
                case 6: // copy single folder into folder
                    text = tr.P_("DnDStateCopy", "DnDStateAdd3", plural);
                    break;
                case 7: // copy single or multiple files into folder
                    text = tr.P_("DnDStateCopy", "DnDStateAdd4", plural);
                    break;
                case 8: // move single file into folder
                    text = tr.P_("DnDStateMove", "DnDStateAdd2", plural);
                    break;
                case 9: // move single folder into folder
                    text = tr.P_("DnDStateMove", "DnDStateAdd3", plural);
                    break;
                case 10: // move single or multiple files into folder
                    text = tr.P_("DnDStateMove", "DnDStateAdd4", plural);
                    break;
                case 11:
                    text = tr._("DnDStateLink");
                    break;
            }
            if (pVersion)
            {
                // Revision text follows on a new line and archiving text after a Unicode paragraph
                // separator, both only when the version flag was set.
                text = text + '\n' + tr._("DnDStateNewRevision");
                if (pArchive)
                {
                    text = text + '\u2029' + tr._("DnDStateArchivingRevision");
                }
            }
            return text;
        }
        // ReSharper restore StringLiteralTypo
    }
    /// <summary>Icon of the drag status window, named by IconName.</summary>
    public class DnDStatusIcon : System.Windows.Controls.ContentControl
    {
        /// <summary>
        /// Any non-string content reads back as null.
        /// </summary>
        public string IconName { get => Content as string; set => Content = value; }
    }
}
