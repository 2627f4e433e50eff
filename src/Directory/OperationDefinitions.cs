/*
 * Checks a settings tree, held as a DataBag of named sections, and collects every problem it finds
 * as a ValidationError pairing a key with a translated message, rather than stopping at the first
 * one. ValidateRecord serializes RootSettings to JSON and parses it back, so both entry points run
 * the same ValidateEntry logic. ValidateEntry first checks the structure: a top-level integer
 * equal to 1 and the presence of each required section. It returns early if any of these fail,
 * then walks the sections in turn using the small type helpers and ValidateDn. The optional
 * context supplies the base DN, the allowed server values and the password policy; the optional
 * directory changes how naming rules are parsed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Access;
using Advisor;
using App.Commands;
using Core;
using Models;
using Resources;
using Messages = Resources.Messages;

namespace Directory
{
    /// <summary>
    /// Validation d'une configuration de comptes avant exécution.
    /// </summary>
    public static class AccountValidator
    {
        /// <summary>
        /// Built once for the type from a resource pattern, culture-invariant; used only when the
        /// identifier is a non-empty string.
        /// </summary>
        private static readonly Regex IdentifierFormat = new(Messages.lv(), RegexOptions.CultureInvariant);

        /// <summary>
        /// Same treatment as IdentifierFormat, applied to the optional reference value in the
        /// addresses section.
        /// </summary>
        private static readonly Regex ReferenceFormat = new(Messages.lW(), RegexOptions.CultureInvariant);
        /// <summary>
        /// Accepts a boxed int, or a boxed long inside int range, so a value stored at either width
        /// passes if it fits; 3000000000L fails, and double, short or string values always fail.
        /// </summary>
        private static bool IsInt32(object? value) => value is int || (value is long number && number is >= int.MinValue and <= int.MaxValue);

        /// <summary>
        /// Yields 0 for anything that is not int or long, so a result is meaningful only after
        /// IsInt32 has passed; otherwise 0 is a silent fallback.
        /// </summary>
        private static long ToInt64(object? value) => value is int small ? small : value is long large ? large : 0L;

        /// <summary>
        /// Passes only for values exposing IReadOnlyList&lt;object?&gt;; used for optional list
        /// fields whose elements are not inspected.
        /// </summary>
        private static bool IsList(object? value) => value is IReadOnlyList<object?> && value is not string;

        /// <summary>
        /// Ordinal, case-sensitive comparison; a null or non-string value is never a match, and
        /// neither is anything when no candidates are given.
        /// </summary>
        private static bool IsOneOf(object? v, params string[] valeurs)
        {
            if (v is not string text)
            {
                return false;
            }

            foreach (string candidate in valeurs)
            {
                if (string.Equals(candidate, text, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds at most one error under key and returns true only when every check passes. The
        /// caller uses the return value to skip overlap checks on DNs already reported as invalid.
        /// </summary>
        private static bool ValidateDn(List<ValidationError> errors, string key, object? dn, string baseDn)
        {
            // Missing, non-string and whitespace-only values all get the same message.
            if (dn is not string text || text.Trim().Length == 0)
            {
                errors.Add(new ValidationError(key, Localizer.Translate(Messages.km())));
                return false;
            }

            // The required prefix is checked case-insensitively; a value starting with the other
            // known prefix gets its own, more specific message.
            if (!text.StartsWith(Messages.kN(), StringComparison.OrdinalIgnoreCase))
            {
                if (text.StartsWith(Messages.N(), StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add(new ValidationError(key, Localizer.Translate(Messages.kn())));
                }
                else
                {
                    errors.Add(new ValidationError(key, Localizer.Translate(Messages.kO())));
                }

                return false;
            }

            // A forbidden leading text, or a forbidden fragment anywhere in the value, is rejected
            // even when the required prefix is present.
            if (text.StartsWith(Messages.ko(), StringComparison.OrdinalIgnoreCase)
                || text.IndexOf(Messages.kP(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                errors.Add(new ValidationError(key, Localizer.Translate(Messages.kp())));
                return false;
            }

            // The scope check runs only when a base DN is known; an empty baseDn disables it, so
            // without context any DN that passes the earlier checks is accepted here.
            if (!string.IsNullOrEmpty(baseDn) && !SyncHelpers.MatchesNameOrSuffix(text, baseDn))
            {
                errors.Add(new ValidationError(key, Localizer.Format(Messages.kQ(), baseDn)));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Valide complètement les attributs d'un objet avant exécution.
        /// </summary>
        public static IReadOnlyList<ValidationError> ValidateRecord(RootSettings settings, Document? contexte)
            => AccountValidator.ValidateEntry(Json.ParseObject(Json.Serialize(settings, false)), contexte, null);

        /// <summary>
        /// Valide complètement les attributs d'un objet avant exécution.
        /// </summary>
        public static IReadOnlyList<ValidationError> ValidateEntry(DataBag? entry, Document? context, IStudentDirectory? directory)
        {
            List<ValidationError> errors = new();
            // With no entry at all, a single error is returned and nothing else is inspected.
            if (entry is null)
            {
                errors.Add(new ValidationError(Messages.iW(), Localizer.Translate(Messages.kq())));
                return errors;
            }

            // The eleven section names; each must resolve to a nested DataBag before any field
            // inside it is read.
            string[] sections = { Messages.eu(), Messages.eV(), Messages.ev(), Messages.eW(), Messages.dv(), Messages.ey(), Messages.eZ(), Messages.ez(), Messages.FA(), Messages.Fc(), Messages.FD() };
            // The top-level value must be an integer equal to exactly 1; a double 1.0, a string,
            // or an absent key all fail.
            if (!IsInt32(entry.Get(Messages.eU(), null)) || ToInt64(entry.Get(Messages.eU(), null)) != 1L)
            {
                errors.Add(new ValidationError(Messages.eU(), Localizer.Translate(Messages.kR())));
            }

            // All missing sections are reported together rather than just the first.
            foreach (string section in sections)
            {
                if (entry.Get(section, null) is not DataBag)
                {
                    errors.Add(new ValidationError(section, Localizer.Translate(Messages.kr())));
                }
            }

            // Stops here on any structural error, because every later step calls GetBag on these
            // sections and assumes they exist.
            if (errors.Count > 0)
            {
                return errors;
            }

            // The base DN comes from the context owner when there is one; otherwise the fallback
            // is passed on to ValidateDn.
            string baseDn = context?.Owner().Phone ?? Messages.a();
            DataBag general = entry.GetBag(Messages.eu());
            string? name = general.Get(Messages.dX(), null) as string;
            if (name is null || name.Trim().Length == 0)
            {
                errors.Add(new ValidationError(Messages.kS(), Localizer.Translate(Messages.ks())));
            }

            // The identifier is optional: an absent value is accepted, an empty string is
            // accepted, and any other value must be a string that matches IdentifierFormat.
            object? identifierValue = general.Get(Messages.Ge(), null);
            if (identifierValue is not null)
            {
                string? identifier = identifierValue as string;
                if (identifier is null || (identifier.Length != 0 && !IdentifierFormat.IsMatch(identifier)))
                {
                    errors.Add(new ValidationError(Messages.kT(), Localizer.Translate(Messages.kt())));
                }
            }

            DataBag server = entry.GetBag(Messages.eV());
            object? selectedValue = server.Get(Messages.iv(), null);
            // With no context, or an empty list, any non-blank selection passes; otherwise it must
            // equal one allowed value, ignoring case.
            IReadOnlyList<string> allowedValues = context?.Items() ?? Array.Empty<string>();
            if (selectedValue is not string selected || selected.Trim().Length == 0)
            {
                errors.Add(new ValidationError(Messages.kU(), Localizer.Translate(Messages.ku())));
            }
            else if (allowedValues.Count > 0)
            {
                bool found = false;
                foreach (string allowed in allowedValues)
                {
                    if (string.Equals(allowed, selected, StringComparison.OrdinalIgnoreCase))
                    {
                        found = true;
                    }
                }

                if (!found)
                {
                    errors.Add(new ValidationError(Messages.kU(), Localizer.Translate(Messages.kV())));
                }
            }

            object? optionalValue = server.Get(Messages.ft(), null);
            // Null is accepted; only a present value that is not a string is reported.
            if (optionalValue is not null and not string)
            {
                errors.Add(new ValidationError(Messages.kv(), Localizer.Translate(Messages.kW())));
            }

            DataBag containers = entry.GetBag(Messages.ev());
            // All three DNs are validated before any comparison, so each one gets its own error
            // and its own validity flag.
            bool firstDnValid = ValidateDn(errors, Messages.kw(), containers.Get(Messages.iQ(), null), baseDn);
            bool secondDnValid = ValidateDn(errors, Messages.kX(), containers.Get(Messages.ir(), null), baseDn);
            bool thirdDnValid = ValidateDn(errors, Messages.kx(), containers.Get(Messages.@is(), null), baseDn);
            // Re-read as strings for the overlap tests; these are used only when the matching flag
            // is true, so the fallback never reaches a comparison.
            string firstDn = containers.GetString(Messages.iQ()) ?? Messages.a();
            string secondDn = containers.GetString(Messages.ir()) ?? Messages.a();
            string thirdDn = containers.GetString(Messages.@is()) ?? Messages.a();
            // The pair is tested in both directions with MatchesNameOrSuffix, so nesting in either
            // order is reported; the error goes under the second key of the pair.
            if (firstDnValid && secondDnValid)
            {
                if (SyncHelpers.MatchesNameOrSuffix(secondDn, firstDn) || SyncHelpers.MatchesNameOrSuffix(firstDn, secondDn))
                {
                    errors.Add(new ValidationError(Messages.kX(), Localizer.Translate(Messages.kY())));
                }
            }

            if (firstDnValid && thirdDnValid)
            {
                if (SyncHelpers.MatchesNameOrSuffix(thirdDn, firstDn) || SyncHelpers.MatchesNameOrSuffix(firstDn, thirdDn))
                {
                    errors.Add(new ValidationError(Messages.kx(), Localizer.Translate(Messages.ky())));
                }
            }

            if (secondDnValid && thirdDnValid)
            {
                if (SyncHelpers.MatchesNameOrSuffix(thirdDn, secondDn) || SyncHelpers.MatchesNameOrSuffix(secondDn, thirdDn))
                {
                    errors.Add(new ValidationError(Messages.kx(), Localizer.Translate(Messages.kZ())));
                }
            }

            object? mode = containers.Get(Messages.GT(), null);
            // The pattern is read even when absent; the fallback makes the token search below fail
            // for the first two modes.
            string pattern = containers.GetString(Messages.kz()) ?? Messages.a();
            // Three modes are allowed. The first two require their own token in the pattern, while
            // the third needs no token; only the first failing branch reports.
            if (!IsOneOf(mode, Messages.LA(), Messages.La(), Messages.LB()))
            {
                errors.Add(new ValidationError(Messages.Lb(), Localizer.Translate(Messages.LC())));
            }
            else if (IsOneOf(mode, Messages.LA()) && pattern.IndexOf(Messages.gl(), StringComparison.Ordinal) < 0)
            {
                errors.Add(new ValidationError(Messages.Lc(), Localizer.Translate(Messages.LD())));
            }
            else if (IsOneOf(mode, Messages.La()) && pattern.IndexOf(Messages.Ld(), StringComparison.Ordinal) < 0)
            {
                errors.Add(new ValidationError(Messages.Lc(), Localizer.Translate(Messages.LE())));
            }

            // Must be a real bool; an absent key or a string such as "true" fails.
            if (containers.Get(Messages.Le(), null) is not bool)
            {
                errors.Add(new ValidationError(Messages.LF(), Localizer.Translate(Messages.kW())));
            }

            DataBag formats = entry.GetBag(Messages.eW());
            // Each format text must contain its own token; a missing format string is treated as
            // the fallback and therefore fails the search.
            if ((formats.GetString(Messages.hu()) ?? Messages.a()).IndexOf(Messages.gl(), StringComparison.Ordinal) < 0)
            {
                errors.Add(new ValidationError(Messages.Lf(), Localizer.Translate(Messages.LG())));
            }

            if ((formats.GetString(Messages.hv()) ?? Messages.a()).IndexOf(Messages.Ld(), StringComparison.Ordinal) < 0)
            {
                errors.Add(new ValidationError(Messages.Lg(), Localizer.Translate(Messages.LH())));
            }

            if (formats.Get(Messages.Lh(), null) is not bool)
            {
                errors.Add(new ValidationError(Messages.LI(), Localizer.Translate(Messages.kW())));
            }

            DataBag naming = entry.GetBag(Messages.dv());
            string? rulesText = naming.Get(Messages.Li(), null) as string;
            if (rulesText is null)
            {
                errors.Add(new ValidationError(Messages.LJ(), Localizer.Translate(Messages.Lj())));
            }
            else
            {
                // Without a directory the text is parsed by MessageTemplate; with one,
                // directory.FindStudent produces the TextRules. A false IgnoreCase is treated as
                // rejection, and the error lists the RequiredWords joined by a separator, or a
                // generic translated message when there are none.
                TextRules rules = directory is null ? MessageTemplate.ParseAsResult(rulesText) : directory.FindStudent(rulesText);
                if (!rules.IgnoreCase)
                {
                    string message = rules.RequiredWords.Count > 0
                        ? string.Join(Messages.EF(), new List<string>(rules.RequiredWords).ToArray())
                        : Localizer.Translate(Messages.LK());
                    errors.Add(new ValidationError(Messages.LJ(), message));
                }
            }

            // The key is appended to a prefix so the error names which of the two fields failed.
            foreach (string key in new[] { Messages.Lk(), Messages.LL() })
            {
                if (!IsOneOf(naming.Get(key, null), Messages.Ll(), Messages.LM(), Messages.Lm()))
                {
                    errors.Add(new ValidationError(Messages.LN() + key, Localizer.Translate(Messages.Ln())));
                }
            }

            object? length = naming.Get(Messages.LO(), null);
            // Inclusive range 8 to 20: 8 and 20 pass, 7 and 21 fail, and a non-integer fails
            // before the range is checked.
            if (!IsInt32(length) || ToInt64(length) < 8L || ToInt64(length) > 20L)
            {
                errors.Add(new ValidationError(Messages.Lo(), Localizer.Translate(Messages.LP())));
            }

            DataBag? numbering = naming.Get(Messages.ew(), null) as DataBag;
            // The digit count is checked only when the numbering bag exists and its mode is valid,
            // so a broken bag yields one error, not two.
            if (numbering is null || !IsOneOf(numbering.Get(Messages.eX(), null), Messages.ex(), Messages.Lp()))
            {
                errors.Add(new ValidationError(Messages.LQ(), Localizer.Translate(Messages.Lq())));
            }
            else
            {
                object? digits = numbering.Get(Messages.eY(), null);
                // Inclusive range 1 to 9, for example 0 or 10 are rejected.
                if (!IsInt32(digits) || ToInt64(digits) < 1L || ToInt64(digits) > 9L)
                {
                    errors.Add(new ValidationError(Messages.LR(), Localizer.Translate(Messages.Lr())));
                }
            }

            if (!IsOneOf(naming.Get(Messages.LS(), null), Messages.Fb(), Messages.Ls()))
            {
                errors.Add(new ValidationError(Messages.LT(), Localizer.Translate(Messages.Lt())));
            }

            object? list = naming.Get(Messages.LU(), null);
            // Optional; when present it must pass IsList.
            if (list is not null && !IsList(list))
            {
                errors.Add(new ValidationError(Messages.Lu(), Localizer.Translate(Messages.LV())));
            }

            DataBag group = entry.GetBag(Messages.ey());
            string? groupName = group.Get(Messages.dW(), null) as string;
            if (groupName is null || groupName.Trim().Length == 0)
            {
                errors.Add(new ValidationError(Messages.Lv(), Localizer.Translate(Messages.LW())));
            }

            if (group.Get(Messages.Lw(), null) is not bool)
            {
                errors.Add(new ValidationError(Messages.LX(), Localizer.Translate(Messages.kW())));
            }

            // This section is read inline and checked for one field only, which must be one of two
            // values.
            if (!IsOneOf(entry.GetBag(Messages.eZ()).Get(Messages.eb(), null), Messages.Lx(), Messages.LY()))
            {
                errors.Add(new ValidationError(Messages.Ly(), Localizer.Translate(Messages.LZ())));
            }

            DataBag passwords = entry.GetBag(Messages.ez());
            if (!IsOneOf(passwords.Get(Messages.iU(), null), Messages.Lz(), Messages.lA(), Messages.la()))
            {
                errors.Add(new ValidationError(Messages.lB(), Localizer.Translate(Messages.lb())));
            }

            // Both flags are mandatory bools, reported with the key appended to a shared prefix.
            foreach (string key in new[] { Messages.lC(), Messages.lc() })
            {
                if (passwords.Get(key, null) is not bool)
                {
                    errors.Add(new ValidationError(Messages.lD() + key, Localizer.Translate(Messages.kW())));
                }
            }

            object? passwordMode = passwords.Get(Messages.Km(), null);
            // The mode is optional: only a present key is checked, and a present null fails
            // IsOneOf.
            if (passwords.Contains(Messages.Km()) && !IsOneOf(passwordMode, Messages.ld(), Messages.dy()))
            {
                errors.Add(new ValidationError(Messages.lE(), Localizer.Translate(Messages.le())));
            }

            object? passwordValue = passwords.Get(Messages.Li(), null);
            // A present non-string value is reported and skips template checking. In the second
            // mode, an absent or string value is parsed, with a fallback template when absent, and
            // each problem returned by Validate becomes a separate error; the policy is null
            // without context.
            if (passwords.Contains(Messages.Li()) && passwordValue is not string)
            {
                errors.Add(new ValidationError(Messages.lF(), Localizer.Translate(Messages.kW())));
            }
            else if (IsOneOf(passwordMode, Messages.dy()))
            {
                foreach (string problem in PasswordTemplate.Parse(passwordValue as string ?? Messages.Fj()).Validate(context is null ? null : PasswordPolicy.FromRequest(context)))
                {
                    errors.Add(new ValidationError(Messages.lF(), problem));
                }
            }

            DataBag addresses = entry.GetBag(Messages.FA());
            foreach (string key in new[] { Messages.lf(), Messages.lG() })
            {
                // An absent key becomes the fallback text, while a present non-string fails; an
                // empty string is accepted, and any other string must start with the prefix and
                // contain the token.
                string? address = (addresses.Get(key, null) ?? Messages.a()) as string;
                if (address is null || (address.Length != 0
                    && (!address.StartsWith(Messages.gN(), StringComparison.Ordinal)
                        || address.IndexOf(Messages.lg(), StringComparison.Ordinal) < 0)))
                {
                    errors.Add(new ValidationError(Messages.lH() + key, Localizer.Translate(Messages.lh())));
                }
            }

            object? referenceValue = addresses.Get(Messages.lI(), null);
            if (referenceValue is not null)
            {
                string? reference = referenceValue as string;
                // Same rule as the identifier: absent or empty is accepted, otherwise the value
                // must match ReferenceFormat.
                if (reference is null || (reference.Length != 0 && !ReferenceFormat.IsMatch(reference)))
                {
                    errors.Add(new ValidationError(Messages.li(), Localizer.Translate(Messages.lJ())));
                }
            }

            if (!IsOneOf(addresses.Get(Messages.lj(), null), Messages.lK(), Messages.gx()))
            {
                errors.Add(new ValidationError(Messages.lk(), Localizer.Translate(Messages.lL())));
            }

            // Optional flag; only a present non-bool is reported.
            if (addresses.Contains(Messages.Fa()) && addresses.Get(Messages.Fa(), null) is not bool)
            {
                errors.Add(new ValidationError(Messages.ll(), Localizer.Translate(Messages.kW())));
            }

            object? option = addresses.Get(Messages.FB(), null);
            // Optional; when present it must be one of two values.
            if (option is not null && !IsOneOf(option, Messages.FC(), Messages.Fb()))
            {
                errors.Add(new ValidationError(Messages.lM(), Localizer.Translate(Messages.lm())));
            }

            DataBag retention = entry.GetBag(Messages.Fc());
            object? days = retention.Get(Messages.lN(), null);
            // At least 7 with no upper bound beyond int range: 7 passes, 6 fails.
            if (!IsInt32(days) || ToInt64(days) < 7L)
            {
                errors.Add(new ValidationError(Messages.ln(), Localizer.Translate(Messages.lO())));
            }

            if (retention.Get(Messages.Er(), null) is not bool)
            {
                errors.Add(new ValidationError(Messages.lo(), Localizer.Translate(Messages.kW())));
            }

            DataBag thresholds = entry.GetBag(Messages.FD());
            // Cleared by any failing threshold, so the ordering checks below never run on
            // unvalidated values.
            bool thresholdsValid = true;
            foreach (string key in new[] { Messages.lP(), Messages.lp(), Messages.lQ(), Messages.lq(), Messages.lR(), Messages.lr(), Messages.lS() })
            {
                object? value = thresholds.Get(key, null);
                // The last two keys may be absent and are skipped when null; the other five are
                // mandatory. The second key allows 0 to 100000 and all others 0 to 100, so 150
                // passes for it but fails for the third key.
                if (value is not null || (!string.Equals(key, Messages.lr(), StringComparison.Ordinal) && !string.Equals(key, Messages.lS(), StringComparison.Ordinal)))
                {
                    long maximum = string.Equals(key, Messages.lp(), StringComparison.Ordinal) ? 100000L : 100L;
                    if (!IsInt32(value) || ToInt64(value) < 0L || ToInt64(value) > maximum)
                    {
                        errors.Add(new ValidationError(Messages.ls() + key, Localizer.Translate(Messages.kW())));
                        thresholdsValid = false;
                    }
                }
            }

            if (thresholdsValid)
            {
                // Requires third ≥ first and fourth > third; for example 10, 10, 10 fails only the
                // second rule.
                if (ToInt64(thresholds.Get(Messages.lQ(), null)) < ToInt64(thresholds.Get(Messages.lP(), null)))
                {
                    errors.Add(new ValidationError(Messages.lT(), Localizer.Translate(Messages.lt())));
                }

                if (ToInt64(thresholds.Get(Messages.lq(), null)) <= ToInt64(thresholds.Get(Messages.lQ(), null)))
                {
                    errors.Add(new ValidationError(Messages.lU(), Localizer.Translate(Messages.lu())));
                }
            }

            object? extra = entry.Get(Messages.Fd(), null);
            // Optional; when present it must be a nested DataBag.
            if (extra is not null && extra is not DataBag)
            {
                errors.Add(new ValidationError(Messages.Fd(), Localizer.Translate(Messages.kW())));
            }

            object? extraList = entry.Get(Messages.ET(), null);
            if (extraList is not null && !IsList(extraList))
            {
                errors.Add(new ValidationError(Messages.ET(), Localizer.Translate(Messages.LV())));
            }

            foreach (string key in new[] { Messages.FE(), Messages.Fe() })
            {
                object? value = entry.Get(key, null);
                // Both are optional, but when present each must be an integer of at least 1; 0 or
                // a negative value is rejected.
                if (value is not null && (!IsInt32(value) || ToInt64(value) < 1L))
                {
                    errors.Add(new ValidationError(key, Localizer.Translate(Messages.lV())));
                }
            }

            return errors;
        }

        /// <summary>
        /// Un résultat de validation d'attribut.
        /// </summary>
        public sealed class ValidationError : Serializable2
        {
            private readonly string message;
            private readonly string detail;

            /// <summary>
            /// Le nom de l'attribut en cause.
            /// </summary>
            public string Message() => message;

            /// <summary>
            /// Le message rédigé pour l'utilisateur.
            /// </summary>
            public string Detail() => detail;

            public ValidationError(string message, string detail)
            {
                this.message = message;
                this.detail = detail;
            }

            /// <summary>
            /// Sérialise ce résultat de validation d'attribut dans l'écriture de données en cours.
            /// </summary>
            public void Write(JsonWriter writer, bool omitSensitive)
            {
                // Writes one JSON object with two named string members and closes it with
                // EndContainer; omitSensitive does not affect the output.
                writer.BeginObject();
                writer.WriteName(Messages.iJ()).WriteString(this.Message());
                writer.WriteName(Messages.du()).WriteString(this.Detail());
                writer.EndContainer();
            }
        }
    }
}
