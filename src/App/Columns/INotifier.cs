/*
 * Contract for sending text with an integer, broadcasting char arrays, and flushing.
 */
using Annotations;

namespace App.Columns {
	[ByteTag((byte) 1)]
	public interface INotifier {
		void Notify(FormatSpec spec, string message, int value);
		void NotifyUser(string message, int value);
		void Broadcast(FicheLabels labels, char[] text);
		void Flush();
	}
}
