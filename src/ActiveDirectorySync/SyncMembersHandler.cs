/*
 * Adds members to, or removes members from, a managed group; the constructor's remove flag fixes
 * which. The group is found from the configured key by GUID or alias, and it must carry the
 * managed scope prefix. Each requested member reference is resolved through one combined search,
 * checked for access, and sorted into skipped, unchanged or pending. Pending members are written
 * in batches of 50. If a batch fails with a non-retryable error, each pending member is retried
 * alone so that errors can be collected per member. A summary of the changed, unchanged, skipped
 * and error results goes into the returned failure, report, error or event.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using Resources;
using Messages = Resources.Messages;
using Reporting;
using Directory;
using Access;
using Core;
using Advisor;
using App.Columns;
using App.Commands;
using App.Accounts;

namespace ActiveDirectorySync
{
    internal sealed class SyncMembersHandler : IOperationHandler
    {
        /// <summary>
        /// Attributes read for the group: the scope is checked for the managed prefix, and
        /// member-of feeds the IsMemberOf check.
        /// </summary>
        private static readonly string[] GroupAttributes = new string[6]
        {
            Messages.GuidAttribute(),
            Messages.DnAttribute(),
            Messages.LoginAttribute(),
            Messages.ScopeAttribute(),
            Messages.OwnerAttribute(),
            Messages.MemberOfAttribute()
        };

        /// <summary>
        /// Attributes read for each requested member; member-of decides whether the member already
        /// belongs to the group.
        /// </summary>
        private static readonly string[] MemberAttributes = new string[9]
        {
            Messages.GuidAttribute(),
            Messages.DnAttribute(),
            Messages.ObjectClassAttribute(),
            Messages.SidAttribute(),
            Messages.LoginAttribute(),
            Messages.MemberOfAttribute(),
            Messages.IdAttribute(),
            Messages.OwnerAttribute(),
            Messages.ChangedAttribute()
        };

        /// <summary>
        /// True removes members through CreateDeferred changes. False adds members through Create
        /// changes and also refuses groups that pass the IsMemberOf check.
        /// </summary>
        private readonly bool remove;

        public SyncMembersHandler(bool remove)
        {
            this.remove = remove;
        }

        /// <summary>
        /// A GUID in the configured key takes precedence and is fetched directly. Otherwise a
        /// non-empty alias is searched under the owner base and the first hit is used. With no key,
        /// or with no GUID and an empty alias, this returns null.
        /// </summary>
        private static SearchEntry? FindGroup(ErrorReport h)
        {
            OptionalId? target = h.GetAppConfig().Key;
            Guid? id = target?.Id();
            if (id.HasValue)
            {
                return h.GetUserAccount().FindByGuid(id.GetValueOrDefault(), GroupAttributes);
            }
            if (string.IsNullOrEmpty(target?.Alias()))
            {
                return null;
            }
            IReadOnlyList<SearchEntry> found = h.GetUserAccount().SearchEntries(new ChannelRequest(h.GetEnvironment().Owner().Phone, ResultCode.Failure, LdapFilters.BuildContainerFilter(target!.Alias()), GroupAttributes, 500, SecurityDescriptorMode.None));
            if (found.Count != 0)
            {
                return found[0];
            }
            return null;
        }

        public Lookup Execute(ErrorReport h)
        {
            SearchEntry? group = FindGroup(h);
            if (group == null)
            {
                return h.CreateError(Messages.NotFoundCode(), (string?)null, (string?)null);
            }
            h.SetReportId(group.ObjectGuid());
            string? scope = DirectoryHelper2.GetAttributeValue(group, Messages.ScopeAttribute());
            // A group with no scope, or with a scope that doesn't start with the managed prefix
            // (case ignored), is out of scope and is never modified.
            if (scope == null || !scope.StartsWith(Messages.ManagedScopePrefix(), StringComparison.OrdinalIgnoreCase))
            {
                return h.CreateError(Messages.OutOfScopeCode(), (string?)null, (string?)null);
            }
            // Only additions are blocked by this check, and the error carries the stack key;
            // removals skip it.
            if (!remove && DirectoryHelper2.IsMemberOf(group, h.GetSelectedFiles()))
            {
                return h.CreateError(Messages.OutOfScopeCode(), (string?)null, ErrorReport.StackKey());
            }
            string groupDn = group.DistinguishedName();
            List<DataBag> requested = new List<DataBag>();
            List<string> references = new List<string>();
            // List items that aren't DataBags are dropped without a trace. A member without a
            // reference is kept with an empty reference.
            foreach (object item in h.GetDetails().GetList(Messages.MembersKey()))
            {
                if (item is DataBag member)
                {
                    requested.Add(member);
                    references.Add(member.GetString(Messages.ReferenceKey()) ?? Messages.Empty());
                }
            }
            Dictionary<Guid, SearchEntry> byGuid = new Dictionary<Guid, SearchEntry>();
            Dictionary<string, SearchEntry> byLogin = new Dictionary<string, SearchEntry>(StringComparer.Ordinal);
            // When the builder returns null, no search runs, both maps stay empty, and every
            // member falls through as not found.
            string? filter = LdapFilters.BuildAnyGuidFilter(references);
            if (filter != null)
            {
                // One search with the combined filter loads all referenced members. A later hit
                // with the same GUID or the same normalized login overwrites an earlier one.
                foreach (SearchEntry item in h.GetUserAccount().SearchEntries(new ChannelRequest(h.GetEnvironment().Owner().Phone, ResultCode.Failure, Messages.FilterOpen() + filter + Messages.FilterClose(), MemberAttributes, 500, SecurityDescriptorMode.None)))
                {
                    byGuid[item.ObjectGuid()] = item;
                    string? itemLogin = DirectoryHelper2.GetAttributeValue(item, Messages.LoginAttribute());
                    if (itemLogin != null)
                    {
                        byLogin[TextNormalizer.NormalizeWithMode(itemLogin, ViewMode.Table)] = item;
                    }
                }
            }
            List<KeyValuePair<DataBag, SearchEntry>> pending = new List<KeyValuePair<DataBag, SearchEntry>>();
            List<object> skipped = new List<object>();
            int unchanged = 0;
            foreach (DataBag member in requested)
            {
                string reference = member.GetString(Messages.ReferenceKey()) ?? Messages.Empty();
                SearchEntry? entry = null;
                // A reference with the GUID prefix is parsed from its sixth character on, and one
                // with the name prefix is normalized from its fifth character and looked up by
                // login. A reference matching neither prefix, or a GUID that fails to parse,
                // leaves the entry null.
                if (reference.StartsWith(Messages.GuidPrefix(), StringComparison.Ordinal) && Guid.TryParse(reference.Substring(5), out Guid guid))
                {
                    byGuid.TryGetValue(guid, out entry);
                }
                else if (reference.StartsWith(Messages.NamePrefix(), StringComparison.Ordinal))
                {
                    byLogin.TryGetValue(TextNormalizer.NormalizeWithMode(reference.Substring(4), ViewMode.Table), out entry);
                }
                DataBag outcome = new DataBag();
                // The request's index, or null when it is absent, is echoed together with the
                // reference in every outcome.
                outcome[Messages.IndexKey()] = member.Get(Messages.IndexKey(), null);
                outcome[Messages.ReferenceKey()] = reference;
                if (entry == null)
                {
                    outcome[Messages.StatusKey()] = Messages.NotFoundCode();
                    skipped.Add(outcome);
                    continue;
                }
                if (PageValidator.ValidateAccess(h, entry, false, (string?)null) != null)
                {
                    outcome[Messages.StatusKey()] = Messages.OutOfScopeCode();
                    skipped.Add(outcome);
                    continue;
                }
                bool isMember = false;
                // Every member-of value is compared with the group DN through
                // StringEscaper.AreEqualIgnoreCase; any single match marks the member as in the
                // group.
                foreach (string value in entry.GetStringValues(Messages.MemberOfAttribute()))
                {
                    if (StringEscaper.AreEqualIgnoreCase(value, groupDn))
                    {
                        isMember = true;
                    }
                }
                // isMember != remove means there is nothing to do: adding someone already in, or
                // removing someone not in. For example, with remove true, isMember false counts as
                // unchanged and isMember true goes to pending.
                if (isMember != remove)
                {
                    unchanged++;
                }
                else
                {
                    pending.Add(new KeyValuePair<DataBag, SearchEntry>(outcome, entry));
                }
            }
            List<object> errors = new List<object>();
            int changed = 0;
            if (pending.Count > 0)
            {
                h.AddMessage(Messages.MembersKey(), h.GetReportId());
                h.SetExceptionInfo(DirectoryOperation.UpdateMembers);
                try
                {
                    // Pending members are sent in slices of 50. With 120 pending, three
                    // ModifyEntry calls carry 50, 50 and 20 DNs, and changed grows after each call
                    // succeeds.
                    for (int start = 0; start < pending.Count; start += 50)
                    {
                        List<object> batch = new List<object>();
                        for (int i = start; i < Math.Min(pending.Count, start + 50); i++)
                        {
                            batch.Add(pending[i].Value.DistinguishedName());
                        }
                        h.GetUserAccount().ModifyEntry(groupDn, new DiagnosticMessage[1]
                        {
                            BuildChange(batch)
                        }, true);
                        changed += batch.Count;
                    }
                }
                catch (DirectoryException ex) when (!ex.IsRetryable() && !AdErrorMessages.IsTransientCode(ex.SubCode()))
                {
                    // A batch failure that is neither retryable nor transient restarts the work
                    // one member at a time. Because changed is reset, members from batches that
                    // already succeeded are sent again; an already-member failure on them counts
                    // as unchanged. Other exceptions leave the method with the operation still
                    // marked UpdateMembers.
                    changed = 0;
                    foreach (KeyValuePair<DataBag, SearchEntry> item in pending)
                    {
                        try
                        {
                            h.GetUserAccount().ModifyEntry(groupDn, new DiagnosticMessage[1]
                            {
                                BuildChange(new List<object>
                                {
                                    item.Value.DistinguishedName()
                                })
                            }, true);
                            changed++;
                        }
                        catch (DirectoryException itemEx) when (!itemEx.IsRetryable() && !AdErrorMessages.IsTransientCode(itemEx.SubCode()))
                        {
                            // Only non-retryable, non-transient failures of a single member are
                            // mapped here; any other exception escapes both the loop and the
                            // method.
                            PolicyInfo failure = ExceptionMapper.ToFailure(itemEx, (IEnumerable<string>?)null, h.CanSendReport(), DirectoryOperation.UpdateMembers, h.GetEnvironment().Title);
                            // An already-member failure counts as unchanged rather than as an
                            // error.
                            if (string.Equals(failure.Name, Messages.AlreadyMemberCode(), StringComparison.Ordinal))
                            {
                                unchanged++;
                                continue;
                            }
                            DataBag error = new DataBag();
                            error[Messages.IndexKey()] = item.Key.Get(Messages.IndexKey(), null);
                            error[Messages.ErrorCodeKey()] = failure.Name;
                            error[Messages.ErrorMessageKey()] = failure.Description;
                            errors.Add(error);
                        }
                    }
                }
                // This reset runs only when no exception has escaped the batch work.
                h.SetExceptionInfo(DirectoryOperation.None);
            }
            DataBag summary = new DataBag();
            summary[Messages.ChangedCountKey()] = changed;
            summary[Messages.UnchangedCountKey()] = unchanged;
            summary[Messages.SkippedKey()] = skipped;
            summary[Messages.ErrorsKey()] = errors;
            // Any per-member error makes the whole call a failure, coded from the first error. The
            // error count and the first error's message are formatted into the text; for example,
            // three errors give the count 3.
            if (errors.Count > 0)
            {
                DataBag first = (DataBag)errors[0];
                return h.CreateFailure(first.GetString(Messages.ErrorCodeKey()) ?? Messages.MembershipErrorCode(), Localizer.Format(Messages.MembershipFailedMessage(), new object?[] { errors.Count.ToString(CultureInfo.InvariantCulture), first.GetString(Messages.ErrorMessageKey()) }), summary);
            }
            // With no errors, at least one change yields a report that carries the summary.
            if (changed > 0)
            {
                return h.CreateReport((Guid?)null, summary);
            }
            // When nothing changed and nothing was unchanged but something was skipped, the first
            // skipped status, not found or out of scope, becomes a failed Lookup that still
            // carries the summary.
            if (unchanged == 0 && skipped.Count > 0)
            {
                string status = ((DataBag)skipped[0]).GetString(Messages.StatusKey()) ?? Messages.OutOfScopeCode();
                Lookup error = h.CreateError(status, (string?)null, (string?)null);
                return new Lookup(ResultStatus.Failed, status, error.Reference(), h.GetReportId(), summary);
            }
            // Reached when there are no changes and either some unchanged members or no members at
            // all.
            return h.CreateEvent((Guid?)null, summary);
        }

        /// <summary>
        /// Builds the single change on the member attribute for the given DNs: Create when adding,
        /// CreateDeferred when removing.
        /// </summary>
        private DiagnosticMessage BuildChange(IReadOnlyList<object> values)
        {
            if (!remove)
            {
                return DiagnosticMessage.Create(Messages.MemberAttribute(), values);
            }
            return DiagnosticMessage.CreateDeferred(Messages.MemberAttribute(), values);
        }
    }
}
