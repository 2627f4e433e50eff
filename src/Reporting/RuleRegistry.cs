using System;
using System.Collections.Generic;
using System.Globalization;
using Core;
using Directory;
using Messages = Resources.Messages;

namespace Reporting
{
    /// <summary>
    /// Holds simulated directory errors and raises the first rule whose operation, criteria and
    /// attributes match, in the order rules were added.
    /// </summary>
    public sealed class RuleRegistry
    {
        private static readonly string[] objectAttributeKeys;
        private readonly List<RuleEntry> entries = new List<RuleEntry>();
        /// <summary>
        /// The default handler ends the process through Environment.FailFast, so no catch or
        /// finally blocks run. Replace it with SetDefaultHandler when a rule must not end the
        /// process.
        /// </summary>
        private Action<SearchCriteria> defaultHandler = criteria => Environment.FailFast(Messages.alO() + criteria.Priority.ToString((IFormatProvider)CultureInfo.InvariantCulture) + Messages.fL() + (object)criteria.Label + Messages.Mb());

        public Action<SearchCriteria> PrimaryHandler
        {
            get;
            set;
        }

        public Action<SearchCriteria> FallbackHandler
        {
            get;
            set;
        }

        public Action<SearchCriteria> GetDefaultHandler() => this.defaultHandler;

        public void SetDefaultHandler(Action<SearchCriteria> handler) => this.defaultHandler = handler;

        public IReadOnlyList<ErrorDescriptor> GetRules()
        {
            List<ErrorDescriptor> list = new List<ErrorDescriptor>(this.entries.Count);
            foreach (RuleEntry entry in this.entries)
                list.Add(entry.GetRule());
            return (IReadOnlyList<ErrorDescriptor>)list;
        }

        public void AddRule(ErrorDescriptor rule) => this.entries.Add(new RuleEntry(rule));

        public void ClearRules() => this.entries.Clear();

        /// <summary>
        /// A null argument falls back to an environment variable, and blank input adds nothing.
        /// Rules are appended to those already held, and array items that are not objects are
        /// skipped.
        /// </summary>
        public void LoadRules(string json = null)
        {
            string s = json ?? Environment.GetEnvironmentVariable(Messages.nt());
            if (string.IsNullOrWhiteSpace(s))
                return;
            object obj = Json.DeserializeAny(s);
            DataBag objet = obj as DataBag;
            if (objet != null)
                this.AddRule(ErrorDescriptor.FromAttributes(objet));
            else if (obj is IReadOnlyList<object> readOnlyList)
            {
                foreach (object obj1 in readOnlyList)
                {
                    if (obj1 is DataBag objet1)
                        this.AddRule(ErrorDescriptor.FromAttributes(objet1));
                }
            }
        }

        internal void ApplyMatchingRules(SearchCriteria criteria, string operation, DataBag objet)
        {
            bool hasObject = objet != null;
            // Iterates a snapshot so a handler that changes the rule list cannot break the
            // enumeration. Raise always throws, so at most one rule fires per call.
            foreach (RuleEntry entry in this.entries.ToArray())
            {
                ErrorDescriptor rule = entry.GetRule();
                if (string.Equals(rule.GetLabel(), operation, StringComparison.OrdinalIgnoreCase) && rule.Matches(criteria.Label, criteria.IsActive))
                {
                    // A rule with a limit applies only when the limit equals the criteria's
                    // priority.
                    if (rule.GetLimit().HasValue && rule.GetLimit().Value != criteria.Priority)
                        continue;
                    bool usesObjectAttributes = false;
                    foreach (string key in (IEnumerable<string>)rule.GetAttributes().Keys())
                    {
                        if (Array.IndexOf<string>(RuleRegistry.objectAttributeKeys, key.ToLowerInvariant()) >= 0)
                            usesObjectAttributes = true;
                    }
                    // For this one operation, a rule applies only if it names object attributes
                    // exactly when an object was passed. Other operations skip this check.
                    if (!string.Equals(operation, Messages.nU(), StringComparison.OrdinalIgnoreCase) || usesObjectAttributes == hasObject)
                    {
                        // Zero uses left means the rule is exhausted. A negative count is never
                        // decremented, so it never runs out. The count drops before Raise throws,
                        // so the use is spent even though the call fails.
                        if (RuleRegistry.MatchesAttributes(rule.GetAttributes(), criteria, objet) && entry.GetUsesRemaining() != 0)
                        {
                            if (entry.GetUsesRemaining() > 0)
                                entry.SetUsesRemaining(entry.GetUsesRemaining() - 1);
                            this.Raise(rule.GetMetadata(), criteria);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every attribute must match, so an empty set matches anything. An unknown key, or an
        /// object key with no object passed, fails the whole match. Values are compared after
        /// normalization.
        /// </summary>
        private static bool MatchesAttributes(DataBag attributes, SearchCriteria criteria, DataBag objet)
        {
            foreach (string key in (IEnumerable<string>)attributes.Keys())
            {
                string expected = NameNormalizer.Normalize(Binding.FormatValue(attributes[key]));
                string actual = (string)null;
                string name = key.ToLowerInvariant();
                if (name == Messages.ft())
                    actual = criteria.Path;
                else if (name == Messages.nu())
                    actual = criteria.Domain;
                else if (name == Messages.hs())
                    actual = objet?.GetString(Messages.hs());
                else if (name == Messages.dX())
                    actual = objet?.GetString(Messages.dX());
                else if (name == Messages.Ki())
                {
                    // This key resolves only for one kind of object. It matches either of two
                    // fields: the first if its normalized value equals the expected one, otherwise
                    // the second.
                    if (objet != null && string.Equals(objet.GetString(Messages.dY()), Messages.MJ(), StringComparison.OrdinalIgnoreCase))
                        actual = string.Equals(NameNormalizer.Normalize(objet.GetString(Messages.dX())), expected, StringComparison.Ordinal) ? objet.GetString(Messages.dX()) : objet.GetString(Messages.hs());
                }
                else if (name == Messages.Im())
                    actual = objet?.GetString(Messages.Im());
                else if (name == Messages.dY())
                    actual = objet?.GetString(Messages.dY());
                else
                    return false;
                if (actual == null || !string.Equals(NameNormalizer.Normalize(actual), expected, StringComparison.Ordinal))
                    return false;
            }
            return true;
        }

        private void Raise(DataBag metadata, SearchCriteria criteria)
        {
            string s1 = metadata.GetString(Messages.eh()) ?? Messages.nV();
            int? nullable1;
            int? nullable2;
            // A key that is present with a null value counts as absent, so the per-code defaults
            // apply.
            if (metadata.Contains(Messages.dU()) && metadata[Messages.dU()] != null)
                nullable1 = new int?(metadata.GetInt(Messages.dU(), 0));
            else
                nullable1 = new int?();
            int? nullable3 = nullable1;
            if (metadata.Contains(Messages.nv()) && metadata[Messages.nv()] != null)
                nullable2 = new int?(metadata.GetInt(Messages.nv(), 0));
            else
                nullable2 = new int?();
            int? nullable5 = nullable2;
            string text = metadata.GetString(Messages.du());
            string str = text ?? Messages.nW() + criteria.Label + Messages.nw() + criteria.Priority.ToString((IFormatProvider)CultureInfo.InvariantCulture) + Messages.Mb();
            throw this.CreateException(s1, nullable3, nullable5, str, criteria);
        }

        internal Exception CreateException(
          string code,
          int? resultCode,
          int? subCode,
          string message,
          SearchCriteria criteria)
        {
            // The default handler runs first, and with the FailFast default the exception below is
            // never returned.
            if (code == Messages.nX())
            {
                this.GetDefaultHandler().Invoke(criteria);
                return (Exception)new InvalidOperationException(Messages.OC());
            }
            if (code == Messages.nY())
                return (Exception)new DirectoryException(message, new int?(resultCode ?? 5), new int?(subCode ?? 50), false, null);
            if (code == Messages.nx() || code == Messages.nZ())
                return (Exception)new DirectoryException(message, resultCode, new int?(subCode ?? 81), true, null);
            if (code == Messages.ny())
                return (Exception)new DirectoryException(message, new int?(resultCode ?? 8240), new int?(subCode ?? 32), false, null);
            if (code == Messages.OA())
                return (Exception)new DirectoryException(message, new int?(resultCode ?? 1316), new int?(subCode ?? 68), false, null);
            if (code == Messages.Oa() || code == Messages.OB() || code == Messages.Ob())
                return (Exception)new DirectoryException(message, new int?(resultCode ?? 1325), new int?(subCode ?? 53), false, null);
            if (code == Messages.nz())
                return (Exception)new NotSupportedException(message);
            // For unlisted codes, a missing sub code is derived from the result code, or is 53
            // when there is no result code. Example: result code 8305 with no sub code gives 68.
            return (Exception)new DirectoryException(message, resultCode, new int?(subCode ?? (resultCode.HasValue ? RuleRegistry.MapResultCode(resultCode.Value) : 53)), false, null);
        }

        private static int MapResultCode(int code)
        {
            switch (code)
            {
                case 1316:
                case 8305:
                    return 68;
                case 1315:
                case 8322:
                case 8648:
                    return 19;
                case 1325:
                    return 53;
                case 5:
                case 8344:
                    return 50;
                case 8213:
                case 8332:
                    return 66;
                case 8240:
                    return 32;
                default:
                    return 53;
            }
        }

        static RuleRegistry() => RuleRegistry.objectAttributeKeys = new string[5]
        {
            Messages.hs(),
            Messages.dX(),
            Messages.Ki(),
            Messages.Im(),
            Messages.dY()
        };

        private sealed class RuleEntry
        {
            private readonly ErrorDescriptor rule;
            private int usesRemaining;

            public ErrorDescriptor GetRule() => this.rule;

            public int GetUsesRemaining() => this.usesRemaining;

            public void SetUsesRemaining(int value) => this.usesRemaining = value;

            public RuleEntry(ErrorDescriptor rule)
            {
                this.rule = rule;
                int? nullable = rule.GetPriority();
                // The rule's priority, when set, is the use count. Otherwise a rule with a limit
                // fires once and one without a limit is unlimited (-1).
                this.SetUsesRemaining(nullable.HasValue ? nullable.GetValueOrDefault() : (rule.GetLimit().HasValue ? 1 : -1));
            }
        }
    }
}
