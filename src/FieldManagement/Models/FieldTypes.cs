/*
 * Maps stored field type codes to translated display names using a fixed table, which is searched
 * in order.
 */
using MelnoTec.Common;
using System;

namespace TorroNix.FieldManagement.Models
{
    static class FieldTypes
    {
        public struct TypeElement
        {
            public string Type;
            public string TypeName;
        }

        /// <summary>
        /// Display names are translated once, when this static field is initialized, so a later
        /// change of culture does not update them.
        /// </summary>
        public static TypeElement[] Types = new TypeElement[]
        {
            new TypeElement() { Type = "text", TypeName = tr._("Description") },
            new TypeElement() { Type = "INT", TypeName = tr._("Number") },
            new TypeElement() { Type = "date", TypeName = tr._("Date") },
            new TypeElement() { Type = "MEMO", TypeName = tr._("Memo") },
            new TypeElement() { Type = "line", TypeName = tr._("Free text") },
            new TypeElement() { Type = "multiselection", TypeName = tr._("Multiselection") },
            new TypeElement() { Type = "selection", TypeName = tr._("Selection") },
            new TypeElement() { Type = "boolean", TypeName = tr._("Yes/No") }
        };


        public static string FieldTypeToTypeName(string type)
        {
            for (int i = 0; i < Types.Length; i++)
            {
                // The match is exact and case-sensitive, so "int" does not find the "INT" entry.
                if (Types[i].Type == type)
                {
                    return Types[i].TypeName;
                }
            }

            // Any code not in the table, including null, gets the translated "Unknown" label.
            return tr._("Unknown");
        }
    }
}
