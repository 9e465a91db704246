using MelnoTec.DMS.Connection.Types;
using DevExpress.Mvvm;
using System.Linq;

namespace TorroNix.PropertiesManagement.Models.TabModels
{
    /// <summary>
    /// ViewModel for <see cref="MetadataField"/>.
    /// </summary>
    internal class MetaFieldModel : ViewModelBase
    {
        /// <summary>
        /// Parent ViewModel object
        /// </summary>
        private MetaFieldsTabModel m_parent;
        private FieldFlags m_flags;
        private FieldFlags m_InitialFlags;
        private string m_InitialDefaultValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="MetaFieldModel"/> class.
        /// </summary>
        /// <param name="parent">
        /// The parent.
        /// </param>
        /// <param name="field">
        /// The field.
        /// </param>
        /// <param name="flags">
        /// The flags.
        /// </param>
        public MetaFieldModel(MetaFieldsTabModel parent, MetadataField field, FieldFlags flags, string defaultValue, bool added = false)
        {
            this.m_parent = parent;
            this.Added = added;
            this.MetadataField = field;
            // The subscription is never removed, so the field keeps this model alive for as long
            // as the field exists.
            field.ValuesChanged += Field_ValuesChanged;
            // The initial flags and default value are the baseline for HasChanges; the public
            // setters are used afterwards so change notifications fire.
            this.m_InitialFlags = flags;
            this.Flags = flags;
            this.m_InitialDefaultValue = defaultValue;
            this.DefaultValue = defaultValue;
        }

        private void Field_ValuesChanged(object sender, System.EventArgs e)
        {
            // With no arguments, every dependent binding is refreshed when the field's values
            // change.
            RaisePropertiesChanged();
        }

        /// <summary>
        /// Gets a value indicating whether the model's data is read-only.
        /// This situation might occur if there was no Initialize method call with objectModels (see <see cref="MelnoTec.DMS.ClientPlugin.API.IPropertyObjectToTabModelAdapter.GetObjectPropertyTabs"/> )
        ///             or if the user simply wants to not allow data changes.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return this.m_parent.IsReadOnly;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the model's data differs from the data
        /// used during the last reload or initialization call. This value is used to determine
        /// whether <see cref="PropertiesTabModelBase.CommitData"/> needs to be called or not.
        /// </summary>
        internal bool HasChanges
        {
            get
            {
                // Any change to a flag bit counts as a change, including a toggle that is then set
                // back by a different route. Only the final value is compared against the initial
                // one, so toggling back leaves no change.
                if (m_InitialFlags != Flags)
                {
                    return true;
                }
                if (m_InitialDefaultValue != DefaultValue)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Is true if a new metadata field is created, false otherwise
        /// </summary>
        public bool Added { get; private set; }

        /// <summary>
        /// Gets the metadata field.
        /// </summary>
        public MetadataField MetadataField
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the field is optional (i.e. may be empty).
        /// </summary>
        public bool Optional
        {
            get
            {
                // Reads the backing field directly; HasFlag on the boxed enum tests whether all
                // bits of Optional are set.
                return (m_flags as System.Enum).HasFlag(FieldFlags.Optional);
            }

            set
            {
                if (value)
                {
                    Flags |= FieldFlags.Optional;
                }
                else
                {
                    Flags &= ~FieldFlags.Optional;
                }

                RaisePropertiesChanged("Optional");
                RaisePropertiesChanged("OptionalImageName");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to use the value of this field
        ///             from a source document(s) when creating a new document with this metadata field.
        /// </summary>
        public bool Continue
        {
            get
            {
                // The flag is inverted: Continue is true while DontContinue is clear, so a zero
                // flags value means the field continues.
                return !(m_flags as System.Enum).HasFlag(FieldFlags.DontContinue);
            }

            set
            {
                if (value)
                {
                    Flags &= ~FieldFlags.DontContinue;
                }
                else
                {
                    Flags |= FieldFlags.DontContinue;
                }

                RaisePropertiesChanged("Continue");
                RaisePropertiesChanged("ContinueImageName");
            }
        }

        /// <summary>
        /// Gets or sets the flags.
        /// </summary>
        public FieldFlags Flags
        {
            get
            {
                return m_flags;
            }

            set
            {
                m_flags = value;
                // The image names are not raised here; they refresh only through the Optional and
                // Continue setters or through field value changes.
                RaisePropertiesChanged("Optional");
                RaisePropertiesChanged("Continue");
            }
        }

        /// <summary>
        /// Gets or sets the default value.
        /// </summary>
        public string DefaultValue
        {
            get
            {
                return GetValue<string>();
            }

            set
            {
                SetValue(value);
            }
        }

        /// <summary>
        /// Gets the name of the field
        /// </summary>
        public string Name
        {
            get
            {
                return MetadataField.Name;
            }
        }

        /// <summary>
        /// Gets the field data type
        /// </summary>
        public string FieldType
        {
            get
            {
                return MetadataField.FieldType;
            }
        }

        /// <summary>
        /// Gets the string resource name of the optional image
        /// </summary>
        public string OptionalImageName
        {
            get
            {
                return YesNo(this.Optional);
            }
        }

        /// <summary>
        /// Gets the string resource name of the continue image
        /// </summary>
        public string ContinueImageName
        {
            get
            {
                return YesNo(this.Continue);
            }
        }

        /// <summary>
        /// returns the Y if value is true or the N if value is false
        /// </summary>
        /// <param name="bvalue">alternative between N and Y</param>
        /// <returns>Y if value is true, N otherwise
        /// </returns>
        private string YesNo(bool bvalue)
        {
            // These are resource-name suffixes for the Y and N images, not text shown to the user.
            return bvalue ? "Y" : "N";
        }
    }
}
