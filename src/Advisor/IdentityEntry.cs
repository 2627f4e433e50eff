/*
 * Mutable record of an optional GroupRole plus label and code strings.
 */
using Access;

namespace Advisor
{
	internal sealed class IdentityEntry
	{
		public GroupRole? Kind;

		public string Label = Resources.Messages.a();

		public string Code = Resources.Messages.a();
	}
}
