using System.Collections.Generic;
using Access;
using Core;

namespace Advisor
{
	/// <summary>
	/// The user's adjustments to a plan: switched operations (flags), typed texts, answers per
	/// pupil code (nested bags keyed by question subject), the codes whose forbidden words and
	/// renames apply (tags, roles), and three settings.
	/// </summary>
	public sealed class CookieData
	{
		private DataBag flags = new DataBag();

		private DataBag texts = new DataBag();

		private DataBag nested = new DataBag();

		private readonly HashSet<string> tags = new HashSet<string>(System.StringComparer.Ordinal);

		private readonly HashSet<string> roles = new HashSet<string>(System.StringComparer.Ordinal);

		private bool? secure;

		// A submission read without its flags gets Flags.Default.
		private bool enabled = App.Accounts.Flags.Default.IsVisible();

		private string path = Resources.Messages.Empty();

		public DataBag GetFlags() => flags;

		public DataBag GetTexts() => texts;

		public DataBag GetNested() => nested;

		public HashSet<string> GetTags() => tags;

		public HashSet<string> GetRoles() => roles;

		public bool? GetSecure() => secure;

		public void SetSecure(bool? value) => secure = value;

		public bool GetEnabled() => enabled;

		public void SetEnabled(bool value) => enabled = value;

		public string GetPath() => path;

		public void SetPath(string value) => path = value;

		/// <summary>
		/// The answer stored for a pupil code and a question subject (Calculator stores answers so).
		/// </summary>
		public string GetScopedText(string code, DetailKind kind) => nested.GetBag(code)?.Get(EnumLabels.GetLabel(kind), null) as string;

		/// <summary>
		/// A copy: new bags and sets with the same entries (nested bags are shared), same settings.
		/// </summary>
		public CookieData Encode()
		{
			CookieData copy = new CookieData { flags = flags.Clone(), texts = texts.Clone(), nested = nested.Clone(), secure = secure, enabled = enabled, path = path };
			copy.tags.UnionWith(tags);
			copy.roles.UnionWith(roles);
			return copy;
		}

		public CookieData ToStore() => Encode();

		public static CookieData FromStore(CookieData stored) => stored.Encode();
	}
}
