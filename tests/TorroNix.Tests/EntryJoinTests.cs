// Tests of values written in one form and read in another: saved-query states, field types.
using System.Collections.Generic;
using System.Linq;
using MelnoTec.Common;
using MelnoTec.DMS;
using MelnoTec.DMS.Connection.Types;
using TorroNix.FieldManagement.Models;
using TorroNix.FileView.Models;
using TorroNix.PropertiesManagement.Models.Editors;
using TorroNix.QueryItems;
using Xunit;

namespace TorroNix.Tests
{
	public class EntryJoinTests
	{
		[Fact]
		public void SavedQueryStateKeyLoadsAsItsLabel()
		{
			// A stored query holds the server state key; loading it hands SearchExpressionHelper the states SearchViewModel passes.
			var parts = new Dictionary<string, SearchExpression>();
			var meta = new SearchExpression.Metadata { Key = "%STATE", Value = SearchExpression.Var.Process("CheckedIn", ref parts, null, true) };
			SearchExpressionHelper.ConvertExpression(meta, SearchExpressionVersion.Initial, null, SearchViewModel.States, true);
			Assert.Equal(tr._("Checked-in files"), ((SearchExpression.Var)meta.Value).Text);
		}

		[Fact]
		public void FieldTypeChosenInFieldListIsReadByTheEditorLayout()
		{
			// AddNewFieldModel offers FieldTypes and stores the chosen code as MetaField.Type; the editors read it with the names of
			// MetadataWrapper.Create (Create itself and the configuration models reference WPF types and don't load under Mono).
			string type = FieldTypes.Types.Single(a => a.TypeName == tr._("Multiselection")).Type;
			Assert.Equal(80, MetadataWrapper.GetControlHeight(new MetaField { Name = "f", Type = type }));
		}
	}
}
