/*
 * Phone-control settings node. Seven model values are bound to the Phone group of ConfigManager,
 * and the node also offers the phone line names for the view to choose from. The PhoneConfig view
 * binds directly to this item.
 */
using System.Windows.Controls;
using TorroNix.Config.Views;
using MelnoTec.Common;
using DevExpress.Mvvm.POCO;

namespace TorroNix.Config
{
	internal class LocalConfigPhoneItem : ModelValuesItem
	{
		/// <summary>
		/// Each value starts from the matching Phone setting, and all of them exist before
		/// InitModelValues runs in the constructor.
		/// </summary>
		public ModelValue<bool> Enabled { get; } = new ModelValue<bool>(ConfigManager.Instance.Phone.Enabled);
		public ModelValue<string> Line { get; } = new ModelValue<string>(ConfigManager.Instance.Phone.Line);
		public ModelValue<string> ExtPrefix { get; } = new ModelValue<string>(ConfigManager.Instance.Phone.ExtPrefix);
		public ModelValue<string> CountryCode { get; } = new ModelValue<string>(ConfigManager.Instance.Phone.CountryCode);
		public ModelValue<string> AreaCode { get; } = new ModelValue<string>(ConfigManager.Instance.Phone.AreaCode);
        public ModelValue<string> IntPhonePrefix { get; } = new ModelValue<string>(ConfigManager.Instance.Phone.IntPhonePrefix);
        public ModelValue<bool> ShowNotifications { get; } = new ModelValue<bool>(ConfigManager.Instance.Phone.ShowNotifications);


        public string[] LineNames { get; }


        public LocalConfigPhoneItem(ConfigTreeItemBase parent)
			:base(parent, "PhoneConfig", tr._("Telefonsteuerung"))
		{
			IconName = "phone_16x16.png";
			// Line names are read once here, so lines that appear later show up only in a newly
			// created node.
			LineNames = PhoneManager.Instance.GetLineNames();

			InitModelValues();
		}

		public override System.Windows.FrameworkElement EditControl => new PhoneConfig() { DataContext = this };

		public override int SortIndex => 130;
	}
}
