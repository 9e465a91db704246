/*
 * Lists the states a notification can be in, with NotShown fixed at 0 as the default value.
 */
namespace TorroNix.Notifications
{
    internal enum NotificationState
    {
        NotShown = 0,
        Active,
        Postponed,
        Discarded
    }
}
