/*
 * Keeps, for one Guid, the versions a search hit may still have, and combines such lists with set
 * logic. Two sets hold the state. A null positiveVersions means any version, and a set means only
 * those versions. negativeVersions lists excluded versions, and null means the list matches
 * nothing. And, Or and Not normalize their inputs in place, build a new list and normalize it
 * again; And and Or also require equal Guids. MergeResults walks two Guid-sorted sequences and
 * folds adjacent lists with the same Guid; equality, ordering and hashing use the Guid alone.
 */
using System;
using System.Collections.Generic;
using MelnoTec.Common;

namespace MelnoTec.DMS;

/// <summary>
/// Resultliste für Versionen
/// Enthält alle Versionen, die für eine gefundene Datei infrage kommen
/// </summary>
internal class VersionList : IComparable, IComparable<VersionList>, IComparable<Guid>
{
    /// <summary>
    /// Null stands for any version, which GetVersions reports as CKVersion.Zero;
    /// AddPosVersion(CKVersion.Zero) puts it back to null.
    /// </summary>
    private HashSet<CKVersion> positiveVersions;

    /// <summary>
    /// Null marks a list that matches nothing: IsNull is then true, IsNegVersion answers true for
    /// every version, and AddNegVersion ignores new entries. After Normalize, an explicit positive
    /// set leaves this empty.
    /// </summary>
    private HashSet<CKVersion> negativeVersions;

    private Guid listGuid;

    /// <summary>
    /// A new list allows any version and excludes none, so IsNull is false.
    /// </summary>
    public VersionList(Guid guid)
    {
        SetGuid(guid);
        positiveVersions = null;
        negativeVersions = new HashSet<CKVersion>();
    }

    public Guid Guid
    {
        get
        {
            return listGuid;
        }
    }

    private void SetGuid(Guid a)
    {
        listGuid = a;
    }

    /// <summary>
    /// Gibt nicht zulässige Versionen zurück
    /// </summary>
    public IEnumerable<CKVersion> GetNegativeVersions()
    {
        if (negativeVersions != null)
        {
            foreach (CKVersion item in negativeVersions)
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// Gibt zulässige Versionen zurück (wobei [0] für unbestimmte Version steht, wenn bereits eine Datei gefunden wurde, 
    /// sie aber nicht in einer bestimmten Version steht)
    /// </summary>
    public IEnumerable<CKVersion> GetVersions()
    {
        if (positiveVersions == null)
        {
            yield return CKVersion.Zero;
            yield break;
        }
        foreach (CKVersion item in positiveVersions)
        {
            yield return item;
        }
    }

    public bool IsNegVersion(CKVersion ver)
    {
        if (negativeVersions != null)
        {
            return negativeVersions.Contains(ver);
        }
        // With no negative set the list matches nothing, so every version counts as excluded.
        return true;
    }

    public bool IsNull
    {
        get
        {
            // Also true when both sets exist but are empty, as And of a list allowing {1} and one
            // allowing {2} yields. A null positive set is never empty, since it still allows all
            // versions not excluded.
            if (negativeVersions == null)
            {
                return true;
            }
            if (positiveVersions != null && negativeVersions != null)
            {
                return positiveVersions.Count == 0 && negativeVersions.Count == 0;
            }
            return false;
        }
    }

    public void AddPosVersion(CKVersion ver)
    {
        // Zero widens the list to any version and drops the explicit entries collected so far.
        if (ver == CKVersion.Zero)
        {
            positiveVersions = null;
            return;
        }
        if (positiveVersions == null)
        {
            positiveVersions = new HashSet<CKVersion>();
        }
        positiveVersions.Add(ver);
    }

    private void AddNegVersion(CKVersion a)
    {
        if (negativeVersions != null)
        {
            negativeVersions.Add(a);
        }
    }

    public static VersionList And(VersionList a, VersionList b)
    {
        // Both inputs are normalized in place, so callers see their lists change; lists of
        // different Guids cannot be combined.
        a.Normalize();
        b.Normalize();
        if (b.Guid != a.Guid)
        {
            throw new SearchException(-217, al.atn(-1784059409));
        }
        VersionList versionList = new VersionList(a.Guid);
        // Exclusions are united, and if either side matches nothing, so does the result.
        if (b.negativeVersions == null || a.negativeVersions == null)
        {
            versionList.negativeVersions = null;
        }
        else if (b.negativeVersions.Count == 0)
        {
            versionList.negativeVersions = new HashSet<CKVersion>(a.negativeVersions);
        }
        else if (a.negativeVersions.Count == 0)
        {
            versionList.negativeVersions = new HashSet<CKVersion>(b.negativeVersions);
        }
        else
        {
            foreach (CKVersion item in b.negativeVersions)
            {
                versionList.AddNegVersion(item);
            }
            foreach (CKVersion item2 in a.negativeVersions)
            {
                versionList.AddNegVersion(item2);
            }
        }
        // Allowed versions are intersected, with null acting as any version. Example: a allows
        // {1,2} and b allows any version but 2; the result first allows {1,2} and excludes {2},
        // and the final Normalize reduces it to {1}. With no shared version the set stays empty
        // and IsNull reports the result empty.
        if (b.positiveVersions == null)
        {
            if (a.positiveVersions != null)
            {
                versionList.positiveVersions = new HashSet<CKVersion>(a.positiveVersions);
            }
            else
            {
                versionList.positiveVersions = null;
            }
        }
        else if (a.positiveVersions == null)
        {
            versionList.positiveVersions = new HashSet<CKVersion>(b.positiveVersions);
        }
        else
        {
            versionList.positiveVersions = new HashSet<CKVersion>();
            foreach (CKVersion item3 in b.positiveVersions)
            {
                if (a.positiveVersions.Contains(item3))
                {
                    versionList.AddPosVersion(item3);
                }
            }
        }
        versionList.Normalize();
        return versionList;
    }

    public static VersionList AndNot(VersionList a, VersionList b)
    {
        // A version passes when a allows it and b does not.
        return And(a, Not(b));
    }

    public static VersionList Or(VersionList a, VersionList b)
    {
        a.Normalize();
        b.Normalize();
        if (b.Guid != a.Guid)
        {
            throw new SearchException(-217, al.atn(-1784059409));
        }
        VersionList versionList = new VersionList(b.Guid);
        // Null on either side means any version, so the union is any version too; otherwise the
        // explicit sets are united.
        if (a.positiveVersions == null || b.positiveVersions == null)
        {
            versionList.positiveVersions = null;
        }
        else
        {
            foreach (CKVersion item in a.positiveVersions)
            {
                versionList.AddPosVersion(item);
            }
            foreach (CKVersion item2 in b.positiveVersions)
            {
                versionList.AddPosVersion(item2);
            }
        }
        // If one side matches nothing, the other side's exclusions carry over unchanged.
        if (a.negativeVersions == null)
        {
            if (b.negativeVersions != null)
            {
                versionList.negativeVersions = new HashSet<CKVersion>(b.negativeVersions);
            }
            else
            {
                versionList.negativeVersions = null;
            }
        }
        else if (b.negativeVersions == null)
        {
            versionList.negativeVersions = new HashSet<CKVersion>(a.negativeVersions);
        }
        else if (a.positiveVersions == null && b.positiveVersions != null)
        {
            // a allows any version except its exclusions, so a version stays excluded only if b
            // does not allow it. Example: a excludes {2,3} and b allows {2,5}, so the result
            // allows any version but 3.
            foreach (CKVersion item3 in a.negativeVersions)
            {
                if (!b.positiveVersions.Contains(item3))
                {
                    versionList.negativeVersions.Add(item3);
                }
            }
        }
        else if (b.positiveVersions == null && a.positiveVersions != null)
        {
            foreach (CKVersion item4 in b.negativeVersions)
            {
                if (!a.positiveVersions.Contains(item4))
                {
                    versionList.negativeVersions.Add(item4);
                }
            }
        }
        else
        {
            // A version stays excluded only if both sides exclude it: excluding {2,3} or {3,4}
            // leaves only 3 excluded. Entries go into the empty set the constructor created.
            foreach (CKVersion item5 in b.negativeVersions)
            {
                if (a.negativeVersions.Contains(item5))
                {
                    versionList.negativeVersions.Add(item5);
                }
            }
        }
        versionList.Normalize();
        return versionList;
    }

    /// <summary>
    /// Brings the sets into one form. With an explicit positive set, excluded versions are removed
    /// from it and the exclusions are dropped; if nothing is left, the negative set becomes null so
    /// the list matches nothing. Example: allowing {2,3} and excluding {3} becomes allowing {2};
    /// allowing {3} and excluding {3} becomes empty. A null negative set clears any explicit
    /// positive set.
    /// </summary>
    private void Normalize()
    {
        if (negativeVersions != null)
        {
            if (positiveVersions != null)
            {
                bool flag = false;
                foreach (CKVersion item in negativeVersions)
                {
                    if (positiveVersions.Contains(item))
                    {
                        positiveVersions.Remove(item);
                        if (positiveVersions.Count == 0)
                        {
                            flag = true;
                            break;
                        }
                    }
                }
                if (flag)
                {
                    positiveVersions = new HashSet<CKVersion>();
                    negativeVersions = null;
                }
                else
                {
                    negativeVersions = new HashSet<CKVersion>();
                }
            }
        }
        else
        {
            positiveVersions?.Clear();
        }
    }

    public static VersionList Not(VersionList a)
    {
        // Complement: empty becomes any version, any version becomes empty, an explicit set
        // becomes any version except that set, and any version except some becomes exactly those.
        // a itself is normalized in place.
        a.Normalize();
        VersionList versionList = new VersionList(a.Guid);
        if (a.IsNull)
        {
            versionList.positiveVersions = null;
            versionList.negativeVersions = new HashSet<CKVersion>();
        }
        else if (a.negativeVersions != null && a.negativeVersions.Count == 0)
        {
            versionList.positiveVersions = null;
            if (a.positiveVersions == null)
            {
                versionList.positiveVersions = new HashSet<CKVersion>();
                versionList.negativeVersions = null;
            }
            else
            {
                versionList.negativeVersions = new HashSet<CKVersion>(a.positiveVersions);
            }
        }
        else if (a.positiveVersions == null)
        {
            versionList.positiveVersions = new HashSet<CKVersion>(a.negativeVersions);
            versionList.negativeVersions = new HashSet<CKVersion>();
        }
        else
        {
            versionList.positiveVersions = null;
            versionList.negativeVersions = new HashSet<CKVersion>(a.positiveVersions);
        }
        versionList.Normalize();
        return versionList;
    }

    public override bool Equals(object obj)
    {
        // null or another type throws instead of returning false. Only Guids are compared, so
        // lists with different versions but the same Guid are equal, which MergeResults uses to
        // group entries.
        if (!(obj is VersionList))
        {
            throw new ArgumentException(al.atn(-1784059394));
        }
        return CompareTo((VersionList)obj) == 0;
    }

    public override int GetHashCode()
    {
        return Guid.GetHashCode();
    }

    public int CompareTo(VersionList other)
    {
        if (other == null)
        {
            return 1;
        }
        return CompareTo(other.Guid);
    }

    public int CompareTo(Guid other)
    {
        return Guid.CompareTo(other);
    }

    public int CompareTo(object obj)
    {
        if (!(obj is VersionList))
        {
            throw new ArgumentException(al.atn(-1784059394));
        }
        return CompareTo((VersionList)obj);
    }

    public override string ToString()
    {
        // An empty list gets a fixed text. Otherwise the allowed and excluded parts are joined by
        // a separator, each entry is followed by a delimiter, and a null set is printed as a
        // marker.
        if (IsNull)
        {
            return al.atn(-1784059429);
        }
        string text = string.Empty;
        if (positiveVersions == null)
        {
            text += al.atn(-1784064465);
        }
        else
        {
            text += al.atn(-1783981052);
            foreach (CKVersion item in positiveVersions)
            {
                text = text + item.ToString() + al.atn(-1783922936);
            }
            text += al.atn(-1783957753);
        }
        text += al.atn(-1783950533);
        if (negativeVersions == null)
        {
            text += al.atn(-1784064465);
        }
        else
        {
            text += al.atn(-1783981052);
            foreach (CKVersion item2 in negativeVersions)
            {
                text = text + item2.ToString() + al.atn(-1783922936);
            }
            text += al.atn(-1783957753);
        }
        return text;
    }

    public static IEnumerable<VersionList> MergeResults(IEnumerable<VersionList> n1, IEnumerable<VersionList> n2)
    {
        // Yields one list per run of equal Guids. Entries are combined only when they come out
        // next to each other, which holds when both inputs are ascending by Guid.
        using (IEnumerator<VersionList> enumerator1 = n1.GetEnumerator())
        using (IEnumerator<VersionList> enumerator2 = n2.GetEnumerator())
        {
            bool flag = enumerator1.MoveNext();
            bool flag2 = enumerator2.MoveNext();
            // An accumulator with the empty Guid means nothing has been collected yet, so input
            // lists with the empty Guid are never yielded.
            VersionList versionList = new VersionList(default(Guid));
            while (true)
            {
                if (!flag && !flag2)
                {
                    if (versionList.CompareTo(default(Guid)) == 0)
                    {
                        break;
                    }
                    yield return versionList;
                    break;
                }
                VersionList next;
                // Takes from whichever sequence still has items; when both do, it takes the
                // smaller Guid, and the second sequence on a tie.
                if (!flag)
                {
                    next = enumerator2.Current;
                    flag2 = enumerator2.MoveNext();
                }
                else if (!flag2)
                {
                    next = enumerator1.Current;
                    flag = enumerator1.MoveNext();
                }
                else if (enumerator1.Current.CompareTo(enumerator2.Current) < 0)
                {
                    next = enumerator1.Current;
                    flag = enumerator1.MoveNext();
                }
                else
                {
                    next = enumerator2.Current;
                    flag2 = enumerator2.MoveNext();
                }
                // For the same Guid only next's allowed versions are merged; its exclusions are
                // not taken over.
                if (next.Equals(versionList))
                {
                    // An accumulator that already allows any version stays so; a CKVersion.Zero
                    // from next widens it to any version.
                    if (versionList.positiveVersions != null)
                    {
                        foreach (CKVersion version in next.GetVersions())
                        {
                            if (version == CKVersion.Zero)
                            {
                                versionList.positiveVersions = null;
                            }
                            else
                            {
                                versionList.AddPosVersion(version);
                            }
                            versionList.AddPosVersion(version);
                        }
                    }
                }
                else if (versionList.CompareTo(default(Guid)) != 0)
                {
                    yield return versionList;
                    // The new accumulator is the input list itself, not a copy, so later merges
                    // change that caller's object in place.
                    versionList = next;
                }
                else
                {
                    versionList = next;
                }
            }
        }
    }
}
