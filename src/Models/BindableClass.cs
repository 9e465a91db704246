using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Linq.Expressions;
using System.Resources;

namespace TorroNix.Models
{
    /// <summary>
    /// Basisklasse für Daten-/View-Model-Klassen, welche an Bindungen teilnehmen sollen.
    /// </summary>
    public abstract class BindableClass : INotifyPropertyChanged
    {
        /// <summary>
        /// Values are kept by property name; a name that was never set reads as default(T).
        /// </summary>
        private Dictionary<string, object> BindingDataDictionary = new Dictionary<string, object>();

        #region Publics

        /// <summary>
        /// Konstruktor.
        /// </summary>
        protected BindableClass()
        {
        }

        /// <summary>
        /// Kompilezeit-Weg, Namen einer Eigenschaft in der aktuellen Ansicht zu einer Zeichenkette zu bekommen.
        /// </summary>
        public static string GetPropertyName<T>(Expression<Func<T>> expression)
        {
            return GetPropertyNameFast(expression);
        }

        #endregion

        #region Events

        /// <summary>
        /// Zeigt an, wenn ein Daten-Element Aktualisiert.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Internals

        internal static string GetPropertyNameFast(LambdaExpression expression)
        {
            MemberExpression body = expression.Body as MemberExpression;

            if (body == null)
            {
                // Only plain member accesses are allowed, such as () => Name; method calls or
                // casts throw.
                throw new ArgumentException("Der Ausdruck verweist nicht auf ein Mitglied der Klasse.", "expression");
            }

            var memberInfo = body.Member;

            // Fields named with an "m_" prefix map to the property name without it. Example:
            // m_flags gives "flags".
            if ((memberInfo.MemberType == MemberTypes.Field) && memberInfo.Name != null && memberInfo.Name.StartsWith("m_", StringComparison.Ordinal))
            {
                return memberInfo.Name.Substring(2);
            }

            return memberInfo.Name;
        }

        #endregion

        #region Protecteds

        /// <summary>
        /// Wert einer Eigenschaft abrufen. Sollte das Pattern über Felder nicht verwendet werden,
        /// kann auch dessen Name als Zeichenkette direkt weitergereicht werden.
        /// Intern wird für die Referenzierung einer per Reflection nicht bestimmbaren Eigenschaft
        /// immer eine Dictionary-Instanz verwendet.
        /// </summary>
        protected T GetProperty<T>(Expression<Func<T>> expression)
        {
            object value;

            if (this.BindingDataDictionary.TryGetValue(GetPropertyName(expression), out value))
            {
                // The cast throws when the stored value's type differs from T.
                return (T)value;
            }

            return default(T);
        }

        /// <summary>
        /// Wert einer Eigenschaft abrufen. Sollte das Pattern über Felder nicht verwendet werden,
        /// kann auch dessen Name als Zeichenkette direkt weitergereicht werden.
        /// Intern wird für die Referenzierung einer per Reflection nicht bestimmbaren Eigenschaft
        /// immer eine Dictionary-Instanz verwendet.
        /// </summary>
        protected T GetProperty<T>(String name)
        {
            object value;

            if (this.BindingDataDictionary.TryGetValue(name, out value))
            {
                return (T)value;
            }

            return default(T);
        }

        /// <summary>
        /// Wert einer Eigenschaft abandern als Kompilezeit-Weg.
        /// </summary>
        protected bool SetProperty<T>(Expression<Func<T>> expression, T value)
        {
            String propName = GetPropertyName(expression);
            T oldValue = default(T);

            object obj;

            if (this.BindingDataDictionary.TryGetValue(propName, out obj))
            {
                oldValue = (T)obj;
            }

            // Setting a value equal to the current one, or default(T) on a name never set, returns
            // false and raises no change event.
            if (Object.Equals(oldValue, value))
            {
                return false;
            }

            this.BindingDataDictionary[propName] = value;

            this.RaisePropertyChanged(propName);

            return true;
        }

        /// <summary>
        /// Wert einer Eigenschaft abandern als nur Zeichenkette.
        /// </summary>
        protected bool SetProperty<T>(String propName, T value)
        {
            T oldValue = default(T);

            object obj;

            if (this.BindingDataDictionary.TryGetValue(propName, out obj))
            {
                oldValue = (T)obj;
            }

            if (Object.Equals(oldValue, value))
            {
                return false;
            }

            this.BindingDataDictionary[propName] = value;

            this.RaisePropertyChanged(propName);

            return true;
        }

        /// <summary>
        /// Aktualisierung der Anzeige fuer die Zeichenkette <paramref name="propertyName"/>.
        /// </summary>
        protected void RaisePropertyChanged(String propertyName)
        {
            // The handler is copied first so a subscriber removing itself between the check and
            // the call can't cause a null call.
            PropertyChangedEventHandler handler = this.PropertyChanged;

            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Aktualisierung der Anzeige für den Kompilezeit-Weg.
        /// </summary>
        protected void RaisePropertyChanged<T>(Expression<Func<T>> expression)
        {
            String propertyName = GetPropertyName(expression);

            RaisePropertyChanged(propertyName);
        }

        /// <summary>
        /// Aktualisierung der Anzeige für mehrere Eigenschaften mittels den Zeichenketten-Namen <paramref name="propertyNames"/>.
        /// </summary>
        protected void RaisePropertiesChanged(params string[] propertyNames)
        {
            if (propertyNames == null || propertyNames.Length == 0)
            {
                // An empty property name tells WPF bindings that every property changed.
                this.RaisePropertyChanged(String.Empty);

                return;
            }

            foreach (String prop in propertyNames)
            {
                this.RaisePropertyChanged(prop);
            }
        }

        #endregion
    }
}
