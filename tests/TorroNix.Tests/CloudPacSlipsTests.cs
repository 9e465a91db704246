// Issue 34: the server request form's required fields as ServerContentPresenter hands them to the expression stand-in (validations
// loaded as LoadDetailView loads them, the model as ValidateModel passes it). ServerContentPresenter itself, MainActions.AddCloud,
// PluginBridge.SaveFile's dialog and SystemConnection (so ConnectionManager's cloud and PAC lists) hold WPF types and don't load under Mono.
using System;
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MelnoTec.Common.GUI;
using Xunit;

namespace TorroNix.Tests
{
	public class CloudPacSlipsTests
	{
		[Fact]
		public void RequiredFieldClearedOrNeverTypedIsRefused()
		{
			HostingRequest.GetDetailView(Helper.UpdateId, UtilityFunctions.ApplicationVersion, out _, out string[] validations, out _);
			var model = new ObservableDictionary<string, object> { ["Company"] = "Papier GmbH", ["Name"] = "Anna", ["Email"] = "anna@example.org", ["Consent"] = true };
			ExpressionProcessing.Process(validations, new EvaluationVars { { "Model", model } });
			model["Company"] = string.Empty;
			Assert.Equal("The condition '${Model[Company]}' is not met.", Assert.Throws<InvalidOperationException>(() => ExpressionProcessing.Process(validations, new EvaluationVars { { "Model", model } })).Message);
			model.Remove("Company");
			Assert.Equal("The condition '${Model[Company]}' is not met.", Assert.Throws<InvalidOperationException>(() => ExpressionProcessing.Process(validations, new EvaluationVars { { "Model", model } })).Message);
		}
	}
}
