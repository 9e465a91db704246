/*
 * Supplies the mail and document fields that can be mapped, each pairing an internal field name
 * with a display name taken from tr._. It also provides a comparer on display name that tolerates
 * nulls. The mail list grows with the version argument, while the document list ignores it. Each
 * call builds a new list, so callers may reorder or change the result without affecting later
 * calls.
 */
using System.Collections.Generic;

using MelnoTec.Common;

namespace MelnoTec.DMS
{
    public class OfficeField
    {
        /// <summary>Metadata fields filled by default when a mail is filed (version note/date, delivery date/time, blind copy).</summary>
        internal const string MAPPING_VERSIONSDATUM = "versionsdatum", MAPPING_VERSIONSHINWEIS = "versionshinweis",
            MAPPING_EMF_DELIVERY_DATE = "emf zustelldatum", MAPPING_EMF_DELIVERY_TIME = "emf zustellzeit", MAPPING_EMF_BCC = "emf bcc";

        /// <summary>Item id of the "no folder" choice; field name of the attachment name (not offered for mapping).</summary>
        internal const string FIELD_VALUE_NAME_NO_FOLDER = "nofolder", FIELD_VALUE_NAME_ATTACHMENT_NAME = "A_ATTACHMENT_NAME";

        public OfficeField() { }
        public string FieldName { get; set; }
        public string DisplayName { get; set; }

        /// <summary>
        /// With version 0 or below, this returns 25 fields. With version 1 or above, it returns 31,
        /// because six more are inserted just before A_SMTP_USERDEFINED9, which stays the final
        /// entry in both cases.
        /// </summary>
        internal static IEnumerable<OfficeField> GetMailFieldList(int version)
        {
            // The display names are produced by tr._ on every call rather than cached, so each
            // list reflects what tr._ returns at call time.
            List<OfficeField> tmp = new List<OfficeField>();
            tmp.Add(new OfficeField() { FieldName = "A_EMAIL_NR", DisplayName = tr._("Identifier") });
            tmp.Add(new OfficeField() { FieldName = "A_TITEL", DisplayName = tr._("subject") });
            tmp.Add(new OfficeField() { FieldName = "A_KORRESPTEXT", DisplayName = tr._("Salutation") });

            tmp.Add(new OfficeField() { FieldName = "A_KORRESPEMPFAENGERTEXT", DisplayName = tr._("SalutationRecipient Message") });
            tmp.Add(new OfficeField() { FieldName = "A_KORRESPABSENDERTEXT", DisplayName = tr._("Leave Salutation SenderText") });
            tmp.Add(new OfficeField() { FieldName = "A_KORRESPSENDERTEXT", DisplayName = tr._("Salutation Sender Text") });
            tmp.Add(new OfficeField() { FieldName = "A_KORRESPEMPFTEXT", DisplayName = tr._("Closing Remark Receiver Text") });

            tmp.Add(new OfficeField() { FieldName = "A_Sender_Name", DisplayName = tr._("SenderName") });
            tmp.Add(new OfficeField() { FieldName = "A_PARTNER_NAME1", DisplayName = tr._("PartnerName1") });
            tmp.Add(new OfficeField() { FieldName = "A_PARTNER_NAME2", DisplayName = tr._("PartnerName2") });
            tmp.Add(new OfficeField() { FieldName = "A_PARTNER_NAME3", DisplayName = tr._("Number 3 Name") });
            tmp.Add(new OfficeField() { FieldName = "A_PARTNER_MATCHCODE", DisplayName = tr._("PartnerMatchCodeRecipient") });
            tmp.Add(new OfficeField() { FieldName = "A_PARTNER_NUMBER", DisplayName = tr._("PartnerNumberRecipient") });

            tmp.Add(new OfficeField() { FieldName = "A_REGARDING", DisplayName = tr._("concerning") });
            tmp.Add(new OfficeField() { FieldName = "A_DEPARTMENT_NAME", DisplayName = tr._("DepartmentNameSender") });
            tmp.Add(new OfficeField() { FieldName = "A_PHONE_NUMBER", DisplayName = tr._("TelephoneNumberPerson") });
            tmp.Add(new OfficeField() { FieldName = "A_FAX_NUMBER", DisplayName = tr._("FaxNumberPerson") });
            tmp.Add(new OfficeField() { FieldName = "A_MOBILE_PHONE_NUMBER", DisplayName = tr._("MobileTelephoneNumberPerson") });
            tmp.Add(new OfficeField() { FieldName = "A_SMTP_USERDEFINED1", DisplayName = tr._("Customer code") });
            tmp.Add(new OfficeField() { FieldName = "A_SMTP_USERDEFINED2", DisplayName = tr._("Sign") });

            tmp.Add(new OfficeField() { FieldName = "A_STREET", DisplayName = tr._("Street") });
            tmp.Add(new OfficeField() { FieldName = "A_ZIP", DisplayName = tr._("PostalityIdentifier") });
            tmp.Add(new OfficeField() { FieldName = "A_CITY", DisplayName = tr._("Place") });    
            tmp.Add(new OfficeField() { FieldName = "A_EMAIL", DisplayName = tr._("Email Address") });

            // These six fields are offered only from version 1 on; any negative version behaves
            // like 0.
            if (version >= 1)
            {
                tmp.Add(new OfficeField() { FieldName = "A_SMTP_USERDEFINED3", DisplayName = tr._("Operation Type Identifier") });
                tmp.Add(new OfficeField() { FieldName = "A_SMTP_USERDEFINED6", DisplayName = tr._("BatchIdentifier") });
                tmp.Add(new OfficeField() { FieldName = "A_SMTP_USERDEFINED7", DisplayName = tr._("Process reference") });
                tmp.Add(new OfficeField() { FieldName = "A_SMTP_USERDEFINED8", DisplayName = tr._("Eroepfr") });
                tmp.Add(new OfficeField() { FieldName = "A_LOGIN_NAME", DisplayName = tr._("Login Name") });
                tmp.Add(new OfficeField() { FieldName = "A_SURNAME", DisplayName = tr._("LastName") });
            }

            // This field is added outside the version check, so it appears for every version.
            tmp.Add(new OfficeField() { FieldName = "A_SMTP_USERDEFINED9", DisplayName = tr._("Processing number") });

            return tmp;
        }

        /// <summary>
        /// Returns the same ten fields whatever version is passed. A_TITEL appears both here and in
        /// the mail list with the same display name.
        /// </summary>
        internal static IEnumerable<OfficeField> GetDocumentFieldList(int version)
        {
            return new List<OfficeField>() {
                new OfficeField() { FieldName = "A_COMMUNICATION_PATH", DisplayName = tr._("Pathway-Index") },
                new OfficeField() { FieldName = "A_DMS_NAME", DisplayName = tr._("File name") },
                new OfficeField() { FieldName = "A_TITEL", DisplayName = tr._("subject") },
                new OfficeField() { FieldName = "A_COMMENT", DisplayName = tr._("Comment") },
                new OfficeField() { FieldName = "A_CREATED_BY", DisplayName = tr._("Created by") },
                new OfficeField() { FieldName = "A_CHANGED_BY", DisplayName = tr._("Changed by") },
                new OfficeField() { FieldName = "A_REL_PERSON_NAME", DisplayName = tr._("Author") },
                new OfficeField() { FieldName = "A_REL_DIFF_PERSON_NAME", DisplayName = tr._("Other address") },
                new OfficeField() { FieldName = "A_DB_ROOT_COMPUTERNAME", DisplayName = tr._("UNC Path") },
                new OfficeField() { FieldName = "A_DOCUMENT_FIELD", DisplayName = tr._("Document field") },
            };
        }

        /// <summary>
        /// The signature fits Comparison&lt;OfficeField&gt;, so the method can be passed to
        /// List.Sort. Null entries sort after all non-null ones: [null, B, A] sorts to [A, B,
        /// null], and two nulls compare equal.
        /// </summary>
        internal static int Compare(OfficeField x, OfficeField y)
        {
            if (x == null && y == null)
                return 0;
            if (x == null)
                return 1;
            if (y == null)
                return -1;

            // string.CompareTo compares under the current culture, so the sort order of display
            // names can differ between cultures.
            return x.DisplayName.CompareTo(y.DisplayName);
        }
    }
}
