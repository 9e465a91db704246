/*
 * Single-slot wrapper for a plain EventHandler. A new subscription through += replaces the old
 * subscriber instead of adding to it. -= with the current subscriber yields null, and with
 * anything else returns the same instance. The variable itself can be null, so raising the event
 * goes through a check on it.
 */
namespace TorroNix
{
    using System;

    /// <summary>
    /// Ein spezieller Event-Delegat, der im Gegensatz zum Multicast-Delegaten nur eine Referenz hält, aber über einen komfortablen Operator + verfügt.
    /// </summary>
    class SingleCastEvent : SingleCastBase<EventHandler>
    {
        #region Methods

        /// <summary>
        /// Ruft den Delegaten auf
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="args">EventArgs</param>
        public void Invoke(object sender, EventArgs args)
        {
            // Calls the single subscriber with sender and args. When none is stored, nothing
            // happens.
            this.Delegate?.Invoke(sender, args);
        }

        /// <summary>
        /// Fügt einen neuen Delegate ein
        /// </summary>
        /// <param name="src">Bisheriger SingleCastEvent</param>
        /// <param name="value">einzufügender Delegat</param>
        /// <returns>die erzeugte Instanz</returns>
        public static SingleCastEvent operator +(SingleCastEvent src, EventHandler value)
        {
            // Returns a fresh instance that holds only value. Adding null keeps src.
            return Add<SingleCastEvent>(src, value);
        }

        /// <summary>
        /// Entfernt einen Delegate
        /// </summary>
        /// <param name="src">Bisheriger SingleCastEvent</param>
        /// <param name="value">zu entfernender Delegat</param>
        /// <returns>die erzeugte Instanz</returns>
        public static SingleCastEvent operator -(SingleCastEvent src, EventHandler value)
        {
            // An equal handler clears the variable to null.
            return SingleCastBase<EventHandler>.Remove<SingleCastEvent>(src, value);
        }

        #endregion
    }
}
