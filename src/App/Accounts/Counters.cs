/*
 * Holds six integer counters and converts them between a FieldReader record and a JsonWriter
 * object. FromRecord and Write use the same six Messages keys in the same order, so each key stays
 * bound to one value in both directions.
 */
using Core;
using Resources;
using Messages = Resources.Messages;

namespace App.Accounts
{
    public sealed class Counters : Serializable2
    {
        public int Value1 { get; }

        public int Value2 { get; }

        public int Value3 { get; }

        public int Value4 { get; }

        public int Value5 { get; }

        public int Value6 { get; }

        public Counters(int value1, int value2, int value3, int value4, int value5, int value6)
        {
            Value1 = value1;
            Value2 = value2;
            Value3 = value3;
            Value4 = value4;
            Value5 = value5;
            Value6 = value6;
        }

        /// <summary>
        /// Each key is read with GetInt, and the values are passed in constructor parameter order,
        /// so the first key fills Value1 and the sixth fills Value6.
        /// </summary>
        public static Counters FromRecord(FieldReader record)
        {
            return new Counters(
                record.GetInt(Messages.Wa()),
                record.GetInt(Messages.fl()),
                record.GetInt(Messages.eb()),
                record.GetInt(Messages.amH()),
                record.GetInt(Messages.amh()),
                record.GetInt(Messages.amI()));
        }

        /// <summary>
        /// Writes all six counters under the keys FromRecord reads, then closes the object with
        /// EndContainer.
        /// </summary>
        public void Write(JsonWriter writer, bool omitSensitive)
        {
            writer.BeginObject();
            writer.WriteName(Messages.Wa()).Write(Value1);
            writer.WriteName(Messages.fl()).Write(Value2);
            writer.WriteName(Messages.eb()).Write(Value3);
            writer.WriteName(Messages.amH()).Write(Value4);
            writer.WriteName(Messages.amh()).Write(Value5);
            writer.WriteName(Messages.amI()).Write(Value6);
            writer.EndContainer();
        }
    }
}
