/*
 * Assigns each incoming demand a login proposal and returns the proposals in an ordered dictionary
 * keyed by demand name. Demands become Candidates, are deduplicated by name, and are sorted by
 * surname, given name, target, first group and name; that order decides who claims a contested
 * login first. A shared `taken` map of uppercase keys is seeded from the occupation, the profile's
 * groups and reserved names, and the retired references, and it grows each time a pass grants a
 * name. Three passes run in order: forced names from `forces`, reuse of the latest retired login
 * in the candidate's groups, then generated names with letter extensions and numeric suffixes.
 * Each pass skips candidates that already hold an advisory. FindConflict decides whether a taken
 * key blocks a candidate, and Resolve turns the first conflict into the advisory's notes.
 */
#nullable enable
using System;
using System.Collections.Generic;
using ActiveDirectorySync;
using Advisor;
using App.Commands;
using Core;
using Models;
using Messages = Resources.Messages;

namespace Access
{
    public static class DemandPlanner
    {
        /// <summary>
        /// Throws when profile is null or the template is invalid. A null or empty demand list
        /// returns an empty result before the template is validated, so an invalid template with no
        /// demands does not throw. Whenever retires holds an unlocked reference, profile.Validity()
        /// must have a value. Every candidate that survives the first loop ends with exactly one
        /// advisory, because the last pass gives one to each candidate that still has none.
        /// </summary>
        public static OrderedDictionary2 PlanPages(
            IReadOnlyList<SourceEntry>? demandes,
            AccountProfile profile,
            AccountScope? occupation,
            ReferenceList? retires,
            IReadOnlyDictionary<string, string>? forces,
            int limit)
        {
            if (profile == null)
                throw new ArgumentNullException(Messages.Uy());

            MessageTemplate template = profile.Identity();
            OrderedDictionary2 result = new OrderedDictionary2();
            List<Candidate> candidates;
            List<string> sortKeys;
            HashSet<string> seenNames;
            List<ExpiryEntry> expiries;
            Dictionary<string, AccessScope> taken;
            Candidate[] ordered;
            int maxLength;
            if (demandes == null || demandes.Count == 0)
                return result;

            // Any template that is not IsValid() aborts the whole batch before a candidate is
            // built. Errors()[0] is read unguarded, so this path relies on at least one error
            // being listed.
            if (!template.IsValid())
            {
                // The first template error goes into a one-element list inside details, and the
                // same error is formatted into the exception message.
                DataBag details = new DataBag();
                DataBag error = new DataBag();
                error[Messages.iJ()] = Messages.LJ();
                error[Messages.du()] = template.Errors()[0];
                details[Messages.JJ()] = new List<object> { error };
                throw new ServiceException(Messages.Jj(), Localizer.Format(Messages.uY(), template.Errors()[0]), 200, details);
            }

            // maxLength caps every ShortenToFit call, so the initial Condition and every later
            // retry share the same limit.
            maxLength = FileNameBuilder.EnsurePositive(limit);
            candidates = new List<Candidate>();
            sortKeys = new List<string>();
            seenNames = CollectionHelpers.CreateIgnoreCaseSet();
            // Joins the sort-key parts with U+0001 so that one part cannot run into the next:
            // surname keys "AB" + "C" and "A" + "BC" still produce different keys.
            string separator = '\u0001'.ToString();
            foreach (SourceEntry entry in demandes)
            {
                // Null entries are dropped silently and produce no advisory.
                if (entry == null)
                    continue;

                Document2 source = entry.GetSource();
                string name = entry.GetName();
                // A blank name falls back to the source code, then to Messages.a(). If the name is
                // still blank, or seenNames already holds it, the entry is dropped, so the first
                // of two demands with the same name wins.
                if (name.Length == 0)
                    name = source.GetCode() ?? Messages.a();

                if (name.Length == 0 || !seenNames.Add(name))
                    continue;

                // Non-empty tags form the candidate's groups, which FindConflict and the expiry
                // pass match against.
                HashSet<string> groups = CollectionHelpers.CreateIgnoreCaseSet();
                foreach (string tag in source.GetTags())
                {
                    if (!string.IsNullOrEmpty(tag))
                        groups.Add(tag);
                }

                // Picks the ordinally smallest group so the sort key does not depend on set
                // enumeration order; groups {"b", "a"} yield "a".
                string firstGroup = Messages.a();
                foreach (string group in groups)
                {
                    if (firstGroup.Length == 0 || String.CompareOrdinal(group, firstGroup) < 0)
                        firstGroup = group;
                }

                // The surname comes from the footer and the given name from the description. Their
                // normalized forms feed both the sort key and the Signature that Resolve compares.
                string surname = source.GetFooter() ?? Messages.a();
                string givenName = TextHelpers.NormalizeName(source.GetDescription());
                string surnameKey = TextHelpers.Normalize(surname);
                string givenKey = TextHelpers.Normalize(givenName);
                string target = source.GetTarget() ?? Messages.a();
                if (target.Length == 0)
                    target = TextHelpers.Normalize(source.GetSource());

                // sortKeys grows in step with candidates, so key i belongs to candidate i when
                // both lists are passed to SortByKeys.
                sortKeys.Add(surnameKey + separator + givenKey + separator + target + separator + firstGroup + separator + name);
                // Primary is built from the given name and Secondary from the surname, each with
                // its own profile type. The letter-extension step later extends one of them.
                string primary = LoginGenerator.Generate(givenName, NamePart.GivenName, profile.PrimaryType());
                string secondary = LoginGenerator.Generate(surname, NamePart.Surname, profile.FallbackType());
                candidates.Add(new Candidate
                {
                    Name = name,
                    Groups = groups,
                    Signature = surnameKey + Messages.PI() + givenKey,
                    Primary = primary,
                    Secondary = secondary,
                    Code = TextHelpers.CollapseSpaces(givenName + Messages.EF() + surname.Trim().ToUpperInvariant()),
                    Condition = FileNameBuilder.ShortenToFit(template, primary, secondary, profile.NameLength(), Messages.a(), 0, maxLength)
                });
            }

            ordered = CollectionHelpers.SortByKeys(candidates, sortKeys);
            // Uppercase login keys map to their holder, compared ordinally. Each seeding loop only
            // adds keys that are not yet present, so the order of the loops sets precedence.
            taken = new Dictionary<string, AccessScope>(StringComparer.Ordinal);
            if (occupation != null)
            {
                // Indexes occupation accounts by normalized title and keeps the first account per
                // key, so SAM names can be linked to an account.
                Dictionary<string, FileSpec> accountsByName = new Dictionary<string, FileSpec>(StringComparer.Ordinal);
                foreach (FileSpec account in occupation.Accounts())
                {
                    if (account.Title == null)
                        continue;

                    string key = TextHelpers.NormalizeUpper(account.Title);
                    if (key.Length <= 0 || accountsByName.ContainsKey(key))
                        continue;

                    accountsByName[key] = account;
                }

                foreach (string samName in occupation.SamNames())
                {
                    string key = TextHelpers.NormalizeUpper(samName);
                    if (key.Length == 0 || taken.ContainsKey(key))
                        continue;

                    // account stays null when no title matches, and the key is still recorded as
                    // taken.
                    accountsByName.TryGetValue(key, out FileSpec? account);
                    taken[key] = AccessScope.FromAccount(account);
                }

                // UPN names only fill keys that no SAM name claimed, and they are marked NotFound
                // without an account.
                foreach (string upnName in occupation.UpnNames())
                {
                    string key = TextHelpers.NormalizeUpper(upnName);
                    if (key.Length > 0 && !taken.ContainsKey(key))
                        taken[key] = AccessScope.FromScope(ErrorCode.NotFound);
                }
            }

            // The profile's group names block their keys as Denied unless something already holds
            // them.
            foreach (string groupName in profile.GroupNames())
            {
                string key = TextHelpers.NormalizeUpper(groupName);
                if (key.Length > 0 && !taken.ContainsKey(key))
                    taken[key] = AccessScope.FromScope(ErrorCode.Denied);
            }

            // Reserved names are used as keys without NormalizeUpper, unlike the other seeds. A
            // reserved name is marked Timeout when its key is free.
            foreach (string reserved in profile.ReservedNames())
            {
                if (!taken.ContainsKey(reserved))
                    taken[reserved] = AccessScope.FromScope(ErrorCode.Timeout);
            }

            expiries = new List<ExpiryEntry>();
            if (retires != null)
            {
                foreach (Reference retired in retires.Items())
                {
                    string login = retired.Key() ?? Messages.a();
                    // The key comes from the reference's Value when present, otherwise from its
                    // Key, upper-normalized. References with a blank key are skipped.
                    string key = string.IsNullOrEmpty(retired.Value()) ? TextHelpers.NormalizeUpper(login) : TextHelpers.NormalizeUpper(retired.Value());
                    if (key.Length == 0)
                        continue;

                    string group = retired.Label ?? Messages.a();
                    // A locked reference marks its key Unavailable when the key is free or held
                    // only as Conflict. It then stops, so it never creates an expiry.
                    if (retired.Target() == ReferenceTarget.Locked)
                    {
                        if (!taken.TryGetValue(key, out AccessScope? existing) || existing.Scope() == ErrorCode.Conflict)
                            taken[key] = AccessScope.FromScope(ErrorCode.Unavailable);
                        continue;
                    }

                    // An expiry needs both a group and a login. The login is stored lower-cased as
                    // the name to reuse, and the upper key is kept for `taken`.
                    if (group.Length > 0 && login.Length > 0)
                    {
                        expiries.Add(new ExpiryEntry
                        {
                            Name = login.ToLowerInvariant(),
                            Key = key,
                            Group = group,
                            ExpiresAt = retired.Owner()
                        });
                    }

                    // Every unlocked reference throws when the profile has no validity date, even
                    // one that produced no expiry.
                    CalendarDate? validity = profile.Validity();
                    if (!validity.HasValue)
                        throw new InvalidOperationException(Messages.uy());

                    CalendarDate date = retired.Owner();
                    DateTime retiredAt = date.ToDateTime();
                    // A retired login is released two years after retirement. If the release falls
                    // on or before the validity date, the key stays untouched: a login retired 25
                    // months before validity was released a month earlier, so nothing is blocked.
                    DateTime releaseAt = retiredAt.AddYears(2);
                    validity = profile.Validity();
                    date = validity.Value;
                    if (releaseAt <= date.ToDateTime())
                        continue;

                    // An unreleased key is blocked. When its holder has Conflict scope, the group
                    // is appended to Names, which lets FindConflict treat the key as free for
                    // candidates in that group.
                    if (!taken.ContainsKey(key))
                        taken[key] = AccessScope.Empty();

                    AccessScope scope = taken[key];
                    if (scope.Scope() == ErrorCode.Conflict && group.Length > 0)
                        scope.Names.Add(group);
                }
            }

            Dictionary<string, Advisory> advisories;
            bool extendLetters;
            bool givenNameFirst;
            advisories = new Dictionary<string, Advisory>(StringComparer.Ordinal);
            foreach (Candidate candidate in ordered)
            {
                // The forced value is trimmed and lower-cased. A missing or blank value means no
                // forced name, and the candidate moves on to the later passes.
                string forced = Messages.a();
                if (forces != null && forces.TryGetValue(candidate.Name, out string? value) && value != null)
                    forced = value;
                forced = forced.Trim().ToLowerInvariant();

                if (forced.Length == 0)
                    continue;

                // An invalid forced name gets a demand advisory carrying the default name and the
                // forced value. Holding an advisory, the candidate is then skipped by every later
                // pass.
                if (!NameValidator.IsValidName(forced))
                {
                    advisories[candidate.Name] = Advisory.CreateForDemand(
                        Messages.uZ(),
                        Messages.uz(),
                        NameValidator.DefaultName(),
                        forced);
                    continue;
                }

                string forcedKey = forced.ToUpperInvariant();
                AccessScope? conflict = FindConflict(taken, forcedKey, candidate.Groups);
                if (conflict != null)
                {
                    // Timeout, Conflict and Unavailable holders share one message kind; any other
                    // holder gets the other kind.
                    if (conflict.Scope() == ErrorCode.Timeout || conflict.Scope() == ErrorCode.Conflict || conflict.Scope() == ErrorCode.Unavailable)
                    {
                        advisories[candidate.Name] = Advisory.CreateForDemand(
                            Messages.VA(),
                            Messages.Va(),
                            Localizer.Format(Messages.VB(), forced),
                            forced);
                    }
                    else
                    {
                        advisories[candidate.Name] = Advisory.CreateForDemand(
                            Messages.VA(),
                            Messages.Vb(),
                            Localizer.Format(Messages.VC(), forced),
                            forced);
                    }
                    continue;
                }

                // A granted forced name uses the Condition name as its label, with no suffix and
                // level 0.
                advisories[candidate.Name] = Advisory.Create(
                    forced,
                    profile.UpnSuffix,
                    candidate.Condition.Name(),
                    Messages.a(),
                    0,
                    Messages.Vc(),
                    false,
                    new string[] { Messages.VD() },
                    Messages.Vd());
                // Recording the grant makes the name taken for every later candidate, including
                // candidates in the later passes.
                taken[forcedKey] = AccessScope.FromNames(candidate.Code, candidate.Signature, forced);
            }

            // Expiry pass: only candidates without an advisory and with at least one group are
            // considered.
            if (expiries.Count > 0)
            {
                foreach (Candidate candidate in ordered)
                {
                    if (advisories.ContainsKey(candidate.Name) || candidate.Groups.Count == 0)
                        continue;

                    ExpiryEntry? latest = null;
                    foreach (ExpiryEntry expiry in expiries)
                    {
                        if (!candidate.Groups.Contains(expiry.Group))
                            continue;

                        if (latest == null)
                        {
                            latest = expiry;
                            continue;
                        }

                        // Among the expiries in the candidate's groups, the latest date wins, and
                        // a missing date counts as zero ticks. Ties go to the ordinally smaller
                        // name, so for equal dates "a1" beats "b1".
                        long expiryTicks = !expiry.ExpiresAt.HasValue ? 0L : expiry.ExpiresAt.Value.ToDateTime().Ticks;
                        long latestTicks = !latest.ExpiresAt.HasValue ? 0L : latest.ExpiresAt.Value.ToDateTime().Ticks;
                        if (expiryTicks > latestTicks
                            || (expiryTicks == latestTicks
                                && String.CompareOrdinal(expiry.Name, latest.Name) < 0))
                        {
                            latest = expiry;
                        }
                    }

                    // The retired login is reused only when it is a valid name and no holder
                    // blocks it. Otherwise the candidate falls through to generation.
                    if (latest != null
                        && NameValidator.IsValidName(latest.Name)
                        && FindConflict(taken, latest.Key, candidate.Groups) == null)
                    {
                        advisories[candidate.Name] = Advisory.Create(
                            latest.Name,
                            profile.UpnSuffix,
                            candidate.Condition.Name(),
                            Messages.a(),
                            0,
                            Messages.VE(),
                            false,
                            new string[] { Messages.Ve() + latest.Name + Messages.VF() },
                            Messages.Vf());
                        // The grant is recorded under the retired key rather than under the
                        // lower-cased name.
                        taken[latest.Key] = AccessScope.FromNames(candidate.Code, candidate.Signature, latest.Name);
                    }
                }
            }

            // Both flags need a plural position in the template. givenNameFirst also needs the
            // part at that position to be Primary, which decides whether letters are taken from
            // the given-name part or the surname part.
            extendLetters = profile.NameMode() == NamingMode.Extend && !(template.PluralPosition() < 0);
            givenNameFirst = template.PluralPosition() >= 0 && template.Parts()[template.PluralPosition()].Kind() == SegmentKind.Primary;
            foreach (Candidate candidate in ordered)
            {
                if (advisories.ContainsKey(candidate.Name))
                    continue;

                // A Condition with Read status gets a fallback demand advisory, and no name is
                // attempted.
                if (candidate.Condition.Status() == AccessFlags.Read)
                {
                    advisories[candidate.Name] = Advisory.CreateForDemand(
                        Messages.VG(),
                        Messages.nJ(),
                        NameValidator.FallbackName(),
                        null);
                    continue;
                }

                int letterSteps = 0;
                if (extendLetters)
                {
                    string basis = givenNameFirst ? candidate.Primary : candidate.Secondary;
                    letterSteps = Math.Max(0, basis.Length - 1);
                }
                // Example: the letter basis has length 5 (letterSteps 4) and SuffixIndex() is 2,
                // giving 1 + 4 + 98 = 103 attempts. Attempts 1–4 use letters 2–5, and attempts
                // 5–102 use suffixes 2 through 99. Whenever SuffixIndex() is at most 100, the last
                // suffix is always 99.
                int attempts = 1 + letterSteps + Math.Max(0, 100 - profile.SuffixIndex());
                AccessScope? firstConflict = null;
                string? initialName = candidate.Condition.Name();
                ShortenResult? chosen = null;
                string chosenSuffix = Messages.a();
                int chosenLetters = 0;
                bool anyName = false;
                for (int attempt = 0; attempt < attempts; attempt++)
                {
                    string suffix = Messages.a();
                    int letters = 0;
                    ShortenResult attemptResult;
                    if (attempt == 0)
                    {
                        attemptResult = candidate.Condition;
                    }
                    else
                    {
                        // Letter attempts keep the suffix empty, and suffix attempts keep letters
                        // at 0. The two are never combined.
                        if (attempt <= letterSteps)
                            letters = attempt + 1;
                        else
                            suffix = TextHelpers.FormatInt(profile.SuffixIndex() + attempt - 1 - letterSteps);

                        attemptResult = FileNameBuilder.ShortenToFit(template, candidate.Primary, candidate.Secondary, profile.NameLength(), suffix, letters, maxLength);
                    }

                    // Attempts that build no name are skipped. anyName records whether any attempt
                    // produced one.
                    if (attemptResult.Name() == null)
                        continue;

                    anyName = true;
                    string attemptKey = attemptResult.Name().ToUpperInvariant();
                    AccessScope? conflict = FindConflict(taken, attemptKey, candidate.Groups);
                    if (conflict == null)
                    {
                        chosen = attemptResult;
                        chosenSuffix = suffix;
                        chosenLetters = letters;
                        break;
                    }

                    // Only the first attempt's conflict is kept. It alone drives the resolution
                    // text, even when later attempts hit other holders.
                    if (attempt == 0)
                        firstConflict = conflict;
                }

                // No free name was found. anyName tells "every built name was taken" apart from
                // "no name could be built".
                if (chosen == null)
                {
                    advisories[candidate.Name] = anyName
                        ? Advisory.CreateForDemand(
                            Messages.VG(),
                            Messages.Vg(),
                            Localizer.Translate(Messages.VH()),
                            null)
                        : Advisory.CreateForDemand(
                            Messages.VG(),
                            Messages.uz(),
                            NameValidator.FallbackName(),
                            null);
                    continue;
                }

                string login = chosen.Name();
                string? resolutionKind = null;
                TagEntry? location = null;
                List<string> notes = new List<string>();
                List<string> hints = new List<string>();
                if (firstConflict != null)
                {
                    // Resolve explains why initialName was unavailable. The extension text is
                    // added only when more than one letter was used, and it names the given-name
                    // or surname part according to givenNameFirst.
                    Resolution resolution = Resolve(firstConflict, initialName ?? Messages.a(), candidate);
                    resolutionKind = resolution.Kind;
                    string extension = Messages.a();
                    if (chosenLetters > 1)
                        extension = Localizer.Format(Messages.Vh(), FormatCount(chosenLetters), givenNameFirst ? Localizer.Translate(Messages.Vi()) : Localizer.Translate(Messages.VI()));

                    // When Resolve found a holder with the same signature, the advisory points at
                    // that holder through location, and the note cites the origin, the reference
                    // and the new login.
                    if (resolutionKind == Messages.D())
                    {
                        location = new TagEntry(
                            resolution.Reference,
                            resolution.Origin ?? Messages.a());
                        notes.Add(Localizer.Format(
                            Messages.VJ(),
                            resolution.Origin,
                            resolution.Reference,
                            login));
                        string hint = Localizer.Format(Messages.Vj(), resolution.Origin);
                        if (extension.Length > 0)
                        {
                            hint += extension;
                        }
                        else if (!String.Equals(resolution.Origin, candidate.Code, StringComparison.Ordinal)
                            && String.Equals(
                                TextNormalizer.Normalize2(resolution.Origin),
                                TextNormalizer.Normalize2(candidate.Code),
                                StringComparison.Ordinal))
                        {
                            hint += Localizer.Translate(Messages.VK());
                        }
                        hints.Add(hint);
                    }
                    else
                    {
                        // Other resolutions carry a description with a placeholder, which is
                        // replaced by the chosen login.
                        notes.Add(resolution.Description.Replace(Messages.lg(), login));
                        hints.Add(resolution.Hint + extension);
                    }
                }
                // A truncated name adds a note and a hint citing the profile's NameLength.
                if (chosen.Truncated())
                {
                    notes.Add(Localizer.Format(Messages.Vk(), TextHelpers.FormatInt(profile.NameLength())));
                    hints.Add(Localizer.Format(Messages.VL(), TextHelpers.FormatInt(profile.NameLength())));
                }

                // Hints are joined into one string, or left null when there are none.
                advisories[candidate.Name] = Advisory.Create(
                    login,
                    profile.UpnSuffix,
                    initialName,
                    chosenSuffix,
                    chosenLetters,
                    resolutionKind,
                    chosen.Truncated(),
                    notes.ToArray(),
                    hints.Count > 0 ? string.Join(Messages.HI(), hints) : null,
                    location);
                taken[login.ToUpperInvariant()] = AccessScope.FromNames(candidate.Code, candidate.Signature, login);
            }

            // Every sorted candidate holds an advisory by now, so the indexer always finds one,
            // and the result keeps the sorted order.
            foreach (Candidate candidate in ordered)
                result.SetEntry(candidate.Name, advisories[candidate.Name]);

            return result;
        }

        /// <summary>
        /// Returns the holder that blocks the key, or null when the key is free or its Conflict
        /// holder lists one of the candidate's groups. A key held as Conflict with Names {"g1"} is
        /// free for a candidate in g1 and blocks a candidate in g2. Holders of any other scope
        /// always block.
        /// </summary>
        private static AccessScope? FindConflict(
            Dictionary<string, AccessScope> taken,
            string key,
            HashSet<string> groups)
        {
            if (!taken.TryGetValue(key, out AccessScope? scope))
                return null;

            if (scope.Scope() == ErrorCode.Conflict)
            {
                foreach (string name in scope.Names)
                {
                    if (groups.Contains(name))
                        return null;
                }
            }
            return scope;
        }

        /// <summary>
        /// Counts from 2 to 10 use a per-number translation key built by concatenation; any other
        /// count uses a generic format.
        /// </summary>
        private static string FormatCount(int count)
        {
            return count >= 2 && count <= 10
                ? Localizer.Translate(Messages.Vl() + TextHelpers.FormatInt(count))
                : Localizer.Format(Messages.VM(), TextHelpers.FormatInt(count));
        }

        /// <summary>
        /// Unknown holders supply origin, signature and reference from their stored values.
        /// NotFound holders with an account use the account's prefix, falling back to its suffix.
        /// Their signature joins base name and folder the same way Candidate.Signature is built,
        /// and the account title becomes the reference when present.
        /// </summary>
        private static Resolution Resolve(AccessScope scope, string name, Candidate candidate)
        {
            string? origin = null;
            string? signature = null;
            string reference = name;
            if (scope.Scope() == ErrorCode.Unknown)
            {
                origin = scope.PrimaryValue();
                signature = scope.SecondaryValue();
                reference = scope.TertiaryValue() ?? name;
            }
            else if (scope.Scope() == ErrorCode.NotFound && scope.Account() != null)
            {
                FileSpec account = scope.Account();
                origin = account.Prefix() ?? Messages.a();
                if (origin.Length == 0)
                    origin = account.Suffix() ?? Messages.a();

                signature = TextHelpers.Normalize(account.BaseName()) + Messages.PI() + TextHelpers.Normalize(account.Folder());
                if (!string.IsNullOrEmpty(account.Title))
                    reference = account.Title;
            }

            // A signature equal to the candidate's gives the matching kind. Only this return
            // leaves Description and Hint at their field defaults.
            if (signature != null && string.Equals(signature, candidate.Signature, StringComparison.Ordinal))
                return new Resolution
                {
                    Kind = Messages.D(),
                    Origin = origin,
                    Reference = reference
                };

            // Any known origin produces a message that names the origin, before the holder's scope
            // is even looked at.
            if (!string.IsNullOrEmpty(origin))
                return new Resolution
                {
                    Kind = Messages.Vb(),
                    Origin = origin,
                    Reference = reference,
                    Description = Localizer.Format(Messages.Vm(), name, origin),
                    Hint = Localizer.Format(Messages.VN(), name, origin)
                };

            // Without an origin, the holder's scope picks the kind and the message, and unlisted
            // scopes share the default text.
            switch (scope.Scope())
            {
                case ErrorCode.Denied:
                    return new Resolution
                    {
                        Kind = Messages.Vb(),
                        Reference = name,
                        Description = Localizer.Format(Messages.Vn(), name),
                        Hint = Localizer.Format(Messages.VO(), name)
                    };
                case ErrorCode.Timeout:
                    return new Resolution
                    {
                        Kind = Messages.Va(),
                        Reference = name,
                        Description = Localizer.Format(Messages.Vo(), name),
                        Hint = Localizer.Format(Messages.VP(), name)
                    };
                case ErrorCode.Conflict:
                    return new Resolution
                    {
                        Kind = Messages.Va(),
                        Reference = name,
                        Description = Localizer.Format(Messages.Vp(), name),
                        Hint = Localizer.Format(Messages.VQ(), name)
                    };
                case ErrorCode.Unavailable:
                    return new Resolution
                    {
                        Kind = Messages.Va(),
                        Reference = name,
                        Description = Localizer.Format(Messages.Vq(), name),
                        Hint = Localizer.Format(Messages.VR(), name)
                    };
                default:
                    return new Resolution
                    {
                        Kind = Messages.Vb(),
                        Reference = name,
                        Description = Localizer.Format(Messages.Vr(), name),
                        Hint = Localizer.Format(Messages.VS(), name)
                    };
            }
        }

        /// <summary>
        /// Working state for one demand during planning. Code and Signature are stored into `taken`
        /// with each grant, so later conflicts can be traced back to this candidate.
        /// </summary>
        private sealed class Candidate
        {
            public string Name = Messages.a();
            public HashSet<string> Groups = CollectionHelpers.CreateIgnoreCaseSet();
            public string Signature = Messages.a();
            public string Primary = Messages.a();
            public string Secondary = Messages.a();
            public string Code = Messages.a();
            public ShortenResult Condition = new ShortenResult(null, false, AccessFlags.Execute);
        }

        /// <summary>
        /// A retired login that a candidate in Group may reuse. Name is lower-cased for the
        /// advisory, and Key is the upper key used in `taken`.
        /// </summary>
        private sealed class ExpiryEntry
        {
            public string Name = Messages.a();
            public string Key = Messages.a();
            public string Group = Messages.a();
            public CalendarDate? ExpiresAt = null;
        }

        /// <summary>
        /// Explanation of one conflict. PlanPages branches on Kind, and Description holds a
        /// placeholder that is replaced by the chosen login.
        /// </summary>
        private sealed class Resolution
        {
            public string Kind = Messages.a();
            public string Reference = Messages.a();
            public string? Origin = null;
            public string Description = Messages.a();
            public string Hint = Messages.a();
        }
    }
}
