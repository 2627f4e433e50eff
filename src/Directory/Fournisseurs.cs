/*
 * Wires the program's services and defines two supporting types. CreateServices builds one shared
 * FicheStore and an optional SessionManager from the given progress reporter, paths, file system
 * and password protector. It then passes seven concrete AsyncCommands objects to ServiceSet, which
 * keeps them for reading through accessors. UserEntry is an immutable user record that writes
 * itself as one JSON object. Labels returns localized interface texts by translating a resource
 * key on each call.
 */
using System;
namespace Directory
{
/// <summary>
/// Holds one implementation of each of seven service interfaces, each set once in the constructor.
/// </summary>
public sealed class ServiceSet
{
	private readonly IPersonLookup source;

	private readonly IStudentDirectory target;

	private readonly IReportBuilder mapper;

	private readonly IPlanLoader resolver;

	private readonly IRecordSource writer;

	private readonly IDirectoryGateway reporter;

	private readonly IPlanAdapter finalizer;

	public IPersonLookup Source()
	{
		return this.source;
	}

	public IStudentDirectory Target()
	{
		return this.target;
	}

	public IReportBuilder Mapper()
	{
		return this.mapper;
	}

	public IPlanLoader Resolver()
	{
		return this.resolver;
	}

	public IRecordSource Writer()
	{
		return this.writer;
	}

	public IDirectoryGateway Reporter()
	{
		return this.reporter;
	}

	public IPlanAdapter Finalizer()
	{
		return this.finalizer;
	}

	public ServiceSet(IPersonLookup source, IStudentDirectory target, IReportBuilder mapper, IPlanLoader resolver, IRecordSource writer, IDirectoryGateway reporter, IPlanAdapter finalizer)
	{
		this.source = source;
		this.target = target;
		this.mapper = mapper;
		this.resolver = resolver;
		this.writer = writer;
		this.reporter = reporter;
		this.finalizer = finalizer;
	}

	public static ServiceSet CreateServices(global::Core.ProgressReporter progress, global::Core.AppPaths paths, global::Core.FileSystem fileSystem, global::Access.IPasswordProtector access, bool protectDossiers, global::Core.ISessionAdapter annuaire)
	{
		// One FicheStore is shared by SessionManager and DirectoryGateway, so both work on the
		// same instance. It must be built before the session manager that receives it.
		global::App.Columns.FicheStore ficheStore = new global::App.Columns.FicheStore(paths, fileSystem, access, progress, protectDossiers, null);
		// Without a session adapter no SessionManager is made, and SyncService receives null in
		// its place.
		global::App.Columns.SessionManager sessionManager = (annuaire == null) ? null : new global::App.Columns.SessionManager(annuaire, paths, fileSystem, progress, ficheStore, access, null);
		// The arguments bind by position: ChangeGateway to source, PrincipalResolver to target,
		// AdjustmentFacade to mapper, PlanLoader to resolver, SyncService to writer,
		// DirectoryGateway to reporter and PlanAdapter to finalizer.
		return new ServiceSet(new global::AsyncCommands.ChangeGateway(progress), new global::AsyncCommands.PrincipalResolver(progress), new global::AsyncCommands.AdjustmentFacade(progress), new global::AsyncCommands.PlanLoader(), new global::AsyncCommands.SyncService(sessionManager, paths, fileSystem, progress), new global::AsyncCommands.DirectoryGateway(ficheStore, paths, fileSystem, access), new global::AsyncCommands.PlanAdapter());
	}
}
}
namespace AsyncCommands
{
	/// <summary>
	/// An immutable user record. The two password flags are nullable, so each can be true, false or
	/// have no value.
	/// </summary>
	public sealed class UserEntry : global::Core.Serializable2
	{
		private readonly string firstName;

		private readonly string lastName;

		private readonly bool isEnabled;

		private readonly System.Nullable<bool> mustChangePassword;

		private readonly System.Nullable<bool> passwordNeverExpires;

		private readonly int maxAgeDays;

		private readonly int minAgeDays;

		private readonly int warningDays;

		private readonly System.Collections.Generic.IReadOnlyList<global::Reporting.NamedValue> groups;

		public string FirstName()
		{
			return this.firstName;
		}

		public string LastName()
		{
			return this.lastName;
		}

		public bool IsEnabled()
		{
			return this.isEnabled;
		}

		public System.Nullable<bool> MustChangePassword()
		{
			return this.mustChangePassword;
		}

		public System.Nullable<bool> PasswordNeverExpires()
		{
			return this.passwordNeverExpires;
		}

		public int MaxAgeDays()
		{
			return this.maxAgeDays;
		}

		public int MinAgeDays()
		{
			return this.minAgeDays;
		}

		public int WarningDays()
		{
			return this.warningDays;
		}

		public System.Collections.Generic.IReadOnlyList<global::Reporting.NamedValue> Groups()
		{
			return this.groups;
		}

		public UserEntry(string firstName, string lastName, bool isEnabled, System.Nullable<bool> mustChangePassword, System.Nullable<bool> passwordNeverExpires, int maxAgeDays, int minAgeDays, int warningDays, System.Collections.Generic.IReadOnlyList<global::Reporting.NamedValue> groups)
		{
			this.firstName = firstName;
			this.lastName = lastName;
			this.isEnabled = isEnabled;
			this.mustChangePassword = mustChangePassword;
			this.passwordNeverExpires = passwordNeverExpires;
			this.maxAgeDays = maxAgeDays;
			this.minAgeDays = minAgeDays;
			this.warningDays = warningDays;
			this.groups = groups;
		}

		/// <summary>
		/// Fields are written in a fixed order inside one object. EndContainer closes the object
		/// opened by BeginObject, and the nullable flags go to the writer as nullable values.
		/// </summary>
		public void Write(global::Core.JsonWriter writer, bool detailed)
		{
			writer.BeginObject();
			writer.WriteName(global::Resources.Messages.Im()).WriteString(this.FirstName());
			writer.WriteName(global::Resources.Messages.PL()).WriteString(this.LastName());
			writer.WriteName(global::Resources.Messages.Pl()).Write(this.IsEnabled());
			writer.WriteName(global::Resources.Messages.MustChangePasswordKey()).Write(this.MustChangePassword());
			writer.WriteName(global::Resources.Messages.PasswordNeverExpiresKey()).Write(this.PasswordNeverExpires());
			writer.WriteName(global::Resources.Messages.MaxAgeDaysKey()).Write(this.MaxAgeDays());
			writer.WriteName(global::Resources.Messages.MinAgeDaysKey()).Write(this.MinAgeDays());
			writer.WriteName(global::Resources.Messages.WarningDaysKey()).Write(this.WarningDays());
			writer.EndContainer();
		}
	}
}
namespace Directory
{
/// <summary>
/// Each accessor translates its resource key through the localizer on every call, and no result is
/// cached in this class.
/// </summary>
public static class Labels
{
	public static string Title()
	{
		return global::App.Commands.Localizer.Translate(global::Resources.Messages.TitleKey());
	}

	public static string Subtitle()
	{
		return global::App.Commands.Localizer.Translate(global::Resources.Messages.SubtitleKey());
	}

	public static string Heading()
	{
		return global::App.Commands.Localizer.Translate(global::Resources.Messages.HeadingKey());
	}

	public static string Caption()
	{
		return global::App.Commands.Localizer.Translate(global::Resources.Messages.CaptionKey());
	}

	public static string Prompt()
	{
		return global::App.Commands.Localizer.Translate(global::Resources.Messages.PromptKey());
	}

	public static string Hint()
	{
		return global::App.Commands.Localizer.Translate(global::Resources.Messages.HintKey());
	}

	public static string Warning()
	{
		return global::App.Commands.Localizer.Translate(global::Resources.Messages.WarningKey());
	}

	public static string Summary()
	{
		return global::App.Commands.Localizer.Translate(global::Resources.Messages.SummaryKey());
	}

	public static string Details()
	{
		return global::App.Commands.Localizer.Translate(global::Resources.Messages.DetailsKey());
	}

	public static string Footer()
	{
		return global::App.Commands.Localizer.Translate(global::Resources.Messages.FooterKey());
	}

	public static string ConfirmText()
	{
		return global::App.Commands.Localizer.Translate(global::Resources.Messages.ConfirmTextKey());
	}

	public static string CancelText()
	{
		return global::App.Commands.Localizer.Translate(global::Resources.Messages.CancelTextKey());
	}

	public static string ErrorText()
	{
		return global::App.Commands.Localizer.Translate(global::Resources.Messages.ErrorTextKey());
	}

	public static string SuccessText()
	{
		return global::App.Commands.Localizer.Translate(global::Resources.Messages.SuccessTextKey());
	}

	public static string HelpText()
	{
		return global::App.Commands.Localizer.Translate(global::Resources.Messages.HelpTextKey());
	}
}
}
