using System;

namespace Annotations
{
    /// <summary>Marque d'annotation de nullabilité : un octet.</summary>
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class ByteTagAttribute : Attribute
    {
        public ByteTagAttribute(byte value)
        {
            this.Values = new[] { value };
        }

        public byte[] Values { get; }
    }

    /// <summary>Marque d'annotation de nullabilité : un octet ou un octet par type imbriqué.</summary>
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class BytesAttribute : Attribute
    {
        public BytesAttribute(byte value)
        {
            this.Values = new[] { value };
        }

        public BytesAttribute(byte[] values)
        {
            this.Values = values;
        }

        public byte[] Values { get; }
    }
}
