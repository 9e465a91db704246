/*
 * Wrapper for a parameterless Action that holds at most one handler. += replaces whatever was
 * stored before, and -= with the stored handler sets the variable to null. Both operators return
 * instances rather than changing the one passed in.
 */
namespace TorroNix
{
    using System;

    /// <summary>
    /// Ein spezieller Action-Delegat, der im Gegensatz zum Multicast-Delegaten nur eine Referenz hält, aber über einen komfortablen Operator + verfügt.
    /// </summary>
    class SingleCastAction : SingleCastBase<Action>
    {
        #region Methods

        /// <summary>
        /// Ruft den Delegaten auf
        /// </summary>
        public void Invoke()
        {
            // Does nothing when no delegate is stored. A variable that is still null, or was
            // cleared by -=, must be checked before this is called on it.
            this.Delegate?.Invoke();
        }

        /// <summary>
        /// Fügt einen neuen Delegate ein
        /// </summary>
        /// <param name="src">Bisheriger SingleCastAction</param>
        /// <param name="value">einzufügender Delegat</param>
        /// <returns>die veränderte Instanz</returns>
        public static SingleCastAction operator +(SingleCastAction src, Action value)
        {
            return SingleCastBase<Action>.Add<SingleCastAction>(src, value);
        }

        /// <summary>
        /// Entfernt einen Delegate
        /// </summary>
        /// <param name="src">Bisheriger SingleCastAction</param>
        /// <param name="value">einzufügender Delegat</param>
        /// <returns>die veränderte Instanz</returns>
        public static SingleCastAction operator -(SingleCastAction src, Action value)
        {
            return SingleCastBase<Action>.Remove<SingleCastAction>(src, value);
        }
        #endregion
    }
}
