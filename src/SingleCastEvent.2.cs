/*
 * Single-slot wrapper for an EventHandler<T>, where T must derive from EventArgs. Subscribing with
 * += replaces the previous subscriber, so at most one handler ever receives the event.
 * Unsubscribing the current handler with -= yields null, and any other handler leaves it in place.
 * The variable is null until the first subscription, so raisers check it before calling Invoke.
 */
namespace TorroNix
{
    using System;

    /// <summary>
    /// Ein spezieller Event-Delegat, der im Gegensatz zum Multicast-Delegaten nur eine Referenz hält, aber über einen komfortablen Operator + verfügt.
    /// </summary>
    /// <typeparam name="T">Type of the event argument</typeparam>
    class SingleCastEvent<T> : SingleCastBase<EventHandler<T>>
        where T : EventArgs
    {
        #region Methods

        /// <summary>
        /// Ruft den Delegaten auf
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="args">Event-Argument.</param>
        public void Invoke(Object sender, T args)
        {
            // Raises the event to the single subscriber, if there is one.
            this.Delegate?.Invoke(sender, args);
        }

        /// <summary>
        /// Fügt einen neuen Delegate ein
        /// </summary>
        /// <param name="src">Bisheriger SingleCastEvent</param>
        /// <param name="value">einzufügender Delegat</param>
        /// <returns>die veränderte Instanz</returns>
        public static SingleCastEvent<T> operator +(SingleCastEvent<T> src, EventHandler<T> value)
        {
            // A null handler keeps the current subscriber. Otherwise the new handler replaces the
            // current one.
            return Add<SingleCastEvent<T>>(src, value);
        }

        /// <summary>
        /// Entfernt einen Delegate
        /// </summary>
        /// <param name="src">Bisheriger SingleCastEvent</param>
        /// <param name="value">zu entfernender Delegat</param>
        /// <returns>die erzeugte Instanz</returns>
        public static SingleCastEvent<T> operator -(SingleCastEvent<T> src, EventHandler<T> value)
        {
            // Returns null only when the handler passed in equals the current one.
            return SingleCastBase<EventHandler<T>>.Remove<SingleCastEvent<T>>(src, value);
        }
        #endregion
    }
}
