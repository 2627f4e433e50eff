using System;
using System.Collections.Generic;
using System.IO;
using Access;
using Directory;
using Messages = Resources.Messages;

namespace App.Commands
{
    /// <summary>
    /// The texts of the start checks (tool folder, data folder) and of the window's host. A
    /// message about the tool folder carries the correction command as its argument.
    /// </summary>
    public static class LogMessages
    {
        /// <summary>Why the program stops when the session is not interactive.</summary>
        public static string GetFinalText() => Localizer.Translate(Messages.LogNonInteractiveStart());

        /// <summary>Why Windows is asked to wait before ending the session.</summary>
        public static string GetTitleText() => Localizer.Translate(Messages.LogShutdownBlockReason());

        /// <summary>The correction command of the tool folder: the program in that folder with the correction switch and the SID.</summary>
        private static string CorrectionCommand(string folder, string sid) => "\"" + Path.Combine(folder, Messages.aGu()) + "\" " + Messages.agB() + sid;

        public static ScriptCommand BuildKindMessage(string folder, TypeSupport kind)
        {
            return new ScriptCommand(Localizer.Format(Messages.LogToolFolderKind(), folder, EnumLabels.GetLabel(kind)), null);
        }

        public static ScriptCommand BuildStateMessage(string folder, TypeSupport kind, InstallMode mode)
        {
            return new ScriptCommand(Localizer.Format(Messages.LogFolderKind(), folder, EnumLabels.GetLabel(kind), EnumLabels.GetLabel(mode)), null);
        }

        public static ScriptCommand BuildOwnerMessage(string folder, string sid, bool isToolFolder, string owner)
        {
            return new ScriptCommand(Localizer.Format(isToolFolder ? Messages.LogToolFolderOwner() : Messages.LogFolderOwner(), folder, owner), isToolFolder ? CorrectionCommand(folder, sid) : null);
        }

        /// <summary>The hint gX() is the tool folder's, gx() the data folder's.</summary>
        public static ScriptCommand BuildListMessage(string folder, IReadOnlyList<DirectoryEntry> entries, string sid, string hint)
        {
            bool isToolFolder = hint == Messages.gX();
            return new ScriptCommand(Localizer.Format(Messages.LogFolderEntries(), folder, ListEntries(entries), Localizer.Translate(hint)), isToolFolder ? CorrectionCommand(folder, sid) : null);
        }

        public static ScriptCommand BuildDetailedMessage(string folder, IReadOnlyList<DirectoryEntry> entries, string sid)
        {
            return new ScriptCommand(Localizer.Format(Messages.LogToolFolderEntries(), folder, ListEntries(entries)), CorrectionCommand(folder, sid));
        }

        public static string BuildSummaryMessage(string folder, IReadOnlyList<DirectoryEntry> entries)
        {
            return Localizer.Format(Messages.LogToolFolderSummary(), folder, entries.Count);
        }

        public static ScriptCommand BuildPairMessage(string folder, string owner)
        {
            return new ScriptCommand(Localizer.Format(Messages.LogFolderNotShared(), folder, owner), null);
        }

        public static ScriptCommand BuildNamedMessage(string folder, string dataFolder)
        {
            return new ScriptCommand(Localizer.Format(Messages.LogFolderNotWritable(), folder, dataFolder), null);
        }

        public static ScriptCommand BuildTrimmedMessage(string folder, string systemMessage, string sid)
        {
            return new ScriptCommand(Localizer.Format(Messages.LogFolderSecureFailed(), folder, systemMessage, sid), null);
        }

        private static string ListEntries(IReadOnlyList<DirectoryEntry> entries)
        {
            List<string> lines = new List<string>();
            foreach (DirectoryEntry entry in entries)
                lines.Add(Localizer.Format(Messages.LogFolderEntry(), entry.Code, entry.Label));
            return string.Join(Environment.NewLine, lines);
        }
    }
}
