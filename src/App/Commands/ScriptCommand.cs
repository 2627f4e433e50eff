namespace App.Commands
{
    /// <summary>A message for the user, with the command line that puts the problem right, if any.</summary>
    public sealed class ScriptCommand
    {
        private readonly string text;

        public ScriptCommand(string text, string argument)
        {
            this.text = text;
            Argument = argument;
        }

        public string GetText() => text;

        /// <summary>The command the user can copy or run; null when there is none.</summary>
        public string Argument { get; }
    }
}
