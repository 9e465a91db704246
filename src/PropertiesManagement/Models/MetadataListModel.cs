using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

using TorroNix.PropertiesManagement.Models.Editors;

using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;

namespace TorroNix.PropertiesManagement.Models
{
	/// <summary>
	/// This model provide a common handling for multi-column metadata lists.
	/// </summary>
	internal class MetadataListModel : ViewModelBase
	{
		/// <summary>
		/// Construct the model.
		/// </summary>
		/// <param name="rawData">Optionally set raw display mode (avoid additional data lookups)</param>
		public MetadataListModel(bool rawData = false)
		{
			// The setter's SelectDataFormat callback does nothing yet because LineItems is still
			// null. New lines get the flag later through UpdateLineItems.
			ShowRawFieldData = rawData;
		}

		/// <summary>
		/// Minimum editor width that counts as wide layout; the switch interval below is applied on
		/// either side of it.
		/// </summary>
		private static readonly double m_minimumEditorSize = 325;
		private static readonly double m_maximumLabelSize = 325;
		private static readonly double m_editorModeSwitchInterval = 20;

		private bool m_suspendDisplayCalculation = false;

		#region properties
		/// <summary>
		/// The metadata lines to display.
		/// </summary>
		public ObservableCollection<MetadataWrapper> LineItems
		{
			get { return GetValue<ObservableCollection<MetadataWrapper>>(() => LineItems); }
			set { SetValue(value, UpdateLineItems, () => LineItems); }
		}

		/// <summary>
		/// Select whether table shows already parsed data or raw data
		/// </summary>
		public bool ShowRawFieldData
		{
			get { return GetValue<bool>(() => ShowRawFieldData); }
			set { SetValue(value, SelectDataFormat, () => ShowRawFieldData); }
		}

		/// <summary>
		/// Whether the attribute fields now cover the usable width (or only a small part).
		/// This setting affects handling of multi-line display of entries.
		/// </summary>
		public bool WideDisplayMode
		{
			get { return GetValue<bool>(() => WideDisplayMode); }
			private set { SetValue(value, () => WideDisplayMode); }
		}

		/// <summary>
		/// The width of the multi edit column.
		/// </summary>
		public double MultiEditWidth
		{
			get { return GetValue<double>(() => MultiEditWidth); }
			set { SetValue(value, () => MultiEditWidth); }
		}

		/// <summary>
		/// The width of the label column.
		/// </summary>
		public double LabelWidth
		{
			get { return GetValue<double>(() => LabelWidth); }
			// Label and total width changes trigger a layout recalculation, but MultiEditWidth and
			// RemainingWidth changes do not.
			set { SetValue(value, SelectDisplayMode, () => LabelWidth); }
		}

		/// <summary>
		/// The width of the editor column.
		/// </summary>
		public double RemainingWidth
		{
			get { return GetValue<double>(() => RemainingWidth); }
			set { SetValue(value, () => RemainingWidth); }
		}

		/// <summary>
		/// The total width available for the attribute table
		/// </summary>
		public double TotalWidth
		{
			get { return GetValue<double>(() => TotalWidth); }
			set { SetValue(value, SelectDisplayMode, () => TotalWidth); }
		}
		#endregion

		#region commands
		/// <summary>
		/// Recalculate the available space for items (called when the width of the item grows or shrinks)
		/// </summary>
		[Command]
		public void UpdateMultiEditWidth(SizeChangedEventArgs args)
		{
			MultiEditWidth = args.NewSize.Width;
		}

		/// <summary>
		/// Recalculate the available space for items (called when the width of the item grows or shrinks)
		/// </summary>
		[Command]
		public void UpdateLabelWidth(SizeChangedEventArgs args)
		{
			LabelWidth = args.NewSize.Width;
		}

		/// <summary>
		/// Recalculate the available space for items (called when the width of the item grows or shrinks)
		/// </summary>
		[Command]
		public void UpdateRemainingWidth(SizeChangedEventArgs args)
		{
			RemainingWidth = args.NewSize.Width;
		}

		/// <summary>
		/// Recalculate the available space for items (called when the width of the item grows or shrinks)
		/// </summary>
		[Command]
		public void UpdateTotalWidth(SizeChangedEventArgs args)
		{
			TotalWidth = args.NewSize.Width;
		}
		#endregion

		#region update methods
		/// <summary>
		/// A new ressource has been selected. The items that must be displayed have been updated.
		/// </summary>
		private void UpdateLineItems()
		{
			// A new item list starts with default per-line flags, so both the layout and the
			// raw/parsed setting are pushed to the new lines.
			SelectDisplayMode();
			SelectDataFormat();
		}

		/// <summary>
		/// Select the wide or narrow display mode depending on the available width.
		/// </summary>
		private void SelectDisplayMode()
		{
			// With no lines there is nothing to lay out. WideDisplayMode keeps its last value
			// until items arrive.
			if (LineItems == null || !LineItems.Any())
				return;

			// Guard against re-entry. This method writes values back to every line, and if that
			// makes the label column resize, the LabelWidth setter calls this method again.
			if (m_suspendDisplayCalculation)
				return;
			m_suspendDisplayCalculation = true;

			try
			{
				if (WideDisplayMode)
				{
					// Hysteresis: once wide, stay wide until the editor space drops below 305 (325
					// - 20). With TotalWidth 900, MultiEditWidth 100 and LabelWidth 480 the editor
					// space is 320, so wide mode holds.
					WideDisplayMode = TotalWidth - MultiEditWidth - LabelWidth >= m_minimumEditorSize - m_editorModeSwitchInterval;
				}
				else
				{
					// Switching to wide needs 345 (325 + 20). The 40-unit gap keeps the layout
					// from flipping back and forth when a resize lands near the threshold.
					WideDisplayMode = TotalWidth - MultiEditWidth - LabelWidth >= m_minimumEditorSize + m_editorModeSwitchInterval;
				}

				if (LineItems?.Any() == true)
				{
					// Narrow mode lets labels use the whole row except the multi-edit column and a
					// 10-unit margin. Wide mode caps labels at 325.
					double maxLabelWidth = WideDisplayMode ? m_maximumLabelSize : TotalWidth - MultiEditWidth - 10;

					foreach (MetadataWrapper line in LineItems)
					{ // Write copy of WideDisplayMode to every item in the list
						line.WideDisplayMode = WideDisplayMode;
						line.MaxLabelWidth = maxLabelWidth;
					}
				}
			}
			finally
			{
				// Reset in finally so a throwing item setter does not block all later layout
				// recalculation.
				m_suspendDisplayCalculation = false;
			}
		}

		/// <summary>
		/// Switch if raw fields or the calculated values should be shown
		/// </summary>
		private void SelectDataFormat()
		{
			if(LineItems?.Any() == true)
			{
				foreach (MetadataWrapper item in LineItems)
				{
					item.ShowRawFieldData = ShowRawFieldData;
				}
			}
		}
		#endregion
	}
}
