/*
 * Single-slot wrapper for an Action<T1, T2, T3>. += stores a handler in a new instance and
 * discards any earlier one, and -= with the stored handler returns null. The operators never
 * modify an existing instance, so a reference kept elsewhere goes on calling the handler it held.
 * A variable that is null, or was cleared by -=, must not be invoked directly.
 */
namespace TorroNix
{
    using System;

    /// <summary>
    /// Ein spezieller Action-Delegat, der im Gegensatz zum Multicast-Delegaten nur eine Referenz hält, aber über einen komfortablen Operator + verfügt.
    /// </summary>
    /// <typeparam name="T1">Type of the first parameter</typeparam>
    /// <typeparam name="T2">Type of the second parameter</typeparam>
    /// <typeparam name="T3">Type of the third parameter</typeparam>
    class SingleCastAction<T1, T2, T3> : SingleCastBase<Action<T1, T2, T3>>
    {
        #region Methods

        /// <summary>
        /// Ruft den Delegaten auf
        /// </summary>
        /// <param name="v1">Erstes Argument</param>
        /// <param name="v2">Zweites Argument</param>
        /// <param name="v3">Drittes Argument</param>
        public void Invoke(T1 v1, T2 v2, T3 v3)
        {
            // Forwards all three arguments. It is silent when no delegate is stored.
            this.Delegate?.Invoke(v1, v2, v3);
        }

        /// <summary>
        /// Fügt einen neuen Delegate ein
        /// </summary>
        /// <param name="src">Bisheriger SingleCastAction</param>
        /// <param name="value">einzufügender Delegat</param>
        /// <returns>die veränderte Instanz</returns>
        public static SingleCastAction<T1, T2, T3> operator +(SingleCastAction<T1, T2, T3> src, Action<T1, T2, T3> value)
        {
            // Example: a += h1; a += h2 leaves a holding only h2, and the instance that held h1 is
            // left unchanged.
            return SingleCastBase<Action<T1, T2, T3>>.Add<SingleCastAction<T1, T2, T3>>(src, value);
        }

        /// <summary>
        /// Entfernt einen Delegate
        /// </summary>
        /// <param name="src">Bisheriger SingleCastAction</param>
        /// <param name="value">einzufügender Delegat</param>
        /// <returns>die veränderte Instanz</returns>
        public static SingleCastAction<T1, T2, T3> operator -(SingleCastAction<T1, T2, T3> src, Action<T1, T2, T3> value)
        {
            // Only the stored delegate can be removed. Any other value leaves the instance as it
            // is.
            return SingleCastBase<Action<T1, T2, T3>>.Remove<SingleCastAction<T1, T2, T3>>(src, value);
        }
        #endregion
    }
}
