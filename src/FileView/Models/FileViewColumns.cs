/*
 * Provides the column models for a file grid built on DevExpress MVVM property storage, where each
 * property change raises a notification. A base type holds layout and sort state. A derived type
 * reads metadata-field values from file or version items. Update turns a field's type and XML
 * selection config into a data type, filter popup mode, text and icon flags and a value-to-image
 * map. GetValue and GetImageName then feed cell content from that state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using TorroNix.FieldManagement.Models;
using TorroNix.SystemItems;
using MelnoTec.DMS;
using MelnoTec.DMS.Connection.Types;
using DevExpress.Data;
using DevExpress.Mvvm;
using DevExpress.Xpf.Grid;
using ColumnSortOrder = MelnoTec.DMS.ColumnSortOrder;

namespace TorroNix.FileView.Models
{
    /// <summary>
    /// Width, visibility, order and sort settings shared by every file grid column; subclasses
    /// supply the sort key used by FileViewComparer.
    /// </summary>
    public abstract class FileViewColumnBase : ViewModelBase
    {
        /// <summary>
        /// Defaults give a visible column 80 wide with no sort, where SortIndex -1 means the column
        /// is not in the sort sequence.
        /// </summary>
        public FileViewColumnBase(string id)
        {
            this.Id = id;
            this.Width = 80;
            this.MinWidth = 50;
            this.Visible = true;
            this.SortOrder = ColumnSortOrder.None;
            this.SortIndex = -1;
        }
        /// <summary>
        /// Copies only the base layout and sort state, including InternalSortOrder, which the
        /// SortOrder setter would not carry over by itself.
        /// </summary>
        public FileViewColumnBase(FileViewColumnBase src)
        {
            this.Id = src.Id;
            this.Index = src.Index;
            this.Width = src.Width;
            this.MinWidth = src.MinWidth;
            this.Visible = src.Visible;
            this.SortOrder = src.SortOrder;
            this.SortIndex = src.SortIndex;
            this.InternalSortOrder = src.InternalSortOrder;
        }

        public string Id { get; }

        public bool Visible
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        public int Width
        {
            get => GetValue<int>();
            set => SetValue(value);
        }

        public int MinWidth
        {
            get => GetValue<int>();
            set => SetValue(value);
        }

        public int Index
        {
            get => GetValue<int>();
            set => SetValue(value);
        }

        public ColumnSortOrder InternalSortOrder
        {
            get => GetValue<ColumnSortOrder>();
            set => SetValue(value);
        }

        /// <summary>
        /// When SetValue reports a real change, the new order is mirrored into InternalSortOrder,
        /// so setting an unchanged value leaves InternalSortOrder as it was.
        /// </summary>
        public ColumnSortOrder SortOrder
        {
            get => GetValue<ColumnSortOrder>();
            set
            {
                if (SetValue(value))
                {
                    InternalSortOrder = value;
                }
            }
        }

        public int SortIndex
        {
            get => GetValue<int>();
            set => SetValue(value);
        }

        /// <summary>
        /// Pushes InternalSortOrder back into SortOrder, which can differ after InternalSortOrder
        /// was set on its own.
        /// </summary>
        public void SyncSortInfo()
        {
            SortOrder = InternalSortOrder;
        }

        /// <summary>
        /// Tells the comparer which kind of key to sort on; nullable so a column can report no sort
        /// key.
        /// </summary>
        internal abstract FileViewComparer.SortBy? SortBy
        {
            get;
        }

        internal abstract MetaField SortMetaField
        {
            get;
        }
    }

    /// <summary>
    /// Column whose cell content is computed from an item rather than bound to a property.
    /// </summary>
    public abstract class FileViewCustomColumn : FileViewColumnBase
    {
        public FileViewCustomColumn(string id) : base(id)
        {
        }

        /// <summary>
        /// Returns the raw cell value for the given item, or null when none is available.
        /// </summary>
        internal abstract object GetValue(BaseItem item);
    }

    /// <summary>
    /// Column showing one metadata field, identified by the field's Id.
    /// </summary>
    public class FileViewFieldColumn : FileViewCustomColumn
    {
        /// <summary>
        /// Field columns start 100 wide and hidden, and the filter popup mode is set to List after
        /// Update has run.
        /// </summary>
        public FileViewFieldColumn(MetaField field) : base(field.Id)
        {
            this.Width = 100;
            this.Visible = false;
            this.Update(field);
            this.FilterPopupMode = FilterPopupMode.List;
        }

        public MetaField Field
        {
            get => GetValue<MetaField>();
            set => SetValue(value);
        }

        public string FieldType
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        /// <summary>
        /// Can be called again on an existing column to re-apply a changed field definition; every
        /// display flag is reset first so nothing from the previous field type survives.
        /// </summary>
        public void Update(MetaField field)
        {
            this.Field = field;
            this.Header = field.Name;
            this.ShowText = true;
            this.ShowIcon = false;
            // Cleared so a field whose config no longer has images does not keep an old mapping.
            this.m_imageMap = null;

            // Lowercased before the comparisons, so the type string matches in any casing.
            this.FieldType = field.Type.ToLowerInvariant();
            if (FieldType == MetaField.Values.Date)
            {
                this.DataType = UnboundColumnType.DateTime;
                this.FilterPopupMode = FilterPopupMode.DateAlt;
            }
            else if (FieldType == MetaField.Values.Number)
            {
                this.DataType = UnboundColumnType.DateTime;
                this.FilterPopupMode = FilterPopupMode.DateAlt;
            }
            else if (FieldType == MetaField.Values.Code)
            {
                this.DataType = UnboundColumnType.String;
                this.FilterPopupMode = FilterPopupMode.List;

                // A Code field's Config is parsed as XML SelectionConfiguration, and its display
                // mode decides icon and text. If parsing throws, the column keeps text only and
                // has no image map.
                try
                {
                    var ser = new XmlSerializer(typeof(SelectionConfiguration));
                    SelectionConfiguration selConf = (SelectionConfiguration)ser.Deserialize(new StringReader(field.Config));

                    if (selConf != null)
                    {
                        if (selConf.DisplayMode == DisplayMode.ImageOnly)
                        {
                            this.ShowIcon = true;
                            this.ShowText = false;
                        }
                        else if (selConf.DisplayMode == DisplayMode.ImageAndText)
                        {
                            this.ShowIcon = true;
                        }
                        // Values and Images are paired by position, and the first occurrence of a
                        // value wins. For example, Values A, B, A with Images a.png maps A to
                        // a.png only: B has no image at index 1 and the second A is a duplicate.
                        if (selConf.Images != null)
                        {
                            m_imageMap = new Dictionary<string, string>();
                            for (int i = 0; i < selConf.Values.Length; i++)
                            {
                                if (!m_imageMap.ContainsKey(selConf.Values[i]) && selConf.Images.Length > i)
                                {
                                    m_imageMap.Add(selConf.Values[i], selConf.Images[i]);
                                }
                            }
                        }
                    }
                }
                catch
                {
                    //loading sel conf fails -> display plain values
                }
            }
            else if (FieldType == MetaField.Values.RelationSelection)
            {
                this.DataType = UnboundColumnType.String;
                this.FilterPopupMode = FilterPopupMode.List;
                // Relation selections show only an icon whatever the config says, and the config
                // is used only for its image map.
                this.ShowText = false;
                this.ShowIcon = true;

                try
                {
                    var ser = new XmlSerializer(typeof(SelectionConfiguration));
                    SelectionConfiguration selConf = (SelectionConfiguration)ser.Deserialize(new StringReader(field.Config));

                    if (selConf != null && selConf.Images != null)
                    {
                        m_imageMap = new Dictionary<string, string>();
                        for (int i = 0; i < selConf.Values.Length; i++)
                        {
                            if (!m_imageMap.ContainsKey(selConf.Values[i]) && selConf.Images.Length > i)
                            {
                                m_imageMap.Add(selConf.Values[i], selConf.Images[i]);
                            }
                        }
                    }
                }
                catch
                {
                    //loading sel conf fails -> display plain values
                }
            }
            else
            {
                this.DataType = UnboundColumnType.String;
                this.FilterPopupMode = FilterPopupMode.List;
            }
        }

        public string Header
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public UnboundColumnType DataType
        {
            get => GetValue<UnboundColumnType>();
            set => SetValue(value);
        }

        public FilterPopupMode FilterPopupMode
        {
            get => GetValue<FilterPopupMode>();
            set => SetValue(value);
        }

        public bool ShowText
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        public bool ShowIcon
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        /// <summary>
        /// Reads the field value from a file item's loaded info and then from a readable version
        /// item. When both apply, the version value is assigned last and is the one returned.
        /// </summary>
        internal override object GetValue(BaseItem item)
        {
            object value = null;

            FileItem fileItem = FileLinkItem.AsFileItem(item);
            if (fileItem != null)
            {
                // With no info loaded yet, a refresh is requested and null is returned for now; a
                // later call can return the value once the info is present.
                if (!fileItem.HasInfo)
                {
                    fileItem.UpdateInfo(true);
                    return value;
                }
                var fv = fileItem.GetFieldValue(this.Id);
                if (this.FieldType == MetaField.Values.Date)
                {
                    // Date fields are stored as exactly eight digits in year, month, day order.
                    // Anything else, including null, leaves the value null instead of throwing.
                    if (DateTime.TryParseExact(fv, "yyyyMMdd", CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime result))
                    {
                        value = result;
                    }
                }
                else if (this.FieldType == MetaField.Values.Number)
                {
                    if (DateTime.TryParseExact(fv, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime result))
                    {
                        value = result;
                    }
                }
                else
                {
                    value = fv;
                }
            }
            var versionItem = item as VersionItem;
            if (versionItem != null && versionItem.CanReadInfo)
            {
                var vi = versionItem.DataInfo;
                // Takes the first entry whose FieldId matches this column; a missing DataInfo,
                // FieldData or match yields null.
                var fv = vi?.FieldData?.FirstOrDefault(fd => fd.FieldId == this.Id)?.Data;
                if (this.FieldType == MetaField.Values.Date)
                {
                    if (DateTime.TryParseExact(fv, "yyyyMMdd", CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime result))
                    {
                        value = result;
                    }
                }
                else if (this.FieldType == MetaField.Values.Number)
                {
                    if (DateTime.TryParseExact(fv, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime result))
                    {
                        value = result;
                    }
                }
                else
                {
                    value = fv;
                }
            }
            return value;

        }

        /// <summary>
        /// Built by Update from the selection config; null when the field has no images or the
        /// config failed to load.
        /// </summary>
        private Dictionary<string, string> m_imageMap;

        /// <summary>
        /// Only string values are looked up, and a null map or an unknown value gives null.
        /// </summary>
        public string GetImageName(object value)
        {
            if (value is string)
            {
                if (m_imageMap?.ContainsKey((string)value) ?? false)
                {
                    return m_imageMap[(string)value];
                }
            }
            return null;
        }

        /// <summary>
        /// Sorting for a field column goes by field, using the MetaField currently held in Field.
        /// </summary>
        internal override FileViewComparer.SortBy? SortBy => FileViewComparer.SortBy.Field;
        internal override MetaField SortMetaField => this.Field;
    }
}
