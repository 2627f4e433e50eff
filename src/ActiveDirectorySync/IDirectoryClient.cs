using System;
using System.Collections.Generic;

using Annotations;

namespace ActiveDirectorySync {
	/// <summary>
	/// Extends IDisposable, so each client must be disposed once its work is done.
	/// </summary>
	[ByteTag((byte) 1)]
	public interface IDirectoryClient : Core.IReadOnlyState, IDisposable {
		Directory.DirectoryServerInfo OpenSession();
		IReadOnlyList<Directory.SearchEntry> SearchEntries(Reporting.ChannelRequest request);
		[return: Bytes((byte) 2)]
		Directory.SearchEntry FindByGuid(Guid guid, params string[] attributs);
		[return: Bytes((byte) 2)]
		Directory.SearchEntry FindByDn(string dn, params string[] attributs);
		string AddEntry(string dn, IReadOnlyList<Directory.FormattedMessage> attributes);
		void ModifyEntry(string dn, IReadOnlyList<Directory.DiagnosticMessage> changes, bool permissive = false);
		/// <summary>Moves the entry under a new parent, with an optional new RDN.</summary>
		string MoveEntry(string dn, string newParentDn, [Bytes((byte) 2)] string nouveauRdn);
		/// <summary>Gives the entry a new RDN in the same parent.</summary>
		string RenameEntry(string dn, string newRdn);
		void DeleteEntry(string dn, bool deleteTree = false);
		/// <summary>
		/// Takes char[] so the caller can overwrite the password in memory after the call, which a
		/// string does not allow.
		/// </summary>
		void SetPassword(string dn, char[] password);
		/// <summary>Whether the entry is protected from accidental deletion.</summary>
		bool IsDaclProtected(Guid guid);
		void SetDaclProtected(Guid guid, bool isProtected);
	}
}
