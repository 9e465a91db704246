/*
 * View model for configuring a single-line text field. The field is limited either by an input
 * mask or by a maximum length. The constructor parses a stored string of the form mask|length and
 * records the parsed values for change detection. GetConfig writes the active option back in the
 * same form. UseMask decides which of the two editors is enabled. A help window for the mask
 * syntax is shared by all instances and opened on demand.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using System;
using System.Globalization;
using MelnoTec.Common.WPF;
using MelnoTec.Common;
using TorroNix.Views;
using TorroNix.Models;
using MelnoTec.SME.GUI.Views;
using MelnoTec.SME.GUI.Models;
using System.Xml.Serialization;
using MelnoTec.DMS.ClientPlugin.API;
using System.Windows;

namespace TorroNix.FieldManagement.Models
{
    internal class MetaDataLineConfiguration : ViewModelBase, IConfigModel
    {
        //------------------------------------------------------------------------------------------------------------------------

        private IParentWindow m_ParentWindow;
        /// <summary>
        /// These are the parsed starting values. HasChanges compares against them.
        /// </summary>
        private string m_InitialMask;
        private int m_InitialLength;

        private readonly int DefaultLength = 10;
        /// <summary>
        /// The field is static so that all instances share one help window. The window's Closed
        /// handler sets it back to null.
        /// </summary>
        private static ShowHtml s_HelpDialog;

        //------------------------------------------------------------------------------------------------------------------------

        public MetaDataLineConfiguration(IParentWindow parentWindow, bool isReadOnly, string config)
        {
            IsReadOnly = isReadOnly;

            m_ParentWindow = parentWindow;
            Mask = null;
            Length = DefaultLength;

            if (!string.IsNullOrEmpty(config))
            {
                // LastIndexOf lets the mask itself contain '|', because only the text after the
                // final separator is read as the length. For example, "|25" gives an empty mask
                // and length 25, and "A|B|" gives mask "A|B". A config with no '|' at all is
                // ignored, and the defaults stay.
                int pos = config.LastIndexOf('|');
                if (pos >= 0)
                {
                    if (pos > 0)
                    {
                        Mask = config.Substring(0, pos);
                    }
                    if (pos < config.Length - 1)
                    {
                        // length

                        if (Int32.TryParse(config.Substring(pos + 1), out int length))
                        {
                            // A length that cannot be parsed leaves the default of 10.
                            Length = length;
                        }
                    }
                }
            }

            // An empty mask means length mode. A mask means mask mode, and Length is set to 0,
            // which discards any stored length. For example, "##|12" ends up with Mask "##" and
            // Length 0.
            if (string.IsNullOrEmpty(Mask))
            {
                UseMask = false;
                // Null is replaced with an empty string so that HasChanges compares against ""
                // rather than null.
                Mask = string.Empty;
            }
            else
            {
                UseMask = true;
                Length = 0;
            }

            m_InitialMask = Mask;
            m_InitialLength = Length;
        }

        //------------------------------------------------------------------------------------------------------------------------

        public IHelperService HelperService
        {
            get
            {
                return this.GetService<IHelperService>();
            }
        }

        public string Mask
        {
            get { return GetValue<string>(); }
            set { SetValue<string>(value); }
        }

        public int Length
        {
            get { return GetValue<int>(); }
            set { SetValue<int>(value); }
        }

        public bool UseMask
        {
            get { return GetValue<bool>(); }
            set
            {
                SetValue<bool>(value);
                // Setting UseMask keeps the two editors mutually exclusive.
                EnableMask = value;
                EnableLength = !value;
            }
        }

        public bool IsReadOnly
        {
            get { return GetValue<bool>(); }
            set { SetValue<bool>(value); }
        }

        public bool EnableMask
        {
            // Read-only mode disables this editor whatever the stored flag is. EnableLength below
            // follows the same rule.
            get { return GetValue<bool>() && !IsReadOnly; }
            set { SetValue<bool>(value); }
        }

        public bool EnableLength
        {
            get { return GetValue<bool>() && !IsReadOnly; }
            set { SetValue<bool>(value); }
        }

        public int MaxLength
        {
            get
            {
                // The limit depends only on read-only state: 256 when read-only, 128 otherwise.
                if (IsReadOnly)
                {
                    return 256;
                }
                else
                {
                    return 128;
                }
            }
        }

        public bool ShowMaskError
        {
            get { return GetValue<bool>(); }
            set { SetValue<bool>(value); }
        }

        public CultureInfo CurrentCulture
        {
            get { return TranslationManager.CurrentCulture; }
        }

        public bool IsValid
        {
            get
            {
                // Mask mode needs a non-empty mask. Length mode needs a positive length, so 0 or a
                // negative value is invalid.
                if (UseMask)
                {
                    return !string.IsNullOrEmpty(Mask);
                }
                else
                {
                    return Length > 0;
                }
            }
        }

        public bool HasChanges
        {
            get
            {
                // Only the value of the currently active mode is compared with its starting value.
                // An edit to the inactive value has no effect here.
                if (UseMask)
                {
                    return Mask != m_InitialMask;
                }
                else
                {
                    return Length != m_InitialLength;
                }
            }
        }

        public int DefaultHeight
        {
            get
            {
                return 120;
            }
        }

        //------------------------------------------------------------------------------------------------------------------------

        public string GetConfig()
        {
            // The separator is always written so that the constructor can parse the string back.
            // For example, mask "##" gives "##|", and length 20 gives "|20".
            if (UseMask)
            {
                return Mask + "|";
            }
            else
            {
                return "|" + Length.ToString();
            }
        }

        //------------------------------------------------------------------------------------------------------------------------

        [Command]
        public void ShowHelp()
        {
            // A window is built only when none is open. Otherwise the existing window is restored
            // and brought to the front.
            if (s_HelpDialog == null)
            {
                s_HelpDialog = new ShowHtml()
                {
                    Title = tr._("Help"),
                    HTMLResourceName = "Metadata_Mask_Help.html",
                    Height = 680
                };

                // If no IHelperService is available, the owner is set to null.
                s_HelpDialog.Owner = HelperService?.CurrentWindow;
                s_HelpDialog.Show();
                // Clearing the static reference on close makes the next request build a new
                // window.
                s_HelpDialog.Closed += helpDialog_Closed;
            }

            if (s_HelpDialog.WindowState == WindowState.Minimized)
            {
                s_HelpDialog.WindowState = WindowState.Normal;
            }
            s_HelpDialog.Activate();
        }


        private void helpDialog_Closed(object sender, EventArgs e)
        {
            s_HelpDialog = null;
        }

        /// <summary>
        /// Help is available only while the mask editor is enabled, which also requires the model
        /// not to be read-only.
        /// </summary>
        public bool CanShowHelp()
        {
            return EnableMask;
        }
    }

}
