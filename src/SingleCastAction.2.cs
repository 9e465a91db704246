/*
 * Holds at most one Action<T1> and offers + and - so it can be used like an event field. Unlike a
 * multicast delegate, a second + replaces the stored handler instead of adding to it. Neither
 * operator changes an instance: each returns a new instance, the unchanged one, or null.
 */
namespace TorroNix
{
    using System;

    /// <summary>
    /// Ein spezieller Action-Delegat, der im Gegensatz zum Multicast-Delegaten nur eine Referenz hält, aber über einen komfortablen Operator + verfügt.
    /// </summary>
    /// <typeparam name="T1">Type of the first parameter</typeparam>
    class SingleCastAction<T1> : SingleCastBase<Action<T1>>
    {
        #region Methods

        /// <summary>
        /// Ruft den Delegaten auf
        /// </summary>
        /// <param name="v1">Erstes Argument</param>
        public void Invoke(T1 v1)
        {
            // Does nothing when the instance holds no delegate.
            this.Delegate?.Invoke(v1);
        }

        /// <summary>
        /// Fügt einen neuen Delegate ein
        /// </summary>
        /// <param name="src">Bisheriger SingleCastAction</param>
        /// <param name="value">einzufügender Delegat</param>
        /// <returns>die veränderte Instanz</returns>
        public static SingleCastAction<T1> operator +(SingleCastAction<T1> src, Action<T1> value)
        {
            // After a += h1 and then a += h2, only h2 runs on Invoke.
            return SingleCastBase<Action<T1>>.Add<SingleCastAction<T1>>(src, value);
        }

        /// <summary>
        /// Entfernt einen Delegate
        /// </summary>
        /// <param name="src">Bisheriger SingleCastAction</param>
        /// <param name="value">einzufügender Delegat</param>
        /// <returns>die veränderte Instanz</returns>
        public static SingleCastAction<T1> operator -(SingleCastAction<T1> src, Action<T1> value)
        {
            // Returns null when value is the stored delegate, so the variable has to be checked
            // before Invoke is called on it.
            return SingleCastBase<Action<T1>>.Remove<SingleCastAction<T1>>(src, value);
        }
        #endregion
    }
}
