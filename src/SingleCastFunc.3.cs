/*
 * Single-slot wrapper for a Func<T1, T2, R>. Assigning with += replaces the stored function in a
 * new instance, and adding null keeps the current one. -= with the stored function returns null,
 * and with a different one changes nothing. Invoke answers default(R) on an instance without a
 * function, but a null variable has to be checked by the caller.
 */
namespace TorroNix
{
    using System;

    /// <summary>
    /// Ein spezieller Func-Delegat, der im Gegensatz zum Multicast-Delegaten nur eine Referenz hält, aber über einen komfortablen Operator + verfügt.
    /// </summary>
    /// <typeparam name="T1">Type of the first parameter</typeparam>
    /// <typeparam name="T2">Type of the second parameter</typeparam>
    /// <typeparam name="R">Rückgabetyp</typeparam>
    class SingleCastFunc<T1, T2, R> : SingleCastBase<Func<T1, T2, R>>
    {
        #region Methods

        /// <summary>
        /// Ruft den Delegaten auf
        /// </summary>
        /// <param name="v1">Erstes Argument</param>
        /// <param name="v2">Zweites Argument</param>
        /// <returns>Gibt das Ergebnis zurück</returns>
        public R Invoke(T1 v1, T2 v2)
        {
            // No stored function means default(R): 0 for int, false for bool, null for references.
            if (this.Delegate == null)
            {
                return default(R);
            }

            // The single stored function decides the result.
            return this.Delegate(v1, v2);
        }

        /// <summary>
        /// Fügt einen neuen Delegate ein
        /// </summary>
        /// <param name="src">Bisheriger SingleCastFunc</param>
        /// <param name="value">einzufügender Delegat</param>
        /// <returns>die veränderte Instanz</returns>
        public static SingleCastFunc<T1, T2, R> operator +(SingleCastFunc<T1, T2, R> src, Func<T1, T2, R> value)
        {
            // After f += g1 and f += g2, Invoke returns g2's result only.
            return Add<SingleCastFunc<T1, T2, R>>(src, value);
        }

        /// <summary>
        /// Entfernt einen Delegate
        /// </summary>
        /// <param name="src">Bisheriger SingleCastFunc</param>
        /// <param name="value">einzufügender Delegat</param>
        /// <returns>die veränderte Instanz</returns>
        public static SingleCastFunc<T1, T2, R> operator -(SingleCastFunc<T1, T2, R> src, Func<T1, T2, R> value)
        {
            // Removing a function that is not stored leaves the instance as it is.
            return SingleCastBase<Func<T1, T2, R>>.Remove<SingleCastFunc<T1, T2, R>>(src, value);
        }
        #endregion
    }
}
