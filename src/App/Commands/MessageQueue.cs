using System.Collections.Generic;
using Access;

namespace App.Commands
{
    /// <summary>
    /// What the engine's thread hands to the window's thread: messages to show, and the command
    /// that tells why the start is impossible. Thread-safe.
    /// </summary>
    public sealed class MessageQueue
    {
        private readonly object gate = new object();
        private readonly Queue<(string, MessageKind)> messages = new Queue<(string, MessageKind)>();
        private readonly Queue<ScriptCommand> commands = new Queue<ScriptCommand>();

        public void Enqueue(string text, MessageKind severity)
        {
            lock (gate)
                messages.Enqueue((text, severity));
        }

        /// <summary>Takes every queued message, oldest first.</summary>
        public IReadOnlyList<(string, MessageKind)> DequeueAll()
        {
            lock (gate)
            {
                List<(string, MessageKind)> all = new List<(string, MessageKind)>(messages);
                messages.Clear();
                return all;
            }
        }

        public void EnqueueCommand(ScriptCommand command)
        {
            lock (gate)
                commands.Enqueue(command);
        }

        public bool TryDequeueCommand(out ScriptCommand command)
        {
            lock (gate)
                return commands.TryDequeue(out command);
        }
    }
}
