/*
 * Adds one CKVersion to another in place, field by field. Which lower fields are reset to zero
 * depends on how much of the increment is zero. After adding, any field above 999 carries into the
 * next higher field, working from Build up to Major. If Major ends above 999, the sum is thrown
 * away. The original version is then stepped by one unit in the field chosen by
 * displayedVersionFields and carried the same way. Major is capped at 999, and the return value
 * reports whether the cap was hit.
 */
using MelnoTec.Common;
using MelnoTec.Common.Convert;
using MelnoTec.Common.GUI;
using DevExpress.Xpf.PivotGrid;

namespace MelnoTec.DMS
{
    static class CKVersionHelper
    {
        public static bool Increment(this CKVersion ver, CKVersion incVer, int displayedVersionFields)
        {
            bool fullCircle = false;
            // The copy is taken before any field changes, so the overflow fallback can restart
            // from the value the caller passed in rather than from the overflowed sum.
            CKVersion original = new CKVersion(ver);

            if (incVer.Major > 0 && incVer.Minor == 0 && incVer.Patch == 0 && incVer.Build == 0)
            {
                // Reset lower fields to 0 if only Major is incremented
                ver.Major += incVer.Major;
                ver.Minor = 0;
                ver.Patch = 0;
                ver.Build = 0;
            }
            else if (incVer.Minor > 0 && incVer.Patch == 0 && incVer.Build == 0)
            {
                // Reset Patch and Build if Minor is incremented
                ver.Major += incVer.Major;
                ver.Minor += incVer.Minor;
                ver.Patch = 0;
                ver.Build = 0;
            }
            else if (incVer.Patch > 0 && incVer.Build == 0)
            {
                // Reset Build if Patch is incremented
                ver.Major += incVer.Major;
                ver.Minor += incVer.Minor;
                ver.Patch += incVer.Patch;
                ver.Build = 0;
            }
            else
            {
                // Increment all fields
                ver.Major += incVer.Major;
                ver.Minor += incVer.Minor;
                ver.Patch += incVer.Patch;
                ver.Build += incVer.Build;
            }

            if (ver.Build > 999)
            {
                ver.Build = 0;
                ver.Patch++;
            }

            if (ver.Patch > 999)
            {
                ver.Build = 0;
                ver.Patch = 0;
                ver.Minor++;
            }

            if (ver.Minor > 999)
            {
                ver.Build = 0;
                ver.Patch = 0;
                ver.Minor = 0;
                ver.Major++;
            }

            // Only an overflow of Major triggers the fallback; any lower overflow has already been
            // carried away above.
            if (ver.Major > 999)
            {
                CKVersion old = new CKVersion(original);

                // Values 1 to 4 select the lowest displayed field to step by one. Any other value
                // leaves the copy as the original, so ver simply reverts to its pre-call value.
                switch (displayedVersionFields)
                {
                    case 4:
                        old.Build++;
                        break;
                    case 3:
                        old.Build = 0;
                        old.Patch++;
                        break;
                    case 2:
                        old.Build = 0;
                        old.Patch = 0;
                        old.Minor++;
                        break;
                    case 1:
                        old.Build = 0;
                        old.Patch = 0;
                        old.Minor = 0;
                        old.Major++;
                        break;
                }

                // The stepped field of the copy can overflow, so the copy is carried upward.
                if (old.Build > 999)
                {
                    old.Build = 0;
                    old.Patch++;
                }

                if (old.Patch > 999)
                {
                    old.Build = 0;
                    old.Patch = 0;
                    old.Minor++;
                }

                if (old.Minor > 999)
                {
                    old.Build = 0;
                    old.Patch = 0;
                    old.Minor = 0;
                    old.Major++;
                }

                // All four fields are copied back, which replaces whatever the overflowed sum left
                // in ver.
                ver.Build = old.Build;
                ver.Patch = old.Patch;
                ver.Minor = old.Minor;
                ver.Major = old.Major;

                if(ver.Major > 999)
                {
                    ver.Major = 999;
                    fullCircle = true;
                }
            }

            return fullCircle;
        }
    }
}
