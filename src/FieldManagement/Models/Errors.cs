// Error codes (Message.Error) of the field management.
namespace TorroNix.FieldManagement.Models
{
    internal static class Errors
    {
        public const int OperationFailed = 110;
        public const int DeleteFailed = 111;
    }
}
