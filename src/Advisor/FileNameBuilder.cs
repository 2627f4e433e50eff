/*
 * Builds a length-limited account name from two name values and an AccountProfile. LoginGenerator
 * normalizes each value, and ShortenToFit fills the profile's segment template and shortens parts
 * until the name plus suffix fits. BuildFileName then rejects reserved names. A failed step yields
 * null, while a null profile or a non-positive counter throws.
 */
using Resources;
using Access;
using Models;
using System;
using System.Globalization;
using System.Collections.Generic;

namespace Advisor;

public static class FileNameBuilder
{
    public static string BuildFileName(Document2 document, AccountProfile profile, string suffixe = "", int partLength = 0, int counter = 0)
    {
        return BuildFileName(document.GetDescription(), document.GetFooter(), profile, suffixe, partLength, counter);
    }

    public static string BuildFileName(string primaryValue, string secondaryValue, AccountProfile regle, string suffixe = "", int partLength = 0, int counter = 0)
    {
        if (regle == null)
        {
            throw new ArgumentNullException(Messages.Uy());
        }
        // The given name is normalized with the profile's primary type and the surname with its
        // fallback type.
        string text = LoginGenerator.Generate(primaryValue, NamePart.GivenName, regle.PrimaryType());
        string text2 = LoginGenerator.Generate(secondaryValue, NamePart.Surname, regle.FallbackType());
        ShortenResult result = ShortenToFit(regle.Identity(), text, text2, regle.NameLength(), suffixe, partLength, EnsurePositive(counter));
        if (result.Name() == null)
        {
            return null;
        }
        // The name's invariant upper-case form is looked up in the reserved list, and a listed
        // name returns null.
        if (regle.ReservedNames().Contains(result.Name().ToUpperInvariant()))
        {
            return null;
        }
        return result.Name();
    }

    internal static int EnsurePositive(int value)
    {
        if (value <= 0)
        {
            throw new ArgumentOutOfRangeException(Messages.UZ(), Messages.Uz());
        }
        return value;
    }

    /// <summary>
    /// Each part gets a priority. Literals get 0 and are never shortened. Full-length name values
    /// get 1 and are shortened first. Counters and fixed-length prefixes get 2 and are shortened
    /// only when no priority-1 part can give up a character. Status is Execute for an invalid
    /// template, Read for an empty name value, Write for a final name too long or invalid, and None
    /// on success.
    /// </summary>
    internal static ShortenResult ShortenToFit(MessageTemplate template, string primary, string secondary, int maxLength, string suffixe, int partLength, int counter)
    {
        if (!template.IsValid())
        {
            return new ShortenResult(null, false, AccessFlags.Execute);
        }
        string text = suffixe ?? Messages.a();
        int count = template.Parts().Count;
        string[] array = new string[count];
        int[] array2 = new int[count];
        for (int i = 0; i < count; i++)
        {
            Segment segment = template.Parts()[i];
            if (segment.Kind() == SegmentKind.Literal)
            {
                array[i] = segment.Literal ?? Messages.a();
                array2[i] = 0;
                continue;
            }
            if (segment.Kind() == SegmentKind.Counter || segment.Kind() == SegmentKind.Year)
            {
                // Callers pass the school year as the counter. A two-character year keeps only the
                // last two digits, so 2025 becomes 25 before formatting.
                array[i] = ((segment.Length() == 2) ? (counter % 100).ToString(Messages.sg(), CultureInfo.InvariantCulture) : counter.ToString(Messages.sh(), CultureInfo.InvariantCulture));
                array2[i] = 2;
                continue;
            }
            string text2 = ((segment.Kind() == SegmentKind.Primary) ? primary : secondary);
            if (string.IsNullOrEmpty(text2))
            {
                return new ShortenResult(null, false, AccessFlags.Read);
            }
            // A segment with no length keeps the whole value. At the plural position, a partLength
            // above 1 overrides the segment length.
            int? num = segment.Length();
            int num2 = num.GetValueOrDefault();
            if (i == template.PluralPosition() && partLength > 1)
            {
                num2 = partLength;
            }
            if (num2 == 0)
            {
                array[i] = text2;
                array2[i] = 1;
            }
            else
            {
                array[i] = text2.Substring(0, Math.Min(num2, text2.Length)).TrimEnd('-');
                array2[i] = 2;
            }
        }
        int num3 = 0;
        foreach (string obj in array)
        {
            num3 += obj.Length;
        }
        // The budget for the parts excludes the suffix and never drops below 1.
        int num4 = maxLength - text.Length;
        if (num4 < 1)
        {
            num4 = 1;
        }
        bool flag = false;
        // Example: maxLength 8, no suffix, full-length Jonathan, a dot literal and full-length Doe
        // total 12 against a budget of 8. Doe, at 3 characters, cannot be picked, so Jonathan
        // loses one character per pass until Jona.Doe fits. On equal lengths the earliest part is
        // chosen.
        while (num3 > num4)
        {
            int num5 = -1;
            int num6 = 0;
            for (int j = 0; j < count; j++)
            {
                if (array2[j] != 1)
                {
                    continue;
                }
                string text3 = array[j];
                if (text3.Length > 3 && text3.Substring(0, text3.Length - 1).TrimEnd('-').Length >= 3 && text3.Length > num6)
                {
                    num6 = text3.Length;
                    num5 = j;
                }
            }
            if (num5 < 0)
            {
                for (int k = 0; k < count; k++)
                {
                    if (array2[k] != 2)
                    {
                        continue;
                    }
                    string text4 = array[k];
                    if (text4.Length > 1 && text4.Substring(0, text4.Length - 1).TrimEnd('-').Length >= 1 && text4.Length > num6)
                    {
                        num6 = text4.Length;
                        num5 = k;
                    }
                }
            }
            flag = true;
            // With nothing left to shorten, the joined text is cut to the budget. Trailing dots,
            // hyphens and underscores are stripped, and the loop ends.
            if (num5 < 0)
            {
                string text5 = string.Concat(array);
                text5 = text5.Substring(0, Math.Min(num4, text5.Length)).TrimEnd('.', '-', '_');
                array = new string[1] { text5 };
                break;
            }
            int length = array[num5].Length;
            array[num5] = array[num5].Substring(0, length - 1).TrimEnd('-');
            // Subtracts the real drop, which includes any hyphens trimmed along with the
            // character.
            num3 -= length - array[num5].Length;
        }
        string text6 = string.Concat(array) + text;
        // The suffix is added only at this point. A failure still reports whether any shortening
        // pass ran.
        if (text6.Length > maxLength || !NameValidator.IsValidName(text6))
        {
            return new ShortenResult(null, flag, AccessFlags.Write);
        }
        return new ShortenResult(text6, flag, AccessFlags.None);
    }
}
