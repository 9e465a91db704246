using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TorroNix.FieldManagement.Models;
using MelnoTec.DMS.Connection.Types;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Xpf.Editors;

namespace TorroNix.PropertiesManagement.Models.Editors
{
	/// <summary>
	/// Provides a <see cref="MetadataWrapper"/> subclass for the display of multiple selectable values.
	/// </summary>
	/// <remarks>
	/// A combined object is created by stringifying the selected values
	/// and concatenating them using a separator character.
	/// For this implementation the usage of comma as separator is hardcoded.
	/// To be consistant no value instance is to contain said character.
	/// </remarks>
	class MultiSelectionMetadataWrapper : SelectionMetadataWrapper
	{
		private static readonly char[] m_invalidChars = new[] { ',' };
		private ItemComparer m_comparer;
		private object[] m_initialSelection;

		#region constructor

		/// <summary>
		/// <see cref="MetadataWrapper"/> constructor
		/// </summary>
		internal MultiSelectionMetadataWrapper(string fileId, MetaField field, string data, bool isReadOnly) :
			base(fileId, field, data, isReadOnly)
		{
			if (Config != null && Config.SortOrder != ValueSortOrder.None)
			{
				// Kept only to sort the selection on save; the available list was already sorted
				// in the base constructor.
				m_comparer = new ItemComparer(Config.SortOrder == ValueSortOrder.Natural);
			}
			else
			{
				m_comparer = null;
			}

			LoadFieldData(); // HACK: the field data is initialized here instead of in FieldModel, because it will evaluate wrong otherwise
		}

		#endregion

		#region public properties

		/// <summary>
		/// list of selected items
		/// </summary>
		public List<object> SelectedItems
		{
			get { return GetValue<List<object>>(); }
			set { SetValue(value); }
		}

		#endregion

		#region public commands

		[Command]
		public void RemoveInvalidChars(EditValueChangingEventArgs args)
		{
			ICollection<object> selectedItems = args?.NewValue as ICollection<object>;
			if (selectedItems != null && selectedItems.Any() && m_invalidChars?.Any() == true)
			{
				// Commas become spaces, e.g. "a,b" turns into "a b"; if space were itself an
				// invalid char, the replacement would be '\0'.
				char replacementChar = m_invalidChars?.Contains(' ') == true ? default : ' ';
				// Snapshot with ToArray, because the loop removes from and adds to the same
				// collection.
				foreach (string item in selectedItems.Where((a) => a is string).Select((a) => a as string).ToArray())
				{
					if (item.Any((a) => m_invalidChars.Contains(a)))
					{
						// The cleaned item is removed and added again, so it ends up at the end of
						// the collection instead of its old position.
						selectedItems.Remove(item); // remove the item, because adding the updated one would change to order => oorder has to be separately tracked or handled
						string updated = item;
						foreach (char invalidChar in m_invalidChars)
						{
							updated = updated.Replace(invalidChar, replacementChar);
						}
						selectedItems.Add(updated);
					}
				}
			}
		}

		[Command]
		public void ValueChanged(EditValueChangedEventArgs args)
		{
			(args.Source as ComboBoxEdit)?.RefreshData();
			CheckEditState();
		}
		#endregion

		#region protected overrides

		/// <summary>
		/// <see cref="MetadataWrapper.PopupOpeningInt(global::DevExpress.Xpf.Editors.OpenPopupEventArgs)"/>
		/// </summary>
		protected override void PopupOpeningInt(OpenPopupEventArgs args)
		{
			base.PopupOpeningInt(args);

			// add all selected items to used list in case custom values are allowed
			IEnumerable<string> selectedItems = SelectedItems?.Select((a) => a.ToString());
			if (selectedItems?.Any() == true)
			{
				// Custom values that are selected but not configured are added so the popup can
				// show them as checked.
				foreach (string selectedItem in selectedItems.Except(AvailableItems).ToArray())
				{
					AvailableItems.Add(selectedItem);
				}
			}
		}

		/// <summary>
		/// <see cref="MetadataWrapper.PopupClosedInt(global::DevExpress.Xpf.Editors.ClosePopupEventArgs)"/>
		/// </summary>
		protected override void PopupClosedInt(ClosePopupEventArgs args)
		{
			base.PopupClosedInt(args);

			// remove all items from used list that are neither configured nor selected
			ObservableCollection<string> usedItems = AvailableItems;
			string[] configValues = Config?.Values ?? Array.Empty<string>();
			IEnumerable<string> selectedItems = SelectedItems?.Select((a) => a.ToString()) ?? Array.Empty<string>();
			// After the popup closes, unselected custom values are dropped again, so the list
			// stays configured values plus the current selection.
			foreach (string usedItemName in usedItems.Except(configValues.Union(selectedItems)).ToArray())
			{
				AvailableItems.Remove(usedItemName);
			}
		}

		/// <summary>
		/// <see cref="MetadataWrapper.CheckCurrentData()"/>
		/// </summary>
		protected override void CheckCurrentData()
		{
			SelectedItems = SelectFromAvailable();
			// Baseline for HasChanges; taken after the stored text has been matched against the
			// available items.
			m_initialSelection = SelectedItems.ToArray();
		}

		/// <summary>
		/// <see cref="MetadataWrapper.GetAsServerData"/>
		/// </summary>
		protected override string GetAsServerData()
		{
			if (SelectedItems?.Any() == true)
			{
				if (m_comparer != null)
				{
					// Sorts in place, so the visible selection order changes on save too.
					SelectedItems.Sort((a, b) => m_comparer.Compare(a, b));
				}
				return GetAggregateString(SelectedItems.ToArray());
			}
			// An empty selection is stored as null, not as an empty string.
			return null;
		}

		/// <summary>
		/// <see cref="MetadataWrapper.SetFieldDataToNull"/>
		/// </summary>
		protected override void SetFieldDataToNull()
		{
			SelectedItems = new List<object>();
			RaisePropertyChanged(() => SelectedItems);
		}

		/// <summary>
		/// <see cref="MetadataWrapper.RestoreFieldData"/>
		/// </summary>
		protected override void RestoreFieldData()
		{
			base.RestoreFieldData();

			SelectedItems = SelectFromAvailable();
		}

		#endregion

		#region MetadataWrapper overrides

		#region public properties

		public override bool HasChanges
		{
			get
			{
				if (IsReadOnly)
				{ // HACK: simply return false, to avoid wrongly trigger changes in background
					return false;
				}
				else if (MixedData)
				{
					// With mixed data across several documents, any selection counts as a change,
					// because there is no single initial value to compare against.
					return SelectedItems?.Any() == true;
				}
				else
				{
					bool value1 = m_initialSelection?.Any() == true;
					bool value2 = SelectedItems?.Any() == true;
					if (value1 & value2)
					{
						// Element-wise and order-sensitive, so the same values in another order
						// count as a change; GetAsServerData sorts SelectedItems in place, which
						// can make this differ from the initial selection.
						return !m_initialSelection.SequenceEqual(SelectedItems);
					}
					else
					{
						// At most one side has items here; a change exists only when exactly one
						// of them is non-empty, so null and empty compare as equal.
						return value1 ^ value2;
					}
				}
			}
		}

		#endregion

		#region public override

		/// <summary>
		/// <see cref="MetadataWrapper.HasDataInternal"/>
		/// </summary>
		protected override bool HasDataInternal
		{
			get
			{
				return SelectedItems?.Any() == true;
			}
		}

		/// <summary>
		/// <see cref="MetadataWrapper.UpdateOnSave()"/>
		/// </summary>
		protected override void UpdateOnSave()
		{
			// After a save the saved selection becomes the new baseline, so HasChanges is false
			// until the next edit.
			m_initialSelection = SelectedItems?.ToArray() ?? new object[0];
			base.UpdateOnSave();
		}

		#endregion

		#endregion

		#region private methods

		/// <summary>
		/// splits a string value retrieved from server to select the available values that match the result
		/// </summary>
		/// <returns></returns>
		private List<object> SelectFromAvailable()
		{
			bool hasInvalidFieldData = false;

			string[] retrievedItems = GetSelectedItems(DisplayData);
			List<object> selectedItems = new List<object>();
			// With no available items nothing is selected, unless custom values are allowed.
			if (retrievedItems?.Any() == true && (AvailableItems?.Any() == true || AllowCustomItem))
			{
				foreach (string retrievedItem in retrievedItems)
				{
					if (!string.IsNullOrWhiteSpace(retrievedItem))
					{
						// Exact, case-sensitive match; the configured string instance is kept
						// rather than the retrieved one.
						string availableMatch = AvailableItems?.Where((a) => a.Equals(retrievedItem)).FirstOrDefault();
						// Duplicates in the stored text are collapsed to a single selection.
						if (!string.IsNullOrWhiteSpace(availableMatch) && !selectedItems.Contains(availableMatch))
						{ // add existing values from GUI
							selectedItems.Add(availableMatch);
						}
						else if (string.IsNullOrWhiteSpace(availableMatch))
						{
							// Unknown values are dropped and only flagged when custom values are
							// not allowed.
							if (!AllowCustomItem)
							{ // values that don't exist in GUI
								hasInvalidFieldData = true;
							}
							else if (!selectedItems.Contains(retrievedItem))
							{
								selectedItems.Add(retrievedItem);
							}
						}
					}
				}
			}
			// Assigned on every call, so a clean reload resets an earlier invalid flag.
			HasInvalidFieldData = hasInvalidFieldData;

			return selectedItems;
		}

		/// <summary>
		/// Splits an aggregated string value based on a given separator char and a separately set pair of white space delimiters.
		/// </summary>
		/// <param name="aggregate">the given value</param>
		/// <param name="separator">the assumed separator</param>
		/// <returns>an array of trimmed selected items or an empty array</returns>
		private string[] GetSelectedItems(string aggregate, char separator = ',')
		{
			// Null or whitespace-only input yields an empty array, never null.
			return string.IsNullOrWhiteSpace(aggregate) ?
				new string[0] : aggregate.Split(separator).Select(a => a.Trim()).ToArray();
		}

		/// <summary>
		/// Creates an aggregate string value
		/// </summary>
		/// <param name="items">the given values</param>
		/// <param name="separator">the separator char to use</param>
		/// <returns>the aggregated string value</returns>
		private string GetAggregateString(object[] items, char separator = ',')
		{
			// Joins with comma plus space, e.g. ["x","y"] gives "x, y"; GetSelectedItems trims
			// each part, so this round-trips as long as no value contains a comma.
			return items?.Any() != true ? string.Empty : string.Join($"{separator} ", items.Select(a => a.ToString()));
		}

		#endregion
	}
}
