/*
 * Pairs an authentication entity with a display name fixed at construction, while Description and
 * CredObjectType are read live from the entity.
 */
using System;

using MelnoTec.DMS.ClientPlugin.API.Credentials;

namespace TorroNix.Config
{
    internal class AuthEntityWrapper
    {
        public AuthEntityWrapper(AuthEntityModelBase entity)
        {
            this.AuthEntity = entity;

            var displayName = m_conv.Convert(entity, typeof(string), null, null) as string;
            // The converter result is used only when it is a non-empty string; otherwise the
            // entity's Name at this moment is used, and later renames do not change DisplayName.
            this.DisplayName = !string.IsNullOrEmpty(displayName) ? displayName : entity.Name;
        }

        private static AuthEntityDisplayConverter m_conv = new AuthEntityDisplayConverter();

        public string DisplayName { get; }

        public AuthEntityModelBase AuthEntity { get; }

        public string Description => AuthEntity.Description;

        public CredentialObjectType CredObjectType => AuthEntity.CredObjectType;
    }
}
