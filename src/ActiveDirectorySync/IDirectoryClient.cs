using System;
using System.Collections.Generic;

using Annotations;

namespace ActiveDirectorySync {
	/// <summary>
	/// Extends IDisposable, so each client must be disposed once its work is done.
	/// </summary>
	[ByteTag((byte) 1)]
	public interface IDirectoryClient : Core.c, IDisposable {
		Directory.DirectoryServerInfo OpenSession();
		IReadOnlyList<Directory.SearchEntry> Search(Reporting.ChannelRequest request);
		[return: Bytes((byte) 2)]
		Directory.SearchEntry FindByGuid(Guid guid, params string[] attributs);
		[return: Bytes((byte) 2)]
		Directory.SearchEntry FindByName(string name, params string[] attributs);
		string CreateObject(string dn, IReadOnlyList<Directory.FormattedMessage> attributes);
		void UpdateAttributes(string dn, IReadOnlyList<Directory.DiagnosticMessage> changes, bool flag = false);
		string Rename(string dn, string name, [Bytes((byte) 2)] string nouveauRdn);
		string Move(string dn, string container);
		void Delete(string dn, bool recursive = false);
		/// <summary>
		/// Takes char[] so the caller can overwrite the password in memory after the call, which a
		/// string does not allow.
		/// </summary>
		void SetPassword(string dn, char[] password);
		bool Exists(Guid guid);
		void Restore(Guid guid, bool flag);
	}
}
