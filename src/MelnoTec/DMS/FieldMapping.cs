/*
 * Represents one bindable entry that maps an action field either to a mail field or to literal
 * text. The constructor fills the entry from previously saved field data. A value wrapped in
 * braces that names a known mail field selects that field, and anything else becomes literal text
 * under the "[Text]" marker. Setting Field also raises a change notification for IsText, so bound
 * views refresh both together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MelnoTec.DMS.ClientPlugin.API;
using DevExpress.Mvvm;
using MelnoTec.DMS.ClientPlugin.Base;
using TorroNix.Models;

namespace MelnoTec.DMS
{
    public class FieldMapping : BindableClass
    {
        /// <summary>
        /// fieldData is looked up by the action field's FieldName. If it has no entry for that
        /// name, the mapping stays cleared.
        /// </summary>
        internal FieldMapping(IExtActionFieldInfo fi, IDictionary<string, string> fieldData, IEnumerable<OfficeField> mailFields)
        {
            ClearTextCommand = new DelegateCommand(PerformClearText);
            FieldInfo = fi;

            // Clearing first gives Text an empty string and Field null. That is the state left in
            // place when fieldData has no matching key.
            PerformClearText();

            if (fieldData.ContainsKey(fi.FieldName))
            {
                string value = fieldData[fi.FieldName];

                try
                {
                    // "{Subject}" with a mail field named Subject sets Field to "Subject". "{}"
                    // fails the length test, and "{Unknown}" finds no mail field. Both of those
                    // become literal text, with Field set to "[Text]".
                    if ((value.Length > 2) && 
                        value.StartsWith("{") && 
                        value.EndsWith("}") && 
                        mailFields.Any((a) => { return a.FieldName == value.Substring(1, value.Length - 2); }))
                    {
                        Field = value.Substring(1, value.Length - 2);
                    }
                    else
                    {
                        Field = "[Text]";
                        Text = value;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Also bound to ClearTextCommand, so the command and the constructor share the same reset.
        /// </summary>
        internal void PerformClearText()
        {
            Text = String.Empty;
            Field = null;
        }

        public IExtActionFieldInfo FieldInfo { get; set; }

        public DelegateCommand ClearTextCommand { get; set; }

        public string Text
        {
            get { return GetProperty(() => Text); }
            set { SetProperty(() => Text, value); }
        }

        public bool IsText
        {
            // Reports true only for the exact "[Text]" marker that the constructor assigns for
            // literal values.
            get { return Field == "[Text]"; }
        }

        public string Field
        {
            get { return GetProperty(() => Field); }
            set
            {
                // SetProperty returns true only when the value actually changed. Assigning the
                // same Field again therefore raises no IsText notification.
                if(SetProperty(() => Field, value))
                {
                    RaisePropertyChanged("IsText");
                }
            }
        }
    }
}
