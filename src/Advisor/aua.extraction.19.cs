namespace Advisor
{
    /// <summary>
    /// Matching and ordering helpers used while building the plan.
    /// </summary>
    [global::Annotations.ByteTag(1)]
    [global::Annotations.Bytes(0)]
    public static class RuleHelper
    {
        [return: global::Annotations.Bytes(2)]
        public static global::Advisor.ComputationResult ConvertToResult(global::App.Accounts.Catalog catalog)
        {
            return global::Advisor.ObjectAnnotations.Lookup(catalog);
        }
        /// <summary>
        /// A null list gives an empty result. Null pupils and pupils whose display name is empty
        /// are skipped. The rest are ordered by display name.
        /// </summary>
        internal static global::System.Collections.Generic.List<global::Advisor.PersonProfile> BuildProfiles([global::Annotations.Bytes(new byte[]
        {
        2,
        1
        })] global::System.Collections.Generic.IReadOnlyList<global::Models.Document2> eleves)
        {
            global::System.Collections.Generic.List<global::Advisor.PersonProfile> profiles = new global::System.Collections.Generic.List<global::Advisor.PersonProfile>();
            global::System.Collections.Generic.List<string> keys = new global::System.Collections.Generic.List<string>();
            if (eleves != null)
            {
                foreach (global::Models.Document2 eleve in eleves)
                {
                    if (eleve != null)
                    {
                        global::Advisor.PersonProfile profile = new global::Advisor.PersonProfile(eleve);
                        if (profile.DisplayName.Length != 0)
                        {
                            profiles.Add(profile);
                            keys.Add(profile.DisplayName);
                        }
                    }
                }
            }
            return new global::System.Collections.Generic.List<global::Advisor.PersonProfile>(global::App.Commands.CollectionHelpers.SortByKeys<global::Advisor.PersonProfile>((global::System.Collections.Generic.IReadOnlyList<global::Advisor.PersonProfile>)profiles, (global::System.Collections.Generic.IReadOnlyList<string>)keys));
        }
        /// <summary>
        /// Keyed by the group guid string, case-insensitively, so a repeated group keeps the last
        /// line. A null domain becomes the empty text.
        /// </summary>
        internal static global::System.Collections.Generic.Dictionary<string, global::Advisor.IdentityEntry> BuildColumns(global::Models.Dossier dossier)
        {
            global::System.Collections.Generic.Dictionary<string, global::Advisor.IdentityEntry> entries = new global::System.Collections.Generic.Dictionary<string, global::Advisor.IdentityEntry>(global::System.StringComparer.OrdinalIgnoreCase);
            foreach (global::Models.GroupEntry group in dossier.Lines())
            {
                string key = global::Advisor.TextUtilities.GuidToString(group.GroupId());
                global::Advisor.IdentityEntry entry = new global::Advisor.IdentityEntry();
                entry.Kind = group.Role();
                entry.Label = global::Advisor.TextUtilities.EncodeValue(group.Key);
                entry.Code = (group.Domain() ?? global::Resources.Messages.Empty());
                entries[key] = entry;
            }
            return entries;
        }
        /// <summary>
        /// Returns true when both sides have group tags and none overlap, or the same holds for
        /// level tags. An empty set never counts as disjoint. For example, {A} and {B} give true,
        /// while {} and {B} fall through to the level check.
        /// </summary>
        internal static bool HaveDisjointKeys(global::System.Collections.Generic.HashSet<string> groupTags, global::System.Collections.Generic.HashSet<string> levelTags, global::System.Collections.Generic.HashSet<string> otherGroupTags, global::System.Collections.Generic.HashSet<string> otherLevelTags)
        {
            if (groupTags.Count > 0 && otherGroupTags.Count > 0 && !groupTags.Overlaps((global::System.Collections.Generic.IEnumerable<string>)otherGroupTags))
            {
                return true;
            }
            if (levelTags.Count > 0 && otherLevelTags.Count > 0 && !levelTags.Overlaps((global::System.Collections.Generic.IEnumerable<string>)otherLevelTags))
            {
                return true;
            }
            return false;
        }
        internal static bool MatchesRule(global::Advisor.PersonProfile profile, global::Advisor.CourseFeatures course)
        {
            return global::Advisor.RuleHelper.HaveDisjointKeys(profile.GroupTags, profile.LevelTags, course.GroupTags, course.LevelTags);
        }
        internal static bool MatchesRule(global::Advisor.CourseFeatures first, global::Advisor.CourseFeatures second)
        {
            return global::Advisor.RuleHelper.HaveDisjointKeys(first.GroupTags, first.LevelTags, second.GroupTags, second.LevelTags);
        }
        /// <summary>
        /// True only when both sides have scope tags and share none.
        /// </summary>
        internal static bool MatchesAnyTag(global::Advisor.PersonProfile profile, global::Advisor.CourseFeatures course)
        {
            return profile.ScopeTags.Count > 0 && course.ScopeTags.Count > 0 && !profile.ScopeTags.Overlaps((global::System.Collections.Generic.IEnumerable<string>)course.ScopeTags);
        }
        /// <summary>
        /// The sort key joins the reversed date key, the encoded alias and the course key with
        /// KeySeparator, so the date decides first. Each party id is IdPrefix followed by the
        /// course key.
        /// </summary>
        internal static global::System.Collections.Generic.List<global::App.Accounts.Party> BuildRanking(global::System.Collections.Generic.IReadOnlyList<global::Advisor.CourseFeatures> courses)
        {
            global::System.Collections.Generic.List<string> keys = new global::System.Collections.Generic.List<string>();
            foreach (global::Advisor.CourseFeatures course in courses)
            {
                keys.Add(global::Advisor.TextUtilities.ReverseDateKey(course.Record.Date()) + global::Resources.Messages.KeySeparator() + global::Advisor.TextUtilities.EncodeKey(course.Alias) + global::Resources.Messages.KeySeparator() + course.Key);
            }
            global::System.Collections.Generic.List<global::App.Accounts.Party> parties = new global::System.Collections.Generic.List<global::App.Accounts.Party>();
            foreach (global::Advisor.CourseFeatures course in global::App.Commands.CollectionHelpers.SortByKeys<global::Advisor.CourseFeatures>((global::System.Collections.Generic.IReadOnlyList<global::Advisor.CourseFeatures>)courses, (global::System.Collections.Generic.IReadOnlyList<string>)keys))
            {
                parties.Add(global::Advisor.TextUtilities.CreatePair(global::Resources.Messages.IdPrefix() + course.Key, global::Advisor.TextUtilities.FormatEntry(course.Record)));
            }
            return parties;
        }
        /// <summary>
        /// An empty template leaves Notes unchanged. An empty version is replaced by the normalized
        /// source.
        /// </summary>
        private static void ApplyNotesTemplate(global::Advisor.PersonProfile profile, string template)
        {
            if (template.Length == 0)
            {
                return;
            }
            string source = profile.Source.GetSource() ?? global::Resources.Messages.Empty();
            string version = profile.Source.GetVersion() ?? global::Resources.Messages.Empty();
            if (version.Length == 0)
            {
                version = global::Advisor.TextUtilities.NormalizeClass(source);
            }
            profile.Notes = global::Advisor.TextUtilities.EncodeValue(template.Replace(global::Resources.Messages.SourcePlaceholder(), source).Replace(global::Resources.Messages.VersionPlaceholder(), version));
        }
        /// <summary>
        /// An empty remark never matches. Version is computed lazily and cached on the course: null
        /// means not computed yet, and empty means there is nothing to compare.
        /// </summary>
        private static bool MatchesRemark(global::Advisor.PersonProfile profile, global::Advisor.CourseFeatures course)
        {
            if (profile.Remark.Length == 0)
            {
                return false;
            }
            if (global::System.String.Equals(course.Signature, profile.Remark, global::System.StringComparison.Ordinal))
            {
                return true;
            }
            if (course.Version == null)
            {
                course.Version = global::Advisor.TextUtilities.EncodeValue(global::Advisor.TextUtilities.ExtractName(course.Parent));
            }
            if (course.Version.Length > 0)
            {
                if (global::System.String.Equals(course.Version, profile.Remark, global::System.StringComparison.Ordinal) || global::System.String.Equals(course.Version, profile.Notes, global::System.StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return course.ResolvedNames.Contains(profile.Remark);
        }
        /// <summary>
        /// The base name is cached per display name, failures included as null, so BuildFileName
        /// runs at most once per display name. A failure or an empty alias never matches. The
        /// comparison ignores case.
        /// </summary>
        private static bool MatchesFileName(global::Advisor.PersonProfile profile, global::Advisor.CourseFeatures course, global::Access.AccountProfile account, int maxLength, [global::Annotations.Bytes(new byte[]
        {
        1,
        1,
        2
        })] global::System.Collections.Generic.Dictionary<string, string> bases)
        {
            if (!bases.TryGetValue(profile.DisplayName, out string baseName))
            {
                try
                {
                    baseName = global::Advisor.FileNameBuilder.BuildFileName(profile.Source, account, global::Resources.Messages.Empty(), 0, maxLength);
                }
                catch (global::System.Exception)
                {
                    baseName = null;
                }
                bases[profile.DisplayName] = baseName;
            }
            if (global::System.String.IsNullOrEmpty(baseName) || course.Alias.Length == 0)
            {
                return false;
            }
            return global::System.String.Equals(baseName, course.Alias, global::System.StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Months before August count toward the previous year, and the cutoff is 1 September of
        /// the year before that. For example, March 2024 gives 1 Sep 2022 and October 2024 gives 1
        /// Sep 2023. The result is never null.
        /// </summary>
        internal static global::Core.CalendarDate? GetCutoffVersion(global::Models.Dossier dossier)
        {
            global::Core.CalendarDate today = global::Core.CalendarDate.FromDateTimeOffset(dossier.Date());
            int year = today.Year();
            if (today.Month() < 8)
            {
                year--;
            }
            return new global::Core.CalendarDate(year - 1, 9, 1);
        }
        /// <summary>
        /// Inactive courses always count as before the cutoff. An active course without a date, or
        /// with no cutoff, does not.
        /// </summary>
        private static bool IsBeforeCutoff(global::Advisor.CourseFeatures course, global::Core.CalendarDate? cutoff)
        {
            if (!course.IsActive)
            {
                return true;
            }
            if (cutoff == null)
            {
                return false;
            }
            global::Core.CalendarDate? date = course.Record.Date();
            return date != null && date.Value < cutoff.Value;
        }
        private static global::System.Guid[] ParseGuids(global::System.Collections.Generic.IEnumerable<string> ids)
        {
            global::System.Collections.Generic.List<global::System.Guid> guids = new global::System.Collections.Generic.List<global::System.Guid>();
            foreach (string id in ids)
            {
                guids.Add(global::Advisor.TextUtilities.ParseGuid(id));
            }
            return guids.ToArray();
        }
        [global::Annotations.Bytes(0)]
        internal sealed class ScoreEntry
        {
            public string Key;

            public string Label;

            public global::Access.StartMarker Category;

            public global::Access.EndMarker Source;

            public ScoreEntry(string key, string label, global::Access.StartMarker category, global::Access.EndMarker source)
            {
                this.Key = key;
                this.Label = label;
                Category = category;
                Source = source;
            }
        }

        /// <summary>
        /// A case-insensitive map that keeps insertion order. Setting an existing key in any case
        /// replaces its value but keeps its first position and spelling. Keys and Values return new
        /// lists.
        /// </summary>
        [global::Annotations.Bytes(0)]
        internal sealed class OrderedMap<[global::Annotations.Bytes(2)] TValue>
        {
            private readonly global::System.Collections.Generic.Dictionary<string, TValue> values;

            private readonly global::System.Collections.Generic.List<string> keys;

            public void Set(string key, TValue value)
            {
                if (!values.ContainsKey(key))
                {
                    keys.Add(key);
                }
                values[key] = value;
            }

            [global::System.Runtime.CompilerServices.SpecialName]
            public int Count()
            {
                return keys.Count;
            }

            [global::System.Runtime.CompilerServices.SpecialName]
            public global::System.Collections.Generic.List<string> Keys()
            {
                return new global::System.Collections.Generic.List<string>(keys);
            }

            [global::System.Runtime.CompilerServices.SpecialName]
            public global::System.Collections.Generic.List<TValue> Values()
            {
                global::System.Collections.Generic.List<TValue> result = new global::System.Collections.Generic.List<TValue>();
                foreach (string key in keys)
                {
                    result.Add(values[key]);
                }
                return result;
            }

            public OrderedMap()
            {
                values = new global::System.Collections.Generic.Dictionary<string, TValue>(global::System.StringComparer.OrdinalIgnoreCase);
                keys = new global::System.Collections.Generic.List<string>();
            }
        }
    }
}
