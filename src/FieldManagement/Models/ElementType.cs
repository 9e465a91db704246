/*
 * Pairs a field type key with its display name; AddNewFieldModel builds one for each type it
 * offers.
 */
using System;

namespace TorroNix.FieldManagement.Models
{
    public class ElementType
    {
        public string Type
        {
            get;
            set;
        }

        public string TypeName
        {
            get;
            set;
        }
    }
}
