/*
 * Chooses the item template for credential entities. USER entities get UserDataTemplate and GROUP
 * entities get GroupDataTemplate, both taken from a UserManagementResources dictionary created on
 * first use.
 */
#region References

using System.Windows;
using System.Windows.Controls;

#endregion

namespace TorroNix.Config.Views
{
    /// <summary>
    /// TemplateSelector, finds correct DataTemplate fitting to CredentialObjectType of the AuthEntityModelBaseinstance
    /// </summary>
    internal class UserManagementTemplateSelector:DataTemplateSelector
    {
        #region Static Members

		/// <summary>
		/// ThreadStatic gives each thread its own dictionary, created lazily on that thread's first
		/// SelectTemplate call, so no dictionary is shared across threads.
		/// </summary>
		[System.ThreadStatic]
        private static ResourceDictionary s_ResourceDictionary;

        #endregion

        /// <summary>
        /// Initializes the class
        /// </summary>
        public UserManagementTemplateSelector()
        {

        }

        /// <summary>
        /// Select the defined item template
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (s_ResourceDictionary == null)
            {
                s_ResourceDictionary = new UserManagementResources();
            }

            if (item is AuthEntityModelBase entity)
            {
                if(entity.CredObjectType == MelnoTec.DMS.ClientPlugin.API.Credentials.CredentialObjectType.USER)
                {
                    return s_ResourceDictionary[@"UserDataTemplate"] as DataTemplate;
                }

                if(entity.CredObjectType == MelnoTec.DMS.ClientPlugin.API.Credentials.CredentialObjectType.GROUP)
                {
                    return s_ResourceDictionary[@"GroupDataTemplate"] as DataTemplate;
                }
            }

            // Non-entity items and entities of any other type yield null, as does a key whose
            // resource is not a DataTemplate.
            return null;
        }     
    }
}
