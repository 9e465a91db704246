/*
 * Breaks text into a set of lowercase search tokens. Split scans for runs of letters, digits and
 * hyphens. A run continues over underscores, and over dots, slashes, commas or colons that sit
 * inside dates, times or decimal numbers. Each run is added with its suffixes after every hyphen
 * or underscore and, for dates, after every separator. A HashSet removes duplicates, so the
 * returned array has no fixed order.
 */
using System;
using System.Collections.Generic;
using MelnoTec.Common;

namespace MelnoTec.DMS
{
    internal class WordSplitter
    {
        public WordSplitter()
        {
        }

        private static bool IsWordChar(char a)
        {
            return char.IsLetterOrDigit(a) || a == '-';
        }

        /// <summary>
        /// Hyphen and underscore join parts of one token; only the hyphen also counts as a word
        /// character, so no token starts with an underscore.
        /// </summary>
        private static bool IsConnector(char a)
        {
            if (a != '-')
            {
                return a == '_';
            }
            return true;
        }

        /// <summary>
        /// True for '.' or '/' with two digits before and two after, as in "12.03"; b below 2 is
        /// rejected so that b - 2 stays in range.
        /// </summary>
        private static bool IsDateSeparator(string a, int b)
        {
            if (b < 2 || b > a.Length)
            {
                return false;
            }
            if (a[b] == '.' || a[b] == '/')
            {
                if (char.IsDigit(a, b - 1) && char.IsDigit(a, b - 2) && char.IsDigit(a, b + 1))
                {
                    return char.IsDigit(a, b + 2);
                }
                return false;
            }
            return false;
        }

        private static bool IsTimeSeparator(string a, int b)
        {
            if (b < 2 || b > a.Length)
            {
                return false;
            }
            if (a[b] == ':' && char.IsDigit(a, b - 1) && char.IsDigit(a, b - 2) && char.IsDigit(a, b + 1))
            {
                return char.IsDigit(a, b + 2);
            }
            return false;
        }

        /// <summary>
        /// Needs only one digit on each side, so "3,5" and "1.5" stay one token.
        /// </summary>
        private static bool IsDecimalSeparator(string a, int b)
        {
            if (b < 2 || b > a.Length)
            {
                return false;
            }
            if (a[b] == '.' || a[b] == ',')
            {
                if (char.IsDigit(a, b - 1))
                {
                    return char.IsDigit(a, b + 1);
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Accepts dd.mm.yy, dd.mm.yyyy and yyyy.mm.dd, or the same with '/'. Both separators must
        /// be equal, so "12.03/24" fails.
        /// </summary>
        private static bool IsDate(string a)
        {
            if (a.Length == 8)
            {
                if (char.IsDigit(a[0]) && char.IsDigit(a[1]) && char.IsDigit(a[3]) && char.IsDigit(a[4]) && char.IsDigit(a[6]) && char.IsDigit(a[7]) && a[2] == a[5])
                {
                    if (a[2] != '.')
                    {
                        return a[2] == '/';
                    }
                    return true;
                }
                return false;
            }
            if (a.Length == 10)
            {
                if (char.IsDigit(a[0]) && char.IsDigit(a[1]) && char.IsDigit(a[3]) && char.IsDigit(a[4]) && char.IsDigit(a[6]) && char.IsDigit(a[7]) && char.IsDigit(a[8]) && char.IsDigit(a[9]) && a[2] == a[5] && (a[2] == '.' || a[2] == '/'))
                {
                    return true;
                }
                if (char.IsDigit(a[0]) && char.IsDigit(a[1]) && char.IsDigit(a[2]) && char.IsDigit(a[3]) && char.IsDigit(a[5]) && char.IsDigit(a[6]) && char.IsDigit(a[8]) && char.IsDigit(a[9]) && a[4] == a[7])
                {
                    if (a[4] != '.')
                    {
                        return a[7] == '/';
                    }
                    return true;
                }
            }
            return false;
        }

        public static string[] Split(string text)
        {
            int num = text.Length;
            int num2 = 2;
            // flag is true while the scan is outside a token; flag2 repeats the outer loop after
            // each token, resuming at num2.
            bool flag = true;
            bool flag2 = true;
            HashSet<string> hashSet = new HashSet<string>();
            // The text is wrapped in a fixed string and the scan limit num grows by two; scanning
            // starts at index 2 of the wrapped text.
            text = al.atn(-1783935170) + text + al.atn(-1783935170);
            num += 2;
            while (flag2)
            {
                flag2 = false;
                int i = num2;
                for (; i < num; i++)
                {
                    if (IsWordChar(text[i]))
                    {
                        if (!flag)
                        {
                            continue;
                        }
                        flag = false;
                        // A leading hyphen before a word character is skipped, so "-abc" yields
                        // "abc". num2 ends one past the token start, which the Substring below
                        // offsets with num2 - 1.
                        num2 = ((!IsConnector(text[i]) || i + 1 >= num || !IsWordChar(text[i + 1])) ? i : (i + 1));
                        num2++;
                        int num3 = num2;
                        bool flag3 = false;
                        // Extends the token over word characters, connectors and separators inside
                        // dates, times or decimals: "12.03.2024", "10:30" and "3,5" stay whole,
                        // while a trailing period ends the token.
                        for (; num3 < num; num3++)
                        {
                            if (IsConnector(text[num3]))
                            {
                                flag3 = true;
                            }
                            if (!IsConnector(text[num3]) && !IsWordChar(text[num3]) && !IsDateSeparator(text, num3) && !IsDecimalSeparator(text, num3) && !IsTimeSeparator(text, num3))
                            {
                                break;
                            }
                        }
                        string text2 = text.Substring(num2 - 1, num3 - num2 + 1).ToLower();
                        // Only trailing connectors are cut; leading and inner ones stay.
                        text2 = text2.TrimEnd('-', '_');
                        // Each connector adds the rest after it: "foo-bar_baz" also gives
                        // "bar_baz" and "baz".
                        if (flag3)
                        {
                            for (int j = 0; j < text2.Length - 1; j++)
                            {
                                if (IsConnector(text2[j]))
                                {
                                    string item = text2.Substring(j + 1);
                                    hashSet.Add(item);
                                }
                            }
                        }
                        hashSet.Add(text2);
                        // Dates also add their tails: "12.03.2024" adds "03.2024" and "2024".
                        if (IsDate(text2))
                        {
                            for (int k = 0; k < text2.Length - 1; k++)
                            {
                                if (text2[k] == '.' || text2[k] == '/')
                                {
                                    string item2 = text2.Substring(k + 1);
                                    hashSet.Add(item2);
                                }
                            }
                        }
                        // The next pass resumes at the character that ended the token, if any.
                        // That character is not a word character, so flag turns true there.
                        num2 = num3;
                        flag2 = true;
                        break;
                    }
                    if (!flag)
                    {
                        flag = true;
                    }
                }
            }
            string[] array = new string[hashSet.Count];
            hashSet.CopyTo(array);
            return array;
        }
    }
}
