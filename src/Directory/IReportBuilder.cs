/*
 * Declares directory-side contracts that pass one another's results along. In IReportBuilder,
 * BuildReport yields a Catalog that BuildAdjustedReport takes. The Submission returned by
 * BuildAdjustedReport, BuildReportForName or BuildFromSnapshot is what ListEntries,
 * SubmitSelection and IRecordSource.OpenRecord take. IAttributeStore exposes an ITokenProvider and
 * returns an IInstanceGuard from FindByName. IPersonLookup threads a document through role,
 * authorization and history. The remaining interfaces cover records, student mapping, the plan
 * tree, schedule counts and password estimates.
 */
using System.Collections.Generic;

using Annotations;

namespace Directory {
	[ByteTag((byte) 1)]
	public interface IReportBuilder {
		/// <summary>
		/// The Catalog returned here is the type BuildAdjustedReport takes as its second argument.
		/// </summary>
		App.Accounts.Catalog BuildReport(IReadOnlyList<Models.Document2> documents, Models.Dossier dossier, Models.RootSettings settings, bool flag);
		App.Accounts.Submission BuildAdjustedReport(IReadOnlyList<Models.Document2> documents, App.Accounts.Catalog catalog, Models.Dossier dossier, Models.RootSettings settings, Access.PlanMode access, [Bytes((byte) 2)] Models.RuleProfile ajustements, Models.DocumentRecord record);
		App.Accounts.Submission BuildReportForName(string name, Models.Dossier dossier, Models.RootSettings settings, Models.DocumentRecord record);
		/// <summary>
		/// Takes a Submission and returns one, so its result can be passed back in or on to
		/// ListEntries or SubmitSelection.
		/// </summary>
		App.Accounts.Submission BuildFromSnapshot(App.Accounts.Submission submission, Models.RuleProfile profile, IReadOnlyList<Models.Document2> documents, Models.Dossier dossier, Models.RootSettings settings, Models.DocumentRecord record);
		IReadOnlyList<Models.ValidationMessage> ListEntries(App.Accounts.Submission submission, [Bytes((byte) 2)] Models.Dossier instantane, App.Accounts.Ticket ticket, Models.RootSettings settings, Models.UserAccount account);
		ActiveDirectorySync.ConstraintList SubmitSelection(App.Accounts.Submission submission, [Bytes((byte) 2)] string saisie, [Bytes((byte) 2)] string saisieSuppression, bool flag);
		IReadOnlyList<ActiveDirectorySync.AdjustmentEntry> CompareSets(IReadOnlyList<App.Accounts.Dossier> left, IReadOnlyList<App.Accounts.Dossier> right);
	}
	[ByteTag((byte) 1)]
	public interface ITokenProvider {
		[ByteTag((byte) 2)]
		NamePair GetToken();
		/// <summary>
		/// Returns a CheckResult, while IsValid and Revoke work on a token string.
		/// </summary>
		CheckResult CreateToken(string name, string value);
		bool IsValid(string token);
		void Revoke(string token);
	}
	[ByteTag((byte) 1)]
	public interface IAttributeStore {
		bool IsReadOnly { get; }
		string Label { get; }
		[return: Bytes((byte) 2)]
		string ReadValue(string name);
		Access.TypeSupport ResolveKind(string name);
		DirectoryListing CreateEntry(string name, string container, bool flag);
		void Assign(string name, string value);
		void Update(string name, string value);
		void Merge(string name, string value);
		Models.ContactInfo Simulate(Access.InstallMode mode, [Bytes((byte) 2)] Reporting.Client simule);
		/// <summary>
		/// The returned guard is IDisposable, so the caller that obtains it owns it and disposes it
		/// when done.
		/// </summary>
		IInstanceGuard FindByName(string name, Core.AppPaths paths);
		/// <summary>
		/// These three properties hand out the store's token provider, password protector and group
		/// resolver, each typed by interface, so the properties' names do not match their types.
		/// </summary>
		ITokenProvider Tokens { get; }
		Access.IPasswordProtector Mode { get; }
		Core.IResoluteurGroupes Settings { get; }
		ValidationResult Snapshot();
		void Remove(string name);
		void SetValue(string name, Access.MessageKind value);
		void Execute(string name, [Bytes((byte) 2)] string commande);
		void Reset(int value);
	}
	[ByteTag((byte) 1)]
	public interface IRecordSource {
		/// <summary>
		/// Takes a Submission of the kind IReportBuilder returns.
		/// </summary>
		Core.UserProfile OpenRecord(App.Accounts.Submission submission, Models.Document document, Models.RootSettings settings, bool flag);
		Reporting2.PauseSnapshot GetItem(string name, int index);
		void Delete(string name);
		Reporting2.IntPairSection Query(string name, bool flag);
		/// <summary>Closes the active run's files; its lease stays.</summary>
		void Flush();
		Reporting2.FlagCountSection Fetch(string name);
		/// <summary>
		/// Returns the same Core.DataBag type that IStudentDirectory.MapStudentAccount takes three
		/// of and returns.
		/// </summary>
		Core.DataBag Load(string name);
		IReadOnlyList<Reporting2.PauseRecord> GetPage(int page);
		[ByteTag((byte) 2)]
		Reporting2.ActivityRecord GetSummary();
	}
	[ByteTag((byte) 1)]
	public interface IPersonLookup {
		App.Accounts.Document FindPerson(Models.Section section);
		Models.SheetDefinition GetRole(App.Accounts.Document document, Models.RootSettings settings);
		/// <summary>
		/// Takes the SheetDefinition that GetRole returns for a document and returns the
		/// AccountGroup that ListHistory takes.
		/// </summary>
		App.Accounts.AccountGroup Authorize(App.Accounts.Document document, Models.SheetDefinition sheet, Models.RootSettings settings, [Bytes((byte) 2)] App.Commands.SigningKey secret, Core.CalendarDate date);
		IReadOnlyList<object> ListHistory(App.Accounts.AccountGroup group, Models.RootSettings settings, int count);
	}
	[ByteTag((byte) 1)]
	public interface IStudentDirectory {
		Models.TextRules FindStudent(string name);
		/// <summary>
		/// Combines three DataBags with a document list and a string into one DataBag.
		/// </summary>
		Core.DataBag MapStudentAccount(Core.DataBag first, Core.DataBag second, Core.DataBag third, [Bytes(new byte[] { 2, 1 })] IReadOnlyList<Models.Document2> eleves, [Bytes((byte) 2)] string suffixeUpn);
	}
	/// <summary>The single-instance lock: held by this process, or held by another one.</summary>
	public interface IInstanceGuard : System.IDisposable {
		bool IsPrimaryOwner { get; }
		/// <summary>True when another instance is running.</summary>
		bool WasAbandoned { get; }
		/// <summary>What the running instance wrote about itself.</summary>
		string OtherInstanceInfo { get; }
	}
	/// <summary>The directory's OU tree and role groups, for the settings screens.</summary>
	public interface IPlanLoader {
		IReadOnlyList<Reporting.DirectoryItem> GetChildGroups(Models.Document document, string parent);
		string GetGroupName(Models.Document document, string path, string name);
		IReadOnlyList<AsyncCommands.UserEntry> GetSections(Models.Document document, Models.RootSettings settings);
	}
	/// <summary>The lots of fiches: list, write, delete.</summary>
	public interface IDirectoryGateway {
		IReadOnlyList<Reporting2.ReportSection> GetScheduleItems();
		IReadOnlyList<string> SearchSchedule(string sourceReference, IReadOnlyList<string> dnExclues, string domaine, App.Columns.FormatSpec source);
		/// <summary>
		/// Shares its first four parameters with SearchSchedule and adds an INotifier.
		/// </summary>
		int CountSchedule(string sourceReference, IReadOnlyList<string> dnExclues, string domaine, App.Columns.FormatSpec source, App.Columns.INotifier filtres);
		int CountByKey(string dn);
		int CountByCode(string domaine);
		int LookupById(int anneeScolaire);
		int CountAll();
	}
	/// <summary>The password policy estimate for a strength.</summary>
	public interface IPlanAdapter {
		Access.PasswordEstimate MapPlan(Models.Document document, Access.PasswordStrength strength);
	}
}
