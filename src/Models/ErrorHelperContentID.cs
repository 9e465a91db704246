// Error codes (Message.Error) whose message tells the user what to do.
namespace TorroNix.Models
{
    internal static class ErrorHelperContentID
    {
        public const int CLOSE_MAIL_BEFORE_SEND_LOGFILES = 130;
    }
}
