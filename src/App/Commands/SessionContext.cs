using System;
using Access;
using Core;
using Directory;
using Models;
using Reporting2;

namespace App.Commands
{
    /// <summary>
    /// The engine's host: what SetupRunner and DossierChecker ask of the machine (folders, rights,
    /// identity, the instance lock) and the way back to the window (the message queue). The
    /// Windows-only work (ACLs, identity, window messages) runs on Windows; elsewhere the host is
    /// not an installed one and that work is skipped.
    /// </summary>
    public sealed class SessionContext : IAttributeStore
    {
        private readonly string baseDirectory;
        private readonly string exePath;
        private readonly ContextOptions options;
        private readonly MessageQueue queue;
        private readonly ContextDefaults defaults;
        private readonly FileSystem fileSystem;

        public SessionContext(string baseDirectory, string exePath, ContextOptions options, MessageQueue queue, ContextDefaults defaults, FileSystem fileSystem = null, IResoluteurGroupes manifestStore = null)
        {
            this.baseDirectory = baseDirectory;
            this.exePath = exePath;
            this.options = options;
            this.queue = queue;
            this.defaults = defaults;
            this.fileSystem = fileSystem ?? new FileStore();
            Settings = manifestStore ?? new DirectoryAccess();
            ToolDirectory = baseDirectory;
        }

        /// <summary>True for the installed program on Windows, whose folders and rights are checked.</summary>
        public bool IsReadOnly => PlatformInfo.IsWindows();

        /// <summary>The tool folder, where the settings, the licence and the configuration are looked for: ToolDirectory.</summary>
        public string Label => ToolDirectory;

        public string ToolDirectory { get; set; }

        public string ReadValue(string name) => options.ReadVariable(name);

        public TypeSupport ResolveKind(string name) => DriveClassifier.GetDriveKind(name);

        public DirectoryListing CreateEntry(string name, string container, bool flag) => OpenListing(name, container, flag);

        /// <summary>The accounts that hold rights on a folder, checked against the operator.</summary>
        public DirectoryListing OpenListing(string path, string sid, bool withFiles)
        {
            return PlatformInfo.IsWindows() ? AclHelper.CollectAccessReport(path, sid, withFiles, exePath) : DirectoryListing.CreateDefault();
        }

        public void Assign(string name, string value)
        {
            if (PlatformInfo.IsWindows())
                AclHelper.CreateSecureDirectory(name, value);
        }

        public void Update(string name, string value)
        {
            if (PlatformInfo.IsWindows())
                AclHelper.TrySecureDirectory(name, value);
        }

        public void Merge(string name, string value)
        {
            if (PlatformInfo.IsWindows())
                AclHelper.TrySecureFile(name, value);
        }

        /// <summary>The identity the run acts under: the simulated directory's operator, or the user.</summary>
        public ContactInfo Simulate(InstallMode mode, Reporting.Client simule) => simule != null ? Reporting.ResultMapper.ToResult(simule) : GetContact();

        public ContactInfo GetContact() => PlatformInfo.IsWindows() ? CurrentIdentity.GetCurrentSession() : CurrentIdentity.CreateDomainSession(defaults.Contact);

        public IInstanceGuard FindByName(string name, AppPaths paths) => SingleInstanceGuard.Acquire(name, paths);

        public ITokenProvider Tokens { get; } = new AsyncCommands.DefaultLicenceProvider();

        public IPasswordProtector Mode { get; } = new CharArrayConverter();

        public IResoluteurGroupes Settings { get; }

        /// <summary>No host setting is known to switch an option on.</summary>
        public ValidationResult Snapshot() => new ValidationResult(false, null);

        public void Remove(string name)
        {
            if (fileSystem.FileExists(name))
                fileSystem.DeleteFile(name);
        }

        public void SetValue(string name, MessageKind value) => queue.Enqueue(name, value);

        /// <summary>The start is impossible: the reason, and the command that puts it right.</summary>
        public void Execute(string name, string commande) => queue.EnqueueCommand(new ScriptCommand(name, commande));

        /// <summary>Asks the instance already running (its process id) to show its window.</summary>
        public void Reset(int value)
        {
            if (PlatformInfo.IsWindows())
                ComptesAD.App.Natif.PostMessage(new IntPtr(0xFFFF), ComptesAD.App.Natif.RegisterWindowMessage("ComptesAD-Montrer"), new IntPtr(value), IntPtr.Zero);
        }
    }

    /// <summary>How the host reads its environment.</summary>
    public sealed class ContextOptions
    {
        public Func<string, string> ReadVariable { get; set; } = Environment.GetEnvironmentVariable;
    }

    /// <summary>The identity the host starts from when Windows gives none.</summary>
    public sealed class ContextDefaults
    {
        public ContactInfo Contact { get; set; } = new ContactInfo(Resources.Messages.a(), Resources.Messages.a(), false, false, false, false);
    }
}
