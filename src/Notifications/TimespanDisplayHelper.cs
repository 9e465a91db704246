/*
 * Holds a duration and a display text taken from its largest nonzero unit, rebuilt whenever the
 * duration changes.
 */
using System;
using DevExpress.Mvvm;
using MelnoTec.Common;

namespace TorroNix.Notifications
{
    class TimespanDisplayHelper : BindableBase
    {
        #region Constructor
        public TimespanDisplayHelper(TimeSpan time, bool withSeconds = true)
        {
            // Set before Time because UpdateText reads it.
            m_withSeconds = withSeconds;
            Time = time;
        }
        #endregion

        #region Properties
        public TimeSpan Time { get => GetProperty(() => Time); private set { if (SetProperty(() => Time, value)) UpdateText(); } }
        void UpdateText()
        {
            // Only the largest unit counts: 1 h 30 min gives the hours text with 1. 14 days, a
            // multiple of 7, gives the weeks text with 2, while 3 days gives the days text.
            if (Time.Days > 0)
            {
                if (Time.Days % 7 == 0)
                    Text = tr.P_("Notifications", "7 days|{0} weeks", Time.Days / 7, Time.Days / 7);
                else
                    Text = tr.P_("Notifications", "1 day|{0} days", Time.Days, Time.Days);
            }
            else
            {
                if (Time.Hours > 0)
                    Text = tr.P_("Notifications", "1 hour|{0} hours", Time.Hours, Time.Hours);
                else
                {
                    if (Time.Minutes > 0)
                        Text = tr.P_("Notifications", "1 minute|{0} minutes", Time.Minutes, Time.Minutes);
                    else
                    {
                        // Under a minute, the seconds text is used unless seconds are turned off,
                        // in which case the fixed one-minute text is used.
                        if (m_withSeconds)
                            Text = tr.P_("Notifications", "{0} second|{0} seconds", Time.Seconds, Time.Seconds);
                        else
                            Text = tr.@_("1 minute");

                    }
                }
            }
        }
        public string Text { get => GetProperty(() => Text); private set => SetProperty(() => Text, value); }
        #endregion

        #region Private

        private bool m_withSeconds;
        #endregion
    }
}
