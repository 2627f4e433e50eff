#nullable enable
using System;
using System.Collections.Generic;
using Access;
using Annotations;
using App.Columns;
using App.Commands;
using AsyncCommands;
using Core;
using Models;
using Reporting;
using Resources;
using Messages = Resources.Messages;

namespace Directory
{
	/// <summary>
	/// A pending submission. Author and identifier are fixed once built; everything else can be
	/// reassigned.
	/// </summary>
	public sealed class Submission
	{
		private readonly UploadSource author;

		private readonly string? identifier;

		private App.Accounts.Document? recipient;

		private SheetDefinition association;

		private App.Accounts.AccountGroup? schedule;

		private DateTimeOffset timestamp;

		private App.Accounts.Ticket? payload;

		private string? label;

		private DataBag? origin;

		public UploadSource GetAuthor()
		{
			return author;
		}

		public string? GetIdentifier()
		{
			return identifier;
		}

		public App.Accounts.Document? GetRecipient()
		{
			return recipient;
		}

		public void SetRecipient(App.Accounts.Document? value)
		{
			recipient = value;
		}

		public SheetDefinition Association
		{
			get
			{
				return association;
			}
			set
			{
				association = value;
			}
		}

		public App.Accounts.AccountGroup? GetSchedule()
		{
			return schedule;
		}

		public void SetSchedule(App.Accounts.AccountGroup? value)
		{
			schedule = value;
		}

		public DateTimeOffset GetTimestamp()
		{
			return timestamp;
		}

		public void SetTimestamp(DateTimeOffset value)
		{
			timestamp = value;
		}

		public App.Accounts.Ticket? GetPayload()
		{
			return payload;
		}

		public void SetPayload(App.Accounts.Ticket? value)
		{
			payload = value;
		}

		public string? GetLabel()
		{
			return label;
		}

		public void SetLabel(string? value)
		{
			label = value;
		}

		public DataBag? GetOrigin()
		{
			return origin;
		}

		public void SetOrigin(DataBag? value)
		{
			origin = value;
		}

		public Submission(UploadSource author, string? identifier, App.Accounts.Document? recipient, SheetDefinition association, App.Accounts.AccountGroup? schedule, DateTimeOffset timestamp, App.Accounts.Ticket? payload, string? label, DataBag? origin)
		{
			this.author = author;
			this.identifier = identifier;
			SetRecipient(recipient);
			Association = association;
			SetSchedule(schedule);
			SetTimestamp(timestamp);
			SetPayload(payload);
			SetLabel(label);
			SetOrigin(origin);
		}

		/// <summary>
		/// Author falls back to the default UploadSource when there is no section. The identifier
		/// is the payload's code, or null with no payload. Origin always starts null.
		/// </summary>
		public Submission(App.Accounts.Document? recipient, SheetDefinition association, App.Accounts.AccountGroup? schedule, DateTimeOffset timestamp, App.Accounts.Ticket? payload, string? label, Section? section)
			: this((section != null) ? (UploadSource)section.Kind() : default(UploadSource), payload?.Code(), recipient, association, schedule, timestamp, payload, label, null)
		{
		}
	}

	public sealed class FileRecord
	{
		private App.Accounts.Submission publisher;

		private readonly IReadOnlyList<Document2> items;

		private Dossier status;

		private DocumentRecord metadata;

		private readonly string? fileIdentifier;

		private readonly bool isFinal;

		public App.Accounts.Submission GetPublisher()
		{
			return publisher;
		}

		public void SetPublisher(App.Accounts.Submission value)
		{
			publisher = value;
		}

		public IReadOnlyList<Document2> GetItems()
		{
			return items;
		}

		public Dossier GetStatus()
		{
			return status;
		}

		public void SetStatus(Dossier value)
		{
			status = value;
		}

		public DocumentRecord GetMetadata()
		{
			return metadata;
		}

		public void SetMetadata(DocumentRecord value)
		{
			metadata = value;
		}

		public string? FileIdentifier
		{
			get
			{
				return fileIdentifier;
			}
		}

		public bool IsFinal()
		{
			return isFinal;
		}

		/// <summary>
		/// Items and file identifier are fixed at construction; a record is not final unless
		/// stated.
		/// </summary>
		public FileRecord(App.Accounts.Submission publisher, IReadOnlyList<Document2> items, Dossier status, DocumentRecord metadata, string? fichierId = null, bool isFinal = false)
		{
			SetPublisher(publisher);
			this.items = items;
			SetStatus(status);
			SetMetadata(metadata);
			fileIdentifier = fichierId;
			this.isFinal = isFinal;
		}
	}

	/// <summary>
	/// The token string never changes after construction; only the stopped flag (run paused or closed) can.
	/// </summary>
	public sealed class SessionToken
	{
		private readonly string token;

		private bool stopped;

		public string GetToken()
		{
			return token;
		}

		public bool IsStopped()
		{
			return stopped;
		}

		public void SetStopped(bool value)
		{
			stopped = value;
		}

		public SessionToken(string token, bool stopped)
		{
			this.token = token;
			SetStopped(stopped);
		}
	}

	public sealed class SearchCriteria
	{
		private int? pageNumber;

		private IReadOnlyList<UserEntry>? entries;

		public int? GetPageNumber()
		{
			return pageNumber;
		}

		public void SetPageNumber(int? value)
		{
			pageNumber = value;
		}

		public IReadOnlyList<UserEntry>? Entries
		{
			get
			{
				return entries;
			}
			set
			{
				entries = value;
			}
		}

		/// <summary>
		/// Clears the page number and the entries together, so no page number is left behind for a
		/// cleared result set.
		/// </summary>
		public void Reset()
		{
			SetPageNumber(null);
			Entries = null;
		}
	}

	public sealed class ParticipantSession
	{
		private InstallMode host;

		private bool open;

		private string endpoint = Messages.DefaultValue();

		private string clientId = Messages.DefaultValue();

		private int retries;

		private AppPaths profile;

		private Document? context;

		private ISessionAdapter? directory;

		private RootSettings? certificate;

		private SigningKey? keystore;

		private bool connected;

		/// <summary>
		/// Ordinal comparers make keys case-sensitive; ids differing only in case are separate
		/// entries.
		/// </summary>
		private readonly Dictionary<string, Submission> submissions = new Dictionary<string, Submission>(StringComparer.Ordinal);

		private readonly Dictionary<string, FileRecord> fileRecords = new Dictionary<string, FileRecord>(StringComparer.Ordinal);

		private SessionToken? token;

		private UserAccount environment;

		private string displayName = Messages.DefaultValue();

		private bool enabled;

		private string? language;

		private string? title;

		private Action? callback;

		/// <summary>
		/// Starting page size; SetPageSize changes it.
		/// </summary>
		private int pageSize = 2000;

		private readonly SearchCriteria criteria = new SearchCriteria();

		private bool ready;

		private bool locked;

		private LicenceError logger;

		private string? remark;

		private readonly IAttributeStore transport;

		private readonly ProgressReporter clock;

		private readonly ConfigStore notifier;

		private readonly FileSystem store;

		private readonly ServiceSet providers;

		private FileLogger policy;

		private ILicenceService serializer = LicenceClient.CreateFromEnvironment();

		private IVersionService validator = VersionClient.CreateDefault();

		private LicenceVerifier schema = LicenceVerifier.CreateDefault();

		private Func<CredentialSettings, IDirectorySession> mapper = DirectoryExporter.Connect;

		public DocumentStore? Cache { get; set; }

		public string? Remark
		{
			get
			{
				return remark;
			}
			set
			{
				remark = value;
			}
		}

		/// <summary>
		/// When no service set is given, one is built with a null directory, unlike Create, which
		/// passes its directory through.
		/// </summary>
		public ParticipantSession(InstallMode mode, string clientId, AppPaths paths, IAttributeStore attributes, ProgressReporter clock, ConfigStore random, FileSystem fileSystem, UserAccount environment, LicenceError logger, FileLogger policy, string displayName, ServiceSet? fournisseurs = null)
		{
			SetHost(mode);
			SetClientId(clientId);
			SetProfile(paths);
			transport = attributes;
			this.clock = clock;
			notifier = random;
			store = fileSystem;
			SetEnvironment(environment);
			SetLogger(logger);
			SetPolicy(policy);
			SetDisplayName(displayName);
			providers = fournisseurs ?? ServiceSet.CreateServices(clock, paths, fileSystem, attributes.Mode, attributes.IsReadOnly, null);
			// A sync writer is bound to this session only if it has no context yet, so a shared
			// writer keeps its first owner.
			if (GetProviders().Writer() is SyncService sync && sync.Context == null)
			{
				sync.Context = this;
			}
		}

		public InstallMode GetHost()
		{
			return host;
		}

		public void SetHost(InstallMode value)
		{
			host = value;
		}

		public bool IsOpen()
		{
			return open;
		}

		public void SetOpen(bool value)
		{
			open = value;
		}

		public string GetEndpoint()
		{
			return endpoint;
		}

		public void SetEndpoint(string value)
		{
			endpoint = value;
		}

		public string GetClientId()
		{
			return clientId;
		}

		public void SetClientId(string value)
		{
			clientId = value;
		}

		public int GetRetries()
		{
			return retries;
		}

		public void SetRetries(int value)
		{
			retries = value;
		}

		public AppPaths GetProfile()
		{
			return profile;
		}

		public void SetProfile(AppPaths value)
		{
			profile = value;
		}

		public Document? Context
		{
			get
			{
				return context;
			}
			set
			{
				context = value;
			}
		}

		public ISessionAdapter? Directory
		{
			get
			{
				return directory;
			}
			set
			{
				directory = value;
			}
		}

		public RootSettings? Certificate
		{
			get
			{
				return certificate;
			}
			set
			{
				certificate = value;
			}
		}

		public SigningKey? Keystore
		{
			get
			{
				return keystore;
			}
			set
			{
				keystore = value;
			}
		}

		public bool IsConnected()
		{
			return connected;
		}

		public void SetConnected(bool value)
		{
			connected = value;
		}

		public Dictionary<string, Submission> GetSubmissions()
		{
			return submissions;
		}

		public Dictionary<string, FileRecord> GetFileRecords()
		{
			return fileRecords;
		}

		public SessionToken? Token
		{
			get
			{
				return token;
			}
			set
			{
				token = value;
			}
		}

		public UserAccount GetEnvironment()
		{
			return environment;
		}

		public void SetEnvironment(UserAccount value)
		{
			environment = value;
		}

		public string GetDisplayName()
		{
			return displayName;
		}

		public void SetDisplayName(string value)
		{
			displayName = value;
		}

		public bool IsEnabled()
		{
			return enabled;
		}

		public void SetEnabled(bool value)
		{
			enabled = value;
		}

		public string? Language
		{
			get
			{
				return language;
			}
			set
			{
				language = value;
			}
		}

		public string? Title
		{
			get
			{
				return title;
			}
			set
			{
				title = value;
			}
		}

		public Action? Callback
		{
			get
			{
				return callback;
			}
			set
			{
				callback = value;
			}
		}

		public int GetPageSize()
		{
			return pageSize;
		}

		public void SetPageSize(int value)
		{
			pageSize = value;
		}

		public SearchCriteria GetCriteria()
		{
			return criteria;
		}

		public bool IsReady()
		{
			return ready;
		}

		public void SetReady(bool value)
		{
			ready = value;
		}

		public bool IsLocked()
		{
			return locked;
		}

		public void SetLocked(bool value)
		{
			locked = value;
		}

		public LicenceError GetLogger()
		{
			return logger;
		}

		public void SetLogger(LicenceError value)
		{
			logger = value;
		}

		public ILicenceService GetSerializer()
		{
			return serializer;
		}

		public void SetSerializer(ILicenceService value)
		{
			serializer = value;
		}

		public IVersionService GetValidator()
		{
			return validator;
		}

		public void SetValidator(IVersionService value)
		{
			validator = value;
		}

		public LicenceVerifier GetSchema()
		{
			return schema;
		}

		public void SetSchema(LicenceVerifier value)
		{
			schema = value;
		}

		public Func<CredentialSettings, IDirectorySession> GetMapper()
		{
			return mapper;
		}

		public void SetMapper(Func<CredentialSettings, IDirectorySession> value)
		{
			mapper = value;
		}

		public IAttributeStore GetTransport()
		{
			return transport;
		}

		public ProgressReporter GetClock()
		{
			return clock;
		}

		public ConfigStore GetNotifier()
		{
			return notifier;
		}

		public FileSystem GetStore()
		{
			return store;
		}

		public ServiceSet GetProviders()
		{
			return providers;
		}

		public FileLogger GetPolicy()
		{
			return policy;
		}

		public void SetPolicy(FileLogger value)
		{
			policy = value;
		}

		public string GetEnvironmentName()
		{
			return GetEnvironment().Group().Name;
		}

		/// <summary>
		/// Builds a session from command-line options and stored settings. The context is required;
		/// the directory may be null.
		/// </summary>
		public static ParticipantSession Create(CommandLineOptions options, AppPaths paths, ISessionAdapter? annuaire, Document? contexte, IAttributeStore attributes, LicenceError logger, ProgressReporter clock, ConfigStore random, FileSystem fileSystem, string displayName, ServiceSet? fournisseurs = null, UserAccount? environnement = null)
		{
			if (contexte == null)
			{
				throw new ServiceException(Messages.MissingContextCode(), Localizer.Translate(Messages.MissingContextMessage()), 500, null);
			}
			// Without a supplied account, a default one is built from the context with no access
			// rights.
			UserAccount account = environnement ?? new UserAccount(AccessRights.None, contexte.Contact(), contexte.IsArchived(), contexte.Revision(), false, false, null, null, null, false, null);
			FileLogger fileLogger = new FileLogger(fileSystem, paths.PluginsDirectory, clock, random);
			ServiceSet services = fournisseurs ?? ServiceSet.CreateServices(clock, paths, fileSystem, attributes.Mode, attributes.IsReadOnly, annuaire);
			// 32 fresh random bytes become the client id, so every session gets a new one.
			byte[] array = new byte[32];
			random.NextBytes(array);
			ParticipantSession session = new ParticipantSession(options.Mode(), Hashes.ToBase64Url(array), paths, attributes, clock, random, fileSystem, account, logger, fileLogger, displayName, services);
			// Force both opens the session and selects the forced endpoint; without it, openness
			// comes from the context.
			session.SetOpen(options.Force() || contexte.IsOpen());
			session.SetEndpoint(options.Force() ? Messages.ForcedEndpoint() : Messages.DefaultValue());
			session.Remark = options.Tag();
			session.Context = contexte;
			session.Directory = annuaire;
			session.SetEnabled(options.Recursive());
			session.SetRetries(options.Depth());
			// Either loader throws ServiceException on an unreadable file, which aborts creation.
			// A missing file only leaves the property null.
			session.Certificate = LoadCertificate(fileSystem, paths.LogFile);
			session.Keystore = LoadKeystore(fileSystem, paths.CacheDirectory);
			session.Cache = new DocumentStore(fileSystem, paths.TempDirectory, clock);
			// The lambda reads the logger when it runs, not when it is assigned, so a later
			// SetLogger is seen by the context.
			contexte.Resolver = () => session.GetLogger().ToNotice();
			// Removing expired files is best effort. Any failure is swallowed so startup still
			// returns a session.
			try
			{
				session.PurgeExpired(clock);
			}
			catch (Exception)
			{
			}
			return session;
		}

		/// <summary>
		/// Upgrades a settings file in place: parse, fill missing defaults, validate, then rewrite.
		/// It returns false, leaving the file untouched, when the path is empty or absent, the JSON
		/// or settings fail to parse, or no defaults can be filled. Write errors are not caught.
		/// </summary>
		public static bool TryStoreCertificate(FileSystem fileSystem, string path)
		{
			if (string.IsNullOrEmpty(path) || !fileSystem.FileExists(path))
			{
				return false;
			}
			DataBag bag;
			try
			{
				bag = Json.ParseObject(fileSystem.ReadAllText(path));
			}
			catch (Exception ex) when (ex is ServiceException || ex is FormatException || ex is InvalidCastException)
			{
				return false;
			}
			// Defaults are filled before FromBag so that files lacking newer fields can still be
			// read.
			if (!StudentDefaults.FillMissingDefaults(bag))
			{
				return false;
			}
			RootSettings settings;
			try
			{
				settings = RootSettings.FromBag(bag);
			}
			catch (Exception ex2) when (ex2 is ServiceException || ex2 is FormatException || ex2 is InvalidCastException)
			{
				return false;
			}
			fileSystem.WriteAllText(path, Json.Serialize(settings, false), false);
			return true;
		}

		/// <summary>
		/// A missing file is not an error and yields null. A file that exists but cannot be parsed
		/// is reported with its path.
		/// </summary>
		public static RootSettings? LoadCertificate(FileSystem fileSystem, string path)
		{
			if (string.IsNullOrEmpty(path) || !fileSystem.FileExists(path))
			{
				return null;
			}
			try
			{
				return RootSettings.FromBag(Json.ParseObject(fileSystem.ReadAllText(path)));
			}
			catch (Exception ex) when (ex is ServiceException || ex is FormatException || ex is InvalidCastException)
			{
				throw new ServiceException(Messages.CertificateErrorCode(), Localizer.Format(Messages.CertificateErrorMessage(), new object[] { path }), 500, null);
			}
		}

		/// <summary>
		/// Same contract as LoadCertificate, for the signing key.
		/// </summary>
		public static SigningKey? LoadKeystore(FileSystem fileSystem, string path)
		{
			if (string.IsNullOrEmpty(path) || !fileSystem.FileExists(path))
			{
				return null;
			}
			try
			{
				return SigningKey.FromStore(fileSystem, path);
			}
			catch (Exception ex) when (ex is ServiceException || ex is FormatException)
			{
				throw new ServiceException(Messages.KeystoreErrorCode(), Localizer.Format(Messages.KeystoreErrorMessage(), new object[] { path }), 500, null);
			}
		}

		public bool IsTokenActive()
		{
			if (Token != null)
			{
				return !Token.IsStopped();
			}
			return false;
		}

		/// <summary>
		/// Drops every submission whose timestamp is at or before now, and every file record whose
		/// publisher was last updated at or before now. Equality counts as expired, so an entry
		/// stamped with exactly the current instant goes.
		/// </summary>
		public void PurgeExpired(ProgressReporter reporter)
		{
			DateTimeOffset now = reporter.CurrentTime();
			// Keys are gathered first and removed afterwards because removing from a Dictionary
			// while enumerating it throws InvalidOperationException.
			List<string> list = new List<string>();
			foreach (KeyValuePair<string, Submission> item in GetSubmissions())
			{
				if (item.Value.GetTimestamp() <= now)
				{
					list.Add(item.Key);
				}
			}
			foreach (string item2 in list)
			{
				GetSubmissions().Remove(item2);
			}
			List<string> list2 = new List<string>();
			foreach (KeyValuePair<string, FileRecord> item3 in GetFileRecords())
			{
				// The file record keyed by the current token's string survives even when stale.
				// With no token, no record is spared.
				if (item3.Value.GetPublisher().UpdatedAt() <= now && (Token == null || !string.Equals(Token.GetToken(), item3.Key, StringComparison.Ordinal)))
				{
					list2.Add(item3.Key);
				}
			}
			foreach (string item4 in list2)
			{
				GetFileRecords().Remove(item4);
			}
		}

		/// <summary>
		/// Takes ownership of the new signer and disposes the old one, unless both are the same
		/// instance; disposing that would leave the session holding a dead key. Passing null
		/// disposes the current key and clears it.
		/// </summary>
		public void ReplaceSigner(SigningKey? signer)
		{
			if (Keystore != null && !ReferenceEquals(Keystore, signer))
			{
				Keystore.Dispose();
			}
			Keystore = signer;
		}
	}
}
