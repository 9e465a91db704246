/*
 * Orders any objects by their ToString text. The constructor chooses once between Windows logical
 * ordering and culture-sensitive string comparison.
 */
using System.Collections;

namespace TorroNix.FieldManagement.Models
{
    public class ItemComparer : IComparer
    {
        //----------------------------------------------------------------------------------------

        private bool m_Natural;

        //----------------------------------------------------------------------------------------

        public ItemComparer(bool natural)
        {
            m_Natural = natural;
        }

        //----------------------------------------------------------------------------------------

        public int Compare(object x, object y)
        {
            // Nulls sort before any non-null object, and two nulls compare as equal.
            if (x == null && y == null)
            {
                return 0;
            }
            else if (x == null)
            {
                return -1;
            }
            else if (y == null)
            {
                return 1;
            }

            string strX = x.ToString();
            string strY = y.ToString();

            if (m_Natural)
            {
                // Logical ordering compares digit runs by their numeric value, so "item2" comes
                // before "item10". Plain CompareTo puts "item10" first.
                return Win32.StrCmpLogicalW(strX, strY);
            }
            else
            {
                return strX.CompareTo(strY);
            }
        }

        //----------------------------------------------------------------------------------------
    }
}
