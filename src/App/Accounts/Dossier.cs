using System;
using System.Collections.Generic;
using Access;
using Core;
using Models;
using Resources;
using Messages = Resources.Messages;

namespace App.Accounts
{
    /// <summary>
    /// Immutable account file. Changes produce a new instance. The list properties are shared, not
    /// copied, between instances made by AddNote.
    /// </summary>
    public sealed class Dossier : Serializable2
    {
        public string Identifier { get; }

        public JobType Owner { get; }

        public bool IsPriority { get; }

        public bool IsArchived { get; }

        public AccountHolder? Holder { get; }

        public Beneficiary? Beneficiary { get; }

        public DataBag? OpenedOn { get; }

        public DataBag? ClosedOn { get; }

        public IReadOnlyList<string> Pastilles { get; }

        public IReadOnlyList<string> Notes { get; }

        public Question? History { get; }

        public IReadOnlyList<string> Operations { get; }

        public Dossier(string id, JobType owner, bool isPriority, bool isArchived, AccountHolder? holder,
            Beneficiary? beneficiary, DataBag? openedOn, DataBag? closedOn, IReadOnlyList<string> pastilles,
            IReadOnlyList<string> notes, Question? history, IReadOnlyList<string> operations)
        {
            Identifier = id;
            Owner = owner;
            IsPriority = isPriority;
            IsArchived = isArchived;
            Holder = holder;
            Beneficiary = beneficiary;
            OpenedOn = openedOn;
            ClosedOn = closedOn;
            Pastilles = pastilles;
            Notes = notes;
            History = history;
            Operations = operations;
        }

        /// <summary>
        /// Idempotent. An exactly equal note (ordinal, case-sensitive) returns the same instance,
        /// and otherwise the note is appended at the end.
        /// </summary>
        public Dossier AddNote(string note)
        {
            foreach (string existing in Notes)
            {
                if (string.Equals(existing, note, StringComparison.Ordinal))
                {
                    return this;
                }
            }
            // A new list is made, so the current instance's Notes is left unchanged.
            List<string> notes = new List<string>(Notes) { note };
            return new Dossier(Identifier, Owner, IsPriority, IsArchived, Holder, Beneficiary, OpenedOn, ClosedOn,
                Pastilles, notes, History, Operations);
        }

        /// <summary>
        /// Holder, beneficiary and history are nested objects that may be missing, and each missing
        /// one becomes null.
        /// </summary>
        public static Dossier FromRecord(FieldReader record)
        {
            FieldReader? holder = record.GetObjectOrNull(Messages.EM());
            FieldReader? beneficiary = record.GetObjectOrNull(Messages.En());
            FieldReader? history = record.GetObjectOrNull(Messages.eA());
            return new Dossier(
                record.GetString(Messages.Ek()),
                record.GetItems<JobType>(Messages.EY(), EnumLabels.LabelsForLowerI.FindCode),
                record.GetBool(Messages.EZ()),
                record.GetBool(Messages.Ep()),
                holder == null ? null : AccountHolder.FromRecord(holder),
                beneficiary == null ? null : Beneficiary.FromRecord(beneficiary),
                record.GetValuesOfOrNull(Messages.nU()),
                record.GetValuesOfOrNull(Messages.Ug()),
                record.GetStringList(Messages.UH()),
                record.GetStringList(Messages.Uh()),
                history == null ? null : Question.Read(history),
                record.GetStringList(Messages.Ez()));
        }

        /// <summary>
        /// Writes the same keys FromRecord reads. Null nested objects are passed to the writer as
        /// they are.
        /// </summary>
        public void Write(JsonWriter writer, bool omitSensitive)
        {
            writer.BeginObject();
            writer.WriteName(Messages.Ek()).WriteString(Identifier);
            writer.WriteName(Messages.EY()).WriteString(EnumLabels.GetLabel(Owner));
            writer.WriteName(Messages.EZ()).Write(IsPriority);
            writer.WriteName(Messages.Ep()).Write(IsArchived);
            writer.WriteName(Messages.EM()).Write(Holder);
            writer.WriteName(Messages.En()).Write(Beneficiary);
            writer.WriteName(Messages.nU()).Write(OpenedOn);
            writer.WriteName(Messages.Ug()).Write(ClosedOn);
            writer.WriteName(Messages.UH()).Write(Pastilles);
            writer.WriteName(Messages.Uh()).Write(Notes);
            writer.WriteName(Messages.eA()).Write(History);
            writer.WriteName(Messages.Ez()).Write(Operations);
            writer.EndContainer();
        }
    }
}
