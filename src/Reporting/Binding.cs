/*
 * Holds one directory entry in memory: its id, class, distinguished name with derived parts, flags
 * and a bag of attribute values. The constructor calls SetDistinguishedName, which recomputes
 * every derived name field together so they stay consistent; it is public, so the DN can be
 * replaced later. The attribute readers turn stored values, single or list, into invariant-culture
 * text through FormatValue. Clone produces a copy whose lists can be changed without touching the
 * source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Core;
using Messages = Resources.Messages;

namespace Reporting
{
    internal sealed class Binding
    {
        public Guid Id { get; }

        public string IdText { get; }

        public string ObjectClass { get; }

        public int? SortOrder { get; set; }

        public string Tag { get; set; }

        public bool HasExplicitSid { get; set; }

        public bool HasAliasName { get; set; }

        public bool IsDeleted { get; set; }

        public bool HasPassword { get; set; }

        /// <summary>
        /// The well-known group RID of an account: 515 for a workstation trust account (0x1000),
        /// 513 for any other.
        /// </summary>
        public int PrimaryGroupId => (AccountControl & 0x1000) != 0 ? 515 : 513;

        public List<string> Links { get; set; }

        public DataBag Attributes { get; set; }

        public bool? HasChildrenState { get; set; }

        public bool IsProtected { get; set; }

        public long Version { get; set; }

        public string DistinguishedName { get; private set; } = Messages.a();

        public string NormalizedDn { get; private set; } = Messages.a();

        public string RdnType { get; private set; } = Messages.a();

        public string Name { get; private set; } = Messages.a();

        public string ParentDn { get; private set; } = Messages.a();

        public string NormalizedName { get; private set; } = Messages.a();

        public string NormalizedParentDn { get; private set; } = Messages.a();

        public Binding(Guid id, string objectClass, string distinguishedName)
        {
            Id = id;
            // IdText is fixed here in the format from Messages.aa(). Id never changes, so the two
            // cannot drift apart.
            IdText = id.ToString(Messages.aa(), CultureInfo.InvariantCulture);
            ObjectClass = objectClass;
            Attributes = new DataBag();
            SetDistinguishedName(distinguishedName);
        }

        public bool IsCoreClass
        {
            get
            {
                return ItemClassifier.IsCoreClass(ObjectClass);
            }
        }

        public bool IsGroup
        {
            get
            {
                return string.Equals(ObjectClass, Messages.MJ(), StringComparison.OrdinalIgnoreCase);
            }
        }

        public bool HasChildren
        {
            get
            {
                // An unknown state (null) reads as false.
                return HasChildrenState.GetValueOrDefault();
            }
        }

        public void SetDistinguishedName(string distinguishedName)
        {
            DistinguishedName = distinguishedName;
            NormalizedDn = NameNormalizer.Normalize(distinguishedName);
            // Splitting at the first unescaped comma isolates the leading RDN. For example, in
            // CN=A\,B,OU=Sales the split falls after B, so firstRdn is CN=A\,B and RdnType is CN.
            int commaIndex = IndexOfFirstUnescapedComma(distinguishedName);
            string firstRdn = ((commaIndex < 0) ? distinguishedName : distinguishedName.Substring(0, commaIndex));
            int equalsIndex = firstRdn.IndexOf('=');
            // When '=' is absent or at index 0, RdnType gets Messages.a() instead of a type;
            // otherwise the type is trimmed of surrounding spaces.
            RdnType = (equalsIndex > 0) ? firstRdn.Substring(0, equalsIndex).Trim() : Messages.a();
            Name = StringEscaper.UnescapeValue(distinguishedName);
            ParentDn = StringEscaper.RemainingAfterComma(distinguishedName);
            // The normalized forms are taken from the derived Name and ParentDn, so they must be
            // computed after them.
            NormalizedName = NameNormalizer.Normalize(Name);
            NormalizedParentDn = NameNormalizer.Normalize(ParentDn);
        }

        private static int IndexOfFirstUnescapedComma(string distinguishedName)
        {
            bool escaped = false;
            for (int index = 0; index < distinguishedName.Length; index++)
            {
                char current = distinguishedName[index];
                // A backslash escapes exactly one following character, so in \\ the second
                // backslash is literal and a comma after it still counts. Returns -1 when there is
                // no separator, meaning the whole DN is one RDN.
                if (escaped)
                {
                    escaped = false;
                }
                else if (current == '\\')
                {
                    escaped = true;
                }
                else if (current == ',')
                {
                    return index;
                }
            }
            return -1;
        }

        public object GetValue(string attribute)
        {
            return Attributes.Get(attribute, null);
        }

        public string GetFirstString(string attribute)
        {
            object value = GetValue(attribute);
            if (value == null)
            {
                return null;
            }
            // For a multi-valued attribute only the first element is used, and an empty list
            // counts as missing.
            if (value is IReadOnlyList<object> values)
            {
                if (values.Count <= 0)
                {
                    return null;
                }
                return FormatValue(values[0]);
            }
            return FormatValue(value);
        }

        public static string FormatValue(object v)
        {
            if (v == null)
            {
                return Messages.a();
            }
            if (v is string text)
            {
                return text;
            }
            if (v is bool flag)
            {
                if (!flag)
                {
                    // False and true map to two fixed message strings, not to bool.ToString.
                    return Messages.mY();
                }
                return Messages.my();
            }
            if (v is int intValue)
            {
                return intValue.ToString(CultureInfo.InvariantCulture);
            }
            if (v is long longValue)
            {
                return longValue.ToString(CultureInfo.InvariantCulture);
            }
            if (v is double doubleValue)
            {
                // Doubles use the Messages.mZ() format with the invariant culture, so the output
                // does not depend on the machine's locale.
                return doubleValue.ToString(Messages.mZ(), CultureInfo.InvariantCulture);
            }
            // Any other type goes through Convert.ToString. A null result falls back to the same
            // text that a null value gives.
            return Convert.ToString(v, CultureInfo.InvariantCulture) ?? Messages.a();
        }

        public IReadOnlyList<string> GetStrings(string attribute)
        {
            object value = GetValue(attribute);
            if (value == null)
            {
                return Array.Empty<string>();
            }
            if (value is IReadOnlyList<object> values)
            {
                List<string> list = new List<string>(values.Count);
                foreach (object item in values)
                {
                    string text = FormatValue(item);
                    // Items that format to empty text are dropped, so the result can be shorter
                    // than the stored list. A single empty value likewise yields an empty array.
                    if (text.Length > 0)
                    {
                        list.Add(text);
                    }
                }
                return list;
            }
            string single = FormatValue(value);
            if (single.Length <= 0)
            {
                return Array.Empty<string>();
            }
            return new string[1] { single };
        }

        public int AccountControl
        {
            get
            {
                // Accepts an int, a long (truncated to int) or a string of digits with an optional
                // leading sign. Anything else, including a missing value or text with spaces,
                // yields 512.
                object value = GetValue(Messages.mi());
                if (value is int intValue)
                {
                    return intValue;
                }
                if (value is long longValue)
                {
                    return (int)longValue;
                }
                string text = value as string;
                int parsed;
                if (text != null && int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out parsed))
                {
                    return parsed;
                }
                return 512;
            }
        }

        public Binding Clone()
        {
            // The constructor recomputes IdText and every DN-derived field from DistinguishedName,
            // so only the settable state is copied below.
            Binding copy = new Binding(Id, ObjectClass, DistinguishedName);
            copy.SortOrder = SortOrder;
            copy.Tag = Tag;
            copy.HasExplicitSid = HasExplicitSid;
            copy.HasAliasName = HasAliasName;
            copy.IsDeleted = IsDeleted;
            copy.HasPassword = HasPassword;
            copy.HasChildrenState = HasChildrenState;
            copy.IsProtected = IsProtected;
            copy.Version = Version;
            copy.Attributes = CloneAttributes(Attributes);
            copy.Links = ((Links == null) ? null : new List<string>(Links));
            return copy;
        }

        public static DataBag CloneAttributes(DataBag attributes)
        {
            DataBag copy = new DataBag();
            foreach (KeyValuePair<string, object> entry in attributes)
            {
                // Only IReadOnlyList<object> values get a new list. The elements themselves, and
                // every other kind of value, are shared with the source bag.
                copy[entry.Key] = ((!(entry.Value is IReadOnlyList<object> values)) ? entry.Value : new List<object>(values));
            }
            return copy;
        }
    }
}
