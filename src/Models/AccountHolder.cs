/*
 * Holds five text values for an account holder and converts them between a FieldReader record and
 * a JsonWriter object. FromRecord and Write use the same five Messages keys in the same order, so
 * each key stays bound to one property in both directions.
 */
using Core;
using Resources;
using Messages = Resources.Messages;

namespace Models
{
    public sealed class AccountHolder : Serializable2
    {
        public string FirstValue { get; }

        public string SecondValue { get; }

        public string ThirdValue { get; }

        public string FourthValue { get; }

        public string FifthValue { get; }

        public AccountHolder(string firstValue, string secondValue, string thirdValue, string fourthValue, string fifthValue)
        {
            FirstValue = firstValue;
            SecondValue = secondValue;
            ThirdValue = thirdValue;
            FourthValue = fourthValue;
            FifthValue = fifthValue;
        }

        /// <summary>
        /// Every value is read with GetString, and values are passed in constructor order, so the
        /// first key fills FirstValue and the last fills FifthValue.
        /// </summary>
        public static AccountHolder FromRecord(FieldReader record)
        {
            return new AccountHolder(
                record.GetString(Messages.Em()),
                record.GetString(Messages.dX()),
                record.GetString(Messages.dx()),
                record.GetString(Messages.dY()),
                record.GetString(Messages.aMU()));
        }

        /// <summary>
        /// Writes the five values under the keys FromRecord reads, then closes the object with
        /// EndContainer.
        /// </summary>
        public void Write(JsonWriter writer, bool omitSensitive)
        {
            writer.BeginObject();
            writer.WriteName(Messages.Em()).WriteString(FirstValue);
            writer.WriteName(Messages.dX()).WriteString(SecondValue);
            writer.WriteName(Messages.dx()).WriteString(ThirdValue);
            writer.WriteName(Messages.dY()).WriteString(FourthValue);
            writer.WriteName(Messages.aMU()).WriteString(FifthValue);
            writer.EndContainer();
        }
    }
}
