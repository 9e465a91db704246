/*
 * Turns a text query into a tree of And, Or, Not, Metadata and Var nodes. The private Parse
 * rewrites the input in stages: quoted phrases, then field:value terms, then bracketed groups are
 * each cut out and replaced by a generated name. Each name's node is stored in the shared parts
 * dictionary, so later stages and recursive calls treat it as one token. The remaining text splits
 * at the first '|' into Or, else at '&' or a space into And, so Or binds loosest; a leading NOT
 * string gives Not and anything else becomes a Var. The public Parse then runs
 * MakeNegationNormalForm and rejects a top-level Not. Every node can copy itself and print back to
 * query text, in a visible form that shows field display names instead of keys.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MelnoTec.DMS
{
    internal abstract class SearchExpression 
    {
        /// <summary>
        /// Free slot for callers; nothing in this parser reads or writes it.
        /// </summary>
        /// <summary>Id of the root group that holds every filterable field group.</summary>
        public const string PARENT = "parent";

        public object Tag = null;

        /// <summary>
        /// Comparison kinds for Metadata; each maps to a resource string in OperatorToString, and
        /// OperatorFromString maps those strings back.
        /// </summary>
        public enum Operator
        {
            EQU,
            LSS,
            LEQ,
            GTR,
            GEQ,
            NOT
        }

        public abstract SearchExpression MakeCopy();

        public abstract string ToString(bool visible);

        public override string ToString()
        {
            return ToString(false);            
        }

        /// <summary>
        /// Characters allowed directly before or after a quoted phrase; QuotionMarkParser throws
        /// -208 or -209 for any other neighbour, while a phrase at the very start or end of the
        /// input has no neighbour to check.
        /// </summary>
        private static List<char> charsAfterWordSeparator = new List<char>() { ' ', ':', '&', '|', '(', ')', '-', '<', '>', '=', '$' };

        /// <summary>
        /// Compares op against the same resource strings OperatorToString returns. Anything
        /// unmatched, including the EQU string itself, falls back to EQU.
        /// </summary>
        private static Operator OperatorFromString(string op)
        {
            if (op == WD.Resources.Get(7252))
            {
                return Operator.LSS;
            }

            if (op == WD.Resources.Get(7259))
            {
                return Operator.LEQ;
            }

            if (op == WD.Resources.Get(7267))
            {
                return Operator.GTR;
            }

            if (op == WD.Resources.Get(7275))
            {
                return Operator.GEQ;
            }

            if (op == WD.Resources.Get(7282))
            {
                return Operator.NOT;
            }

            return Operator.EQU;
        }

        /// <summary>
        /// Text for each operator, taken from the same resource strings that Metadata.Process and
        /// OperatorFromString compare against; a value outside the enum gives an empty string.
        /// </summary>
        public static string OperatorToString(Operator op)
        {
            switch(op)
            {
                case Operator.LSS:
                    return WD.Resources.Get(7252);
                case Operator.LEQ:
                    return WD.Resources.Get(7259);
                case Operator.GTR:
                    return WD.Resources.Get(7267);
                case Operator.GEQ:
                    return WD.Resources.Get(7275);
                case Operator.NOT:
                    return WD.Resources.Get(7282);
                case Operator.EQU:
                    return WD.Resources.Get(7289);
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Matches OperatorToString except that EQU prints as empty, so an equality term is written
        /// with no operator between field and value.
        /// </summary>
        public static string OperatorToDisplayString(Operator op)
        {
            switch (op)
            {
                case Operator.LSS:
                    return WD.Resources.Get(7252);
                case Operator.LEQ:
                    return WD.Resources.Get(7259);
                case Operator.GTR:
                    return WD.Resources.Get(7267);
                case Operator.GEQ:
                    return WD.Resources.Get(7275);
                case Operator.NOT:
                    return WD.Resources.Get(7282);
                case Operator.EQU:
                    return string.Empty;


                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Conjunction node holding a flat list of operands; Process and MakeNegationNormalForm
        /// splice nested And children into this list instead of nesting them.
        /// </summary>
        public class And : SearchExpression
        {
            private List<SearchExpression> mInner;

            public And()
            {
                mInner = new List<SearchExpression>();
            }

           

            /// <summary>
            /// Splits at the first '&amp;', or at the first space if there is none, so 'a &amp; b
            /// &amp; c' gives lhs 'a' and rhs 'b &amp; c'. Each side is looked up in parts or
            /// parsed recursively; the rhs comes back as And[b, c] and is flattened, giving And[a,
            /// b, c]. Returns null when neither separator exists, which lets Parse fall through to
            /// its Not and Var cases.
            /// </summary>
            public static SearchExpression Process(ref string input, ref Dictionary<string, SearchExpression> parts, Dictionary<string, string> names)
            {
                var andstart = input.IndexOf('&');
                if (andstart < 0)
                {
                    andstart = input.IndexOf(' ');
                }

                if (andstart >= 0)
                {
                    string lhsKey = input.Substring(0, andstart).Trim();
                    string rhsKey = input.Substring(andstart + 1).Trim();

                    input = string.Empty;

                    SearchExpression lhs, rhs;
                    if (parts.ContainsKey(lhsKey))
                    {
                        lhs = parts[lhsKey];
                    }
                    else
                    {
                        lhs = SearchExpression.Parse(lhsKey, ref parts, names);
                    }

                    if (parts.ContainsKey(rhsKey))
                    {
                        rhs = parts[rhsKey];
                    }
                    else
                    {
                        rhs = SearchExpression.Parse(rhsKey, ref parts, names);
                    }


                    // Both sides empty is an error; one empty side, as in 'a &', where the rhs
                    // parses to null, yields the other side alone.
                    if (lhs == null && rhs == null)
                    {
                        throw new SearchException(-55, WD.Resources.Get(7407));
                    }

                    if (lhs == null)
                    {
                        return rhs;
                    }

                    if (rhs == null)
                    {
                        return lhs;
                    }

                    And and = new And();

                    if (lhs is And)
                    {
                        and.mInner.AddRange((lhs as And).mInner);
                    }
                    else
                    {
                        and.mInner.Add(lhs);
                    }

                    if (rhs is And)
                    {
                        and.mInner.AddRange((rhs as And).mInner);
                    }
                    else
                    {
                        and.mInner.Add(rhs);
                    }

                    return and;                    
                }

                return null;                            
            }

            public List<SearchExpression> Inner
            {
                get
                {
                    return mInner;
                }
            }

            public override SearchExpression MakeCopy()
            {
                And copy = new And();
                foreach(var item in Inner)
                {
                    copy.Inner.Add(item.MakeCopy());
                }

                return copy;
            }

            /// <summary>
            /// A single operand prints bare. Two or more are wrapped in the opening and closing
            /// resource strings and separated by the And separator string. An empty list prints as
            /// empty.
            /// </summary>
            public override string ToString(bool visible)
            {                     
                if(Inner.Count < 1)
                {
                    return string.Empty;
                }

                if(Inner.Count == 1)
                {
                    return Inner[0].ToString(visible);
                }

                var resultString = WD.Resources.Get(7898);
                for (int c = 0; c < (Inner.Count); c++)
                {
                    if (c > 0)
                    {
                        resultString += WD.Resources.Get(7414);
                    }
                    resultString += Inner[c].ToString(visible);
                }

                return resultString + WD.Resources.Get(7528);
            }
        }

        /// <summary>
        /// Field condition: a resolved field key and display name, a comparison operator and a
        /// value node, which Process fills with a Var.
        /// </summary>
        public class Metadata : SearchExpression
        {
            /// <summary>
            /// Key written by ToString(false): the key found in names, or the raw field text when
            /// names is null.
            /// </summary>
            private string mKey;
            /// <summary>
            /// Display name written by ToString(true).
            /// </summary>
            private string mKeyName;
            private Operator mOperator;
            private SearchExpression mValue;

            public Metadata()
            {
                mKey = null;               
                mOperator = Operator.EQU;
                mValue = null;
            }           

            public string Key
            {
                get
                {
                   return mKey;                       
                }

                set
                {
                    mKey = value;
                }
            }

            public string KeyName
            {
                get
                {
                    return mKeyName;
                }

                set
                {
                    mKeyName = value;
                }
            }

            public Operator Op
            {
                get
                {
                    return mOperator;
                }

                set
                {
                    mOperator = value;
                }
            }

            public SearchExpression Value
            {
                get
                {
                    return mValue;
                }

                set
                {
                    mValue = value;
                }
            }

            /// <summary>
            /// Resolves a field reference to a key and a name. With names null, both are the input
            /// unchanged. A GUID-shaped input must be a key of names and takes that entry's value
            /// as its name. Any other input is matched case-insensitively against the values and
            /// takes the first matching entry's key while the name stays as typed; for example,
            /// 'Author' matches a value 'author'. Either lookup failing throws -213 with the input.
            /// </summary>
            public static void GetGUIDAndName(string input, Dictionary<string, string> names, out string key, out string name)
            {
                name = input;
                key = input;
                if (names != null)
                {
                    bool isGuid;
                    try
                    {
                        Guid g;
                        isGuid = Guid.TryParse(input, out g);
                    }
                    catch (Exception)
                    {
                        isGuid = false;
                    }

                    if (isGuid)
                    {
                        key = input;
                        try
                        {
                            name = names[key];
                        }
                        catch (Exception)
                        {
                            throw new SearchException(-213, input);
                        }
                    }
                    else
                    {
                        name = input;
                        key = input;
                        bool found = false;
                        foreach (var item in names)
                        {
                            if (item.Value.ToLower() == name.ToLower())
                            {
                                key = item.Key;
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                        {
                            throw new SearchException(-213, input);
                        }
                    }
                }
            }

            /// <summary>
            /// Characters that bound a field:value token on both sides of the colon. The colon
            /// itself is not one, so in 'a:b:c' the value 'b:c' is kept whole and then rejected
            /// with -203.
            /// </summary>
            private static char[] mMetadataNameSeparators = { ' ', '&', '|', '*', '(', ')' };

            /// <summary>
            /// Replaces the first field:value term in input with a generated name and returns true,
            /// so Parse's loop repeats until this returns false. For example, 'title:report size'
            /// gives the token 'title:report', field 'title' and value 'report', and input becomes
            /// the generated name followed by ' size'. Returns false when there is no colon.
            /// </summary>
            public static bool Process(ref string input, ref Dictionary<string, SearchExpression> parts, Dictionary<string, string> names)
            {
                int metadataNameIdx = input.IndexOf(':');
                if (metadataNameIdx >= 0)
                {
                    // Searches backward from the colon for the previous separator; -1 when there
                    // is none becomes start 0. A '-' directly before the field name is left
                    // outside the token, so it stays in front of the generated name.
                    int indexOfStart = input.LastIndexOfAny(mMetadataNameSeparators, metadataNameIdx);
                    indexOfStart += 1;
                    if (input[indexOfStart] == '-')
                    {
                        indexOfStart = indexOfStart + 1;
                    }

                    int indexOfEnd = input.IndexOfAny(mMetadataNameSeparators, metadataNameIdx);
                    if (indexOfEnd == -1)
                    {
                        indexOfEnd = input.Length;
                    }

                    var metadataString = input.Substring(indexOfStart, indexOfEnd - indexOfStart);

                    // Makes the colon index relative to the token; 0 means the token starts with
                    // the colon and has no field name.
                    metadataNameIdx -= indexOfStart;

                    if (metadataNameIdx == 0)
                    {
                        throw new SearchException(-221);
                    }

                    var name = metadataString.Substring(0, metadataNameIdx).Trim();
                    // A quoted field name has already been replaced by a generated name, so its
                    // Var's raw Text is used; any other node stored under that name is rejected
                    // with -201.
                    if (parts.ContainsKey(name))
                    {
                        if (parts[name] is Var)
                        {
                            name = (parts[name] as Var).Text;
                        }
                        else
                        {
                            throw new SearchException(-201);
                        }
                    }

                    string key, keyName;
                    GetGUIDAndName(name, names, out key, out keyName);

                    var search = metadataString.Substring(metadataNameIdx + 1).TrimEnd();
                    if (string.IsNullOrEmpty(search))
                    {
                        throw new SearchException(-222);
                    }

                    // The operator defaults to the EQU string. If the value starts with the LSS or
                    // GTR string, its first character becomes the operator and a directly
                    // following EQU string is appended to it; a leading NOT string makes op NOT.
                    // The consumed characters are cut from the value before it is parsed.
                    var op = WD.Resources.Get(7289);
                    if(search.StartsWith(WD.Resources.Get(7252)) || search.StartsWith(WD.Resources.Get(7267)))
                    {
                        var opChar = search[0];
                        op = opChar.ToString();
                        search = search.Substring(1);

                        if(search.StartsWith(WD.Resources.Get(7289)))
                        {
                            op += WD.Resources.Get(7289);
                            search = search.Substring(1);
                        }                        
                    }
                    else if(search.StartsWith(WD.Resources.Get(7282)))
                    {
                        op = WD.Resources.Get(7282);
                        search = search.Substring(1);
                    }

                    // The value is either a quoted phrase's generated name, which must map to a
                    // Var or -222 is thrown, or plain text without a colon, parsed as a Var with
                    // no forced word-search mode. A value still holding a colon throws -203.
                    SearchExpression val;
                    if (parts.ContainsKey(search))
                    {
                        var part = parts[search];
                        if (!(part is Var))
                        {
                            throw new SearchException(-222);
                        }

                        val = part;
                    }
                    else if(search.IndexOf(':') < 0)
                    {
                        val = Var.Process(search, ref parts, null);
                    }
                    else
                    {
                        throw new SearchException(-203);
                    }

                    // Leaves input unchanged and returns false, which ends Parse's loop with the
                    // term still in the text.
                    if(val == null || string.IsNullOrEmpty(key))
                    {
                        return false;
                    }

                    Metadata metadata = new Metadata();
                    metadata.mKey = key;
                    metadata.mKeyName = keyName;
                    metadata.mValue = val;

                    // A NOT operator is stored as EQU inside a Not wrapper, so the Metadata nodes
                    // Process builds hold only EQU, LSS, LEQ, GTR or GEQ.
                    metadata.mOperator = OperatorFromString(op);
                    SearchExpression resultExp;
                    if(metadata.mOperator == Operator.NOT)
                    {
                        metadata.mOperator = Operator.EQU;
                        resultExp = new Not(metadata);
                    }
                    else
                    {
                        resultExp = metadata;
                    }                    

                    // The name is the resource format filled with parts.Count, which grows with
                    // each Add, so each new part gets its own name.
                    string replacementString = string.Format(WD.Resources.Get(7561), parts.Count);
                    // Swaps the token, starting at indexOfStart, for the generated name; a skipped
                    // '-' stays in front of it.
                    input = input.Remove(indexOfStart, metadataString.Length);
                    input = input.Insert(indexOfStart, replacementString);
                    parts.Add(replacementString, resultExp);
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Both forms pass the display operator, so EQU prints nothing between field and value,
            /// followed by the value's ToString(false). The last argument adds the resource 7541
            /// string only when the printed field text contains a space.
            /// </summary>
            public override string ToString(bool visible)
            {
                if (visible)
                {
                    return string.Format(WD.Resources.Get(7549), KeyName, SearchExpression.OperatorToDisplayString(mOperator), mValue.ToString(), KeyName.Contains(" ") ? WD.Resources.Get(7541) : string.Empty);
                }
                else
                {
                    return string.Format(WD.Resources.Get(7549), Key, SearchExpression.OperatorToDisplayString(mOperator), mValue.ToString(), Key.Contains(" ") ? WD.Resources.Get(7541) : string.Empty);
                }
            }

            /// <summary>
            /// Copies share the value node and keep KeyName, so both forms of ToString work on a
            /// copy.
            /// </summary>
            public override SearchExpression MakeCopy()
            {
                return new Metadata() { mKey = mKey, mKeyName = mKeyName, mOperator = mOperator, mValue = mValue };                
            }
        }

        /// <summary>
        /// Negation of one node. Parse creates it for a leading NOT string and for a NOT field
        /// operator; MakeNegationNormalForm cancels double negations and builds new ones through De
        /// Morgan rewrites.
        /// </summary>
        public class Not : SearchExpression
        {
            public SearchExpression Inner;

            public Not(SearchExpression expr)
            {
                Inner = expr;
            }

            public override SearchExpression MakeCopy()
            {
                return new Not(Inner.MakeCopy());
            }

            /// <summary>
            /// A null Inner, which Parse yields for a NOT string with nothing after it, prints as
            /// empty.
            /// </summary>
            public override string ToString(bool visible)
            {
                if (Inner == null)
                {
                    return string.Empty;
                }

                return WD.Resources.Get(7282) + Inner.ToString(visible);
            }
        }

        /// <summary>
        /// Disjunction node, built and flattened the same way as And.
        /// </summary>
        public class Or : SearchExpression
        {
            private List<SearchExpression> mInner;

            public Or()
            {
                mInner = new List<SearchExpression>();
            }

            

            /// <summary>
            /// Splits at the first '|' only, and Parse runs this before And.Process, so 'a b | c'
            /// gives lhs 'a b', parsed as And[a, b], and rhs 'c', yielding Or[And[a, b], c]. Sides
            /// are looked up in parts or parsed recursively, and nested Or results are flattened as
            /// in And.Process. Returns null when there is no '|'.
            /// </summary>
            public static SearchExpression Process(ref string input, ref Dictionary<string, SearchExpression> parts, Dictionary<string, string> names)
            {
                var orstart = input.IndexOf('|');                
                if (orstart >= 0)
                {
                    string lhsKey = input.Substring(0, orstart).Trim();
                    string rhsKey = input.Substring(orstart + 1).Trim();

                    input = string.Empty;

                    SearchExpression lhs, rhs;
                    if (parts.ContainsKey(lhsKey))
                    {
                        lhs = parts[lhsKey];
                    }
                    else
                    {
                        lhs = SearchExpression.Parse(lhsKey, ref parts, names);
                    }

                    if (parts.ContainsKey(rhsKey))
                    {
                        rhs = parts[rhsKey];
                    }
                    else
                    {
                        rhs = SearchExpression.Parse(rhsKey, ref parts, names);
                    }

                    if (lhs == null && rhs == null)
                    {
                        throw new SearchException(-56, WD.Resources.Get(7395));
                    }

                    if (lhs == null)
                    {
                        return rhs;
                    }

                    if (rhs == null)
                    {
                        return lhs;
                    }

                    Or or = new Or();

                    if (lhs is Or)
                    {
                        or.mInner.AddRange((lhs as Or).mInner);
                    }
                    else
                    {
                        or.mInner.Add(lhs);
                    }

                    if (rhs is Or)
                    {
                        or.mInner.AddRange((rhs as Or).mInner);
                    }
                    else
                    {
                        or.mInner.Add(rhs);
                    }

                    return or;
                }

                return null;                                
            }

            public List<SearchExpression> Inner
            {
                get
                {
                    return mInner;
                }
            }

            public override SearchExpression MakeCopy()
            {
                Or copy = new Or();
                foreach (var item in Inner)
                {
                    copy.Inner.Add(item.MakeCopy());
                }

                return copy;
            }

            /// <summary>
            /// Same layout as And.ToString, with the Or separator string between operands.
            /// </summary>
            public override string ToString(bool visible)
            {
                if (Inner.Count < 1)
                {
                    return string.Empty;
                }
                
                if (Inner.Count == 1)
                {
                    return Inner[0].ToString(visible);
                }

                var resultString = WD.Resources.Get(7898);
                for (int c = 0; c < (Inner.Count); c++)
                {
                    if (c > 0)
                    {
                        resultString += WD.Resources.Get(7375);
                    }

                    resultString += Inner[c].ToString(visible);                    
                }

                return resultString + WD.Resources.Get(7528);
            }
        }
        
        /// <summary>
        /// Plain search term: the raw text, one processed key for each space-separated word, and a
        /// word-search flag.
        /// </summary>
        public class Var : SearchExpression
        {
            private bool mWordSearch = false;
            /// <summary>
            /// Processed words; ProcessVariableString may append the resource 7381 suffix, which
            /// ToString strips again.
            /// </summary>
            private List<string> mKeys = new List<string>();            
            /// <summary>
            /// Raw text as passed to Process; Metadata.Process reads it when a quoted phrase serves
            /// as a field name.
            /// </summary>
            private string mText = string.Empty;
            
            public Var()
            {
            }

            /// <summary>
            /// Characters that ProcessVariableString rejects with -205, except in a quoted field
            /// name.
            /// </summary>
            private static char[] disallowedChars = { '(', ')', '&', '|', '*', '?' };

            public List<string> Keys
            {
                get
                {
                    return mKeys;
                }
            }

            public bool WordSearch
            {
                get
                {
                    return mWordSearch;
                }
            }

            private void SetWordSearch(bool wordSearch)
            {
                mWordSearch = wordSearch;
            }

            public string Text
            {
                get
                {
                    return mText;
                }
            }

            /// <summary>
            /// Outside quotes the text must match the resource regex 7630, or -223 is thrown. Each
            /// space-separated word is processed separately, and WordSearch is overwritten per
            /// word, so it ends as the last word's flag. A null wordSearchTotal lets each word's
            /// own suffix decide; a value forces that mode for every word.
            /// </summary>
            public static SearchExpression Process(string input, ref Dictionary<string, SearchExpression> parts, bool? wordSearchTotal, bool withinQuotionMarks = false, bool isFieldName = false)
            {
                Var v = new Var();
                v.mText = input;

                if(!withinQuotionMarks && !new Regex(WD.Resources.Get(7630)).IsMatch(input))
                {
                    throw new SearchException(-223);
                }

                var splitted = input.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                bool wordSearch;
                foreach(var item in splitted)
                {                    
                    v.mKeys.Add(ProcessVariableString(item, parts, wordSearchTotal, isFieldName, out wordSearch));
                    v.SetWordSearch(wordSearch);
                }

                return v;
            }

            private static void HandleBadChar(string key, char c)
            {
                if(key.IndexOf(c) >= 0)
                {
                    throw new SearchException(-205, c.ToString());
                }
            }

            /// <summary>
            /// A word made of a generated part name plus exactly one trailing character is
            /// rewritten to that part's string form plus the character. Any other word containing a
            /// part name throws -204, including a word equal to the name.
            /// </summary>
            private static string ProcessVariableString(string input, Dictionary<string, SearchExpression> parts, bool? wordSearchTotal, bool isFieldName, out bool wordSearch)
            {
                wordSearch = false;
                foreach (var varKey in parts.Keys)
                {
                    if(input.IndexOf(varKey) == 0 && varKey.Length == input.Length - 1)
                    {
                        input = parts[varKey] + input.Substring(varKey.Length);
                    }
                    else if(input.IndexOf(varKey) >= 0)
                    {
                        throw new SearchException(-204);
                    }                    
                }


                if (!isFieldName)
                {
                    foreach(var c in disallowedChars)
                    {
                        HandleBadChar(input, c);
                    }
                }

                // Words that start or end with the resource 7424 string are rejected with -224.
                if (input.StartsWith(WD.Resources.Get(7424)) || input.EndsWith(WD.Resources.Get(7424)))
                {
                    throw new SearchException(-224);
                }

                // Without a forced mode, a trailing word-search marker from resource 7533 is cut
                // off as the last character and sets wordSearch; otherwise the 7381 suffix is
                // appended unless it is already present. With a forced mode, as for quoted text,
                // '*' or the marker anywhere in the word throws -207, and the suffix is appended
                // only when the mode is false.
                if (!wordSearchTotal.HasValue)
                {
                    if (input.EndsWith(WD.Resources.Get(7533)))
                    {
                        input = input.Substring(0, input.Length - 1);
                        wordSearch = true;
                    }
                    else if (!input.EndsWith(WD.Resources.Get(7381)))
                    {
                        input += WD.Resources.Get(7381);
                        wordSearch = false;
                    }
                }
                else
                {
                    wordSearch = wordSearchTotal.Value;
                    if (input.IndexOf('*') >= 0 || input.IndexOf(WD.Resources.Get(7533)) >= 0)
                    {
                        throw new SearchException(-207);
                    }
                    
                    if (!wordSearchTotal.Value)
                    {
                        input += WD.Resources.Get(7381);
                    }
                }

                return input;
            }

            public override SearchExpression MakeCopy()
            {
                // The copy gets its own key list and keeps Text and WordSearch, so a copy prints
                // the same as the original.
                return new Var() { mKeys = new List<string>(mKeys), mText = mText, mWordSearch = mWordSearch };
            }

            /// <summary>
            /// Prints the 7541 wrapper, the non-empty keys joined by the 7372 string, each with a
            /// trailing 7381 suffix removed, then the wrapper again, and the word-search marker
            /// when WordSearch is set. Empty keys are skipped without a separator because i counts
            /// only printed keys, and a Var with no keys prints as empty.
            /// </summary>
            public override string ToString(bool visible)
            {
                string result = string.Empty;

                if (Keys == null || Keys.Count == 0)
                {
                    return result;
                }

                int i = 0;
                result = WD.Resources.Get(7541);
                foreach (var item in Keys)
                {
                    if (!string.IsNullOrEmpty(item))
                    {
                        if (i > 0)
                        {
                            result += WD.Resources.Get(7372);
                        }

                        if (item.EndsWith(WD.Resources.Get(7381)))
                        {
                            result += item.Substring(0, item.Length - 1);
                        }
                        else
                        {
                            result += item;
                        }

                        i = i + 1;
                    }
                }

                result += WD.Resources.Get(7541);

                if(WordSearch)
                {
                    result += WD.Resources.Get(7533);
                }

                return result;
            }
        }

        /// <summary>
        /// Entry point. Every '(', ')' and '*' is deleted before parsing, and a null result means
        /// an empty query. A top-level Not is rejected with -217, so a purely negative query cannot
        /// stand alone.
        /// </summary>
        public static SearchExpression Parse(string input, Dictionary<string, string> names)
        {
            Dictionary<string, SearchExpression> parts = new Dictionary<string, SearchExpression>();
            input = input.Replace("(", string.Empty);
            input = input.Replace(")", string.Empty);
            input = input.Replace("*", string.Empty);

            var result = Parse(input, ref parts, names);
            if (result == null)
            {
                return null;
            }

            if (result is Not)
            {
                throw new SearchException(-217);
            }

            // Normalization can turn an Or that contains a Not, or an And whose operands are all
            // Nots, into a top-level Not, which this second check rejects.
            result = MakeNegationNormalForm(result);
            if (result is Not)
            {
                throw new SearchException(-217);
            }

            return result;
        }

        /// <summary>
        /// Stages run in a fixed order over one shared parts dictionary. Quoted phrases come first,
        /// so their content is gone from the text before the colon and separator scans. Then come
        /// field:value terms, then groups, then Or before And. Each stage swaps what it consumes
        /// for a generated name that later stages and recursive calls on sub-strings look up in
        /// parts.
        /// </summary>
        private static SearchExpression Parse(string input, ref Dictionary<string, SearchExpression> parts, Dictionary<string, string> names)
        {
            input = input.Trim();

            if (string.IsNullOrEmpty(input))
            {
                return null;
            }

            ProcessMatchingPairsWithContent(ref input, '\"', '\"', ref parts, QuotionMarkParser, names, -220, -220);            
            while(Metadata.Process(ref input, ref parts, names));
            ProcessMatchingPairsWithContent(ref input, '(', ')', ref parts, GroupParser, names, -210, -211);           

            SearchExpression result = Or.Process(ref input, ref parts, names);
            if (result != null)
            {
                return result;
            }

            result = And.Process(ref input, ref parts, names);
            if (result != null)
            {
                return result;
            }

            if (string.IsNullOrEmpty(input))
            {
                return null;
            }

            // A leading NOT string negates the rest, parsed recursively; nothing after it gives a
            // Not with a null Inner.
            if (input.StartsWith(WD.Resources.Get(7282)))
            {
                return new Not(Parse(input.Substring(1), ref parts, names));
            }
            
            // The whole remaining input is one generated name, such as a lone quoted phrase.
            if (parts.ContainsKey(input))
            {                
                return parts[input];
            }

            return Var.Process(input, ref parts, null);
        }        

        /// <summary>
        /// Shared signature of QuotionMarkParser and GroupParser: the characters just before and
        /// after the pair (null at the ends of the input) and the enclosed text. Outputs are the
        /// part's name, the text to insert, and how many characters to remove starting at the
        /// opening character.
        /// </summary>
        private delegate SearchExpression QuotionMarkDelegate(char? before, char? after, string input, ref Dictionary<string, SearchExpression> parts, Dictionary<string, string> names, out string name, out string replacementText, out int length);

        /// <summary>
        /// Turns a quoted phrase into a Var. A '$' right after the closing quote makes it an exact
        /// search and is consumed too: for the phrase foo bar in quotes followed by '$', 7 + 2 + 1
        /// = 10 characters are removed and the keys foo and bar come back with WordSearch set. A
        /// ':' after the phrase marks it as a field name, which skips the disallowed-character
        /// check.
        /// </summary>
        public static SearchExpression QuotionMarkParser(char? before, char? after, string input, ref Dictionary<string, SearchExpression> parts, Dictionary<string, string> names, out string name, out string replacementText, out int length)
        {
            length = input.Length + 2;

            if (before.HasValue && !charsAfterWordSeparator.Contains(before.Value))
            {
                throw new SearchException(-208, before.Value.ToString());
            }

            if(after.HasValue && !charsAfterWordSeparator.Contains(after.Value))
            {
                throw new SearchException(-209, after.Value.ToString());
            }

            var exactSearch = after.HasValue ? after.Value == '$' : false;

            var v = SearchExpression.Var.Process(input, ref parts, exactSearch, true, after.HasValue && after.Value == ':');
            name = string.Format(WD.Resources.Get(7561), parts.Count);
            replacementText = name;

            if(exactSearch)
            {
                length += 1;
            }

            return v;
        }

        /// <summary>
        /// Parses a bracketed group recursively with the same parts, then takes its name from
        /// parts.Count, which already includes any parts the inner parse added. The group is
        /// replaced by the name with the 7372 string on each side, leaving out the leading one when
        /// a '-' precedes the group. A null inner result makes the caller simply delete the group.
        /// </summary>
        public static SearchExpression GroupParser(char? before, char? after, string input, ref Dictionary<string, SearchExpression> parts, Dictionary<string, string> names, out string name, out string replacementText, out int length)
        {
            length = input.Length + 2;
            var expr = Parse(input, ref parts, names);
            name = string.Format(WD.Resources.Get(7561), parts.Count);
            replacementText = string.Empty;
            if (!before.HasValue || before.Value != '-')
            {
                replacementText = WD.Resources.Get(7372);
            }
            replacementText += name + WD.Resources.Get(7372);
            return expr;
        }

        /// <summary>
        /// Repeatedly finds the first beginChar and scans to its matching endChar while counting
        /// nested beginChars, then hands the enclosed text to parser. The span is replaced and the
        /// part stored, or just removed when the parser returns null, and the loop ends when no
        /// beginChar is left or one has no match. For '(x(y)z)', the inner '(' raises the depth to
        /// 1, the first ')' lowers it back, and the second closes the pair. Because endChar is
        /// tested first, identical begin and end characters, as with quotes, never nest.
        /// </summary>
        private static void ProcessMatchingPairsWithContent(ref string input, char beginChar, char endChar, ref Dictionary<string, SearchExpression> parts, QuotionMarkDelegate parser, Dictionary<string, string> names, int ERROR_UNTERMINATED_BEGIN, int ERROR_UNTERMINATED_END)
        {
            int indexOfFirstBegin;
            bool hasMatchingEnd;
            do
            {
                indexOfFirstBegin = input.IndexOf(beginChar);
                if(indexOfFirstBegin < 0)
                {
                    break;
                }

                hasMatchingEnd = false;
                var depthOfCheck = 0;

                for (int c = indexOfFirstBegin + 1; c < input.Length; c++)
                {
                    if (input[c] == endChar)
                    {
                        if (depthOfCheck > 0)
                        {
                            depthOfCheck -= 1;
                            continue;
                        }

                        hasMatchingEnd = true;
                        
                        var enclosedInput = input.Substring(indexOfFirstBegin + 1, c - (indexOfFirstBegin + 1));                        
                        
                        char? before = null;
                        char? after = null;
                    

                        if (indexOfFirstBegin > 0)
                        {
                            before = input[indexOfFirstBegin - 1];
                        }

                        if (c < input.Length - 1)
                        {
                            after = input[c + 1];
                        }

                        string name, replacementString;
                        int length;
                        var p = parser(before, after, enclosedInput, ref parts, names, out name, out replacementString, out length);
                        if (p != null)
                        {
                            input = input.Remove(indexOfFirstBegin, length);
                            input = input.Insert(indexOfFirstBegin, replacementString);

                            parts.Add(name, p);
                            break;
                        }

                        input = input.Remove(indexOfFirstBegin, length);
                        break;
                    }

                    if(input[c] == beginChar)
                    {
                        depthOfCheck += 1;
                    }
                }

            } while (hasMatchingEnd);

            // A beginChar still present means the last scan found no end, such as an odd number of
            // quotes; an endChar left afterwards has no opening partner.
            if (indexOfFirstBegin >= 0)
            {
                throw new SearchException(ERROR_UNTERMINATED_END, endChar.ToString());
            }

            if (input.IndexOf(endChar) >= 0)
            {                
                throw new SearchException(ERROR_UNTERMINATED_BEGIN, beginChar.ToString());
            }
        }

        

        /// <summary>
        /// Pushes negations outward through De Morgan rewrites and flattens nested And and Or,
        /// changing And and Or operand lists in place. Var, Metadata and other nodes come back
        /// unchanged.
        /// </summary>
        private static SearchExpression MakeNegationNormalForm(SearchExpression expr)
        {
            if (expr is Var)
            {
                return expr;
            }

            if (expr is Not)
            {
                // Normalizes the operand first; if the result is itself a Not, the two negations
                // cancel.
                var answer = MakeNegationNormalForm((expr as Not).Inner);
                if (answer is Not)
                {
                    return (answer as Not).Inner;                    
                }

                return new Not(answer);
            }

            if (expr is And)
            {
                bool allToNot = true;
                var and = expr as And;
                for (int c = 0; c < and.Inner.Count; c++)
                {
                    // Normalizes each operand in place. A nested And is spliced in: its first
                    // operand takes this slot and the rest are appended at the end, where the
                    // loop, which rereads Count, still visits them; for example, And[a, And[b, c],
                    // d] becomes And[a, b, d, c]. An empty nested And is dropped, and c steps back
                    // so the next operand is not skipped.
                    and.Inner[c] = MakeNegationNormalForm(and.Inner[c]);                    
                    if (and.Inner[c] is And)
                    {
                        var innerAnd = and.Inner[c] as And;
                        if (innerAnd.Inner.Count == 0)
                        {
                            and.Inner.RemoveAt(c);
                            c--;
                            continue;
                        }

                        and.Inner[c] = innerAnd.Inner[0];

                        for (int d = 1; d < innerAnd.Inner.Count; d++)
                        {
                            and.Inner.Add(innerAnd.Inner[d]);
                        }
                    }

                    if (!(and.Inner[c] is Not))
                    {
                        allToNot = false;
                    }
                }

                // When every operand is a Not, !a & !b is rewritten as !(a | b).
                if (allToNot)
                {
                    Or or = new Or();

                    for (int c = 0; c < and.Inner.Count; c++)
                    {
                        or.Inner.Add((and.Inner[c] as Not).Inner);
                    }

                    return new Not(or);
                }
                else
                {
                    return expr;
                }
            }

            if (expr is Or)
            {
                bool hasNots = false;
                var or = expr as Or;
                for (int c = 0; c < or.Inner.Count; c++)
                {
                    // Same in-place normalization and splicing as in the And branch.
                    or.Inner[c] = MakeNegationNormalForm(or.Inner[c]);
                    if (or.Inner[c] is Or)
                    {
                        var innerOr = or.Inner[c] as Or;
                        if (innerOr.Inner.Count == 0)
                        {
                            or.Inner.RemoveAt(c);
                            c--;
                            continue;
                        }
                        
                        or.Inner[c] = innerOr.Inner[0];

                        for (int d = 1; d < innerOr.Inner.Count; d++)
                        {
                            or.Inner.Add(innerOr.Inner[d]);
                        }
                    }

                    if (or.Inner[c] is Not)
                    {
                        hasNots = true;
                    }
                }

                // Any Not among the operands rewrites the Or, for example a | !b as !(!a & b): Not
                // operands are unwrapped and the others are wrapped in a new Not.
                if (hasNots)
                {
                    And and = new And();

                    for (int c = 0; c < or.Inner.Count; c++)
                    {
                        if (or.Inner[c] is Not)
                        {
                            and.Inner.Add((or.Inner[c] as Not).Inner);
                        }
                        else
                        {
                            and.Inner.Add(new Not(or.Inner[c]));
                        }
                    }

                    return new Not(and);
                }

                return or;
            }

            return expr;
        }
    }
}
