/*
 * Splits free text holding a name into two groups of words by looking for words written entirely
 * in upper case. The chosen words become the key of a KeyValueEntry and the remaining words become
 * its value. The result's flag is false only when the upper-case words form one unbroken run at
 * the start or the end of the text.
 */
using ActiveDirectorySync;
using Resources;
using System;
using System.Collections.Generic;

namespace Advisor;

public static class NameSplitter
{
    private static readonly char[] trimChars = new char[2] { ' ', ',' };

    public static KeyValueEntry SplitName(string texte)
    {
        if (string.IsNullOrEmpty(texte))
        {
            return new KeyValueEntry(Messages.a(), Messages.a(), false);
        }
        List<string> list = new List<string>();
        string[] array = TextHelpers.WhitespacePattern.Split(texte.Trim());
        foreach (string text in array)
        {
            if (text.Length > 0)
            {
                list.Add(text);
            }
        }
        if (list.Count == 0)
        {
            return new KeyValueEntry(Messages.a(), Messages.a(), false);
        }
        if (list.Count == 1)
        {
            return new KeyValueEntry(list[0].Trim(','), Messages.a(), false);
        }
        int count = list.Count;
        bool[] array2 = new bool[count];
        int num = 0;
        for (int j = 0; j < count; j++)
        {
            bool flag = false;
            bool flag2 = false;
            string text2 = list[j];
            for (int k = 0; k < text2.Length; k++)
            {
                char c = text2[k];
                if (char.IsLetter(c))
                {
                    flag = true;
                    if (char.IsLower(c))
                    {
                        flag2 = true;
                    }
                }
            }
            // A word counts as upper case when it has at least one letter and no lower-case
            // letter. So DOE, counts, but a bare number does not.
            array2[j] = flag && !flag2;
            if (array2[j])
            {
                num++;
            }
        }
        int num2;
        for (num2 = 0; num2 < count && array2[num2]; num2++)
        {
        }
        int num3 = 0;
        while (num3 < count && array2[count - 1 - num3])
        {
            num3++;
        }
        int i;
        int num4;
        bool flag3;
        // Example: DOE Jane and Jane DOE both give key DOE, value Jane and flag false. jane doe
        // has no upper-case word, so the first word becomes the key, giving key jane, value doe
        // and flag true.
        if (num == count || num == 0)
        {
            i = 0;
            num4 = 1;
            flag3 = true;
        }
        else if (num2 > 0 && num2 == num)
        {
            i = 0;
            num4 = num2;
            flag3 = false;
        }
        else if (num3 > 0 && num3 == num)
        {
            i = count - num3;
            num4 = count;
            flag3 = false;
        }
        else
        {
            if (num2 > 0)
            {
                i = 0;
                num4 = num2;
            }
            else if (num3 > 0)
            {
                i = count - num3;
                num4 = count;
            }
            else
            {
                i = 0;
                num4 = 1;
            }
            flag3 = true;
        }
        List<string> list2 = new List<string>();
        List<string> list3 = new List<string>();
        for (int l = 0; l < count; l++)
        {
            if (l >= i && l < num4)
            {
                list2.Add(list[l]);
            }
            else
            {
                list3.Add(list[l]);
            }
        }
        // Spaces and commas are trimmed from both ends of each joined group, so DOE, Jane yields
        // the key DOE without its comma.
        return new KeyValueEntry(string.Join(Messages.EF(), list2).Trim(trimChars), string.Join(Messages.EF(), list3).Trim(trimChars), flag3);
    }
}
