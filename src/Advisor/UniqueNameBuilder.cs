/*
 * Builds a name of at most 64 characters, appending a wrapped qualifier when the checker reports
 * ownership.
 */
using Resources;
using System;

namespace Advisor;

public static class UniqueNameBuilder
{
    public static string BuildUniqueName(string name, string qualifier, string scope, IOwnershipChecker checker)
    {
        string text = qualifier ?? Messages.a();
        string text2 = scope ?? Messages.a();
        string text3 = TextHelpers.Truncate(name, 64);
        if (text3.Length == 0)
        {
            text3 = TextHelpers.Truncate(text, 64);
        }
        if (checker == null || text.Length == 0)
        {
            return text3;
        }
        // When IsOwner returns true for the scope, normalized name and qualifier, the name is cut
        // so the qualifier, wrapped in two resource strings, still fits within 64 characters.
        if (!checker.IsOwner(text2, TextHelpers.Normalize(text3), text))
        {
            return text3;
        }
        string text4 = Messages.EB() + text + Messages.Eb();
        text3 = TextHelpers.Truncate(name, 64 - text4.Length) + text4;
        if (text3.Length > 64)
        {
            text3 = text3.Substring(0, 64);
        }
        return text3;
    }
}
