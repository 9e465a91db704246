/*
 * Single-slot wrapper for a Func<T1, R>. += installs a function in a new instance and discards any
 * earlier one, so only one result is ever produced, unlike a multicast Func whose last handler
 * wins. -= with the stored function yields null. The operators never modify existing instances,
 * and callers must check the variable for null before invoking it.
 */
namespace TorroNix
{
    using System;

    /// <summary>
    /// Ein spezieller Func-Delegat, der im Gegensatz zum Multicast-Delegaten nur eine Referenz hält, aber über einen komfortablen Operator + verfügt.
    /// </summary>
    /// <typeparam name="T1">Type of the first parameter</typeparam>
    /// <typeparam name="R">Rückgabetyp</typeparam>
    class SingleCastFunc<T1, R> : SingleCastBase<Func<T1, R>>
    {
        #region Methods

        /// <summary>
        /// Ruft den Delegaten auf
        /// </summary>
        /// <param name="v1">Erstes Argument</param>
        /// <returns>Gibt das Ergebnis zurück</returns>
        public R Invoke(T1 v1)
        {
            // With no stored function the result is default(R), for example 0 for int and null for
            // a reference type.
            if (this.Delegate == null)
            {
                return default(R);
            }

            return this.Delegate(v1);
        }

        /// <summary>
        /// Fügt einen neuen Delegate ein
        /// </summary>
        /// <param name="src">Bisheriger SingleCastFunc</param>
        /// <param name="value">einzufügender Delegat</param>
        /// <returns>die veränderte Instanz</returns>
        public static SingleCastFunc<T1, R> operator +(SingleCastFunc<T1, R> src, Func<T1, R> value)
        {
            // Adding null keeps src. Otherwise the new function replaces the old one.
            return Add<SingleCastFunc<T1, R>>(src, value);
        }

        /// <summary>
        /// Entfernt einen Delegate
        /// </summary>
        /// <param name="src">Bisheriger SingleCastFunc</param>
        /// <param name="value">einzufügender Delegat</param>
        /// <returns>die veränderte Instanz</returns>
        public static SingleCastFunc<T1, R> operator -(SingleCastFunc<T1, R> src, Func<T1, R> value)
        {
            // Yields null only if value equals the stored function.
            return SingleCastBase<Func<T1, R>>.Remove<SingleCastFunc<T1, R>>(src, value);
        }
        #endregion
    }
}
