// Tests of how metadata fields display and write their stored values.
using System;
using System.Collections.Generic;
using System.Globalization;
using MelnoTec.DMS.Connection.Types;
using TorroNix.PropertiesManagement.Models.Editors;
using Xunit;

namespace TorroNix.Tests
{
	public class MetadataDisplayTests
	{
		[Fact]
		public void ReadOnlyDateOfTwoVersionsWithDifferentValuesShowsNoSingleValue()
		{
			// The properties tab merges the versions' values of one field with AddFileData; a read-only field in raw display shows
			// RawData, and the mixed values must show as the editor's mixed-values text, not as the first version's date.
			var date = new DateTimeMetadataWrapper("1", new MetaField { Id = "d", Name = "Date", Type = "date" }, "2024-03-05", true, false);
			date.AddFileData("1 2", "2024-04-01", true);
			Assert.Equal(date.StaticText, date.RawData);
		}

		[Fact]
		public void SelectionValueMissingFromItemsIsDroppedOnlyWhenEditable()
		{
			// A read-only selection (a Filing-flagged field in the new-version dialog) loads no items: its stored value stays, as the
			// dialog takes it (GetCurrentData, HasData); an editable one still drops a value its configured items lack.
			var field = new MetaField { Id = "s", Name = "Area", Type = "selection", Config = "<SelectionConfiguration><Values><string>Haus</string></Values></SelectionConfiguration>" };
			var readOnly = new SelectionMetadataWrapper("1", field, "Garten", true);
			Assert.Equal("Garten", readOnly.GetCurrentData());
			Assert.True(readOnly.HasData);
			var editable = new SelectionMetadataWrapper("1", field, "Garten", false);
			Assert.True(editable.HasInvalidFieldData);
			Assert.Null(editable.DisplayData);
		}

		[Fact]
		public void DateIsWrittenInTheStoredFormatUnderAnyCulture()
		{
			// The value is read with the invariant culture, so it must be written with it too; a culture's own time separator
			// would store a value that no longer parses.
			var saved = CultureInfo.CurrentCulture;
			var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
			culture.DateTimeFormat.TimeSeparator = ".";
			CultureInfo.CurrentCulture = culture;
			try
			{
				var date = new DateTimeMetadataWrapper("1", new MetaField { Id = "d", Name = "Date", Type = "datetime" }, null, false, true);
				date.SelectedDate = new DateTime(2024, 3, 5, 14, 7, 9);
				Assert.Equal("2024-03-05 14:07:09", date.GetCurrentData());
			}
			finally
			{
				CultureInfo.CurrentCulture = saved;
			}
		}

		[Fact]
		public void TableColumnsOfTheSameNameKeepTheirOwnCells()
		{
			var field = new MetaField { Id = "t", Name = "T", Type = "table", Config = "<TableConfiguration><Columns><ColumnConfig><Name>A</Name></ColumnConfig><ColumnConfig><Name>A</Name></ColumnConfig></Columns></TableConfiguration>" };
			var table = new TableMetadataWrapper("1", field, "A;A\r\n1;2\r\n", true);
			Assert.Equal(2, table.TableColumns.Count);
			Assert.Equal("2", ((IDictionary<string, object>)table.TableRows[0])[table.TableColumns[1].ColumnName]);
		}
	}
}
