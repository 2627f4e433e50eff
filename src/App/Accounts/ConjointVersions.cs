/*
 * Holds immutable account records and converts each to and from a keyed data form. Every type
 * except Lookup has a static Read that builds an instance from a Core.FieldReader, and a Write
 * that emits a JSON object through Core.JsonWriter. Read and Write use the same Resources.Messages
 * key for each field, so a written object can be read back. Catalog and Document also have
 * FromBag, which wraps a raw DataBag in a FieldReader and then calls Read. Document is built from
 * Table, Marker and LineBlock by passing nested readers to their own Read methods. Lookup is built
 * only through factory methods, and each factory fixes a ResultStatus.
 */
namespace App.Accounts
{
	/// <summary>
	/// Groups seven lists: attachments, answers, email strings, Guids, references, links and
	/// batches. Each list is read and written under its own key, and the lists are independent of
	/// each other.
	/// </summary>
	[global::Annotations.ByteTag((byte)1)]
	[global::Annotations.Bytes((byte)0)]
	public sealed class Catalog : global::Core.Serializable2
	{
		private readonly global::System.Collections.Generic.IReadOnlyList<global::App.Accounts.Attachment> addresses;

		private readonly global::System.Collections.Generic.IReadOnlyList<global::App.Accounts.Answer> phones;

		private readonly global::System.Collections.Generic.IReadOnlyList<string> emails;

		private readonly global::System.Collections.Generic.IReadOnlyList<global::System.Guid> identifiers;

		private readonly global::System.Collections.Generic.IReadOnlyList<global::App.Accounts.Reference> notes;

		private readonly global::System.Collections.Generic.IReadOnlyList<global::App.Accounts.Link> references;

		private readonly global::System.Collections.Generic.IReadOnlyList<global::App.Accounts.Batch> signatures;

		[global::System.Runtime.CompilerServices.SpecialName]
		public global::System.Collections.Generic.IReadOnlyList<global::App.Accounts.Attachment> Addresses()
		{
			return addresses;
		}

		[global::System.Runtime.CompilerServices.SpecialName]
		public global::System.Collections.Generic.IReadOnlyList<global::App.Accounts.Answer> Phones()
		{
			return phones;
		}

		[global::System.Runtime.CompilerServices.SpecialName]
		public global::System.Collections.Generic.IReadOnlyList<string> Emails()
		{
			return emails;
		}

		[global::System.Runtime.CompilerServices.SpecialName]
		public global::System.Collections.Generic.IReadOnlyList<global::System.Guid> Identifiers()
		{
			return identifiers;
		}

		[global::System.Runtime.CompilerServices.SpecialName]
		public global::System.Collections.Generic.IReadOnlyList<global::App.Accounts.Reference> Notes()
		{
			return notes;
		}

		[global::System.Runtime.CompilerServices.SpecialName]
		public global::System.Collections.Generic.IReadOnlyList<global::App.Accounts.Link> References()
		{
			return references;
		}

		[global::System.Runtime.CompilerServices.SpecialName]
		public global::System.Collections.Generic.IReadOnlyList<global::App.Accounts.Batch> Signatures()
		{
			return signatures;
		}

		/// <summary>
		/// Stores the given lists as they are, with no null check and no copy. If a caller keeps a
		/// mutable list behind one of these IReadOnlyList references, it can still change what this
		/// Catalog exposes.
		/// </summary>
		public Catalog(global::System.Collections.Generic.IReadOnlyList<global::App.Accounts.Attachment> addresses, global::System.Collections.Generic.IReadOnlyList<global::App.Accounts.Answer> phones, global::System.Collections.Generic.IReadOnlyList<string> emails, global::System.Collections.Generic.IReadOnlyList<global::System.Guid> identifiers, global::System.Collections.Generic.IReadOnlyList<global::App.Accounts.Reference> notes, global::System.Collections.Generic.IReadOnlyList<global::App.Accounts.Link> references, global::System.Collections.Generic.IReadOnlyList<global::App.Accounts.Batch> signatures)
		{
			this.addresses = addresses;
			this.phones = phones;
			this.emails = emails;
			this.identifiers = identifiers;
			this.notes = notes;
			this.references = references;
			this.signatures = signatures;
		}

		/// <summary>
		/// Entry point for a whole bag. It builds a FieldReader from the bag, the amy key, the
		/// value 500 and Messages.a(), then hands that reader to Read.
		/// </summary>
		public static Catalog FromBag(global::Core.DataBag bag)
		{
			return Read(new global::Core.FieldReader(bag, global::Resources.Messages.amy(), 500, global::Resources.Messages.a()));
		}

		/// <summary>
		/// The reader calls appear in constructor parameter order, and each uses the same key that
		/// Write uses for that field. For example, amZ gives addresses and aNC gives signatures. If
		/// a key is renamed here but not in Write, or the other way round, a written Catalog no
		/// longer reads back.
		/// </summary>
		public static Catalog Read(global::Core.FieldReader reader)
		{
			// Object lists go through GetItems with each element type's own Read. Emails and
			// identifiers use the flat GetStringList and GetGuidList readers instead.
			return new Catalog(reader.GetItems<global::App.Accounts.Attachment>(global::Resources.Messages.amZ(), (global::System.Func<global::Core.FieldReader, global::App.Accounts.Attachment>)global::App.Accounts.Attachment.Read), reader.GetItems<global::App.Accounts.Answer>(global::Resources.Messages.amz(), (global::System.Func<global::Core.FieldReader, global::App.Accounts.Answer>)global::App.Accounts.Answer.Read), reader.GetStringList(global::Resources.Messages.aNA()), reader.GetGuidList(global::Resources.Messages.aNa()), reader.GetItems<global::App.Accounts.Reference>(global::Resources.Messages.aNB(), (global::System.Func<global::Core.FieldReader, global::App.Accounts.Reference>)global::App.Accounts.Reference.Read), reader.GetItems<global::App.Accounts.Link>(global::Resources.Messages.aNb(), (global::System.Func<global::Core.FieldReader, global::App.Accounts.Link>)global::App.Accounts.Link.Read), reader.GetItems<global::App.Accounts.Batch>(global::Resources.Messages.aNC(), (global::System.Func<global::Core.FieldReader, global::App.Accounts.Batch>)global::App.Accounts.Batch.Read));
		}

		public void Write(global::Core.JsonWriter writer, bool detailed)
		{
			// BeginObject is paired with the EndContainer at the end. Each WriteName is followed
			// by exactly one value, in the same field order as Read.
			writer.BeginObject();
			writer.WriteName(global::Resources.Messages.amZ()).Write((global::System.Collections.Generic.IEnumerable<global::App.Accounts.Attachment>)Addresses());
			writer.WriteName(global::Resources.Messages.amz()).Write((global::System.Collections.Generic.IEnumerable<global::App.Accounts.Answer>)Phones());
			writer.WriteName(global::Resources.Messages.aNA()).Write((global::System.Collections.Generic.IEnumerable<string>)Emails());
			writer.WriteName(global::Resources.Messages.aNa()).Write((global::System.Collections.Generic.IEnumerable<global::System.Guid>)Identifiers());
			writer.WriteName(global::Resources.Messages.aNB()).Write((global::System.Collections.Generic.IEnumerable<global::App.Accounts.Reference>)Notes());
			writer.WriteName(global::Resources.Messages.aNb()).Write((global::System.Collections.Generic.IEnumerable<global::App.Accounts.Link>)References());
			writer.WriteName(global::Resources.Messages.aNC()).Write((global::System.Collections.Generic.IEnumerable<global::App.Accounts.Batch>)Signatures());
			writer.EndContainer();
		}
	}
}
namespace App.Columns
{
	/// <summary>
	/// Carries a ResultStatus with an optional label, reference, correlation id and details bag. It
	/// is not a Serializable2 and has no Read or Write, so it only exists in memory.
	/// </summary>
	[global::Annotations.ByteTag((byte)2)]
	[global::Annotations.Bytes((byte)0)]
	public sealed class Lookup
	{
		private readonly global::Access.ResultStatus kind;

		private readonly string label;

		private readonly string reference;

		private readonly global::System.Nullable<global::System.Guid> correlationId;

		private readonly global::Core.DataBag details;

		[global::System.Runtime.CompilerServices.SpecialName]
		public global::Access.ResultStatus Kind()
		{
			return kind;
		}

		[global::System.Runtime.CompilerServices.SpecialName]
		public string Label()
		{
			return label;
		}

		[global::System.Runtime.CompilerServices.SpecialName]
		public string Reference()
		{
			return reference;
		}

		[global::System.Runtime.CompilerServices.SpecialName]
		public global::System.Nullable<global::System.Guid> CorrelationId()
		{
			return correlationId;
		}

		[global::System.Runtime.CompilerServices.SpecialName]
		public global::Core.DataBag Details()
		{
			return details;
		}

		/// <summary>
		/// Every parameter except kind defaults to null. A Lookup built directly can therefore hold
		/// any mix of empty fields; the factories below fix which fields go with which status.
		/// </summary>
		public Lookup(global::Access.ResultStatus kind, string label = null, string reference = null, global::System.Nullable<global::System.Guid> correlationId = default, global::Core.DataBag details = null)
		{
			this.kind = kind;
			this.label = label;
			this.reference = reference;
			this.correlationId = correlationId;
			this.details = details;
		}

		[global::Annotations.ByteTag((byte)1)]
		public static Lookup CreateDetailed(global::System.Nullable<global::System.Guid> correlationId = default, [global::Annotations.Bytes((byte)2)] global::Core.DataBag details = null)
		{
			// Status A with no label and no reference. Only the correlation id and details bag are
			// passed through.
			return new Lookup(global::Access.ResultStatus.A, null, null, correlationId, details);
		}

		[global::Annotations.ByteTag((byte)1)]
		public static Lookup CreateFromId(global::System.Nullable<global::System.Guid> correlationId = default)
		{
			// Status a, carrying nothing but the optional correlation id. Details stay null.
			return new Lookup(global::Access.ResultStatus.a, null, null, correlationId);
		}

		[global::Annotations.ByteTag((byte)1)]
		public static Lookup CreateWithAttribute(string label, [global::Annotations.Bytes((byte)2)] string attribut = null)
		{
			// A details bag is created only when attribut is given. With attribut "x", details
			// holds one entry "x" under key QG; with null, details stays null rather than being an
			// empty bag. The correlation id is always left empty here.
			global::Core.DataBag bag = null;
			if (attribut != null)
			{
				bag = new global::Core.DataBag();
				bag[global::Resources.Messages.QG()] = attribut;
			}
			return new Lookup(global::Access.ResultStatus.B, label, null, default(global::System.Nullable<global::System.Guid>), bag);
		}

		[global::Annotations.ByteTag((byte)1)]
		public static Lookup CreateWithReference(string label, string reference, global::System.Nullable<global::System.Guid> correlationId = default)
		{
			// Status Failed. This is the only factory that sets a reference, and it keeps the
			// optional correlation id.
			return new Lookup(global::Access.ResultStatus.Failed, label, reference, correlationId);
		}
	}
}
namespace App.Accounts
{
	/// <summary>
	/// A heading and a subheading with an optional list of data bags. A null list and an empty list
	/// are kept apart both when reading and when writing.
	/// </summary>
	[global::Annotations.ByteTag((byte)1)]
	[global::Annotations.Bytes((byte)0)]
	public sealed class LineBlock : global::Core.Serializable2
	{
		private readonly string heading;

		private readonly string subheading;

		[global::Annotations.Bytes(new byte[] { 2, 1 })]
		private readonly global::System.Collections.Generic.IReadOnlyList<global::Core.DataBag> lines;

		[global::System.Runtime.CompilerServices.SpecialName]
		public string Heading()
		{
			return heading;
		}

		[global::System.Runtime.CompilerServices.SpecialName]
		public string Subheading()
		{
			return subheading;
		}

		[global::Annotations.Bytes(new byte[] { 2, 1 })]
		public global::System.Collections.Generic.IReadOnlyList<global::Core.DataBag> Lines
		{
			[return: global::Annotations.Bytes(new byte[] { 2, 1 })]
			get
			{
				return lines;
			}
		}

		/// <summary>
		/// Lines default to null, which means no lines at all. Write then leaves the key out
		/// entirely instead of writing an empty array.
		/// </summary>
		public LineBlock(string heading, string subheading, [global::Annotations.Bytes(new byte[] { 2, 1 })] global::System.Collections.Generic.IReadOnlyList<global::Core.DataBag> lignes = null)
		{
			this.heading = heading;
			this.subheading = subheading;
			lines = lignes;
		}

		/// <summary>
		/// If the jJ key is missing or null, lines stay null. Otherwise every element must be a
		/// DataBag: [bag, bag] gives a list of two, while [bag, 5] throws at index 1. An empty
		/// array gives an empty, non-null list, so it is written back as an empty array.
		/// </summary>
		public static LineBlock Read(global::Core.FieldReader reader)
		{
			global::System.Collections.Generic.IReadOnlyList<global::Core.DataBag> result = null;
			if (reader.Has(global::Resources.Messages.jJ()) && !reader.IsNull(global::Resources.Messages.jJ()))
			{
				global::System.Collections.Generic.List<global::Core.DataBag> items = new global::System.Collections.Generic.List<global::Core.DataBag>();
				global::System.Collections.Generic.IReadOnlyList<object> values = reader.GetList(global::Resources.Messages.jJ());
				for (int i = 0; i < values.Count; i++)
				{
					global::Core.DataBag bag = values[i] as global::Core.DataBag;
					if (bag != null)
					{
						items.Add(bag);
						continue;
					}
					// BuildRequest returns an exception object for key jJ, and it is thrown here.
					// No message text is supplied.
					throw reader.BuildRequest(global::Resources.Messages.jJ(), (global::System.String)null);
				}
				result = items;
			}
			// Heading and subheading use GetString, while the optional strings elsewhere in this
			// namespace use GetStringOrNull.
			return new LineBlock(reader.GetString(global::Resources.Messages.dU()), reader.GetString(global::Resources.Messages.du()), result);
		}

		public void Write(global::Core.JsonWriter writer, bool detailed)
		{
			writer.BeginObject();
			writer.WriteName(global::Resources.Messages.dU()).WriteString(Heading());
			writer.WriteName(global::Resources.Messages.du()).WriteString(Subheading());
			// Skipping a null list keeps the key absent, so rereading the output gives null lines
			// again, not an empty list.
			if (Lines != null)
			{
				writer.WriteName(global::Resources.Messages.jJ()).Write((object)Lines);
			}
			writer.EndContainer();
		}
	}
	/// <summary>
	/// A named grid of string rows. Rows are stored under key jJ, the same key LineBlock uses for
	/// its lines, but here the value is an array of string arrays.
	/// </summary>
	[global::Annotations.ByteTag((byte)1)]
	[global::Annotations.Bytes((byte)0)]
	public sealed class Table : global::Core.Serializable2
	{
		private readonly string name;

		private readonly global::System.Collections.Generic.IReadOnlyList<string[]> rows;

		[global::System.Runtime.CompilerServices.SpecialName]
		public string Name()
		{
			return name;
		}

		[global::System.Runtime.CompilerServices.SpecialName]
		public global::System.Collections.Generic.IReadOnlyList<string[]> Rows()
		{
			return rows;
		}

		public Table(string name, global::System.Collections.Generic.IReadOnlyList<string[]> rows)
		{
			this.name = name;
			this.rows = rows;
		}

		/// <summary>
		/// Unlike LineBlock.Read, the list is read without a Has or IsNull check. Each element must
		/// itself be a list, and each cell must be a string. Rows may differ in length:
		/// [["a","b"],["c"]] gives rows of length 2 and 1.
		/// </summary>
		public static Table Read(global::Core.FieldReader reader)
		{
			global::System.Collections.Generic.List<string[]> result = new global::System.Collections.Generic.List<string[]>();
			global::System.Collections.Generic.IReadOnlyList<object> values = reader.GetList(global::Resources.Messages.jJ());
			for (int i = 0; i < values.Count; i++)
			{
				global::System.Collections.Generic.IReadOnlyList<object> cells = values[i] as global::System.Collections.Generic.IReadOnlyList<object>;
				if (cells == null)
				{
					throw reader.BuildRequest(global::Resources.Messages.jJ(), (global::System.String)null);
				}
				// Each row array is sized to the cell count of its own source list, so a row is
				// never padded or cut.
				string[] row = new string[cells.Count];
				for (int j = 0; j < cells.Count; j++)
				{
					// A null cell or a non-string cell both make `as string` yield null, which
					// throws with the translated aNc message.
					row[j] = cells[j] as string ?? throw reader.BuildRequest(global::Resources.Messages.jJ(), global::App.Commands.Localizer.Translate(global::Resources.Messages.aNc()));
				}
				result.Add(row);
			}
			// The name is read only after every row has been read, so a bad row throws before the
			// name is looked at.
			return new Table(reader.GetString(global::Resources.Messages.dX()), result);
		}

		public void Write(global::Core.JsonWriter writer, bool detailed)
		{
			writer.BeginObject();
			writer.WriteName(global::Resources.Messages.dX()).WriteString(Name());
			// Opens the rows array under jJ. Each row is then written as a nested array of
			// strings, matching the list-of-lists shape that Read expects.
			writer.WriteName(global::Resources.Messages.jJ()).BeginArray();
			foreach (string[] lignes in Rows())
			{
				writer.Write((global::System.Collections.Generic.IEnumerable<string>)lignes);
			}
			// The first EndContainer closes the rows array and the second closes the object.
			// Swapping them or dropping one would produce malformed nesting.
			writer.EndContainer();
			writer.EndContainer();
		}
	}
	/// <summary>
	/// Four optional strings in fixed slots.
	/// </summary>
	[global::Annotations.ByteTag((byte)2)]
	[global::Annotations.Bytes((byte)0)]
	public sealed class Marker : global::Core.Serializable2
	{
		/// <summary>
		/// A shared instance with all four values null. Its fields are readonly, so no holder can
		/// change it for another.
		/// </summary>
		[global::Annotations.Bytes((byte)1)]
		public static readonly Marker Empty = new Marker(null, null, null, null);

		private readonly string primary;

		private readonly string secondary;

		private readonly string tertiary;

		private readonly string quaternary;

		[global::System.Runtime.CompilerServices.SpecialName]
		public string Primary()
		{
			return primary;
		}

		[global::System.Runtime.CompilerServices.SpecialName]
		public string Secondary()
		{
			return secondary;
		}

		[global::System.Runtime.CompilerServices.SpecialName]
		public string Tertiary()
		{
			return tertiary;
		}

		[global::System.Runtime.CompilerServices.SpecialName]
		public string Quaternary()
		{
			return quaternary;
		}

		public Marker(string primary, string secondary, string tertiary, string quaternary)
		{
			this.primary = primary;
			this.secondary = secondary;
			this.tertiary = tertiary;
			this.quaternary = quaternary;
		}

		/// <summary>
		/// GetStringOrNull lets any of the four keys be absent. Read always returns a new Marker,
		/// never Empty, even when all four are null, so checking for Empty by reference fails for
		/// read markers.
		/// </summary>
		[global::Annotations.ByteTag((byte)1)]
		public static Marker Read(global::Core.FieldReader reader)
		{
			return new Marker(reader.GetStringOrNull(global::Resources.Messages.Ge()), reader.GetStringOrNull(global::Resources.Messages.jK()), reader.GetStringOrNull(global::Resources.Messages.jk()), reader.GetStringOrNull(global::Resources.Messages.aND()));
		}

		[global::Annotations.ByteTag((byte)1)]
		public void Write(global::Core.JsonWriter writer, bool detailed)
		{
			// All four keys are written whatever their values, in the same order and with the same
			// keys as Read.
			writer.BeginObject();
			writer.WriteName(global::Resources.Messages.Ge()).WriteString(Primary());
			writer.WriteName(global::Resources.Messages.jK()).WriteString(Secondary());
			writer.WriteName(global::Resources.Messages.jk()).WriteString(Tertiary());
			writer.WriteName(global::Resources.Messages.aND()).WriteString(Quaternary());
			writer.EndContainer();
		}
	}
	/// <summary>
	/// Describes a source file: a codec, an optional encoding name and separator, a list of tables,
	/// a header flag, a footer marker and a list of line blocks.
	/// </summary>
	[global::Annotations.ByteTag((byte)1)]
	[global::Annotations.Bytes((byte)0)]
	public sealed class Document : global::Core.Serializable2
	{
		private readonly global::Access.SourceFormat codec;

		[global::Annotations.Bytes((byte)2)]
		private readonly string encodingName;

		[global::Annotations.Bytes((byte)2)]
		private readonly string separator;

		private readonly global::System.Collections.Generic.IReadOnlyList<Table> sections;

		private readonly bool hasHeader;

		private readonly Marker footer;

		private readonly global::System.Collections.Generic.IReadOnlyList<LineBlock> blocks;

		[global::System.Runtime.CompilerServices.SpecialName]
		public global::Access.SourceFormat Codec()
		{
			return codec;
		}

		[global::Annotations.Bytes((byte)2)]
		public string EncodingName
		{
			[global::Annotations.ByteTag((byte)2)]
			get
			{
				return encodingName;
			}
		}

		[global::Annotations.Bytes((byte)2)]
		public string Separator
		{
			[global::Annotations.ByteTag((byte)2)]
			get
			{
				return separator;
			}
		}

		[global::System.Runtime.CompilerServices.SpecialName]
		public global::System.Collections.Generic.IReadOnlyList<Table> Sections()
		{
			return sections;
		}

		[global::System.Runtime.CompilerServices.SpecialName]
		public bool HasHeader()
		{
			return hasHeader;
		}

		[global::System.Runtime.CompilerServices.SpecialName]
		public Marker Footer()
		{
			return footer;
		}

		[global::System.Runtime.CompilerServices.SpecialName]
		public global::System.Collections.Generic.IReadOnlyList<LineBlock> Blocks()
		{
			return blocks;
		}

		/// <summary>
		/// The parameters encodage and separateur become EncodingName and Separator. Only those two
		/// fields are marked with the nullable byte 2.
		/// </summary>
		public Document(global::Access.SourceFormat codec, [global::Annotations.Bytes((byte)2)] string encodage, [global::Annotations.Bytes((byte)2)] string separateur, global::System.Collections.Generic.IReadOnlyList<Table> sections, bool hasHeader, Marker footer, global::System.Collections.Generic.IReadOnlyList<LineBlock> blocks)
		{
			this.codec = codec;
			encodingName = encodage;
			separator = separateur;
			this.sections = sections;
			this.hasHeader = hasHeader;
			this.footer = footer;
			this.blocks = blocks;
		}

		/// <summary>
		/// Same pattern as Catalog.FromBag, but with the aNd key. The resulting reader is passed
		/// straight to Read.
		/// </summary>
		public static Document FromBag(global::Core.DataBag bag)
		{
			return Read(new global::Core.FieldReader(bag, global::Resources.Messages.aNd(), 500, global::Resources.Messages.a()));
		}

		/// <summary>
		/// The codec label under iU is mapped through LabelsForLowerV.FindCode. Encoding name and
		/// separator may be absent. The footer is read by taking the nested object reader under jr
		/// and passing it to Marker.Read. Tables and line blocks each go through their own Read.
		/// </summary>
		public static Document Read(global::Core.FieldReader reader)
		{
			return new Document(reader.GetItems<global::Access.SourceFormat>(global::Resources.Messages.iU(), (global::System.Func<global::System.String, global::System.Nullable<global::Access.SourceFormat>>)global::Access.EnumLabels.LabelsForLowerV.FindCode), reader.GetStringOrNull(global::Resources.Messages.jL()), reader.GetStringOrNull(global::Resources.Messages.jl()), reader.GetItems<global::App.Accounts.Table>(global::Resources.Messages.jM(), (global::System.Func<global::Core.FieldReader, global::App.Accounts.Table>)global::App.Accounts.Table.Read), reader.GetBool(global::Resources.Messages.aNE()), global::App.Accounts.Marker.Read(reader.GetObject(global::Resources.Messages.jr())), reader.GetItems<global::App.Accounts.LineBlock>(global::Resources.Messages.GA(), (global::System.Func<global::Core.FieldReader, global::App.Accounts.LineBlock>)global::App.Accounts.LineBlock.Read));
		}

		public void Write(global::Core.JsonWriter writer, bool detailed)
		{
			writer.BeginObject();
			// GetLabel must produce a label that LabelsForLowerV.FindCode maps back to the same codec. If
			// it does not, a written document will not reread with the same codec.
			writer.WriteName(global::Resources.Messages.iU()).WriteString(global::Access.EnumLabels.GetLabel(Codec()));
			writer.WriteName(global::Resources.Messages.jL()).WriteString(EncodingName);
			writer.WriteName(global::Resources.Messages.jl()).WriteString(Separator);
			writer.WriteName(global::Resources.Messages.jM()).Write((global::System.Collections.Generic.IEnumerable<global::App.Accounts.Table>)Sections());
			writer.WriteName(global::Resources.Messages.aNE()).Write(HasHeader());
			// The footer is written as a nested object, matching the GetObject call in Read. The
			// cast selects the Serializable2 overload of Write.
			writer.WriteName(global::Resources.Messages.jr()).Write((global::Core.Serializable2)Footer());
			writer.WriteName(global::Resources.Messages.GA()).Write((global::System.Collections.Generic.IEnumerable<global::App.Accounts.LineBlock>)Blocks());
			writer.EndContainer();
		}
	}
	/// <summary>
	/// A coded, labelled entry with a description and a start and end instant.
	/// </summary>
	[global::Annotations.ByteTag((byte)1)]
	[global::Annotations.Bytes((byte)0)]
	public sealed class ValidityPeriod : global::Core.Serializable2
	{
		private readonly string code;

		private readonly string label;

		private readonly string description;

		private readonly global::System.DateTimeOffset validFrom;

		private readonly global::System.DateTimeOffset validUntil;

		[global::System.Runtime.CompilerServices.SpecialName]
		public string Code()
		{
			return code;
		}

		[global::System.Runtime.CompilerServices.SpecialName]
		public string Label()
		{
			return label;
		}

		[global::System.Runtime.CompilerServices.SpecialName]
		public string Description()
		{
			return description;
		}

		[global::System.Runtime.CompilerServices.SpecialName]
		public global::System.DateTimeOffset ValidFrom()
		{
			return validFrom;
		}

		[global::System.Runtime.CompilerServices.SpecialName]
		public global::System.DateTimeOffset ValidUntil()
		{
			return validUntil;
		}

		public ValidityPeriod(string code, string label, string description, global::System.DateTimeOffset validFrom, global::System.DateTimeOffset validUntil)
		{
			this.code = code;
			this.label = label;
			this.description = description;
			this.validFrom = validFrom;
			this.validUntil = validUntil;
		}

		public static ValidityPeriod Read(global::Core.FieldReader reader)
		{
			// All three strings are read with GetString and both bounds with GetDateTimeOffset,
			// using the same keys that Write uses.
			return new ValidityPeriod(reader.GetString(global::Resources.Messages.fV()), reader.GetString(global::Resources.Messages.En()), reader.GetString(global::Resources.Messages.ES()), reader.GetDateTimeOffset(global::Resources.Messages.GG()), reader.GetDateTimeOffset(global::Resources.Messages.pM()));
		}

		public bool HasExpired(global::Core.ProgressReporter clock)
		{
			// The end bound is exclusive: with ValidUntil at 12:00, a clock reading of exactly
			// 12:00 already counts as expired. ValidFrom is not consulted. DateTimeOffset compares
			// instants, so values with different offsets compare correctly.
			return clock.CurrentTime() >= ValidUntil();
		}

		public bool DiffersFrom(string code, string label)
		{
			// Returns true when either the code or the label differs, ignoring case with ordinal
			// rules. With Code "AB" and Label "x", the pair ("ab","X") gives false and ("ab","y")
			// gives true. Two nulls count as equal; null against text counts as different.
			return !global::System.String.Equals(Code(), code, global::System.StringComparison.OrdinalIgnoreCase) || !global::System.String.Equals(Label(), label, global::System.StringComparison.OrdinalIgnoreCase);
		}

		public void Write(global::Core.JsonWriter writer, bool detailed)
		{
			// Writes the fields in Read's order under the same keys. Both bounds use the writer's
			// DateTimeOffset overload, which GetDateTimeOffset reads back.
			writer.BeginObject();
			writer.WriteName(global::Resources.Messages.fV()).WriteString(Code());
			writer.WriteName(global::Resources.Messages.En()).WriteString(Label());
			writer.WriteName(global::Resources.Messages.ES()).WriteString(Description());
			writer.WriteName(global::Resources.Messages.GG()).Write(ValidFrom());
			writer.WriteName(global::Resources.Messages.pM()).Write(ValidUntil());
			writer.EndContainer();
		}
	}
}
