/*
 * Holds the editable list of result columns for a table-type metadata field, read from and written
 * back to XML. The constructor deserializes the stored configuration, falling back to an empty one
 * when the string is null, empty or unreadable. It copies each column name into Columns and keeps
 * the parsed object as the baseline that HasChanges compares against. Add and Remove edit Columns
 * around the current SelectedColumns, Add asking for a name through a dialog hosted by the parent
 * window. GetConfig serializes whatever Columns holds at that moment as a fresh
 * TableConfiguration.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using TorroNix.Models;
using TorroNix.Views;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;

namespace TorroNix.FieldManagement.Models
{
	class MetaDataTableConfiguration : ViewModelBase, IConfigModel
	{
		private IParentWindow m_ParentWindow;
		private TableConfiguration m_Config;

		public MetaDataTableConfiguration(IParentWindow parentWindow, bool isReadOnly, string config)
		{
			IsReadOnly = isReadOnly;
			m_ParentWindow = parentWindow;
			if (!string.IsNullOrEmpty(config))
			{
				try
				{
					XmlSerializer xmlSerializer = new XmlSerializer(typeof(TableConfiguration));
					// A parse failure is only logged; m_Config stays null and the check below
					// replaces it with an empty configuration.
					m_Config = (TableConfiguration)xmlSerializer.Deserialize(new StringReader(config));
				}
				catch (Exception ex)
				{
					Logging.WriteException(ex);
				}
			}

			if (m_Config == null)
			{
				m_Config = new TableConfiguration();
			}

			Columns = new ObservableCollection<ColumnConfig>();
			SelectedColumns = new ObservableCollection<ColumnConfig>();
			if (m_Config.Columns != null)
			{
				foreach (var item in m_Config.Columns)
				{
					// Only Name is carried over into a new object, so edits to Columns never alter
					// m_Config, which stays the baseline for HasChanges.
					var col = new ColumnConfig()
					{
						Name = item.Name
					};
					Columns.Add(col);
				}
			}
		}

		public ObservableCollection<ColumnConfig> Columns
		{
			get { return GetValue<ObservableCollection<ColumnConfig>>(); }
			set { SetValue(value); }
		}

		public ObservableCollection<ColumnConfig> SelectedColumns
		{
			get { return GetValue<ObservableCollection<ColumnConfig>>(); }
			set { SetValue(value); }
		}

		public bool IsReadOnly
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool IsValid
		{
			get
			{
				// An empty column list is never valid, and neither is any column with an empty
				// name.
				if (Columns.Count > 0)
				{
					return Columns.All(a => !string.IsNullOrEmpty(a.Name));
				}
				return false;
			}
		}

		public bool HasChanges
		{
			get
			{
				// When the stored config had no Columns array, Length is null and this is always
				// true, even for zero columns (0 != null). When the counts match, the loop below
				// can index both arrays safely.
				if (Columns.Count != m_Config.Columns?.Length)
				{
					return true;
				}
				for (int i = 0; i < Columns.Count; i++)
				{
					if (Columns[i].Name != m_Config.Columns[i].Name)
					{
						return true;
					}
				}
				return false;
			}
		}

		public int DefaultHeight
		{
			get { return 200; }
		}

		public string GetConfig()
		{
			try
			{
				// If serialization throws, the error is logged and an empty string is returned
				// instead.
				var xmlSerializer = new XmlSerializer(typeof(TableConfiguration));
				var config = new TableConfiguration()
				{
					Columns = Columns.ToArray()
				};
				StringWriter sw = new StringWriter();
				xmlSerializer.Serialize(sw, config);
				return sw.ToString();
			}
			catch (Exception ex)
			{
				Logging.WriteException(ex);
			}
			return string.Empty;
		}

		[Command]
		public void Add()
		{
			var values = new System.Collections.Generic.List<QueryStringValuesProperties>();
			values.Add(new QueryStringValuesProperties()
			{
				ValueName = tr._("Column name"),
				ExistingValues = Columns.Select(a => a.Name).ToArray(),
				Criteria = IsValidColumnName
			});

			var dialog = new QueryStringDialog()
			{
				DialogTitle = tr._("Add result column"),
				Values = values.ToArray(),
				WindowStartupLocation = WindowStartupLocation.CenterOwner
			};
			if (m_ParentWindow.HostDialog(dialog) == true)
			{
				// -1 means append at the end when nothing is selected.
				int insertIndex = -1;
				//Insert the item below the selected item
				if (SelectedColumns.Count > 0)
				{
					// The new column goes directly after the lowest selected row: with rows 1 and
					// 3 selected, the values are 2 and 4, so it is inserted at index 4.
					insertIndex = SelectedColumns.Max(col => Columns.IndexOf(col) + 1);
				}

				var col = new ColumnConfig()
				{
					Name = values[0].NewValue
				};
				if (insertIndex == -1)
				{
					Columns.Add(col);
				}
				else
				{
					Columns.Insert(insertIndex, col);
				}

				// The selection is replaced so that only the newly added column is selected.
				SelectedColumns.Clear();
				SelectedColumns.Add(col);
			}
		}

		/// <summary>
		/// Passed to the dialog as its criteria: rejects an empty name and any name already in
		/// Columns, using case-sensitive string equality.
		/// </summary>
		private bool IsValidColumnName(string valueToCheck, System.Collections.Generic.IEnumerable<string> existingValues)
		{
			if (string.IsNullOrEmpty(valueToCheck))
			{
				return false;
			}

			//Check for duplicates
			if (existingValues != null)
			{
				if (existingValues.Contains(valueToCheck))
				{
					return false;
				}
			}
			return true;
		}

		public bool CanAdd()
		{
			return !IsReadOnly;
		}

		[Command]
		public void Remove()
		{
			// The selection is copied and cleared before removing, so the loop never walks a
			// collection that changes while the columns are removed.
			var cols = SelectedColumns.ToArray();
			SelectedColumns.Clear();
			foreach (var col in cols)
			{
				Columns.Remove(col);
			}
		}

		public bool CanRemove()
		{
			return !IsReadOnly && SelectedColumns.Count > 0;
		}
	}
}
