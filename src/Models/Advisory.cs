/*
 * Immutable result for one demand, in one of two shapes: a granted login built by Create, or a
 * demand-level message built by CreateForDemand. Create fills the login fields, derives the
 * qualified name and the badge list, and leaves source, target and demand null. CreateForDemand
 * sets only kind, source, target and demand, and it leaves the lists empty. Write uses HasSource
 * to tell the shapes apart and emits only that shape's fields as one JSON object.
 */
#nullable enable
using System;
using System.Collections.Generic;
using ActiveDirectorySync;
using Core;
using Messages = Resources.Messages;

namespace Models
{
    public sealed class Advisory : Serializable2
    {
        private readonly string? prefix;
        private readonly string? qualifiedName;
        private readonly string? label;
        private readonly string? suffix;
        private readonly string? kind;
        private readonly int level;
        private readonly bool isRequired;
        private readonly IReadOnlyList<string> tags;
        private readonly IReadOnlyList<string> notes;
        private readonly string? hint;
        private readonly TagEntry? location;
        private readonly string? source;
        private readonly string? target;
        private readonly string? demand;

        public string? Prefix() => prefix;

        public string? QualifiedName() => qualifiedName;

        public string? Label() => label;

        public string? Suffix() => suffix;

        public string? Kind() => kind;

        public int Level() => level;

        public bool IsRequired() => isRequired;

        public IReadOnlyList<string> Tags
        {
            get { return tags; }
        }

        public IReadOnlyList<string> Notes
        {
            get { return notes; }
        }

        public string? Hint() => hint;

        public TagEntry? Location() => location;

        public string? Source() => source;

        public string? Target() => target;

        public string? Demand() => demand;

        /// <summary>
        /// Serves as the shape marker: Create always leaves source null, so only a non-null source
        /// from CreateForDemand switches Write to the demand shape.
        /// </summary>
        public bool HasSource() => this.Source() != null;

        /// <summary>
        /// Stores every argument as given; the pastilles list becomes Tags.
        /// </summary>
        private Advisory(
            string? prefix,
            string? qualifiedName,
            string? label,
            string? suffix,
            string? kind,
            int level,
            bool isRequired,
            IReadOnlyList<string> pastilles,
            IReadOnlyList<string> notes,
            string? hint,
            TagEntry? location,
            string? source,
            string? target,
            string? demand)
        {
            this.prefix = prefix;
            this.qualifiedName = qualifiedName;
            this.label = label;
            this.suffix = suffix;
            this.kind = kind;
            this.level = level;
            this.isRequired = isRequired;
            tags = pastilles;
            this.notes = notes;
            this.hint = hint;
            this.location = location;
            this.source = source;
            this.target = target;
            this.demand = demand;
        }

        public static Advisory Create(
            string sam,
            string? upnSuffix,
            string? label,
            string suffixe,
            int level,
            string? kind,
            bool isRequired,
            IReadOnlyList<string>? notes = null,
            string? hint = null,
            TagEntry? location = null)
        {
            // The qualified name joins sam and upnSuffix only when the suffix is non-empty, so a
            // null or empty suffix leaves QualifiedName null.
            string? qualifiedName = string.IsNullOrEmpty(upnSuffix) ? null : sam + Messages.YN() + upnSuffix;
            List<string> badges = new List<string>();
            // The badge is added on an ordinal match of kind only. A required advisory adds a
            // second badge after it, so a list can hold zero, one or two entries.
            if (string.Equals(kind, Messages.D(), StringComparison.Ordinal))
                badges.Add(Messages.D());
            if (isRequired)
                badges.Add(Messages.E());

            return new Advisory(sam,
                         qualifiedName,
                         label,
                         suffixe,
                         kind,
                         level,
                         isRequired,
                         badges,
                         notes ?? Array.Empty<string>(),
                         hint,
                         location,
                         null,
                         null,
                         null);
        }

        /// <summary>
        /// Demand advisories have level 0, are not required, and carry empty tag and note lists.
        /// </summary>
        public static Advisory CreateForDemand(string source, string kind, string? target, string? demande) =>
            new Advisory(
                null,
                null,
                null,
                null,
                kind,
                0,
                false,
                Array.Empty<string>(),
                Array.Empty<string>(),
                null,
                null,
                source,
                target,
                demande);

        /// <summary>
        /// Both shapes open one object, write kind, and close the object with EndContainer. The
        /// login shape writes Level, IsRequired, Tags, Notes and Location through Write instead of
        /// WriteString, so those keep their own value types.
        /// </summary>
        public void Write(JsonWriter writer, bool omitSensitive)
        {
            writer.BeginObject();
            if (this.HasSource())
            {
                writer.WriteName(Messages.dt()).WriteString(this.Source());
                writer.WriteName(Messages.GH()).WriteString(this.Kind());
                writer.WriteName(Messages.du()).WriteString(this.Target());
                writer.WriteName(Messages.aMB()).WriteString(this.Demand());
            }
            else
            {
                writer.WriteName(Messages.hs()).WriteString(this.Prefix());
                writer.WriteName(Messages.ht()).WriteString(this.QualifiedName());
                writer.WriteName(Messages.Kg()).WriteString(Label());
                writer.WriteName(Messages.pw()).WriteString(this.Suffix());
                writer.WriteName(Messages.aMb()).Write(this.Level());
                writer.WriteName(Messages.GH()).WriteString(this.Kind());
                writer.WriteName(Messages.E()).Write(this.IsRequired());
                writer.WriteName(Messages.UH()).Write(Tags);
                writer.WriteName(Messages.Uh()).Write(Notes);
                writer.WriteName(Messages.Qj()).WriteString(this.Hint());
                writer.WriteName(Messages.aMC()).Write(Location());
            }

            writer.EndContainer();
        }
    }
}
