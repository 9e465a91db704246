/*
 * Tree system column that carries a state colour, gray by default, and a tooltip, and copies both
 * when cloned. It has an empty id and no sort key.
 */
using System.Windows.Media;


namespace TorroNix.FileView.Models
{
    /// <summary>
    /// Columns for the files view
    /// </summary>
    public class FileViewSystemTreeColumn : FileViewSystemColumn
    {
        public FileViewSystemTreeColumn() : base(ColumnType.Tree, "")
        {
            ColumnStateColor = Colors.Gray;
        }

        /// <summary>
        /// The base copy constructor handles type, parent and group. Colour and tooltip are copied
        /// here, since a clone would otherwise lose them.
        /// </summary>
        public FileViewSystemTreeColumn(FileViewSystemTreeColumn src) : base(src)
        {
            ColumnStateColor = src.ColumnStateColor;
            Tooltip = src.Tooltip;
        }

        public Color ColumnStateColor
        {
            get { return GetValue<Color>(nameof(ColumnStateColor)); }
            set { SetValue(value, nameof(ColumnStateColor)); }
        }
        public string Tooltip
        {
            get { return GetValue<string>(nameof(Tooltip)); }
            set { SetValue(value, nameof(Tooltip)); }
        }

        public override FileViewSystemColumn CloneCore()
        {
            return new FileViewSystemTreeColumn(this);
        }
    }


}
