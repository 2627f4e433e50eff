using Access;

namespace Core
{
    /// <summary>The home-folder service the handlers call: ownership of a folder, a folder from a template.</summary>
    public interface RuntimeSource
    {
        /// <summary>Gives the account the rights on its home folder.</summary>
        InstallResult GrantOwner(string path, string sid, string domain);

        /// <summary>Creates the home folder as a copy of a template folder.</summary>
        RenameResult CreateFromTemplate(string path, string template);
    }

    public sealed class InstallResult
    {
        private readonly ResultStatus status;
        private readonly string reason;
        private readonly string detail;
        private readonly string location;

        public InstallResult(ResultStatus status, string reason, string detail, string location)
        {
            this.status = status;
            this.reason = reason;
            this.detail = detail;
            this.location = location;
        }

        public ResultStatus Status() => status;

        /// <summary>The error code of a failure.</summary>
        public string Reason() => reason;

        public string Detail() => detail;

        public string Location() => location;
    }

    public sealed class RenameResult
    {
        private readonly ResultStatus status;
        private readonly string reason;
        private readonly string detail;
        private readonly string newName;

        public RenameResult(ResultStatus status, string reason, string detail, string newName)
        {
            this.status = status;
            this.reason = reason;
            this.detail = detail;
            this.newName = newName;
        }

        public ResultStatus Status() => status;

        /// <summary>The error code of a failure.</summary>
        public string Reason() => reason;

        public string Detail() => detail;

        public string NewName() => newName;
    }
}

namespace Reporting2
{
    using System.IO;
    using Access;
    using Core;

    /// <summary>
    /// Does the home-folder work on the file system: in CurrentUser mode the rights go through the
    /// folder's ACL (IResoluteurGroupes); in AllUsers mode (the sandbox) no rights are written.
    /// </summary>
    public sealed class FileInstaller
    {
        private readonly FileSystem fileSystem;
        private readonly IResoluteurGroupes manifestStore;
        private readonly ProgressReporter clock;
        private readonly InstallMode mode;
        private readonly bool allowOverwrite;

        public FileInstaller(FileSystem fileSystem, IResoluteurGroupes manifestStore, ProgressReporter clock, InstallMode mode, bool allowOverwrite)
        {
            this.fileSystem = fileSystem;
            this.manifestStore = manifestStore;
            this.clock = clock;
            this.mode = mode;
            this.allowOverwrite = allowOverwrite;
        }

        public InstallResult Install(string path, string sid, string domain)
        {
            if (!fileSystem.DirectoryExists(path))
                return new InstallResult(ResultStatus.Failed, Resources.Messages.NotFoundCode(), path, null);
            if (mode == InstallMode.CurrentUser)
                manifestStore.GrantAccess(path, sid, CopyOptions.Full);
            return new InstallResult(ResultStatus.A, null, path, null);
        }

        public RenameResult Rename(string path, string template)
        {
            if (!fileSystem.DirectoryExists(template))
                return new RenameResult(ResultStatus.Failed, Resources.Messages.NotFoundCode(), template, null);
            if (fileSystem.DirectoryExists(path) && !allowOverwrite)
                return new RenameResult(ResultStatus.Failed, Resources.Messages.AlreadyExistsCode(), path, null);
            CopyTree(template, path);
            return new RenameResult(ResultStatus.A, null, path, null);
        }

        private void CopyTree(string source, string target)
        {
            fileSystem.CreateDirectory(target);
            foreach (string file in fileSystem.GetFiles(source, "*"))
            {
                using (MemoryStream content = new MemoryStream(fileSystem.ReadAllBytes(file)))
                    fileSystem.WriteStream(Path.Combine(target, Path.GetFileName(file)), content);
            }
            foreach (string directory in fileSystem.GetDirectories(source))
                CopyTree(directory, Path.Combine(target, Path.GetFileName(directory)));
        }
    }

    /// <summary>The home-folder service of the sandbox: folders only under its root, no rights written.</summary>
    public sealed class SandboxedFolder : RuntimeSource
    {
        private readonly string root;
        private readonly FileInstaller installer;

        public SandboxedFolder(string root, FileSystem fileSystem, ProgressReporter clock)
        {
            this.root = Path.GetFullPath(root);
            installer = new FileInstaller(fileSystem, null, clock, InstallMode.AllUsers, true);
        }

        private bool IsInside(string path) => Path.GetFullPath(path).StartsWith(root + Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase);

        public InstallResult GrantOwner(string path, string sid, string domain)
        {
            if (!IsInside(path))
                return new InstallResult(ResultStatus.Failed, Resources.Messages.OutOfScopeCode(), path, null);
            return installer.Install(path, sid, domain);
        }

        public RenameResult CreateFromTemplate(string path, string template)
        {
            if (!IsInside(path) || !IsInside(template))
                return new RenameResult(ResultStatus.Failed, Resources.Messages.OutOfScopeCode(), path, null);
            return installer.Rename(path, template);
        }
    }
}
