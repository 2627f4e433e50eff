/*
 * EncryptedBlob is a Section carrying a name, a size and a byte payload that travels as Base64
 * text. FromReader decodes the aTX() field and Write re-encodes it, writing null once Flush has
 * dropped the payload.
 */
#nullable enable
using System;
using Access;
using Core;
using AsyncCommands;
using Models;

namespace App.Models
{
	public sealed class EncryptedBlob : Section
	{
		private readonly string displayName;

		private readonly long length;

		private byte[]? payload;

		public override SectionKind Kind()
		{
			return SectionKind.EncryptedBlob;
		}

		public string DisplayName()
		{
			return displayName;
		}

		/// <summary>
		/// Returns the size given to the constructor, not Payload.Length; nothing checks the two
		/// against each other.
		/// </summary>
		public long CreateDefault()
		{
			return length;
		}

		public byte[]? Payload
		{
			get
			{
				return payload;
			}
			private set
			{
				payload = value;
			}
		}

		public EncryptedBlob(string name, long size, byte[]? data)
		{
			displayName = name;
			length = size;
			Payload = data;
		}

		public static EncryptedBlob FromReader(FieldReader reader)
		{
			string encoded = reader.GetString(Resources.Messages.aTX());
			byte[] data;
			// Bad Base64 becomes the reader's own error for the aTX() field, so callers see one
			// exception kind for bad input; the name and size are read only after decoding
			// succeeds.
			try
			{
				data = Convert.FromBase64String(encoded);
			}
			catch (FormatException)
			{
				throw reader.BuildRequest(Resources.Messages.aTX(), null);
			}
			return new EncryptedBlob(reader.GetString(Resources.Messages.IW()), reader.GetLong(Resources.Messages.ff()), data);
		}

		public override void Flush()
		{
			Payload = null;
		}

		public override void Write(JsonWriter writer, bool omitSensitive)
		{
			writer.BeginObject();
			writer.WriteName(Resources.Messages.eh()).WriteString(Resources.Messages.Wk());
			writer.WriteName(Resources.Messages.IW()).WriteString(DisplayName());
			writer.WriteName(Resources.Messages.ff()).Write(CreateDefault());
			writer.WriteName(Resources.Messages.aTX()).WriteString(Payload == null ? null : Convert.ToBase64String(Payload));
			writer.EndContainer();
		}
	}
}
