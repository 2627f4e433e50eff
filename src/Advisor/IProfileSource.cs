/*
 * Declares a source of a display name, an email and per-name groups, an ownership check, and small
 * enums for access, validation and errors.
 */
using System.Collections.Generic;

using Annotations;

namespace Advisor {
	[ByteTag((byte) 1)]
	public interface IProfileSource {
		[ByteTag((byte) 2)]
		string GetDisplayName();
		IReadOnlyList<string> GetGroups(string name);
		string GetEmail();
	}
	/// <summary>
	/// Values run from 0 to 3 rather than powers of two, so Read | Write equals Execute.
	/// </summary>
	internal enum AccessFlags {
		None,
		Read,
		Write,
		Execute
	}
	[ByteTag((byte) 1)]
	public interface IOwnershipChecker {
		bool IsOwner(string name, string container, [Bytes((byte) 2)] string samProprietaire);
	}
	public enum ValidationState {
		Valid,
		Invalid
	}
	internal enum ErrorCode {
		None,
		NotFound,
		Denied,
		Timeout,
		Conflict,
		Unavailable,
		Unknown
	}
}
