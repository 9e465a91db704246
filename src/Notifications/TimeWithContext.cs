/*
 * Pairs one postpone duration with the DisplayNotification it applies to. Both are fixed at
 * construction because their setters are private.
 */
using TorroNix.Models;

namespace TorroNix.Notifications
{
    class TimeWithContext : BindableClass
    {
        #region Constructors
        public TimeWithContext(TimespanDisplayHelper time, DisplayNotification model)
        {
            Time = time;
            Model = model;
        }
        #endregion

        #region Properties
        public TimespanDisplayHelper Time { get => GetProperty(() => Time); private set => SetProperty(() => Time, value); }
        public DisplayNotification Model { get => GetProperty(() => Model); private set => SetProperty(() => Model, value); }
        #endregion
    }
}
