/*
 * Fixed mail server entry built from server settings: always valid, read-only and unchanged, with
 * details hidden and adding or removing blocked.
 */
using MelnoTec.Common;
using System;

namespace TorroNix.Config
{
    internal class SmtpPreset : MailServerSettings
    {
        public SmtpPreset(MailSettingsModel parent, string displayName, string name) : base(parent, name, fromServer: true)
        {
            // A blank display name is replaced by one from CreateDisplayName.
            DisplayName = !String.IsNullOrWhiteSpace(displayName) ? displayName : CreateDisplayName();
        }

        public override bool IsValid => true;

        public override bool ShowServerDetails => false;

        public override bool IsReadOnly => true;

        public override bool AllowAdd => false;

        public override bool AllowRemove => false;

        protected override string DefaultDisplayName => tr._("Intern");

        protected override bool CompareState()
        {
            return true;
        }
    }
}
