/*
 * Collects recipients and attachments, then sends them through whichever mail path matches the
 * system's default client. When Outlook is the default, a new mail item is built through the
 * NetOffice Outlook automation API; otherwise a MAPI-based helper builds the message. In both
 * paths each recipient is routed by type into To, CC or BCC, and attachments are added in the
 * order they were queued. AddRecipient and AddAttachment only queue entries, so they must be
 * called before SendMail. The queues are not cleared after sending, so a second SendMail call
 * sends the same set again.
 */
using MelnoTec.Common;
using System;
using System.Collections.Generic;

namespace TorroNix.Mail
{
    class MailTo
    {
        private class Recipient
        {
            public string Mail;
            public MailRecipientType Type;
        }

        /// <summary>
        /// Read by both branches of SendMail. Duplicates are kept, so an address that is added
        /// twice appears twice.
        /// </summary>
        private List<Recipient> _recipients = new List<Recipient>();

        private class MailAttachment
        {
            public string FileName;
            /// <summary>
            /// Stays null when no display name was given, and both send paths receive it as is.
            /// </summary>
            public string DisplayName;
        }

        private List<MailAttachment> _attachments = new List<MailAttachment>();

        public MailTo()
        {
        }

        /// <summary>
        /// Only records the entry and validates nothing.
        /// </summary>
        public void AddRecipient(string eMail, MailRecipientType type=MailRecipientType.To)
        {
            _recipients.Add(new Recipient() { Mail = eMail, Type = type });
        }

        public void AddAttachment(string fileName, string displayName=null)
        {
            _attachments.Add(new MailAttachment() { FileName = fileName, DisplayName = displayName });
        }

        /// <summary>
        /// Show dialog an outlook window to send the mail.
        /// </summary>
        /// <param name="subject">email subject</param>
        /// <param name="body">email body</param>
        public void SendMail(string subject, string body, bool showDialog=true)
        {
            // The default client decides the whole path: the Outlook automation branch or the MAPI
            // branch.
            if (EMailClientDetection.IsOutlookDefaultMailClient())
            {
                // The using block disposes the automation wrapper once the item has been displayed
                // or sent.
                using (var outlook = new NetOffice.OutlookApi.Application())
                {
                    var mailItem = outlook.CreateItem(NetOffice.OutlookApi.Enums.OlItemType.olMailItem) as NetOffice.OutlookApi.MailItem;
                    mailItem.Subject = subject;
                    // The format is set to HTML before the body is assigned, so the body is taken
                    // as markup. A null body leaves the item's default body in place.
                    mailItem.BodyFormat = NetOffice.OutlookApi.Enums.OlBodyFormat.olFormatHTML;
                    if (body != null)
                        mailItem.HTMLBody = body;

                    foreach (var recipient in _recipients)
                    {
                        // Outlook recipient fields are single strings, so each address is appended
                        // through the private AddRecipient helper. For example, To "a@x" followed
                        // by "b@x" becomes "a@x;b@x".
                        switch (recipient.Type)
                        {
                            // Every type other than CC and BCC falls through to To, which the MAPI
                            // branch mirrors.
                            default:
                                mailItem.To = AddRecipient(mailItem.To, recipient);
                                break;
                            case MailRecipientType.CC:
                                mailItem.CC = AddRecipient(mailItem.CC, recipient);
                                break;
                            case MailRecipientType.BCC:
                                mailItem.BCC = AddRecipient(mailItem.BCC, recipient);
                                break;
                        }
                    }
                    foreach (var attachment in _attachments)
                    {
                        mailItem.Attachments.Add(attachment.FileName, displayName: attachment.DisplayName);
                    }

                    // open dialog
                    if (showDialog)
                        mailItem.Display(false);
                    else
                        mailItem.Send();
                }
            }
            else
            {
                var mail = new MelnoTec.Common.MAPIMailTo();
                foreach (var recipient in _recipients)
                {
                    switch (recipient.Type)
                    {
                        case MailRecipientType.CC:
                            mail.AddRecipientCC(recipient.Mail);
                            break;
                        case MailRecipientType.BCC:
                            mail.AddRecipientBCC(recipient.Mail);
                            break;
                        default:
                            mail.AddRecipientTo(recipient.Mail);
                            break;
                    }
                }
                foreach (var attachment in _attachments)
                {
                    mail.AddAttachment(attachment.FileName, attachment.DisplayName);
                }
                // As in the Outlook branch, showDialog chooses between letting the user edit the
                // message and sending it directly.
                if (showDialog)
                    mail.SendMailPopup(subject, body);
                else
                    mail.SendMailDirect(subject, body);
            }
        }

        /// <summary>
        /// When current is null or empty, the result is just the new address. A null recipient
        /// leaves the list unchanged.
        /// </summary>
        private string AddRecipient(string current, Recipient add)
        {
            if (add == null)
                return current;

            if (string.IsNullOrEmpty(current))
                return add.Mail;
            else
                return $"{current};" + add.Mail;
        }
    }
}
