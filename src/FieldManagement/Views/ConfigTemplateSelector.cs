/*
 * Chooses the data template for each configuration view model by its runtime type. Each template
 * is looked up by key in a FieldManagementTemplates resource dictionary, and any other item gets
 * null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TorroNix.FieldManagement.Models;

namespace TorroNix.FieldManagement.Views
{
	class ConfigTemplateSelector : DataTemplateSelector
	{
		/// <summary>
		/// Each thread builds its own dictionary on first use and reuses it afterwards, because WPF
		/// resources are bound to the thread that created them.
		/// </summary>
		[ThreadStatic]
		private static ResourceDictionary s_Dictionary;

		public ConfigTemplateSelector()
		{
		}

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			if (s_Dictionary == null)
			{
				s_Dictionary = new FieldManagementTemplates();
			}

			if (item is MetaDataLineConfiguration)
			{
				return s_Dictionary["TemplateLine"] as DataTemplate;
			}
			if (item is MetaDataTableConfiguration)
			{
				return s_Dictionary["TemplateTable"] as DataTemplate;
			}
			if (item is MetaDataYesNoConfiguration)
			{
				return s_Dictionary["TemplateYesNo"] as DataTemplate;
			}
			if (item is MetaDataSelectionConfiguration)
			{
				return s_Dictionary["TemplateSelection"] as DataTemplate;
			}
			return null;
		}
	}
}
