/*
 * Holds one named adjustment with a description and its value before and after the change, and
 * writes these as a single JSON object.
 */
namespace ActiveDirectorySync
{
    [global::Annotations.ByteTag(1)]
    [global::Annotations.Bytes(0)]
    public sealed class AdjustmentEntry : global::Core.Serializable2
    {
        private readonly string name;

        private readonly string description;

        [global::Annotations.Bytes(2)]
        private readonly object before;

        [global::Annotations.Bytes(2)]
        private readonly object after;

        [global::System.Runtime.CompilerServices.SpecialName]
        public string Name()
        {
            return name;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public string Description()
        {
            return description;
        }

        [global::Annotations.Bytes(2)]
        public object Before
        {
            [global::Annotations.ByteTag(2)]
            get
            {
                return before;
            }
        }

        [global::Annotations.Bytes(2)]
        public object After
        {
            [global::Annotations.ByteTag(2)]
            get
            {
                return after;
            }
        }

        /// <summary>
        /// All four fields are set once here and never change afterwards; Before and After accept
        /// any object and are handed unchanged to the JSON writer.
        /// </summary>
        public AdjustmentEntry(string nom, string description, [global::Annotations.Bytes(2)] object avant, [global::Annotations.Bytes(2)] object apres)
        {
            name = nom;
            this.description = description;
            before = avant;
            after = apres;
        }

        /// <summary>
        /// Writes the name, description, before and after fields in that order, with field names
        /// taken from the message resources; EndContainer closes the object that BeginObject
        /// opened, so the two calls must stay paired.
        /// </summary>
        public void Write(global::Core.JsonWriter writer, bool omitSensitive)
        {
            writer.BeginObject();
            writer.WriteName(global::Resources.Messages.NameField()).WriteString(this.Name());
            writer.WriteName(global::Resources.Messages.DescriptionField()).WriteString(this.Description());
            writer.WriteName(global::Resources.Messages.BeforeField()).Write(Before);
            writer.WriteName(global::Resources.Messages.AfterField()).Write(After);
            writer.EndContainer();
        }
    }
}
