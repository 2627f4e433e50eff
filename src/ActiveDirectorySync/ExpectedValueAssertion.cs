/*
 * Holds an actual value, an expected value and a description as read-only strings fixed at
 * construction, and writes them out as one JSON object with three named string members.
 */
using System.Runtime.CompilerServices;
using Core;

namespace ActiveDirectorySync
{
    public sealed class ExpectedValueAssertion : Serializable2
    {
        public string GetActual()
        {
            return actual;
        }

        public string Expected
        {
            get
            {
                return expected;
            }
        }

        public string GetDescription()
        {
            return description;
        }

        public ExpectedValueAssertion(string actual, string attendue, string description)
        {
            this.actual = actual;
            this.expected = attendue;
            this.description = description;
        }

        /// <summary>
        /// Emits actual, expected and description in that order, each under a name taken from the
        /// resource messages, then closes the object it opened with EndContainer.
        /// </summary>
        public void Write(JsonWriter writer, bool omitSensitive)
        {
            writer.BeginObject();
            writer.WriteName(Resources.Messages.iJ()).WriteString(this.GetActual());
            writer.WriteName(Resources.Messages.ii()).WriteString(this.Expected);
            writer.WriteName(Resources.Messages.du()).WriteString(this.GetDescription());
            writer.EndContainer();
        }

        private readonly string actual;

        private readonly string expected;

        private readonly string description;
    }
}
