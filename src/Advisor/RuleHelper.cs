/*
 * Matches pupil records against a dossier's directory accounts. The result is a Catalog of
 * pairings, links, questions, pending creations and fallback notes, plus a registered
 * ComputationResult with counters. BuildCatalog drives the work. BuildColumns and BuildProfiles
 * prepare groups and sorted pupils, while MatchesRule and MatchesAnyTag set accounts apart. Name
 * matching uses variants, MatchesFileName and MatchesRemark, and BuildRanking orders the accounts
 * offered in a question. A first pass collects each pupil's candidates and counts claims on single
 * candidates, and a second pass turns these into catalog entries.
 */
using System;
using System.Collections.Generic;
using Access;
using App.Accounts;

namespace Advisor
{
    [global::Annotations.ByteTag(1)]
    [global::Annotations.Bytes(0)]
    public static class RuleHelper
    {
        [return: global::Annotations.Bytes(2)]
        public static global::Advisor.ComputationResult ConvertToResult(global::App.Accounts.Catalog catalog)
        {
            // Returns the ComputationResult that BuildCatalog registered for this catalog.
            return global::Advisor.ObjectAnnotations.Lookup(catalog);
        }
        /// <summary>
        /// Pairs the pupils with the snapshot's accounts. An account sharing an identifier tag
        /// with a pupil is an identifier candidate; a student account whose name variants or
        /// login match the pupil is a name candidate, used only when there is no identifier one.
        /// Accounts that MatchesRule or MatchesAnyTag set apart are never candidates; one of them
        /// bearing the pupil's name is kept as the pupil's fallback (Notes). A single candidate
        /// claimed by no other pupil is paired (Addresses), or linked when it is a restricted
        /// account (References); other candidates give a question (Phones); a pupil without
        /// candidates awaits creation (Emails). A pupil with several classes also gets a class
        /// question. The result is registered for the catalog.
        /// </summary>
        public static Catalog BuildCatalog(IReadOnlyList<Models.Document2> eleves, Models.Dossier dossier, Models.RootSettings settings, ValidationState state)
        {
            // model.Phone is the template ApplyNotesTemplate fills for each pupil, and account is
            // used only to build file names in MatchesFileName.
            ReportModel model = ReportModel.Create(settings);
            AccountProfile account = AccountProfile.FromAccount(settings, null, null);
            // BuildFileName's counter is the school year, as PlanBuilder passes it.
            int year = PeriodMath.ToPeriodIndex(Core.CalendarDate.FromDateTimeOffset(dossier.Date()));
            Core.CalendarDate? cutoff = GetCutoffVersion(dossier);
            // Caches each pupil's built file name by display name for the whole build, failed
            // builds included.
            Dictionary<string, string> bases = new Dictionary<string, string>();
            Dictionary<string, IdentityEntry> identities = BuildColumns(dossier);
            List<CourseFeatures> courses = new List<CourseFeatures>();
            // Headers are deduplicated by account id, and the first header for an id is kept.
            HashSet<Guid> seen = new HashSet<Guid>();
            foreach (Models.DirectoryAccount header in dossier.Headers())
            {
                if (seen.Add(header.GetAccountId()))
                {
                    courses.Add(new CourseFeatures(header, identities));
                }
            }
            List<PersonProfile> profiles = BuildProfiles(eleves);
            List<List<CourseFeatures>> candidates = new List<List<CourseFeatures>>();
            List<bool> byIdentifier = new List<bool>();
            List<CourseFeatures> fallbacks = new List<CourseFeatures>();
            Dictionary<string, int> claims = new Dictionary<string, int>();
            foreach (PersonProfile profile in profiles)
            {
                // Notes are filled during the first pass, before the second pass calls
                // MatchesRemark, which compares an account's version with them.
                ApplyNotesTemplate(profile, model.Phone);
                List<CourseFeatures> byId = new List<CourseFeatures>();
                List<CourseFeatures> byName = new List<CourseFeatures>();
                CourseFeatures fallback = null;
                foreach (CourseFeatures course in courses)
                {
                    // An account set apart is never a candidate, even when it shares identifier
                    // tags. It falls through to the student branch, where it can at most become
                    // the fallback.
                    bool apart = MatchesRule(profile, course) || MatchesAnyTag(profile, course);
                    if (!apart && (profile.AllTags.Overlaps(course.Tags) || profile.AllTags.Overlaps(course.Requirements)))
                    {
                        byId.Add(course);
                    }
                    else if (course.Status == AccountCategory.Student)
                    {
                        course.BuildVariants();
                        // A name match is either one of the pupil's mappings found among the
                        // account's variants, or the pupil's built file name equal to the account
                        // alias.
                        if (profile.Mappings.Exists(course.Variants.Contains) || MatchesFileName(profile, course, account, year, bases))
                        {
                            if (!apart)
                            {
                                byName.Add(course);
                            }
                            else if (fallback == null)
                            {
                                // Only the first set-apart student with a matching name, in header
                                // order, becomes the fallback.
                                fallback = course;
                            }
                        }
                    }
                }
                List<CourseFeatures> found = byId.Count > 0 ? byId : byName;
                // Claims count how many pupils have an account as their only candidate. Two pupils
                // whose only candidate is the same account give it 2 claims, so neither is paired
                // and both get a question.
                if (found.Count == 1)
                {
                    claims.TryGetValue(found[0].Key, out int count);
                    claims[found[0].Key] = count + 1;
                }
                candidates.Add(found);
                byIdentifier.Add(byId.Count > 0);
                fallbacks.Add(fallback);
            }
            OrderedMap<ScoreEntry> pairs = new OrderedMap<ScoreEntry>();
            List<Answer> answers = new List<Answer>();
            List<string> kinds = new List<string>();
            List<IReadOnlyList<Guid>> groupIds = new List<IReadOnlyList<Guid>>();
            List<string> emails = new List<string>();
            List<Reference> notes = new List<Reference>();
            List<Link> links = new List<Link>();
            List<string> named = new List<string>();
            List<string> asked = new List<string>();
            // This pass follows the sorted pupil order. The display name is the code that keys
            // every entry made for the pupil.
            for (int i = 0; i < profiles.Count; i++)
            {
                PersonProfile profile = profiles[i];
                string code = profile.DisplayName;
                List<CourseFeatures> found = candidates[i];
                if (found.Count == 1 && claims[found[0].Key] == 1)
                {
                    CourseFeatures course = found[0];
                    named.Add(course.Key);
                    // Read back by PlanBuilder.BuildDirectOperation, which tags the account's restriction.
                    if (course.Status == AccountCategory.Service)
                    {
                        links.Add(new Link(code, course.Record.GetAccountId(), Resources.Messages.nc()));
                    }
                    else if (byIdentifier[i])
                    {
                        // Identifier pairs are confirmed at once; staff accounts are marked
                        // Conflict and the others Matched.
                        pairs.Set(code, new ScoreEntry(course.Key, code, course.Status == AccountCategory.Staff ? StartMarker.Conflict : StartMarker.Matched, EndMarker.Confirmed));
                    }
                    else
                    {
                        // Name-only pairs start as Previous and are confirmed only when
                        // MatchesRemark agrees.
                        pairs.Set(code, new ScoreEntry(course.Key, code, StartMarker.Previous, MatchesRemark(profile, course) ? EndMarker.Confirmed : EndMarker.Unconfirmed));
                    }
                }
                else if (found.Count > 0)
                {
                    // The answers PlanBuilder.BuildContext reads: IdPrefix and an account, rp (create) or Rg (skip).
                    List<Party> parties = BuildRanking(found);
                    parties.Add(new Party(Resources.Messages.rp(), App.Commands.Localizer.Translate(Resources.Messages.CreateChoice())));
                    parties.Add(new Party(Resources.Messages.Rg(), App.Commands.Localizer.Translate(Resources.Messages.SkipChoice())));
                    List<string> keys = found.ConvertAll(course => course.Key);
                    answers.Add(new Answer(code, null, DetailKind.Pending, parties));
                    // Each question adds one kind and one id list, keeping kinds and groupIds
                    // parallel to answers; asked collects the offered ids for the result's
                    // RuleIds.
                    kinds.Add(Resources.Messages.sC());
                    groupIds.Add(ParseGuids(keys));
                    named.AddRange(keys);
                    asked.AddRange(keys);
                }
                else
                {
                    // A pupil with no candidate awaits creation even when a fallback account
                    // exists.
                    emails.Add(code);
                    CourseFeatures fallback = fallbacks[i];
                    if (fallback != null)
                    {
                        // Read back by PlanBuilder.BuildContext: rR gives the account's expiry, rT its class, sc neither.
                        string note = IsBeforeCutoff(fallback, cutoff) ? Resources.Messages.rR() : (MatchesRemark(profile, fallback) ? Resources.Messages.rT() : Resources.Messages.sc());
                        notes.Add(new Reference(code, fallback.Record.GetAccountId(), note));
                        named.Add(fallback.Key);
                    }
                }
                if (profile.Extras.Count >= 2)
                {
                    List<Party> classes = new List<Party>();
                    foreach (string extra in profile.Extras)
                    {
                        // Repeated class names give a single party, and the empty id list added
                        // below keeps groupIds aligned with answers.
                        if (!classes.Exists(party => party.Name() == extra))
                        {
                            classes.Add(new Party(extra, extra));
                        }
                    }
                    classes.Add(new Party(Resources.Messages.Rg(), App.Commands.Localizer.Translate(Resources.Messages.SkipChoice())));
                    answers.Add(new Answer(code, null, DetailKind.ClassChoice, classes));
                    kinds.Add(Resources.Messages.rk());
                    groupIds.Add(Array.Empty<Guid>());
                }
            }
            List<Attachment> attachments = new List<Attachment>();
            // Attachments follow the order in which pupil codes were first paired; a later pupil
            // with the same code, compared case-insensitively, replaces the earlier entry in
            // place.
            foreach (ScoreEntry entry in pairs.Values())
            {
                attachments.Add(new Attachment(entry.Label, TextUtilities.ParseGuid(entry.Key), entry.Category, entry.Source));
            }
            // The counts AdviceBuilder's scope finding reads.
            int students = 0, paired = 0, unnamed = 0, enabled = 0;
            // Only student accounts are counted. For example, 10 student accounts with 6 paired
            // and 1 named by a question or fallback give 3 unnamed, of which the enabled ones are
            // those not disabled.
            foreach (CourseFeatures course in courses)
            {
                if (course.Status != AccountCategory.Student)
                {
                    continue;
                }
                students++;
                if (attachments.Exists(attachment => attachment.Identifier() == course.Record.GetAccountId()))
                {
                    paired++;
                }
                else if (!named.Contains(course.Key))
                {
                    unnamed++;
                    if (!course.Record.IsDisabled())
                    {
                        enabled++;
                    }
                }
            }
            Core.DataBag counts = new Core.DataBag();
            counts[Resources.Messages.sZ()] = students;
            counts[Resources.Messages.TB()] = profiles.Count;
            counts[Resources.Messages.sz()] = paired;
            counts[Resources.Messages.TA()] = unnamed;
            counts[Resources.Messages.Ta()] = enabled;
            List<Guid> linked = links.ConvertAll(link => link.Identifier());
            Catalog catalog = new Catalog(attachments, answers, emails, linked, notes, links, Array.Empty<Batch>());
            // The validity flag is set exactly when state is ValidationState.Invalid, and the
            // state itself is stored alongside it.
            ObjectAnnotations.Register(catalog, new ComputationResult(state == ValidationState.Invalid, state, ParseGuids(asked), counts, kinds, groupIds));
            return catalog;
        }
        internal static global::System.Collections.Generic.List<global::Advisor.PersonProfile> BuildProfiles([global::Annotations.Bytes(new byte[]
        {
        2,
        1
        })] global::System.Collections.Generic.IReadOnlyList<global::Models.Document2> eleves)
        {
            // Skips null documents and pupils with an empty display name, then sorts the rest by
            // display name through SortByKeys. Pupils with equal names are both kept, and a null
            // list gives an empty result.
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
        internal static global::System.Collections.Generic.Dictionary<string, global::Advisor.IdentityEntry> BuildColumns(global::Models.Dossier dossier)
        {
            // Maps each group's id string, ignoring case, to its role, normalized key and domain,
            // with an empty domain when it is null; a repeated group id keeps the last group.
            global::System.Collections.Generic.Dictionary<string, global::Advisor.IdentityEntry> entries = new global::System.Collections.Generic.Dictionary<string, global::Advisor.IdentityEntry>(global::System.StringComparer.OrdinalIgnoreCase);
            foreach (global::Models.GroupEntry group in dossier.Lines())
            {
                string key = global::Advisor.TextUtilities.GuidToString(group.GroupId());
                global::Advisor.IdentityEntry entry = new global::Advisor.IdentityEntry();
                entry.Kind = group.Role();
                entry.Label = TextHelpers.Normalize(group.Key);
                entry.Code = (group.Domain() ?? global::Resources.Messages.Empty());
                entries[key] = entry;
            }
            return entries;
        }
        internal static bool HaveDisjointKeys(global::System.Collections.Generic.HashSet<string> groupTags, global::System.Collections.Generic.HashSet<string> levelTags, global::System.Collections.Generic.HashSet<string> otherGroupTags, global::System.Collections.Generic.HashSet<string> otherLevelTags)
        {
            // Two sides are told apart when both have group tags and share none, or both have
            // level tags and share none; an empty set on either side proves nothing. For example,
            // group tags {A} against {B} give true, while an empty set against {B} gives false.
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
            // Both overloads compare group and level tags through HaveDisjointKeys, and true sets
            // the account apart.
            return global::Advisor.RuleHelper.HaveDisjointKeys(profile.GroupTags, profile.LevelTags, course.GroupTags, course.LevelTags);
        }
        internal static bool MatchesRule(global::Advisor.CourseFeatures first, global::Advisor.CourseFeatures second)
        {
            return global::Advisor.RuleHelper.HaveDisjointKeys(first.GroupTags, first.LevelTags, second.GroupTags, second.LevelTags);
        }
        internal static bool MatchesAnyTag(global::Advisor.PersonProfile profile, global::Advisor.CourseFeatures course)
        {
            // Applies the same rule to scope tags alone: true only when both sides have scope tags
            // and share none.
            return profile.ScopeTags.Count > 0 && course.ScopeTags.Count > 0 && !profile.ScopeTags.Overlaps((global::System.Collections.Generic.IEnumerable<string>)course.ScopeTags);
        }
        internal static global::System.Collections.Generic.List<global::App.Accounts.Party> BuildRanking(global::System.Collections.Generic.IReadOnlyList<global::Advisor.CourseFeatures> courses)
        {
            global::System.Collections.Generic.List<string> keys = new global::System.Collections.Generic.List<string>();
            foreach (global::Advisor.CourseFeatures course in courses)
            {
                // Each sort key joins the reversed last-logon key, the upper-case normalized alias
                // and the account key, so ties on the date are broken by alias and then by key.
                keys.Add(global::Advisor.TextUtilities.ReverseDateKey(course.Record.GetLastLogon()) + global::Resources.Messages.KeySeparator() + TextHelpers.NormalizeUpper(course.Alias) + global::Resources.Messages.KeySeparator() + course.Key);
            }
            global::System.Collections.Generic.List<global::App.Accounts.Party> parties = new global::System.Collections.Generic.List<global::App.Accounts.Party>();
            foreach (global::Advisor.CourseFeatures course in global::App.Commands.CollectionHelpers.SortByKeys<global::Advisor.CourseFeatures>((global::System.Collections.Generic.IReadOnlyList<global::Advisor.CourseFeatures>)courses, (global::System.Collections.Generic.IReadOnlyList<string>)keys))
            {
                // Party names take the IdPrefix account form that PrepareState checks for
                // duplicates across labels.
                parties.Add(new global::App.Accounts.Party(global::Resources.Messages.IdPrefix() + course.Key, global::Advisor.TextUtilities.FormatEntry(course.Record)));
            }
            return parties;
        }
        private static void ApplyNotesTemplate(global::Advisor.PersonProfile profile, string template)
        {
            // An empty template leaves the pupil's notes unchanged.
            if (template.Length == 0)
            {
                return;
            }
            string source = profile.Source.GetSource() ?? global::Resources.Messages.Empty();
            string version = profile.Source.GetVersion() ?? global::Resources.Messages.Empty();
            // A source without a version uses the class label derived from the source text
            // instead.
            if (version.Length == 0)
            {
                version = global::App.Commands.TextNormalizer.GetClassLabel(source);
            }
            // Both placeholders are replaced and the result is normalized in the same way as the
            // account version in MatchesRemark, so the two can be compared exactly.
            profile.Notes = TextHelpers.Normalize(template.Replace(global::Resources.Messages.SourcePlaceholder(), source).Replace(global::Resources.Messages.VersionPlaceholder(), version));
        }
        private static bool MatchesRemark(global::Advisor.PersonProfile profile, global::Advisor.CourseFeatures course)
        {
            // A pupil without a remark never matches.
            if (profile.Remark.Length == 0)
            {
                return false;
            }
            if (global::System.String.Equals(course.Signature, profile.Remark, global::System.StringComparison.Ordinal))
            {
                return true;
            }
            // The version is derived from the account's parent once and cached on the account, so
            // later pupils reuse it; an empty version skips the version tests.
            if (course.Version == null)
            {
                course.Version = TextHelpers.Normalize(global::Advisor.TextUtilities.ExtractName(course.Parent));
            }
            if (course.Version.Length > 0)
            {
                if (global::System.String.Equals(course.Version, profile.Remark, global::System.StringComparison.Ordinal) || global::System.String.Equals(course.Version, profile.Notes, global::System.StringComparison.Ordinal))
                {
                    return true;
                }
            }
            // As a last resort, the remark matches when it is one of the account's resolved names.
            return course.ResolvedNames.Contains(profile.Remark);
        }
        private static bool MatchesFileName(global::Advisor.PersonProfile profile, global::Advisor.CourseFeatures course, global::Access.AccountProfile account, int maxLength, [global::Annotations.Bytes(new byte[]
        {
        1,
        1,
        2
        })] global::System.Collections.Generic.Dictionary<string, string> bases)
        {
            // The file name is built once per display name. A build that throws is cached as null,
            // so it is not retried and never matches.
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
            // An empty alias never matches, and the comparison ignores case.
            if (global::System.String.IsNullOrEmpty(baseName) || course.Alias.Length == 0)
            {
                return false;
            }
            return global::System.String.Equals(baseName, course.Alias, global::System.StringComparison.OrdinalIgnoreCase);
        }
        internal static global::Core.CalendarDate? GetCutoffVersion(global::Models.Dossier dossier)
        {
            // Months before August count toward the previous year. For a dossier date in month 3
            // of year Y, year becomes Y-1 and the cutoff is 1 September of Y-2; in month 10 of Y
            // the cutoff is 1 September of Y-1. A value is always returned.
            global::Core.CalendarDate today = global::Core.CalendarDate.FromDateTimeOffset(dossier.Date());
            int year = today.Year;
            if (today.Month < 8)
            {
                year--;
            }
            return new global::Core.CalendarDate(year - 1, 9, 1);
        }
        private static bool IsBeforeCutoff(global::Advisor.CourseFeatures course, global::Core.CalendarDate? cutoff)
        {
            // An inactive account always counts as before the cutoff. An active one counts only
            // when its last logon is strictly earlier, so an active account that never logged on
            // does not.
            if (!course.IsActive)
            {
                return true;
            }
            if (cutoff == null)
            {
                return false;
            }
            global::Core.CalendarDate? date = course.Record.GetLastLogon();
            return date != null && date.Value < cutoff.Value;
        }
        private static global::System.Guid[] ParseGuids(global::System.Collections.Generic.IEnumerable<string> ids)
        {
            global::System.Collections.Generic.List<global::System.Guid> guids = new global::System.Collections.Generic.List<global::System.Guid>();
            foreach (string id in ids)
            {
                // Ids are parsed in input order, so the array keeps the order of the keys given.
                guids.Add(global::Advisor.TextUtilities.ParseGuid(id));
            }
            return guids.ToArray();
        }
        /// <summary>
        /// One pairing before it becomes an Attachment: Key is the account key, Label the pupil
        /// code, and Category and Source the start and end markers.
        /// </summary>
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
        /// A string-keyed map that keeps first-insertion order and compares keys
        /// case-insensitively.
        /// </summary>
        [global::Annotations.Bytes(0)]
        internal sealed class OrderedMap<[global::Annotations.Bytes(2)] TValue>
        {
            private readonly global::System.Collections.Generic.Dictionary<string, TValue> values;

            private readonly global::System.Collections.Generic.List<string> keys;

            public void Set(string key, TValue value)
            {
                // Setting an existing key in any letter case replaces the value but keeps the
                // key's first position and first spelling.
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
                // Keys and Values return new lists in insertion order, so callers can change them
                // without touching the map.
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
