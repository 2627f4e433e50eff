/*
 * Gathers project settings, locations, lists of directives, exports, members and descriptive text
 * in public fields. Two helper methods append to the tag and reference lists while keeping each
 * list free of repeats.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using App.Accounts;
using Core;
using Models;

#pragma warning disable
namespace Advisor
{
    internal sealed class ProjectInfo
    {
        /// <summary>
        /// Skips empty and already present tags. A null tag throws NullReferenceException on the
        /// Length check. Contains scans the list, so each call costs time linear in the tag count.
        /// </summary>
        public void AddTag(string tag)
        {
            if (tag.Length > 0 && !this.Tags.Contains(tag))
            {
                this.Tags.Add(tag);
            }
        }

        /// <summary>
        /// Unlike AddTag, this does not reject empty strings, so an empty or null reference can be
        /// added, though only once.
        /// </summary>
        public void AddReference(string reference)
        {
            if (!this.References.Contains(reference))
            {
                this.References.Add(reference);
            }
        }

        public global::Access.JobType Settings;

        public string Identifier = Resources.Messages.a();

        public bool ShouldEmit = true;

        public bool ShouldValidate = true;

        public AccountHolder Location;

        public Beneficiary Compilation;

        public DataBag Start;

        public DataBag End;

        public List<string> References = new List<string>();

        public List<string> Tags = new List<string>();

        public Question Owner;

        public List<CriterionInfo> Directives = new List<CriterionInfo>();

        public List<ItemBinding> Exports = new List<ItemBinding>();

        public List<StringTriple> StringTriples = new List<StringTriple>();

        public List<ResultContext> Members = new List<ResultContext>();

        public string Signature = Resources.Messages.a();

        public bool IsStrict = true;

        public string Title = Resources.Messages.a();

        public string Description = Resources.Messages.a();

        public string Summary = Resources.Messages.a();

        public List<string> Notes = new List<string>();

        public bool HasErrors;

        public bool IsGenerated;

        public bool IsHidden;

        public bool IsPublic;
    }
}
