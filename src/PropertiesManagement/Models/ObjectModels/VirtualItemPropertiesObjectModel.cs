using System;
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.SME.GUI.Progress;

namespace TorroNix.PropertiesManagement.Models.ObjectModels;

/// <inheritdoc />
/// <summary>
/// Temporary workaround to avoid refactoring PropertiesManagementViewModel
/// Can be provided STANDARD or MANDATORY items
/// </summary>
internal class VirtualItemPropertiesObjectModel : PropertiesObjectModelBase
{
	#region Fields & Properties

	private readonly string _name;
	private readonly string _type;

	public override string Name => this._name;

	public override string Type => this._type;

	#endregion

	public VirtualItemPropertiesObjectModel(VirtualFolderItem item)
		: base(item)
	{
		this._name = item.Name;
		this._type = tr._("Jelly-DMS-VirtualFolder");
	}

	/// <summary>
	/// Virtual folders hold no stored data, so there is nothing to reload.
	/// </summary>
	public override void Reload()
	{
		// do nothing
	}

	/// <summary>
	/// Nothing is persisted for a virtual folder, so saving has no effect.
	/// </summary>
	public override void SaveChanges(IProgressParentWindow pgWin)
	{
		// do nothing
	}
}
