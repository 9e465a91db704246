/*
 * Single-slot wrapper for a parameterless Func<R>. += replaces the stored function with a new
 * instance, and -= with the stored function sets the variable to null. Invoke returns default(R)
 * when the instance holds no function. The variable can be null before the first + or after a
 * matching -, so callers test it before calling.
 */
namespace TorroNix
{
    using System;

    /// <summary>
    /// Ein spezieller Func-Delegat, der im Gegensatz zum Multicast-Delegaten nur eine Referenz hält, aber über einen komfortablen Operator + verfügt.
    /// </summary>
    /// <typeparam name="R">Rückgabetyp</typeparam>
    class SingleCastFunc<R> : SingleCastBase<Func<R>>
    {
        #region Methods

        /// <summary>
        /// Ruft den Delegaten auf
        /// </summary>
        /// <returns>Gibt das Ergebnis zurück</returns>
        public R Invoke()
        {
            // Returns default(R) when nothing is stored, for example 0 for int or null for a
            // reference type.
            if (this.Delegate == null)
            {
                return default(R);
            }

            return this.Delegate();
        }

        /// <summary>
        /// Fügt einen neuen Delegate ein
        /// </summary>
        /// <param name="src">Bisheriger SingleCastFunc</param>
        /// <param name="value">einzufügender Delegat</param>
        /// <returns>die veränderte Instanz</returns>
        public static SingleCastFunc<R> operator +(SingleCastFunc<R> src, Func<R> value)
        {
            // Adding null keeps src. Otherwise the result holds only the new function.
            return Add<SingleCastFunc<R>>(src, value);
        }

        /// <summary>
        /// Entfernt einen Delegate
        /// </summary>
        /// <param name="src">Bisheriger SingleCastFunc</param>
        /// <param name="value">einzufügender Delegat</param>
        /// <returns>die veränderte Instanz</returns>
        public static SingleCastFunc<R> operator -(SingleCastFunc<R> src, Func<R> value)
        {
            // Yields null only for the stored function.
            return SingleCastBase<Func<R>>.Remove<SingleCastFunc<R>>(src, value);
        }
        #endregion
    }
}
