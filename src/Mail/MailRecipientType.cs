/*
 * Classifies a mail recipient as a To, CC or BCC address, numbered 0 to 2.
 */
using System.Windows;

namespace TorroNix.Mail
{
    internal enum MailRecipientType
    {
        To = 0,
        CC = 1,
        BCC = 2,
    }
}
