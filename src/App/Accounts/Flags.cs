/*
 * Immutable pair of enabled and visible flags, read from and written to a JSON object with two
 * boolean keys.
 */
using Core;
using Resources;
using Messages = Resources.Messages;

namespace App.Accounts
{
	/// <summary>
	/// Donnée vérifiée d'une demande d'assistance.
	/// </summary>
	public sealed class Flags : Serializable2
	{
		public static Flags FromReader(FieldReader reader)
		{
			return new Flags(reader.GetBool(Messages.Er()), reader.GetBool(Messages.EQ()));
		}

		public bool IsEnabled()
		{
			return this.isEnabled;
		}

		public bool IsVisible()
		{
			return this.isVisible;
		}

		public Flags(bool isEnabled, bool isVisible)
		{
			this.isEnabled = isEnabled;
			this.isVisible = isVisible;
		}

		public void Write(JsonWriter writer, bool full)
		{
			writer.BeginObject();
			writer.WriteName(Messages.Er()).Write(this.IsEnabled());
			writer.WriteName(Messages.EQ()).Write(this.IsVisible());
			writer.EndContainer();
		}

		/// <summary>
		/// Shared default instance that is disabled but visible. It can be shared because both
		/// fields are readonly and the type has no setters.
		/// </summary>
		public static readonly Flags Default = new Flags(false, true);

		private readonly bool isEnabled;

		private readonly bool isVisible;
	}
}
