/*
 * Holds one beneficiary as six immutable values and converts it between a FieldReader record and a
 * JsonWriter object. FromRecord reads each value under a key taken from Messages, and Write emits
 * the same keys in the same order. The two stay in step only while both methods use the same key
 * for each value.
 */
using System;
using Core;
using Resources;
using Messages = Resources.Messages;

namespace App.Accounts
{
    public sealed class Beneficiary : Serializable2
    {
        private readonly Guid id;

        public Guid Id() => this.id;

        private readonly string name;

        public string Name() => this.name;

        private readonly string category;

        public string Category() => this.category;

        public string? Classification { get; }

        public CalendarDate? Kind { get; }

        public bool IsActive { get; }

        /// <summary>
        /// Stores the arguments exactly as given, with no checks; the parameter classe becomes
        /// Classification.
        /// </summary>
        public Beneficiary(Guid id, string name, string category, string? classe, CalendarDate? kind, bool isActive)
        {
            this.id = id;
            this.name = name;
            this.category = category;
            Classification = classe;
            Kind = kind;
            IsActive = isActive;
        }

        /// <summary>
        /// Only the classification and the kind are read with the OrNull getters, so only those two
        /// may be null; the other four use the plain getters.
        /// </summary>
        public static Beneficiary FromRecord(FieldReader record)
        {
            return new Beneficiary(
                record.GetGuid(Messages.EO()),
                record.GetString(Messages.hs()),
                record.GetString(Messages.dW()),
                record.GetStringOrNull(Messages.dY()),
                record.GetEnumOrNull(Messages.aKm()),
                record.GetBool(Messages.aMk()));
        }

        /// <summary>
        /// Every key is written even when its value is null, so Classification and Kind come out as
        /// written nulls rather than being left out.
        /// </summary>
        public void Write(JsonWriter writer, bool omitSensitive)
        {
            writer.BeginObject();
            writer.WriteName(Messages.EO()).Write(Id());
            writer.WriteName(Messages.hs()).WriteString(Name());
            writer.WriteName(Messages.dW()).WriteString(Category());
            writer.WriteName(Messages.dY()).WriteString(Classification);
            writer.WriteName(Messages.aKm()).Write(Kind);
            writer.WriteName(Messages.aMk()).Write(IsActive);
            writer.EndContainer();
        }
    }
}
