// Stand-in for the action contracts of MelnoTec.DMS.ClientPlugin.API (menu/toolbar actions, external file actions).
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace MelnoTec.DMS.ClientPlugin.API
{
	public interface IAction
	{
		string Name { get; }
		bool IsEnabled { get; }
		bool IsSeparator { get; }
		bool HasAction { get; }
		IEnumerable<IAction> ChildActions { get; }
		void PerformAction();
	}

	public interface IMenuAction : IAction
	{
		ImageSource Icon { get; }
		string IconName { get; }
		bool IsDefault { get; }
		bool SupportsCheck { get; }
		bool IsChecked { get; }
	}

	public interface IToolbarAction : IMenuAction
	{
		ToolbarEntryType Type { get; }
		string ToolTip { get; }
	}

	public interface IActionContext
	{
		IParentWindow ParentWindow { get; set; }
		bool Exclusive { get; set; }
		ItemVisibility ItemVisibility { get; set; }
		ISystemItem Parent { get; set; }
		IEnumerable<ISystemItem> SelectedItems { get; set; }
	}

	[Flags]
	public enum ExtActionFeatures { None = 0, AsPreFlow = 1 }

	public interface IExtAction
	{
		ExtActionFeatures Features { get; }
		IExtActionMainFileDataReturn[] PerformFileAction(IParentWindow pwin, IExtActionMainFileData[] files);
	}

	public interface IFSExtension
	{
		Dictionary<string, string> GetMetadata(string folderId);
	}

	public interface IExtActionFileData
	{
		string SourceId { get; }
		string SourceFile { get; }
		string FileName { get; }
	}

	public interface IExtActionMainFileData : IExtActionFileData
	{
		Dictionary<string, string> FieldData { get; }
		IExtActionFileData[] SubFiles { get; }
	}

	public interface IExtActionFileDataReturn
	{
		string SourceId { get; }
		string FileLink { get; }
		string FileId { get; }
	}

	public interface IExtActionMainFileDataReturn : IExtActionFileDataReturn
	{
		IExtActionFileDataReturn[] SubFiles { get; }
	}

	public interface IExtActionFieldInfo
	{
		string FieldName { get; }
		string DisplayName { get; }
		ExtActionDataType Type { get; }
	}
}
