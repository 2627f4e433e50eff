/*
 * Two-way lookup between enum values and their text labels, built from ordered pairs: GetText
 * returns a value's label or throws, FindCode returns a label's value or null, and AllCodes lists
 * values in pair order.
 */
#nullable enable
namespace Access
{
	using System;
	using System.Collections.Generic;

	public sealed class EnumMap<TEnum> where TEnum : struct, Enum
	{
		private readonly Dictionary<TEnum, string> labels;

		private readonly Dictionary<string, TEnum> codes;

		private readonly List<TEnum> order;

		public EnumMap(params KeyValuePair<TEnum, string>[] paires)
		{
			labels = new Dictionary<TEnum, string>();
			// Label lookups in FindCode are exact and case-sensitive.
			codes = new Dictionary<string, TEnum>(StringComparer.Ordinal);
			order = new List<TEnum>();
			// A repeated enum value keeps only its last label, yet order gains one entry per pair,
			// so AllCodes then lists it twice; a repeated label maps back to its last value.
			foreach (KeyValuePair<TEnum, string> keyValuePair in paires)
			{
				labels[keyValuePair.Key] = keyValuePair.Value;
				codes[keyValuePair.Value] = keyValuePair.Key;
				order.Add(keyValuePair.Key);
			}
		}

		public string GetText(TEnum value)
		{
			if (!labels.TryGetValue(value, out var label))
			{
				throw new ArgumentOutOfRangeException(Resources.Messages.sH());
			}
			return label;
		}

		public TEnum? FindCode(string? texte)
		{
			if (texte == null)
			{
				return null;
			}
			if (!codes.TryGetValue(texte, out var value))
			{
				return null;
			}
			return value;
		}

		public IReadOnlyList<TEnum> AllCodes
		{
			get
			{
				return order;
			}
		}
	}
}
