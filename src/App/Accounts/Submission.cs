/*
 * Models a submission as an immutable record of scalar fields, enums, nested objects and lists,
 * plus optional access and execution parts. Read builds one from a FieldReader, and FromRecord
 * first wraps a raw DataBag in a reader. Write opens an object, lets SerializeFields emit the
 * scalar and nested fields, then appends links, references and the execution when present. The
 * With methods rebuild the whole record with one or a few parts replaced, passing the existing
 * list and object references through. Access is never filled by Read and never written.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Access;
using App.Columns;
using Core;
using Models;

namespace App.Accounts
{
    public sealed class Submission : Serializable2
    {
        private readonly int number;
        private readonly string reference;
        private readonly int version;
        private readonly ItemType status;
        private readonly InstallMode kind;
        private readonly bool isDraft;
        private readonly bool isArchived;
        private readonly DateTimeOffset createdAt;
        private readonly DateTimeOffset updatedAt;
        private readonly string title;
        private readonly string description;
        private readonly string ownerName;
        /// <summary>
        /// Optional. It is written under FingerprintKey even when null, and read back with
        /// GetStringOrNull.
        /// </summary>
        private readonly string? fileFingerprint;
        private readonly string category;
        private readonly string label;
        private readonly Ticket parent;
        private readonly PlanMode level;
        private readonly Flags location;
        private readonly MetricSet schedule;
        private readonly IReadOnlyList<ValidationMessage> attachments;
        /// <summary>
        /// Both confirmation strings are nullable and change only together with the attachments,
        /// through WithAttachments.
        /// </summary>
        private readonly string? expectedConfirmation;
        private readonly string? deletionConfirmation;
        private readonly IReadOnlyList<TextRecord> participants;
        private readonly IReadOnlyList<Dossier> links;
        private readonly IReadOnlyList<Record> references;
        /// <summary>
        /// Set only through the constructor or WithAccess. Read passes null, and neither Write nor
        /// SerializeFields emits it.
        /// </summary>
        private readonly global::App.Columns.Catalog? access;
        /// <summary>
        /// Null when the stored object has no execution entry, and Write then omits the key.
        /// </summary>
        private readonly Reporting2.ExecutionRecord? execution;

        public int Number() => this.number;

        public string Reference() => this.reference;

        public int Version() => this.version;

        public ItemType Status() => this.status;

        public InstallMode Kind() => this.kind;

        public bool IsDraft() => this.isDraft;

        public bool IsArchived() => this.isArchived;

        public DateTimeOffset CreatedAt() => this.createdAt;

        public DateTimeOffset UpdatedAt() => this.updatedAt;

        public string Title() => this.title;

        public string Description() => this.description;

        public string OwnerName() => this.ownerName;

        public string? FileFingerprint { get => this.fileFingerprint; }

        public string Category() => this.category;

        public string Label() => this.label;

        public Ticket Parent() => this.parent;

        public PlanMode Level() => this.level;

        public Flags Location() => this.location;

        public MetricSet Schedule() => this.schedule;

        public IReadOnlyList<ValidationMessage> Attachments() => this.attachments;

        public string? ExpectedConfirmation { get => this.expectedConfirmation; }

        public string? DeletionConfirmation { get => this.deletionConfirmation; }

        public IReadOnlyList<TextRecord> Participants() => this.participants;

        public IReadOnlyList<Dossier> Links() => this.links;

        public IReadOnlyList<Record> References() => this.references;

        public global::App.Columns.Catalog? Access { get => this.access; }

        public Reporting2.ExecutionRecord? Execution { get => this.execution; }

        /// <summary>
        /// Takes every field positionally: empreinteFichier fills FileFingerprint,
        /// confirmationAttendue and confirmationSuppression fill the two confirmations, and prive
        /// fills Access. Order matters because several neighbours share a type, such as the strings
        /// from title to label, so a swapped argument still compiles.
        /// </summary>
        public Submission(int number, string reference, int version, ItemType status, InstallMode kind, bool isDraft, bool isArchived, DateTimeOffset createdAt, DateTimeOffset updatedAt, string title, string description, string ownerName, string? empreinteFichier, string category, string label, Ticket parent, PlanMode level, Flags location, MetricSet schedule, IReadOnlyList<ValidationMessage> attachments, string? confirmationAttendue, string? confirmationSuppression, IReadOnlyList<TextRecord> participants, IReadOnlyList<Dossier> links, IReadOnlyList<Record> references, global::App.Columns.Catalog? prive = null, Reporting2.ExecutionRecord? execution = null)
        {
            this.number = number;
            this.reference = reference;
            this.version = version;
            this.status = status;
            this.kind = kind;
            this.isDraft = isDraft;
            this.isArchived = isArchived;
            this.createdAt = createdAt;
            this.updatedAt = updatedAt;
            this.title = title;
            this.description = description;
            this.ownerName = ownerName;
            this.fileFingerprint = empreinteFichier;
            this.category = category;
            this.label = label;
            this.parent = parent;
            this.level = level;
            this.location = location;
            this.schedule = schedule;
            this.attachments = attachments;
            this.expectedConfirmation = confirmationAttendue;
            this.deletionConfirmation = confirmationSuppression;
            this.participants = participants;
            this.links = links;
            this.references = references;
            this.access = prive;
            this.execution = execution;
        }

        /// <summary>
        /// Replaces the attachments and both confirmations in one step, keeping every other field,
        /// including Access and Execution.
        /// </summary>
        public Submission WithAttachments(IReadOnlyList<ValidationMessage> attachments, string? confirmationAttendue, string? confirmationSuppression) => new Submission(this.Number(), this.Reference(), this.Version(), this.Status(), this.Kind(), this.IsDraft(), this.IsArchived(), this.CreatedAt(), this.UpdatedAt(), this.Title(), this.Description(), this.OwnerName(), this.FileFingerprint, this.Category(), this.Label(), this.Parent(), this.Level(), this.Location(), this.Schedule(), attachments, confirmationAttendue, confirmationSuppression, this.Participants(), this.Links(), this.References(), this.Access, this.Execution);

        /// <summary>
        /// Passing null removes the execution, so a later Write leaves out the execution key.
        /// </summary>
        public Submission WithExecution(Reporting2.ExecutionRecord? execution) => new Submission(this.Number(), this.Reference(), this.Version(), this.Status(), this.Kind(), this.IsDraft(), this.IsArchived(), this.CreatedAt(), this.UpdatedAt(), this.Title(), this.Description(), this.OwnerName(), this.FileFingerprint, this.Category(), this.Label(), this.Parent(), this.Level(), this.Location(), this.Schedule(), this.Attachments(), this.ExpectedConfirmation, this.DeletionConfirmation, this.Participants(), this.Links(), this.References(), this.Access, execution);

        /// <summary>
        /// The argument order differs here: references come first, but the constructor takes links
        /// before references.
        /// </summary>
        public Submission WithReferencesAndLinks(IReadOnlyList<Record> references, IReadOnlyList<Dossier> links) => new Submission(this.Number(), this.Reference(), this.Version(), this.Status(), this.Kind(), this.IsDraft(), this.IsArchived(), this.CreatedAt(), this.UpdatedAt(), this.Title(), this.Description(), this.OwnerName(), this.FileFingerprint, this.Category(), this.Label(), this.Parent(), this.Level(), this.Location(), this.Schedule(), this.Attachments(), this.ExpectedConfirmation, this.DeletionConfirmation, this.Participants(), links, references, this.Access, this.Execution);

        /// <summary>
        /// The way to set Access on a submission that came from Read, which always leaves it null.
        /// </summary>
        public Submission WithAccess(global::App.Columns.Catalog? prive) => new Submission(this.Number(), this.Reference(), this.Version(), this.Status(), this.Kind(), this.IsDraft(), this.IsArchived(), this.CreatedAt(), this.UpdatedAt(), this.Title(), this.Description(), this.OwnerName(), this.FileFingerprint, this.Category(), this.Label(), this.Parent(), this.Level(), this.Location(), this.Schedule(), this.Attachments(), this.ExpectedConfirmation, this.DeletionConfirmation, this.Participants(), this.Links(), this.References(), prive, this.Execution);

        /// <summary>
        /// Builds a FieldReader over the record with the submission path, the value 500 and the
        /// submission error code, then delegates to Read.
        /// </summary>
        public static Submission FromRecord(DataBag record) => Submission.Read(new FieldReader(record, Resources.Messages.SubmissionPath(), 500, Resources.Messages.SubmissionErrorCode()));

        public static Submission Read(FieldReader reader)
        {
            // Location has two sources. A non-null object under the options key wins; otherwise
            // the options bag nested under metadata, then settings, is used.
            Flags location;
            if (reader.Has(Resources.Messages.OptionsKey()) && !reader.IsNull(Resources.Messages.OptionsKey()))
            {
                location = Flags.FromReader(reader.GetObject(Resources.Messages.OptionsKey()));
            }
            else
            {
                // Each step of the metadata, settings and options chain may yield null. The
                // null-conditional operators carry that null through, so a missing level falls to
                // Flags.Default.
                DataBag? options = reader.GetValuesOfOrNull(Resources.Messages.MetadataKey())?.GetBag(Resources.Messages.SettingsKey())?.GetBag(Resources.Messages.OptionsKey());
                // Missing keys in the nested bag default to enabled false and visible true. For
                // example, a bag holding only enabled true gives new Flags(true, true).
                location = options == null ? Flags.Default : new Flags(options.GetBool(Resources.Messages.EnabledKey(), false), options.GetBool(Resources.Messages.VisibleKey(), true));
            }
            // Execution is optional. ExecutionRecord.Load runs only when the reader returns an object for
            // the key.
            FieldReader? executionReader = reader.GetObjectOrNull(Resources.Messages.ExecutionKey());
            // Arguments follow the constructor order exactly. The version is read from the Es key
            // that SerializeFields writes, Access is always null, and ExecutionRecord.Load
            // receives the nested reader's values.
            return new Submission(reader.GetInt(Resources.Messages.NumberKey()), reader.GetString(Resources.Messages.ReferenceKey()), reader.GetInt(Resources.Messages.Es()), reader.GetItems(Resources.Messages.TypeKey(), new Func<string, ItemType?>(EnumLabels.LabelsForI.FindCode)), reader.GetItems(Resources.Messages.KindKey(), new Func<string, InstallMode?>(EnumLabels.LabelsForH.FindCode)), reader.GetBool(Resources.Messages.DraftKey()), reader.GetBool(Resources.Messages.ArchivedKey()), reader.GetDateTimeOffset(Resources.Messages.CreatedAtKey()), reader.GetDateTimeOffset(Resources.Messages.UpdatedAtKey()), reader.GetString(Resources.Messages.TitleKey()), reader.GetString(Resources.Messages.DescriptionKey()), reader.GetString(Resources.Messages.OwnerNameKey()), reader.GetStringOrNull(Resources.Messages.FingerprintKey()), reader.GetString(Resources.Messages.CategoryKey()), reader.GetString(Resources.Messages.LabelKey()), Ticket.FromReader(reader.GetObject(Resources.Messages.ParentKey())), reader.GetItems(Resources.Messages.LevelKey(), new Func<string, PlanMode?>(EnumLabels.LabelsForLowerH.FindCode)), location, MetricSet.Read(reader.GetObject(Resources.Messages.ScheduleKey())), reader.GetItems(Resources.Messages.AttachmentsKey(), ValidationMessage.Read), reader.GetStringOrNull(Resources.Messages.ExpectedConfirmationKey()), reader.GetStringOrNull(Resources.Messages.DeletionConfirmationKey()), reader.GetItems(Resources.Messages.ParticipantsKey(), TextRecord.Read), reader.GetItems(Resources.Messages.LinksKey(), Dossier.FromRecord), reader.GetItems(Resources.Messages.ReferencesKey(), Record.FromReader), (global::App.Columns.Catalog?)null, executionReader != null ? Reporting2.ExecutionRecord.Load(executionReader.Values()) : null);
        }

        public void Write(JsonWriter writer, bool full)
        {
            // SerializeFields writes into the object opened here, and EndContainer below closes it
            // after the lists and the optional execution.
            writer.BeginObject();
            this.SerializeFields(writer);
            writer.WriteName(Resources.Messages.LinksKey()).Write(this.Links());
            writer.WriteName(Resources.Messages.ReferencesKey()).Write(this.References());
            // Skipped when null, matching Read, which loads an execution only when an object is
            // present.
            if (this.Execution != null)
                writer.WriteName(Resources.Messages.ExecutionKey()).Write(this.Execution);
            writer.EndContainer();
        }

        /// <summary>
        /// Writes names and values only, without opening or closing an object, so callers must have
        /// an object open first. It leaves out links, references, execution and Access, which Write
        /// adds itself where it writes them at all.
        /// </summary>
        public void SerializeFields(JsonWriter writer)
        {
            // Keys are written in the same order as the constructor's parameters, from number
            // through to participants.
            writer.WriteName(Resources.Messages.NumberKey()).Write(this.Number());
            writer.WriteName(Resources.Messages.ReferenceKey()).WriteString(this.Reference());
            // The version goes under the revision key the preview reads and sends back (Es);
            // VersionKey is the settings' version key, which the directory pins.
            writer.WriteName(Resources.Messages.Es()).Write(this.Version());
            // The four enum fields are written as labels via EnumLabels.GetLabel. Read maps each
            // back with the matching LabelsFor table for its type.
            writer.WriteName(Resources.Messages.TypeKey()).WriteString(EnumLabels.GetLabel(this.Status()));
            writer.WriteName(Resources.Messages.KindKey()).WriteString(EnumLabels.GetLabel(this.Kind()));
            writer.WriteName(Resources.Messages.DraftKey()).Write(this.IsDraft());
            writer.WriteName(Resources.Messages.ArchivedKey()).Write(this.IsArchived());
            writer.WriteName(Resources.Messages.CreatedAtKey()).Write(this.CreatedAt());
            writer.WriteName(Resources.Messages.UpdatedAtKey()).Write(this.UpdatedAt());
            writer.WriteName(Resources.Messages.TitleKey()).WriteString(this.Title());
            writer.WriteName(Resources.Messages.DescriptionKey()).WriteString(this.Description());
            writer.WriteName(Resources.Messages.OwnerNameKey()).WriteString(this.OwnerName());
            writer.WriteName(Resources.Messages.FingerprintKey()).WriteString(this.FileFingerprint);
            writer.WriteName(Resources.Messages.CategoryKey()).WriteString(this.Category());
            writer.WriteName(Resources.Messages.LabelKey()).WriteString(this.Label());
            // The casts to Serializable2 choose the writer overload for nested objects. Parent,
            // Location and Schedule are read back by Ticket.FromReader, the options branch of
            // Read, and MetricSet.Read.
            writer.WriteName(Resources.Messages.ParentKey()).Write((Serializable2) this.Parent());
            writer.WriteName(Resources.Messages.LevelKey()).WriteString(EnumLabels.GetLabel(this.Level()));
            // Location always goes under the options key, so a record written here takes the first
            // branch of Read rather than the metadata fallback.
            writer.WriteName(Resources.Messages.OptionsKey()).Write((Serializable2) this.Location());
            writer.WriteName(Resources.Messages.ScheduleKey()).Write((Serializable2) this.Schedule());
            writer.WriteName(Resources.Messages.AttachmentsKey()).Write(this.Attachments());
            // Both confirmations are written even when null, since Read uses GetStringOrNull for
            // them.
            writer.WriteName(Resources.Messages.ExpectedConfirmationKey()).WriteString(this.ExpectedConfirmation);
            writer.WriteName(Resources.Messages.DeletionConfirmationKey()).WriteString(this.DeletionConfirmation);
            writer.WriteName(Resources.Messages.ParticipantsKey()).Write(this.Participants());
        }
    }
}
