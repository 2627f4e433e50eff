/*
 * Flattens a Document2 into a profile whose fields are all filled by the constructor and stay
 * public and mutable afterward. Tags are sorted into category sets by prefix. A pipe-separated
 * text is split into Primary and Secondary, and strings with an inner pipe are collected as
 * Mappings.
 */
using System;
using System.Collections.Generic;
using Access;
using App.Commands;
using Models;

namespace Advisor
{
	internal sealed class PersonProfile
	{
		public PersonProfile(Document2 user)
		{
			this.Source = user;
			this.DisplayName = (user.GetCode() ?? Resources.Messages.a());
			this.Category = user.GetScale();
			// Tags starting with RJ go only to ExcludedTags. Every other tag goes to AllTags and
			// to at most one of the group, level or scope sets, with the first matching prefix
			// winning.
			foreach (string text in user.GetTags())
			{
				if (!string.IsNullOrEmpty(text))
				{
					if (text.StartsWith(Resources.Messages.RJ(), StringComparison.Ordinal))
					{
						this.ExcludedTags.Add(text);
					}
					else
					{
						this.AllTags.Add(text);
						if (text.StartsWith(Resources.Messages.PZ(), StringComparison.Ordinal))
						{
							this.GroupTags.Add(text);
						}
						else if (text.StartsWith(Resources.Messages.Uc(), StringComparison.Ordinal))
						{
							this.LevelTags.Add(text);
						}
						else if (text.StartsWith(Resources.Messages.sU(), StringComparison.Ordinal))
						{
							this.ScopeTags.Add(text);
						}
					}
				}
			}
			// Without a locale, the text is composed from the normalized footer and the normalized
			// description, joined by PI.
			string text2 = user.GetLocale() ?? Resources.Messages.a();
			if (text2.Length == 0)
			{
				text2 = TextHelpers.Normalize(user.GetFooter()) + Resources.Messages.PI() + TextHelpers.Normalize(user.GetDescription());
			}
			// The text is split at its first pipe: "ab|cd" gives Primary "ab" and Secondary "cd".
			// With no pipe, Primary is the whole text and Secondary keeps its default. Only a pipe
			// strictly inside the text adds it to Mappings, so "|cd" is split but not recorded.
			int num = text2.IndexOf('|');
			this.Primary = text2;
			if (num >= 0)
			{
				this.Primary = text2.Substring(0, num);
				this.Secondary = text2.Substring(num + 1);
			}
			if (num > 0 && num < text2.Length - 1)
			{
				this.Mappings.Add(text2);
			}
			foreach (string text3 in user.GetLinks())
			{
				if (text3 != null)
				{
					int num2 = text3.IndexOf('|');
					if (num2 > 0 && num2 < text3.Length - 1 && !this.Mappings.Contains(text3))
					{
						this.Mappings.Add(text3);
					}
				}
			}
			// IsFlagged is set only for rejected documents whose authors include Sa by exact
			// ordinal match.
			if (this.Category == EnrollmentStatus.Rejected)
			{
				foreach (string author in user.GetAuthors())
				{
					if (string.Equals(author, Resources.Messages.Sa(), StringComparison.Ordinal))
					{
						this.IsFlagged = true;
					}
				}
			}
			if (user.Divisions != null)
			{
				foreach (string text4 in user.Divisions)
				{
					if (!string.IsNullOrEmpty(text4))
					{
						this.Extras.Add(text4);
					}
				}
			}
			// Falls back to the normalized source only when the target is missing or empty.
			this.Remark = (user.GetTarget() ?? Resources.Messages.a());
			if (this.Remark.Length == 0 && !string.IsNullOrEmpty(user.GetSource()))
			{
				this.Remark = TextHelpers.Normalize(user.GetSource());
			}
		}

		public Document2 Source;

		public HashSet<string> AllTags = CollectionHelpers.CreateIgnoreCaseSet();

		public HashSet<string> GroupTags = CollectionHelpers.CreateIgnoreCaseSet();

		public HashSet<string> LevelTags = CollectionHelpers.CreateIgnoreCaseSet();

		public HashSet<string> ScopeTags = CollectionHelpers.CreateIgnoreCaseSet();

		public HashSet<string> ExcludedTags = CollectionHelpers.CreateIgnoreCaseSet();

		public List<string> Mappings = new List<string>();

		public string Primary = Resources.Messages.a();

		public string Secondary = Resources.Messages.a();

		public List<string> Extras = new List<string>();

		public string Notes = Resources.Messages.a();

		public string DisplayName;

		public EnrollmentStatus Category;

		public string Remark;

		public bool IsFlagged;
	}
}
