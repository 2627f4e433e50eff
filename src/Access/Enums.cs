namespace Access
{
	// LabelsForH; formerly H. CurrentUser must be 0: GetHost() == default means CurrentUser.
	public enum InstallMode
	{
		CurrentUser,
		AllUsers
	}

	// LabelsForLowerH; formerly h, SyncMode, LevelKind, RuleCulture, ResultStatus (ImplementationsServices); ByName = ByClass, ByAlias = ByLevel. None must be 0.
	public enum PlanMode
	{
		None,
		ByClass,
		ByLevel,
		Simulation
	}

	// LabelsForI; formerly I, ConnectionKind, StatusKind (Submission), PlanStatus; Partial = Closed = Refused = Linked. Full must be 0.
	public enum ItemType
	{
		Full,
		Linked
	}

	// LabelsForLowerI; formerly i, ChangeKind, OwnerKind, ReasonCode, EntryState (SyncHelpers); Main = Mandatory = Blocked = Disable, Optional = Rejected = Expire, Transfer = Move, Removal = Rename, Restore = Reactivate. Order is PlanBuilder's KindOrder.
	public enum JobType
	{
		Pending,
		Create,
		Move,
		Rename,
		Reactivate,
		Linked,
		Update,
		NoClass,
		Disable,
		Expire,
		Scheduled,
		Unchanged,
		Ignored
	}

	// LabelsForJ; formerly J, WeekDay, SubjectKind (App.Accounts). D is named by no caller.
	public enum DetailKind
	{
		IdentityCheck,
		ClassChoice,
		Homonym,
		GroupCreation,
		AccountCreation,
		Pending,
		D
	}

	// LabelsForLowerJ; formerly j, ColumnKind, StepKind, DomainKind, RecordKind (ReportInfo), PasswordMode. Order is OperationRunner's switch and ResumeState's A..g.
	public enum ActionKind
	{
		FindOrCreateContainer,
		CreateGroup,
		UpdateAttribute,
		UpdateObject,
		RenamePage,
		EditPage,
		SyncObject,
		UpdateGroup,
		ModifyObject,
		SyncMembers,
		SyncAllMembers,
		SavePage,
		DeletePage,
		ResolveDirectory
	}

	// LabelsForK; formerly K, SortMode, Severity, SeverityLevel; Blocking = Error, Information = Info.
	public enum MessageSeverity
	{
		Error,
		Warning,
		Notice,
		Info
	}

	// LabelsForLowerK; formerly k, Frequency, AccountKind, PeriodKind; Active = Primary = Standard = Root, Pending = Secondary = Named, Suspended = Suffixed, Archived = Dated, Locked = Unrecognized. Order is AccountId.Parse's.
	public enum AccountIdKind
	{
		Root,
		Named,
		Suffixed,
		Dated,
		Unrecognized
	}

	// LabelsForL; formerly L, ThemeMode, StatusCode, AccountStatus, AccountState (CatalogBuilder); Identified = Student, Unidentified = Staff, Restricted = Service. Student must be 0.
	public enum AccountCategory
	{
		Student,
		Staff,
		Service
	}

	// LabelsForLowerL; formerly l, ExportFormat, AccountCategory (Reporting), AccessRight, RoleKind, GroupProtection, AccountOrigin (PlanBuilder), ItemKind (SessionHelpers.cs). None is Protected, the 0 member. Order is ClassifyAccount's.
	public enum RestrictionReason
	{
		Protected,
		BuiltIn,
		Critical,
		Privileged,
		Excluded,
		NonUser
	}

	// LabelsForM; formerly M, MatchMode, AccountOrigin (CatalogBuilder); Other = Default, Primary = Managed. Default must be 0.
	public enum ScopeKind
	{
		Default,
		Managed,
		Secondary
	}

	// LabelsForLowerM; formerly m, ScopeReferenceKind, RecordKind (ContactRecord), LineKind, ContactKind, IdentityKind; Extra = CustomGroup = Labelled, Class = ClassGroup = Prefixed, Level = LevelGroup = Tagged. Order is ScopeReference.Parse's; labels are stored, so positions must not move.
	public enum GroupRole
	{
		Labelled,
		Fallback,
		Prefixed,
		Tagged,
		Unrecognized
	}

	// LabelsForN; formerly N, LockState, PersonKind, CandidateKind, TextRules.Scale; Student = Valid, Incomplete = Unassigned, Teacher = Invalid = Rejected.
	public enum EnrollmentStatus
	{
		Valid,
		Unassigned,
		Rejected
	}

	// LabelsForLowerN; formerly n, ExpiryState, EntryState (TimetableBuilder), Priority (CandidateBuilder), TextRules.Unit; Default = None = Present, Pending = Leaving, Reached = Left.
	public enum DepartureStatus
	{
		Present,
		Leaving,
		Left
	}

	// LabelsForO; formerly O, OperationStatus, EntryStatus, SubjectKind (Individual). ProgressTracker.IsTerminal tests it by member.
	public enum EventKind
	{
		Pending,
		a,
		B,
		b,
		Failed,
		Rejected,
		ScriptStarted,
		ScriptEnded,
		AccessOpened,
		SessionOpened
	}

	// LabelsForLowerO; formerly o, SelectionScope, AccountState (ActiveDirectorySync), StatutFiche; NeedsPassword = Exercice = Complete.
	public enum ApplicantCategory
	{
		Complete,
		Minimal,
		Alternate
	}

	// LabelsForP; formerly P, PasswordPolicy, ItemKind (ScopedEntry), NamingMode (PlanBuilder); PerLevel = Internal. Its texts are read back as the raw settings values LA, La, LB.
	public enum ContactVisibility
	{
		A,
		Internal,
		Hidden
	}

	// LabelsForLowerP; formerly p, NamingScheme, ResourceName, EnumLabels.err. Default (A) must be 0: GetValueOrDefault() gives it.
	public enum LoginFormat
	{
		Default,
		a,
		B
	}

	// LabelsForQ; formerly Q, LogTarget, Resource. Its Extend text is compared with Lp ignoring case.
	public enum NamingMode
	{
		A,
		Extend
	}

	// LabelsForLowerQ; formerly q, Confirmation, Option, TrackKind.
	public enum RenamePolicy
	{
		Enforce,
		a
	}

	// LabelsForR; formerly R, Priority (EnumLabels.cs), PasswordRequest, PlanOptions, Kind, Level (SessionHelpers.cs). Auto must be 0: SessionHelpers.cs casts an int taken from 0.
	public enum PasswordStrength
	{
		Auto,
		Standard,
		Strong
	}

	// LabelsForLowerR; formerly r, TransferDirection, Level (Statuts), CheckMode, SyncMode (ImplementationsServices), ScopeKind (CandidateBuilder), RegimeKind; Enabled = Live = Tracked = Template (the level whose template passwords read the birth dates). Level gives the 0 member when absent.
	public enum NamingLevel
	{
		Template,
		Always
	}

	// LabelsForS; formerly S.
	public enum AuthMode
	{
		Windows,
		Credentials
	}

	// LabelsForLowerS; formerly s.
	public enum AccountLocation
	{
		Local,
		Domain
	}

	// LabelsForT; formerly T. Full gives full control, the other modify rights.
	public enum CopyOptions
	{
		Full,
		a
	}

	// LabelsForLowerT; formerly t, Answer, Priority (Statuts), TimetableKind.
	public enum HomeFolderPolicy
	{
		Keep,
		a
	}

	// LabelsForU; formerly U, DisplayMode, Location, StatusKind (CandidateBuilder).
	public enum ActivityState
	{
		Inactive,
		Required
	}

	// LabelsForLowerU; formerly u, AccountAction, ReferenceType, ReferenceState, CacheEntryKind, CacheWriteMode; Account = Duplicate = Invalidate = Locked.
	public enum ReferenceTarget
	{
		A,
		Locked,
		B
	}

	// LabelsForV; formerly V. Lookup's kind, one per Lookup factory: A CreateDetailed, a CreateFromId, B CreateWithAttribute, Failed CreateWithReference.
	public enum ResultStatus
	{
		A,
		a,
		B,
		Failed
	}

	// LabelsForLowerV; formerly v, MessageLevel, DocumentLayout, DocumentFormat. Its C text is compared with sB.
	public enum SourceFormat
	{
		Xml,
		Table,
		Simplified,
		b,
		C
	}

	// LabelsForW; formerly W.
	public enum AlertLevel
	{
		Warning,
		Alert,
		Error
	}

	// LabelsForLowerW; formerly w, CredentialKind, FormatKind.
	public enum StartMarker
	{
		Conflict,
		Matched,
		Chosen,
		Previous
	}

	// LabelsForX; formerly X, PrintOrientation, ModeKind.
	public enum EndMarker
	{
		Confirmed,
		Unconfirmed
	}

	// LabelsForLowerX; formerly x, FilterKind, AccessStatus, ReadinessState, Outcome; Ready = Ok, Invalid = KeyMismatch, Conflict = Foreign, Unconfirmed = ForeignWithKey, NotFound = Unset = Absent.
	public enum ProvisionStatus
	{
		Ok,
		KeyMismatch,
		Foreign,
		ForeignWithKey,
		Absent
	}

	// LabelsForY; formerly Y, DateRange, PathState, DriveKind; Ok = Fixe, Protected = Reseau, Unavailable = Amovible. Fixe must be 0.
	public enum TypeSupport
	{
		Fixe,
		Reseau,
		Amovible,
		Optique,
		Inconnu,
		UNC
	}

	// Formerly y, MessageSeverity (Program). No label map.
	public enum MessageKind
	{
		Information,
		Warning,
		Error
	}

	// Formerly D, NameField; Primary = GivenName, Secondary = FamilyName = Surname. No label map.
	public enum NamePart
	{
		Surname,
		GivenName
	}

	// A submission's author. The first three must line up with Models.SectionKind: Submission casts one to the other.
	public enum UploadSource
	{
		RecordSection,
		EncryptedBlob,
		ContactList,
		Test
	}
}
