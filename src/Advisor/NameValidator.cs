/*
 * Checks candidate account names and supplies two fixed names passed through Localizer.Translate.
 */
using App.Commands;
using Resources;
using System;
using System.Text.RegularExpressions;

namespace Advisor;

public static class NameValidator
{
    private static readonly Regex namePattern = new Regex(Messages.ub(), RegexOptions.CultureInvariant);

    public static string DefaultName()
    {
        return Localizer.Translate(Messages.uA());
    }

    public static string FallbackName()
    {
        return Localizer.Translate(Messages.ua());
    }

    /// <summary>
    /// Rejects null or empty names, names over 20 characters and names containing a fixed resource
    /// substring, then requires a full pattern match. The 20-character cap applies on top of any
    /// profile length.
    /// </summary>
    public static bool IsValidName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }
        string text = name;
        if (text.Length > 20)
        {
            return false;
        }
        if (text.IndexOf(Messages.uB(), StringComparison.Ordinal) >= 0)
        {
            return false;
        }
        return namePattern.IsMatch(text);
    }
}
