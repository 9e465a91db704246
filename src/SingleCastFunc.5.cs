/*
 * Single-slot wrapper for a Func<T1, T2, T3, T4, R>. It never combines functions: += yields a new
 * instance that holds only the added function and drops the previous one, while adding null
 * returns the current instance. -= returns null when given the stored function and the unchanged
 * instance otherwise. Because instances are never modified, a copy of the reference taken earlier
 * keeps calling its old function. Invoke returns default(R) when there is nothing to call, but a
 * null variable itself must be checked.
 */
namespace TorroNix
{
    using System;

    /// <summary>
    /// Ein spezieller Func-Delegat, der im Gegensatz zum Multicast-Delegaten nur eine Referenz hält, aber über einen komfortablen Operator + verfügt.
    /// </summary>
    /// <typeparam name="T1">Type of the first parameter</typeparam>
    /// <typeparam name="T2">Type of the second parameter</typeparam>
    /// <typeparam name="T3">Type of the third parameter</typeparam>
    /// <typeparam name="T4">Type of the fourth parameter</typeparam>
    /// <typeparam name="R">Rückgabetyp</typeparam>
    class SingleCastFunc<T1, T2, T3, T4, R> : SingleCastBase<Func<T1, T2, T3, T4, R>>
    {
        #region Methods

        /// <summary>
        /// Ruft den Delegaten auf
        /// </summary>
        /// <param name="v1">Erstes Argument</param>
        /// <param name="v2">Zweites Argument</param>
        /// <param name="v3">Drittes Argument</param>
        /// <param name="v4">Viertes Argument</param>
        /// <returns>Gibt das Ergebnis zurück</returns>
        public R Invoke(T1 v1, T2 v2, T3 v3, T4 v4)
        {
            // Without a function the result is default(R), for example null for string.
            if (this.Delegate == null)
            {
                return default(R);
            }

            // Passes all four arguments and returns exactly what the single function returns.
            return this.Delegate(v1, v2, v3, v4);
        }

        /// <summary>
        /// Fügt einen neuen Delegate ein
        /// </summary>
        /// <param name="src">Bisheriger SingleCastFunc</param>
        /// <param name="value">einzufügender Delegat</param>
        /// <returns>die veränderte Instanz</returns>
        public static SingleCastFunc<T1, T2, T3, T4, R> operator +(SingleCastFunc<T1, T2, T3, T4, R> src, Func<T1, T2, T3, T4, R> value)
        {
            // The resulting instance holds only value. Null leaves src unchanged.
            return Add<SingleCastFunc<T1, T2, T3, T4, R>>(src, value);
        }

        /// <summary>
        /// Entfernt einen Delegate
        /// </summary>
        /// <param name="src">Bisheriger SingleCastFunc</param>
        /// <param name="value">einzufügender Delegat</param>
        /// <returns>die veränderte Instanz</returns>
        public static SingleCastFunc<T1, T2, T3, T4, R> operator -(SingleCastFunc<T1, T2, T3, T4, R> src, Func<T1, T2, T3, T4, R> value)
        {
            // Removing the stored function yields null. Removing any other function returns src.
            return SingleCastBase<Func<T1, T2, T3, T4, R>>.Remove<SingleCastFunc<T1, T2, T3, T4, R>>(src, value);
        }
        #endregion
    }
}
