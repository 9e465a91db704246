/*
 * Shows a metadata field whose value is semicolon-separated CSV text as an editable table of
 * dynamic rows. The constructor reads column names from the field's XML table configuration and
 * creates one column for each. LoadFieldData then maps each stored CSV header onto an existing
 * column, or onto a new aliased one, and fills rows from the data lines. When the field is
 * editable, PrepareChangeTracking runs after load, save, clear and restore: it drops blank rows,
 * keeps at least one row, snapshots the rows and subscribes to their changes, so CheckForChanges
 * and HasChanges can compare against that snapshot. GetAsServerData writes the display names and
 * non-blank rows back out as quoted CSV text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Serialization;
using TorroNix.FieldManagement.Models;
using MelnoTec.Common;
using MelnoTec.Common.Base.CSV;
using MelnoTec.DMS.Connection.Types;

namespace TorroNix.PropertiesManagement.Models.Editors
{
    // ReSharper disable UnusedMember.Local, UnusedAutoPropertyAccessor.Local
    internal class TableMetadataWrapper : MetadataWrapper
    {
        /// <summary>
        /// Copies of the rows taken by PrepareChangeTracking, index-aligned with TableRows at that
        /// moment; RestoreFieldData rebuilds the rows from it.
        /// </summary>
        private ExpandoObject[] m_initialXO;
        /// <summary>
        /// One flag per snapshot row, set by CheckForChanges while that row differs from its
        /// snapshot.
        /// </summary>
        private bool[] m_initialRowsChanged;

        internal TableMetadataWrapper(string fileId, MetaField field, string data, bool isReadOnly) : base(fileId, field, data, isReadOnly)
        {
            // Created before the configuration is parsed, so they exist even when the constructor
            // returns early.
            HeaderAliases = new Dictionary<string, string>();
            TableRows = new ObservableCollection<ExpandoObject>();
            TableColumns = new ObservableCollection<MetadataColumn>();

            TableConfiguration config = null;
            try
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(TableConfiguration));
                // A parse failure is logged and leaves config null, which takes the read-only path
                // below.
                config = (TableConfiguration)xmlSerializer.Deserialize(new StringReader(Field.Config));
            }
            catch (Exception exception)
            {
                Logging.WriteException(exception);
            }
            
            var colConfigs = config?.Columns?.Select(a => a.Name);
            // A missing, unreadable or empty column list makes the field read-only and skips
            // loading, so TableColumns stays empty.
            if (colConfigs == null || !colConfigs.Any())
            {
                IsReadOnly = true;
                return;
            }

            foreach (var col in colConfigs)
            {
                // Configured columns are created first, so CSV headers with the same names reuse
                // them instead of adding new ones.
                AddColumn(col);
            }

            LoadFieldData();
        }

        /// <summary>
        /// Maps each CSV header position to its column: the cell at index i is stored under
        /// m_columnOrder[i].ColumnName.
        /// </summary>
        private List<MetadataColumn> m_columnOrder;

        public override bool HasChanges
        {
            get
            {
                if (IsReadOnly)
                {
                    return false;
                }

                // Without a baseline, any row counts as a change; this is the case after loading
                // stops on a row that is too wide, since no snapshot is taken.
                if (MixedData || m_initialXO == null || !m_initialXO.Any())
                {
                    return TableRows != null && TableRows.Any();
                }

                // Rows added or removed since the snapshot count as a change even if no cell was
                // edited.
                if (m_initialXO.Length != TableRows?.Count)
                {
                    return true;
                }

                return m_initialRowsChanged?.Any(a => a) == true;
            }
        }

        public override bool ShowRawFieldData { get => false; set {} }

        #region implementation

        /// <summary>
        /// Any non-null cell counts as data here, including empty strings, unlike the blank-row
        /// checks elsewhere.
        /// </summary>
        protected override bool HasDataInternal => TableRows?.Any(a => a.Any(b => b.Value != null)) == true;

        protected override void LoadFieldData()
        {
            if (TableColumns?.Any() != true)
            {
                return;
            }

            CsvData csv = null;
            if (!string.IsNullOrEmpty(FieldData))
            {
                try
                {
                    CsvReader reader = new CsvReader();
                    reader.Bracket = '\"';
                    reader.Header = true;
                    reader.Separator = ';';
                    csv = new CsvData();
                    // Parse errors are logged; the check below then decides from whatever csv
                    // holds.
                    reader.Read(FieldData, ref csv);
                }
                catch (Exception exception)
                {
                    Logging.WriteException(exception);
                }
            }

            // Both headers and data lines are needed; a header-only value loads no rows.
            if (csv?.Headers?.Any() == true && csv?.Data?.Any() == true)
            {
                // add columns and rows

                m_columnOrder = new List<MetadataColumn>();
                // headerCache holds the columns each header text maps to, and headerCounter holds
                // the index of the current occurrence of that header.
                Dictionary<string, List<MetadataColumn>> headerCache = new Dictionary<string, List<MetadataColumn>>();
                Dictionary<string, int> headerCounter = new Dictionary<string, int>();

                MetadataColumn newColumn = null;
                foreach (var header in csv.Headers)
                {
                    if (headerCounter.ContainsKey(header))
                    {
                        headerCounter[header]++;

                        // The nth repeat of a header uses the nth matching column and creates an
                        // aliased one when none is left. Example: headers "A;A" with one
                        // configured column A give counter 1 and a cache count of 1, so AddColumn
                        // adds the column A + separator + "1".
                        if (headerCache[header].Count <= headerCounter[header])
                        {
                            newColumn = AddColumn(header);
                            headerCache[header].Add(newColumn);
                        }
                        else
                        {
                            newColumn = headerCache[header][headerCounter[header]];
                        }
                    }
                    else
                    {
                        headerCounter.Add(header, 0);

                        // Ordering by equal display names keeps the insertion order, because
                        // OrderBy is stable.
                        var headerHits = TableColumns.Where(a => a.DisplayName.Equals(header))?.OrderBy(a => a.DisplayName)?.ToList();
                        if (headerHits == null || !headerHits.Any())
                        {
                            // A header that matches no column gets a new column after the
                            // configured ones.
                            headerHits = new List<MetadataColumn>();
                            headerHits.Add(AddColumn(header));
                        }
                        headerCache.Add(header, headerHits);

                        newColumn = headerHits.First();
                    }

                    m_columnOrder.Add(newColumn);
                }


                foreach (var rowData in csv.Data)
                {
                    // A row wider than the stored header count stops loading with HasErrors set; rows
                    // already added stay in place and change tracking is not prepared.
                    if (rowData.Length > m_columnOrder.Count)
                    {
                        HasErrors = true;
                        return;
                    }

                    ExpandoObject xod = new ExpandoObject();
                    // A shorter row fills only its leading columns; the missing keys are written
                    // as empty by GetAsServerData.
                    for (int i = 0; i < rowData.Length; i++)
                    {
                        ((IDictionary<string, object>)xod).Add(m_columnOrder[i].ColumnName, rowData[i]);
                    }

                    TableRows.Add(xod);
                }
            }

            // Read-only fields skip tracking, so their rows are neither filtered nor subscribed.
            if (!IsReadOnly)
            {
                PrepareChangeTracking();
            }
        }

        /// <summary>
        /// Retakes the snapshot so that the saved state becomes the new baseline.
        /// </summary>
        protected override void UpdateOnSave()
        {
            if (!IsReadOnly)
            {
                PrepareChangeTracking();
            }
        }

        /// <summary>
        /// Keeps the raw header as DisplayName and makes ColumnName unique with a counter. Example:
        /// if "Name" is taken, the next column is "Name" + separator + "1", then "+2".
        /// </summary>
        private MetadataColumn AddColumn(string header)
        {
            var uniqueHeader = header;
            var counter = 0;
            while (HeaderAliases.ContainsKey(uniqueHeader))
            {
                counter++;
                uniqueHeader = header + CommonStrings.Internals_ListSeparator + counter;
            }

            MetadataColumn column = new MetadataColumn(header, uniqueHeader);
            TableColumns.Add(column);

            HeaderAliases.Add(uniqueHeader, header);

            return column;
        }

        private void PrepareChangeTracking()
        {
            //remove the empty rows
            foreach (var row in TableRows.ToArray())
            {
                // A row is kept only if it has some key whose value is a non-whitespace string;
                // non-string values count as blank, because the "as string" cast yields null for
                // them.
                if (row.Any() && !row.All(a => string.IsNullOrWhiteSpace(a.Value as string)))
                {
                    continue;
                }

                TableRows.Remove(row);
            }

            // Always leaves at least one row; this placeholder has every column set to null, and
            // the new-item row is disabled while it is shown.
            if (!TableRows.Any())
            {
                //add empty row
                ExpandoObject xo = new ExpandoObject();
                for (var i = 0; i < TableColumns.Count; i++)
                {
                    ((IDictionary<string, object>)xo).Add(TableColumns[i].ColumnName, null);
                }

                TableRows.Add(xo);
                NewItemRowEnabled = false;
            }
            else
            {
                NewItemRowEnabled = true;
            }

            //copy of the rows - used for change comparison
            List<ExpandoObject> xoList = new List<ExpandoObject>();
            foreach (var row in TableRows)
            {
                // Copies each pair into a new object, so edits that replace values in the live row
                // leave the baseline as it was.
                ExpandoObject xo = new ExpandoObject();
                foreach (var pair in row)
                {
                    ((ICollection<KeyValuePair<string, object>>)xo).Add(pair);
                }

                xoList.Add(xo);
            }

            m_initialXO = xoList?.ToArray() ?? new ExpandoObject[0];
            m_initialRowsChanged = m_initialXO.Select(a => false).ToArray();



            // connect to track changes of items
            if (TableRows?.Any() == true)
            {
                foreach (var row in TableRows)
                {
                    // The subscription is weak, so the rows do not keep this wrapper alive.
                    System.Windows.WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(row,
                        nameof(INotifyPropertyChanged.PropertyChanged), CheckForChanges);
                }
            }
        }

        private void CheckForChanges(object source, PropertyChangedEventArgs args)
        {
            var row = source as ExpandoObject;

            if (row == null)
            {
                return;
            }

            // IndexOf finds the row's position by reference in the current TableRows.
            var rowIndex = TableRows.IndexOf(row);

            if (rowIndex < 0)
            {
                // IndexOf may return -1 here; this edge case should not throw an exception
                HasErrors = true;
                return;
            }

            if (rowIndex == 0)
            {
                //avoid changes if the the 'row' is the automatic new row item
                NewItemRowEnabled = TableRows.Count > 1 || row.Any(a => !string.IsNullOrWhiteSpace(a.Value as string));
            }

            // Rows added after the snapshot have no baseline entry; the row-count check in
            // HasChanges covers them.
            if (rowIndex < m_initialRowsChanged.Length)
            {
                IDictionary<string, object> xoi = m_initialXO[rowIndex];

                // A row differs when a key is missing from the snapshot, when only one side is
                // null, or when the snapshot's text differs. Example: "5" edited to "6" sets the
                // flag, and editing it back to "5" clears it.
                m_initialRowsChanged[rowIndex] = row.Any(a => !xoi.ContainsKey(a.Key) || xoi[a.Key] == null ^ a.Value == null || xoi[a.Key] != null && !xoi[a.Key].ToString().Equals(a.Value));
            }

            CheckEditState();
        }

        protected override string GetAsServerData()
        {
            // With no columns or no rows the result is null, not an empty string.
            if (TableColumns?.Any() != true || TableRows?.Any() != true)
            {
                return null;
            }

            StringBuilder sb = new StringBuilder();

            // create header line

            List<string> header = new List<string>();
            // The header uses display names, so aliased duplicates repeat the same text, and
            // LoadFieldData maps them back by occurrence.
            var columns = TableColumns.Select(a => a.DisplayName);
            foreach (var col in columns)
            {
                header.Add(CSVHelper.GetCSVString(col, ';', '\"', false));
            }
            sb.AppendLine(string.Join(CommonStrings.Internals_IOListSeparator, header));

            // create data lines

            foreach (var row in TableRows)
            {
                // check for empty row
                if (!row.Any() || row.All(a => string.IsNullOrWhiteSpace(a.Value as string)))
                {
                    // Blank rows, including the placeholder, are not written.
                    continue;
                }

                List<string> line = new List<string>();

                var iRow = (IDictionary<string, object>)row;

                foreach (var column in TableColumns)
                {
                    var value = string.Empty;
                    // Values are looked up by ColumnName, so each aliased column reads its own cell;
                    // a missing key is written as empty.
                    if (iRow.ContainsKey(column.ColumnName))
                    {
                        // A non-string cell becomes null before it is quoted.
                        value = iRow[column.ColumnName] as string;
                    }

                    line.Add(CSVHelper.GetCSVString(value, ';', '\"', false));
                }

                sb.AppendLine(string.Join(CommonStrings.Internals_IOListSeparator, line));
            }

            return sb.ToString();
        }

        protected override void SetFieldDataToNull()
        {
            FieldData = null;
            // Tracking then adds back a single placeholder row.
            TableRows.Clear();

            if (!IsReadOnly)
            {
                PrepareChangeTracking();
            }
        }

        protected override void RestoreFieldData()
        {
            // The rows are rebuilt from the snapshot objects themselves; PrepareChangeTracking
            // then copies them again as the new baseline.
            TableRows = new ObservableCollection<ExpandoObject>(m_initialXO);

            if (!IsReadOnly)
            {
                PrepareChangeTracking();
            }
        }

        #endregion

        #region table definition

        public ObservableCollection<ExpandoObject> TableRows {get => GetValue<ObservableCollection<ExpandoObject>>(); set => SetValue(value); }

        public ObservableCollection<MetadataColumn> TableColumns {get => GetValue<ObservableCollection<MetadataColumn>>(); set => SetValue(value); }

        /// <summary>
        /// Always false while the field is read-only, whatever value is stored.
        /// </summary>
        public bool NewItemRowEnabled { get => GetValue<bool>() && !IsReadOnly; set => SetValue(value); }

        /// <summary>
        /// DisplayName is the header text, which may repeat; ColumnName is the unique key each row
        /// object uses for this column.
        /// </summary>
        public class MetadataColumn
        {
            public MetadataColumn(string displayName, string uniqueName)
            {
                DisplayName = displayName;
                ColumnName = uniqueName;
            }

            public string DisplayName { get; set; }
            public string ColumnName { get; set; }
        }

        /// <summary>
        /// Maps each unique ColumnName back to its header; its keys decide uniqueness in AddColumn.
        /// </summary>
        public Dictionary<string, string> HeaderAliases { get; private set; }

        #endregion
    }
    // ReSharper restore UnusedMember.Local, UnusedAutoPropertyAccessor.Local
}
