/*
 * Stores a password as plain text behind a fixed prefix: Serialize copies the characters into a
 * new prefixed string, and Deserialize returns the remainder as a new array.
 */
using System;
using Access;
using Resources;

namespace Models;

public sealed class CharArrayConverter : IPasswordProtector
{
    public string Name => Messages.Ie();

    public bool AlwaysAccepts => true;

    public string NullMessage => Messages.CharsArgument();

    public string Serialize(char[] chars)
    {
        if (chars == null)
        {
            throw new ArgumentNullException(Messages.CharsArgument());
        }
        return Messages.PlainPrefix() + new string(chars);
    }

    public char[] Deserialize(string value)
    {
        // A null value, or one not starting with the prefix (ordinal comparison), throws
        // FormatException.
        if (value == null || !value.StartsWith(Messages.PlainPrefix(), StringComparison.Ordinal))
        {
            throw new FormatException(Messages.InvalidPlainFormat());
        }
        return value.Substring(Messages.PlainPrefix().Length).ToCharArray();
    }
}
