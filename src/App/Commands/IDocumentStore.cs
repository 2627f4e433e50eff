/*
 * Declares a store of named documents that checks, reads, creates, resolves and writes entries by
 * name as records, raw bytes, text or a version number. It sits beside a key resolver and enums
 * for priority, severity, view, export and sort.
 */
using System.Collections.Generic;
using System.Linq;

using Annotations;

namespace App.Commands {
	[ByteTag((byte) 1)]
	public interface IDocumentStore {
		bool IsOpen();
		bool IsDirty();
		Access.TypeSupport ReadStatus(string name);
		[return: Bytes((byte) 2)]
		string ReadContent(string name);
		IReadOnlyList<string> ListNames();
		bool Exists(string name);
		bool IsLocked(string name);
		void Create(string name);
		DescripteurDossier Lookup(string name);
		void Store(string name, IReadOnlyList<Record> records);
		[return: Bytes((byte) 2)]
		string LoadText(string name);
		string ReadName(string name);
		[return: Bytes((byte) 2)]
		EntryInfo Resolve(string name);
		void SaveRecord(string name, string kind, string label, byte[] content);
		void SaveBytes(string name, byte[] content);
		void SaveVersion(string name, int version);
		string GetPath();
	}
	public enum Priority {
		Low,
		Normal,
		High,
		Critical
	}
	/// <summary>
	/// Members count up from Trace at 0 to Alert at 6, so any ordered comparison depends on this
	/// order.
	/// </summary>
	public enum Severity {
		Trace,
		Debug,
		Info,
		Warning,
		Error,
		Fatal,
		Alert
	}
	[ByteTag((byte) 2)]
	public interface IKeyResolver {
		string ResolveKey([Bytes((byte) 1)] string cle, string value);
	}
	public enum ViewMode {
		Table,
		Tree
	}
	public enum ExportFormat {
		Csv,
		Excel,
		Pdf
	}
	public enum SortOrder {
		Ascending,
		Descending,
		Unsorted
	}
}
