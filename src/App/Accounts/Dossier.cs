/*
 * Holds one dossier as an immutable record: identifier, owner, flags, an optional holder,
 * beneficiary and history, two optional DataBag values and three string lists. FromRecord builds
 * it from a FieldReader, delegating the nested objects to AccountHolder.FromRecord,
 * Beneficiary.FromRecord and Question.Read. Write emits the same keys through a JsonWriter, using
 * EnumLabels to turn the owner back into a label. AddNote is the only way to change a dossier: it
 * returns either the same instance or a new one.
 */
using System;
using System.Collections.Generic;
using Access;
using Core;
using Models;
using Resources;
using Messages = Resources.Messages;

namespace App.Accounts
{
    public sealed class Dossier : Serializable2
    {
        public string Identifier { get; }

        private readonly JobType owner;

        public JobType Owner() => this.owner;

        private readonly bool isPriority;

        public bool IsPriority() => this.isPriority;

        public bool IsArchived { get; }

        private readonly AccountHolder? holder;

        public AccountHolder? Holder() => this.holder;

        private readonly Beneficiary? beneficiary;

        public Beneficiary? Beneficiary() => this.beneficiary;

        private readonly DataBag? openedOn;

        public DataBag? OpenedOn() => this.openedOn;

        private readonly DataBag? closedOn;

        public DataBag? ClosedOn() => this.closedOn;

        public IReadOnlyList<string> Pastilles { get; }

        public IReadOnlyList<string> Notes { get; }

        private readonly Question? history;

        public Question? History() => this.history;

        public IReadOnlyList<string> Operations { get; }

        /// <summary>
        /// Stores every argument as given; the three lists are kept by reference, not copied.
        /// </summary>
        public Dossier(string id, JobType owner, bool isPriority, bool isArchived, AccountHolder? holder,
            Beneficiary? beneficiary, DataBag? openedOn, DataBag? closedOn, IReadOnlyList<string> pastilles,
            IReadOnlyList<string> notes, Question? history, IReadOnlyList<string> operations)
        {
            Identifier = id;
            this.owner = owner;
            this.isPriority = isPriority;
            IsArchived = isArchived;
            this.holder = holder;
            this.beneficiary = beneficiary;
            this.openedOn = openedOn;
            this.closedOn = closedOn;
            Pastilles = pastilles;
            Notes = notes;
            this.history = history;
            Operations = operations;
        }

        /// <summary>
        /// Leaves the dossier unchanged when an ordinally equal note already exists, so adding "x"
        /// twice keeps one "x", while "X" is still added. Otherwise it copies Notes, appends the
        /// note at the end and builds a new Dossier that shares all other values, including the
        /// Pastilles and Operations lists, with this one.
        /// </summary>
        public Dossier AddNote(string note)
        {
            foreach (string existing in Notes)
            {
                if (string.Equals(existing, note, StringComparison.Ordinal))
                {
                    // Returning this instead of a copy lets callers test with reference equality
                    // whether anything was added.
                    return this;
                }
            }
            List<string> notes = new List<string>(Notes) { note };
            return new Dossier(Identifier, Owner(), IsPriority(), IsArchived, Holder(), Beneficiary(), OpenedOn(), ClosedOn(),
                Pastilles, notes, History(), Operations);
        }

        /// <summary>
        /// Reads the holder, beneficiary and history sub-records first; a missing one stays null
        /// instead of reaching its own FromRecord or Read.
        /// </summary>
        public static Dossier FromRecord(FieldReader record)
        {
            FieldReader? holder = record.GetObjectOrNull(Messages.EM());
            FieldReader? beneficiary = record.GetObjectOrNull(Messages.En());
            FieldReader? history = record.GetObjectOrNull(Messages.eA());
            // The owner is read through EnumLabels.LabelsForLowerI.FindCode, while Write uses
            // EnumLabels.GetLabel, so the two lookups must stay consistent for an owner to survive
            // a write followed by a read.
            return new Dossier(
                record.GetString(Messages.Ek()),
                record.GetItems<JobType>(Messages.EY(), EnumLabels.LabelsForLowerI.FindCode),
                record.GetBool(Messages.EZ()),
                record.GetBool(Messages.Ep()),
                holder == null ? null : AccountHolder.FromRecord(holder),
                beneficiary == null ? null : App.Accounts.Beneficiary.FromRecord(beneficiary),
                record.GetValuesOfOrNull(Messages.nU()),
                record.GetValuesOfOrNull(Messages.Ug()),
                record.GetStringList(Messages.UH()),
                record.GetStringList(Messages.Uh()),
                history == null ? null : Question.Read(history),
                record.GetStringList(Messages.Ez()));
        }

        /// <summary>
        /// Writes the keys in the same order and with the same Messages keys as FromRecord. Null
        /// nested objects and null DataBag values are written as they are rather than left out.
        /// </summary>
        public void Write(JsonWriter writer, bool omitSensitive)
        {
            writer.BeginObject();
            writer.WriteName(Messages.Ek()).WriteString(Identifier);
            writer.WriteName(Messages.EY()).WriteString(EnumLabels.GetLabel(Owner()));
            writer.WriteName(Messages.EZ()).Write(IsPriority());
            writer.WriteName(Messages.Ep()).Write(IsArchived);
            writer.WriteName(Messages.EM()).Write(Holder());
            writer.WriteName(Messages.En()).Write(Beneficiary());
            writer.WriteName(Messages.nU()).Write(OpenedOn());
            writer.WriteName(Messages.Ug()).Write(ClosedOn());
            writer.WriteName(Messages.UH()).Write(Pastilles);
            writer.WriteName(Messages.Uh()).Write(Notes);
            writer.WriteName(Messages.eA()).Write(History());
            writer.WriteName(Messages.Ez()).Write(Operations);
            writer.EndContainer();
        }
    }
}
