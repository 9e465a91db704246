/*
 * Base for wrappers that hold at most one delegate of type T and support += and -= through static
 * helpers. Instances are never changed after creation: Add and Remove return an instance instead
 * of modifying the one passed in.
 */
namespace TorroNix
{
    using System;

    /// <summary>
    /// Delegat-Basisklasse, die nur genau einen Referenz hat.
    /// </summary>
    /// <typeparam name="T">Delegat-Typ. Muss ein anderer Delegat sein.</typeparam>
    class SingleCastBase<T>
        where T : class
    {
        #region Methods

        /// <summary>
        /// Fügt einen neuen Delegate ein
        /// </summary>
        /// <typeparam name="U">Typ des SingleCastDelegaten</typeparam>
        /// <param name="src">Bisheriger SingleCast</param>
        /// <param name="value">einzufügender Delegat</param>
        /// <returns>die veränderte Instanz</returns>
        protected static U Add<U>(U src, T value)
            where U : SingleCastBase<T>, new()
        {
            // Adding null leaves the current value as it is, even when that value is null.
            if (value == null)
            {
                return src;
            }

            // The new instance holds only value. Any delegate in src is dropped, and src itself is
            // not changed.
            var result = new U();
            result.Delegate = value;
            return result;
        }

        /// <summary>
        /// Entfernt einen Delegate
        /// </summary>
        /// <typeparam name="U">Typ des SingleCastDelegaten</typeparam>
        /// <param name="src">Bisheriger SingleCast</param>
        /// <param name="value">einzufügender Delegat</param>
        /// <returns>die veränderte Instanz</returns>
        protected static U Remove<U>(U src, T value)
            where U : SingleCastBase<T>, new()
        {
            if (value == null)
            {
                return src;
            }

            // Removing from an empty variable keeps it empty.
            if (src == null)
            {
                return null;
            }

            // Delegate equality compares target and method. After a += h1, removing h1 yields
            // null, while removing a different h2 leaves a unchanged.
            if (object.Equals(src.Delegate, value))
            {
                return null;
            }

            return src;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets the contained delegate.
        /// </summary>
        protected T Delegate { get; private set; }

        #endregion
    }
}
