/*
 * Maps each of the program's enums to display texts taken from Messages and exposes those texts as
 * GetLabel extension methods. It then defines immutable records for access rights, a user account,
 * a configuration file and a group entry. Each record reads itself from a FieldReader and writes
 * itself to a JsonWriter under the same Messages field names, so written output can be read back.
 * The group role table is also a serialization vocabulary: GroupEntry stores role texts and turns
 * them back into values through that table's FindCode. ConfigurationFile.Create serializes a new
 * file, Parse checks the identifier before reading anything else, and Dispose releases the signing
 * key the file may hold.
 */
using System;
using System.Collections.Generic;
using Access;
using App.Commands;
using Core;
using Resources;
using Messages = Resources.Messages;

namespace Access {
    /// <summary>
    /// Every map is a static readonly field, so each Messages call runs once, when the type is
    /// first initialized. The texts returned at that moment are kept for the rest of the process.
    /// Each GetLabel overload resolves its enum type at compile time and forwards to exactly one
    /// map.
    /// </summary>
    public static class EnumLabels {
        /// <summary>
        /// The Pair helper gives the array literal its element type
        /// KeyValuePair&lt;InstallMode,string&gt;, and EnumMap receives the pairs in this order.
        /// For example, GetLabel(InstallMode.AllUsers) returns the text of
        /// Messages.InstallModeAllUsers().
        /// </summary>
        public static readonly EnumMap<InstallMode> LabelsForH = new EnumMap<InstallMode>(new[] { Pair(InstallMode.CurrentUser, Messages.InstallModeCurrentUser()), Pair(InstallMode.AllUsers, Messages.InstallModeAllUsers()) });
        /// <summary>
        /// Four PlanMode values are paired here. GetLabel(PlanMode.Simulation) yields the text of
        /// Messages.SyncModeAutomatic(), because that is the message it is paired with in this
        /// array.
        /// </summary>
        public static readonly EnumMap<PlanMode> LabelsForLowerH = new EnumMap<PlanMode>(new[] { Pair(PlanMode.None, Messages.SyncModeNone()), Pair(PlanMode.ByClass, Messages.SyncModeManual()), Pair(PlanMode.ByLevel, Messages.SyncModeScheduled()), Pair(PlanMode.Simulation, Messages.SyncModeAutomatic()) });
        /// <summary>
        /// Only Full and Linked are paired here, so these are the only ItemType values this table
        /// gives a text for.
        /// </summary>
        public static readonly EnumMap<ItemType> LabelsForI = new EnumMap<ItemType>(new[] { Pair(ItemType.Full, Messages.ConnectionKindLocal()), Pair(ItemType.Linked, Messages.ConnectionKindRemote()) });
        /// <summary>
        /// These texts are also used by EnrollmentStatus.Unassigned, DepartureStatus.Left,
        /// ReferenceTarget.A and B, and ProvisionStatus.ForeignWithKey.
        /// </summary>
        public static readonly EnumMap<JobType> LabelsForLowerI = new EnumMap<JobType>(new[] { Pair(JobType.Pending, Messages.ChangeKindCreated()), Pair(JobType.Create, Messages.ChangeKindModified()), Pair(JobType.Move, Messages.ChangeKindDeleted()), Pair(JobType.Rename, Messages.ChangeKindEnabled()), Pair(JobType.Reactivate, Messages.ChangeKindDisabled()), Pair(JobType.Linked, Messages.ChangeKindMoved()), Pair(JobType.Update, Messages.ChangeKindRenamed()), Pair(JobType.NoClass, Messages.ChangeKindLocked()), Pair(JobType.Disable, Messages.ChangeKindUnlocked()), Pair(JobType.Expire, Messages.ChangeKindPasswordReset()), Pair(JobType.Scheduled, Messages.ChangeKindExpired()), Pair(JobType.Unchanged, Messages.ChangeKindRestored()), Pair(JobType.Ignored, Messages.ChangeKindArchived()) });
        /// <summary>
        /// Seven DetailKind values are paired, including D, which is used as it stands.
        /// GetLabel(DetailKind.Pending) yields the text of Messages.WeekDaySaturday().
        /// </summary>
        public static readonly EnumMap<DetailKind> LabelsForJ = new EnumMap<DetailKind>(new[] { Pair(DetailKind.IdentityCheck, Messages.WeekDayMonday()), Pair(DetailKind.ClassChoice, Messages.WeekDayTuesday()), Pair(DetailKind.Homonym, Messages.WeekDayWednesday()), Pair(DetailKind.GroupCreation, Messages.WeekDayThursday()), Pair(DetailKind.AccountCreation, Messages.WeekDayFriday()), Pair(DetailKind.Pending, Messages.WeekDaySaturday()), Pair(DetailKind.D, Messages.WeekDaySunday()) });
        /// <summary>
        /// Fourteen ActionKind values are paired, each with its own ColumnKind message, so no two
        /// actions in this table share a text.
        /// </summary>
        public static readonly EnumMap<ActionKind> LabelsForLowerJ = new EnumMap<ActionKind>(new[] { Pair(ActionKind.FindOrCreateContainer, Messages.ColumnKindName()), Pair(ActionKind.CreateGroup, Messages.ColumnKindLogin()), Pair(ActionKind.UpdateAttribute, Messages.ColumnKindFirstName()), Pair(ActionKind.UpdateObject, Messages.ColumnKindLastName()), Pair(ActionKind.RenamePage, Messages.ColumnKindEmail()), Pair(ActionKind.EditPage, Messages.ColumnKindPhone()), Pair(ActionKind.SyncObject, Messages.ColumnKindDepartment()), Pair(ActionKind.UpdateGroup, Messages.ColumnKindTitle()), Pair(ActionKind.ModifyObject, Messages.ColumnKindOffice()), Pair(ActionKind.SyncMembers, Messages.ColumnKindManager()), Pair(ActionKind.SyncAllMembers, Messages.ColumnKindCompany()), Pair(ActionKind.SavePage, Messages.ColumnKindDescription()), Pair(ActionKind.DeletePage, Messages.ColumnKindCreatedOn()), Pair(ActionKind.ResolveDirectory, Messages.ColumnKindModifiedOn()) });
        /// <summary>
        /// The four MessageSeverity values each get a distinct SortMode text.
        /// GetLabel(MessageSeverity.Notice) yields the text of Messages.SortModeDateAscending().
        /// </summary>
        public static readonly EnumMap<MessageSeverity> LabelsForK = new EnumMap<MessageSeverity>(new[] { Pair(MessageSeverity.Error, Messages.SortModeNameAscending()), Pair(MessageSeverity.Warning, Messages.SortModeNameDescending()), Pair(MessageSeverity.Notice, Messages.SortModeDateAscending()), Pair(MessageSeverity.Info, Messages.SortModeDateDescending()) });
        /// <summary>
        /// The text for Unrecognized comes from Messages.FrequencyOther(). That same message also
        /// supplies GroupRole.Unrecognized, which GroupEntry writes into JSON. Changing this
        /// message therefore changes both the label shown here and the role text stored in files.
        /// </summary>
        public static readonly EnumMap<AccountIdKind> LabelsForLowerK = new EnumMap<AccountIdKind>(new[] { Pair(AccountIdKind.Root, Messages.FrequencyNever()), Pair(AccountIdKind.Named, Messages.FrequencyDaily()), Pair(AccountIdKind.Suffixed, Messages.FrequencyWeekly()), Pair(AccountIdKind.Dated, Messages.FrequencyMonthly()), Pair(AccountIdKind.Unrecognized, Messages.FrequencyOther()) });
        /// <summary>
        /// Three AccountCategory values are paired here, each with its own ThemeMode message.
        /// </summary>
        public static readonly EnumMap<AccountCategory> LabelsForL = new EnumMap<AccountCategory>(new[] { Pair(AccountCategory.Student, Messages.ThemeModeAutomatic()), Pair(AccountCategory.Staff, Messages.ThemeModeLight()), Pair(AccountCategory.Service, Messages.ThemeModeDark()) });
        /// <summary>
        /// Six RestrictionReason values are paired. For example, NonUser is shown with the text of
        /// Messages.ExportFormatText().
        /// </summary>
        public static readonly EnumMap<RestrictionReason> LabelsForLowerL = new EnumMap<RestrictionReason>(new[] { Pair(RestrictionReason.Protected, Messages.ExportFormatCsv()), Pair(RestrictionReason.BuiltIn, Messages.ExportFormatExcel()), Pair(RestrictionReason.Critical, Messages.ExportFormatJson()), Pair(RestrictionReason.Privileged, Messages.ExportFormatXml()), Pair(RestrictionReason.Excluded, Messages.ExportFormatHtml()), Pair(RestrictionReason.NonUser, Messages.ExportFormatText()) });
        /// <summary>
        /// Three ScopeKind values are paired. GetLabel(ScopeKind.Secondary) yields the text of
        /// Messages.MatchModeContains().
        /// </summary>
        public static readonly EnumMap<ScopeKind> LabelsForM = new EnumMap<ScopeKind>(new[] { Pair(ScopeKind.Default, Messages.MatchModeExact()), Pair(ScopeKind.Managed, Messages.MatchModeStartsWith()), Pair(ScopeKind.Secondary, Messages.MatchModeContains()) });
        /// <summary>
        /// These labels are stored in the JSON: GroupEntry.WriteTo writes GetLabel(role) and
        /// GroupEntry.FromReader maps the text back through FindCode. Renaming a label therefore
        /// changes what is saved and what older files can be read as. No two roles here may share a
        /// text, or reading back cannot tell them apart. Unrecognized takes its text from the
        /// AccountIdKind message.
        /// </summary>
        public static readonly EnumMap<GroupRole> LabelsForLowerM = new EnumMap<GroupRole>(new[] { Pair(GroupRole.Labelled, Messages.GroupRoleOwner()), Pair(GroupRole.Fallback, Messages.GroupRoleManager()), Pair(GroupRole.Prefixed, Messages.GroupRoleMember()), Pair(GroupRole.Tagged, Messages.GroupRoleReader()), Pair(GroupRole.Unrecognized, Messages.FrequencyOther()) });
        /// <summary>
        /// Unassigned reuses a JobType text.
        /// </summary>
        public static readonly EnumMap<EnrollmentStatus> LabelsForN = new EnumMap<EnrollmentStatus>(new[] { Pair(EnrollmentStatus.Valid, Messages.LockStateActive()), Pair(EnrollmentStatus.Unassigned, Messages.ChangeKindLocked()), Pair(EnrollmentStatus.Rejected, Messages.LockStateDisabled()) });
        /// <summary>
        /// Left reuses a JobType text.
        /// </summary>
        public static readonly EnumMap<DepartureStatus> LabelsForLowerN = new EnumMap<DepartureStatus>(new[] { Pair(DepartureStatus.Present, Messages.ExpiryStateValid()), Pair(DepartureStatus.Leaving, Messages.ExpiryStateExpiringSoon()), Pair(DepartureStatus.Left, Messages.ChangeKindExpired()) });
        /// <summary>
        /// Ten EventKind values are paired. Four of these texts also serve ResultStatus, so
        /// editing, for example, Messages.OperationStatusFailed() changes the label of EventKind.b
        /// and of ResultStatus.a together.
        /// </summary>
        public static readonly EnumMap<EventKind> LabelsForO = new EnumMap<EventKind>(new[] { Pair(EventKind.Pending, Messages.OperationStatusPending()), Pair(EventKind.a, Messages.OperationStatusQueued()), Pair(EventKind.B, Messages.OperationStatusSucceeded()), Pair(EventKind.b, Messages.OperationStatusFailed()), Pair(EventKind.Failed, Messages.OperationStatusCancelled()), Pair(EventKind.Rejected, Messages.OperationStatusSkipped()), Pair(EventKind.ScriptStarted, Messages.OperationStatusRunning()), Pair(EventKind.ScriptEnded, Messages.OperationStatusRetrying()), Pair(EventKind.AccessOpened, Messages.OperationStatusTimedOut()), Pair(EventKind.SessionOpened, Messages.OperationStatusUnknown()) });
        /// <summary>
        /// The text paired with Minimal is reused by ProvisionStatus.Ok. The two labels therefore
        /// always read the same.
        /// </summary>
        public static readonly EnumMap<ApplicantCategory> LabelsForLowerO = new EnumMap<ApplicantCategory>(new[] { Pair(ApplicantCategory.Complete, Messages.SelectionScopeNone()), Pair(ApplicantCategory.Minimal, Messages.SelectionScopeAll()), Pair(ApplicantCategory.Alternate, Messages.SelectionScopeSelected()) });
        /// <summary>
        /// Three ContactVisibility values are paired, including A as it stands.
        /// </summary>
        public static readonly EnumMap<ContactVisibility> LabelsForP = new EnumMap<ContactVisibility>(new[] { Pair(ContactVisibility.A, Messages.PasswordPolicyDefault()), Pair(ContactVisibility.Internal, Messages.PasswordPolicyStrong()), Pair(ContactVisibility.Hidden, Messages.PasswordPolicyCustom()) });
        /// <summary>
        /// Three LoginFormat values are paired. For example, GetLabel(LoginFormat.B) yields the
        /// text of Messages.NamingSchemeInitials().
        /// </summary>
        public static readonly EnumMap<LoginFormat> LabelsForLowerP = new EnumMap<LoginFormat>(new[] { Pair(LoginFormat.Default, Messages.NamingSchemeFirstNameLastName()), Pair(LoginFormat.a, Messages.NamingSchemeLastNameFirstName()), Pair(LoginFormat.B, Messages.NamingSchemeInitials()) });
        /// <summary>
        /// Only A and Extend are paired here.
        /// </summary>
        public static readonly EnumMap<NamingMode> LabelsForQ = new EnumMap<NamingMode>(new[] { Pair(NamingMode.A, Messages.LogTargetFile()), Pair(NamingMode.Extend, Messages.LogTargetEventLog()) });
        /// <summary>
        /// The text paired with Enforce also labels HomeFolderPolicy.a, so the two always show the
        /// same text.
        /// </summary>
        public static readonly EnumMap<RenamePolicy> LabelsForLowerQ = new EnumMap<RenamePolicy>(new[] { Pair(RenamePolicy.Enforce, Messages.ConfirmationNo()), Pair(RenamePolicy.a, Messages.ConfirmationYes()) });
        /// <summary>
        /// Three PasswordStrength values are paired, each with its own Priority message.
        /// </summary>
        public static readonly EnumMap<PasswordStrength> LabelsForR = new EnumMap<PasswordStrength>(new[] { Pair(PasswordStrength.Auto, Messages.PriorityLow()), Pair(PasswordStrength.Standard, Messages.PriorityNormal()), Pair(PasswordStrength.Strong, Messages.PriorityHigh()) });
        /// <summary>
        /// Only Template and Always are paired here.
        /// </summary>
        public static readonly EnumMap<NamingLevel> LabelsForLowerR = new EnumMap<NamingLevel>(new[] { Pair(NamingLevel.Template, Messages.TransferDirectionImport()), Pair(NamingLevel.Always, Messages.TransferDirectionExport()) });
        /// <summary>
        /// Both AuthMode values take their texts from the messages of the same name.
        /// </summary>
        public static readonly EnumMap<AuthMode> LabelsForS = new EnumMap<AuthMode>(new[] { Pair(AuthMode.Windows, Messages.AuthModeWindows()), Pair(AuthMode.Credentials, Messages.AuthModeCredentials()) });
        /// <summary>
        /// Messages.Domain() supplies the label for AccountLocation.Domain. GroupEntry also uses it
        /// as the JSON property name for the group's domain. A change to that text changes this
        /// label and the key under which domain values are written and looked up.
        /// </summary>
        public static readonly EnumMap<AccountLocation> LabelsForLowerS = new EnumMap<AccountLocation>(new[] { Pair(AccountLocation.Local, Messages.AccountLocationLocal()), Pair(AccountLocation.Domain, Messages.Domain()) });
        /// <summary>
        /// Only Full and a are paired here.
        /// </summary>
        public static readonly EnumMap<CopyOptions> LabelsForT = new EnumMap<CopyOptions>(new[] { Pair(CopyOptions.Full, Messages.CopyOptionsCopy()), Pair(CopyOptions.a, Messages.CopyOptionsMove()) });
        /// <summary>
        /// a reuses the RenamePolicy text.
        /// </summary>
        public static readonly EnumMap<HomeFolderPolicy> LabelsForLowerT = new EnumMap<HomeFolderPolicy>(new[] { Pair(HomeFolderPolicy.Keep, Messages.AnswerYes()), Pair(HomeFolderPolicy.a, Messages.ConfirmationNo()) });
        /// <summary>
        /// Only Inactive and Required are paired here.
        /// </summary>
        public static readonly EnumMap<ActivityState> LabelsForU = new EnumMap<ActivityState>(new[] { Pair(ActivityState.Inactive, Messages.DisplayModeList()), Pair(ActivityState.Required, Messages.DisplayModeGrid()) });
        /// <summary>
        /// A shares its text with JobType.Expire, and B shares its text with JobType.Rename. Locked
        /// is the only value here with a message of its own.
        /// </summary>
        public static readonly EnumMap<ReferenceTarget> LabelsForLowerU = new EnumMap<ReferenceTarget>(new[] { Pair(ReferenceTarget.A, Messages.ChangeKindPasswordReset()), Pair(ReferenceTarget.Locked, Messages.AccountActionUnlock()), Pair(ReferenceTarget.B, Messages.ChangeKindEnabled()) });
        /// <summary>
        /// Each value reuses an EventKind text: A that of B, a of b, B of Rejected and Failed of
        /// Failed.
        /// </summary>
        public static readonly EnumMap<ResultStatus> LabelsForV = new EnumMap<ResultStatus>(new[] { Pair(ResultStatus.A, Messages.OperationStatusSucceeded()), Pair(ResultStatus.a, Messages.OperationStatusFailed()), Pair(ResultStatus.B, Messages.OperationStatusSkipped()), Pair(ResultStatus.Failed, Messages.OperationStatusCancelled()) });
        /// <summary>
        /// Five SourceFormat values are paired. The texts for b and C are also used by
        /// AlertLevel.Warning and AlertLevel.Error.
        /// </summary>
        public static readonly EnumMap<SourceFormat> LabelsForLowerV = new EnumMap<SourceFormat>(new[] { Pair(SourceFormat.Xml, Messages.MessageLevelDebug()), Pair(SourceFormat.Table, Messages.MessageLevelInformation()), Pair(SourceFormat.Simplified, Messages.MessageLevelNotice()), Pair(SourceFormat.b, Messages.MessageLevelWarning()), Pair(SourceFormat.C, Messages.MessageLevelError()) });
        /// <summary>
        /// Warning and Error reuse the SourceFormat texts of b and C.
        /// </summary>
        public static readonly EnumMap<AlertLevel> LabelsForW = new EnumMap<AlertLevel>(new[] { Pair(AlertLevel.Warning, Messages.MessageLevelWarning()), Pair(AlertLevel.Alert, Messages.AlertLevelAlert()), Pair(AlertLevel.Error, Messages.MessageLevelError()) });
        /// <summary>
        /// Messages.Key() supplies the label for StartMarker.Conflict. GroupEntry also uses it as
        /// the JSON property name for a role entry's key, so changing it affects both.
        /// </summary>
        public static readonly EnumMap<StartMarker> LabelsForLowerW = new EnumMap<StartMarker>(new[] { Pair(StartMarker.Conflict, Messages.Key()), Pair(StartMarker.Matched, Messages.CredentialKindPassword()), Pair(StartMarker.Chosen, Messages.CredentialKindCertificate()), Pair(StartMarker.Previous, Messages.CredentialKindToken()) });
        /// <summary>
        /// Only Confirmed and Unconfirmed are paired here.
        /// </summary>
        public static readonly EnumMap<EndMarker> LabelsForX = new EnumMap<EndMarker>(new[] { Pair(EndMarker.Confirmed, Messages.PrintOrientationPortrait()), Pair(EndMarker.Unconfirmed, Messages.PrintOrientationLandscape()) });
        /// <summary>
        /// Ok reuses the ApplicantCategory text, and ForeignWithKey reuses a JobType text.
        /// </summary>
        public static readonly EnumMap<ProvisionStatus> LabelsForLowerX = new EnumMap<ProvisionStatus>(new[] { Pair(ProvisionStatus.Ok, Messages.SelectionScopeAll()), Pair(ProvisionStatus.KeyMismatch, Messages.FilterKindUsers()), Pair(ProvisionStatus.Foreign, Messages.FilterKindGroups()), Pair(ProvisionStatus.ForeignWithKey, Messages.ChangeKindModified()), Pair(ProvisionStatus.Absent, Messages.FilterKindCustom()) });
        /// <summary>
        /// Six TypeSupport values are paired. For example, GetLabel(TypeSupport.UNC) yields the
        /// text of Messages.DateRangeAllDates().
        /// </summary>
        public static readonly EnumMap<TypeSupport> LabelsForY = new EnumMap<TypeSupport>(new[] { Pair(TypeSupport.Fixe, Messages.DateRangeToday()), Pair(TypeSupport.Reseau, Messages.DateRangeYesterday()), Pair(TypeSupport.Amovible, Messages.DateRangeLastWeek()), Pair(TypeSupport.Optique, Messages.DateRangeLastMonth()), Pair(TypeSupport.Inconnu, Messages.DateRangeLastYear()), Pair(TypeSupport.UNC, Messages.DateRangeAllDates()) });
        
        /// <summary>
        /// The struct, Enum constraint limits the helper to enum types. Having a single helper lets
        /// every array above infer its pair type from the first argument, without spelling out
        /// KeyValuePair&lt;,&gt; each time.
        /// </summary>
        private static KeyValuePair<TEnum, string> Pair<TEnum>(TEnum value, string text) where TEnum : struct, Enum
        {
            return new KeyValuePair<TEnum,string>(value,text);
        }
        
        /// <summary>
        /// Each GetLabel is an extension method, so callers write value.GetLabel(). Overload
        /// resolution on the enum type picks the map, and the lookup itself is left to
        /// EnumMap.GetText.
        /// </summary>
        public static string GetLabel(this InstallMode value)
        {
            return EnumLabels.LabelsForH.GetText(value);
        }
        
        public static string GetLabel(this PlanMode value)
        {
            return EnumLabels.LabelsForLowerH.GetText(value);
        }
        
        public static string GetLabel(this ItemType value)
        {
            return LabelsForI.GetText(value);
        }
        
        public static string GetLabel(this JobType value)
        {
            return LabelsForLowerI.GetText(value);
        }
        
        public static string GetLabel(this DetailKind value)
        {
            return LabelsForJ.GetText(value);
        }
        
        public static string GetLabel(this ActionKind value)
        {
            return LabelsForLowerJ.GetText(value);
        }
        
        public static string GetLabel(this MessageSeverity value)
        {
            return LabelsForK.GetText(value);
        }
        
        public static string GetLabel(this AccountIdKind value)
        {
            return LabelsForLowerK.GetText(value);
        }
        
        public static string GetLabel(this AccountCategory value)
        {
            return LabelsForL.GetText(value);
        }
        
        public static string GetLabel(this RestrictionReason value)
        {
            return LabelsForLowerL.GetText(value);
        }
        
        public static string GetLabel(this ScopeKind value)
        {
            return LabelsForM.GetText(value);
        }
        
        /// <summary>
        /// The text returned here is what GroupEntry.Write stores in the role field. Its inverse is
        /// LabelsForLowerM.FindCode, which GroupEntry.FromReader uses.
        /// </summary>
        public static string GetLabel(this GroupRole value)
        {
            return LabelsForLowerM.GetText(value);
        }
        
        public static string GetLabel(this EnrollmentStatus value)
        {
            return LabelsForN.GetText(value);
        }

        public static string GetLabel(this DepartureStatus value)
        {
            return LabelsForLowerN.GetText(value);
        }
        
        public static string GetLabel(this EventKind value)
        {
            return LabelsForO.GetText(value);
        }
        
        public static string GetLabel(this ApplicantCategory value)
        {
            return LabelsForLowerO.GetText(value);
        }
        
        public static string GetLabel(this ContactVisibility value)
        {
            return LabelsForP.GetText(value);
        }
        
        public static string GetLabel(this LoginFormat value)
        {
            return LabelsForLowerP.GetText(value);
        }
        
        public static string GetLabel(this NamingMode value)
        {
            return LabelsForQ.GetText(value);
        }
        
        public static string GetLabel(this RenamePolicy value)
        {
            return LabelsForLowerQ.GetText(value);
        }
        
        public static string GetLabel(this PasswordStrength value)
        {
            return LabelsForR.GetText(value);
        }
        
        public static string GetLabel(this NamingLevel value)
        {
            return LabelsForLowerR.GetText(value);
        }
        
        public static string GetLabel(this AuthMode value)
        {
            return LabelsForS.GetText(value);
        }
        
        public static string GetLabel(this AccountLocation value)
        {
            return LabelsForLowerS.GetText(value);
        }
        
        public static string GetLabel(this CopyOptions value)
        {
            return LabelsForT.GetText(value);
        }

        public static string GetLabel(this HomeFolderPolicy value)
        {
            return LabelsForLowerT.GetText(value);
        }
        
        public static string GetLabel(this ActivityState value)
        {
            return LabelsForU.GetText(value);
        }
        
        public static string GetLabel(this ReferenceTarget value)
        {
            return LabelsForLowerU.GetText(value);
        }
        
        /// <summary>
        /// The result may equal an EventKind label, because every ResultStatus text comes from an
        /// OperationStatus message.
        /// </summary>
        public static string GetLabel(this ResultStatus value)
        {
            return LabelsForV.GetText(value);
        }
        
        public static string GetLabel(this SourceFormat value)
        {
            return LabelsForLowerV.GetText(value);
        }
        
        public static string GetLabel(this AlertLevel value)
        {
            return LabelsForW.GetText(value);
        }
        
        public static string GetLabel(this StartMarker value)
        {
            return LabelsForLowerW.GetText(value);
        }
        
        public static string GetLabel(this EndMarker value)
        {
            return LabelsForX.GetText(value);
        }
        
        public static string GetLabel(this ProvisionStatus value)
        {
            return LabelsForLowerX.GetText(value);
        }
        
        /// <summary>
        /// Like every other overload, this one adds no fallback of its own. Whatever GetText
        /// returns for an unpaired value is passed straight to the caller.
        /// </summary>
        public static string GetLabel(this TypeSupport value)
        {
            return LabelsForY.GetText(value);
        }
    }
}

namespace Models {
    /// <summary>
    /// Holds three flags that are fixed at construction. FromReader and Write use the same three
    /// field names, so a written object reads back with the same flags.
    /// </summary>
    public sealed class AccessRights : Serializable2
    {
        private readonly bool canRead;
        /// <summary>
        /// The parameterless Write() below returns the write flag, while Write(JsonWriter, bool)
        /// serializes the object. The two differ only in their parameters.
        /// </summary>
        public  bool Read()
        {
            return this.canRead;
        }
        
        private readonly bool canWrite;
        public  bool Write()
        {
            return this.canWrite;
        }
        
        private readonly bool canManage;
        public  bool Manage()
        {
            return this.canManage;
        }
        
        public AccessRights(bool read, bool write, bool manage)
        {
            this.canRead = read;
            this.canWrite = write;
            this.canManage = manage;
        }
        
        public static  AccessRights FromReader(FieldReader reader)
        {
            // The booleans are read in constructor order: read, write, manage.
            return new AccessRights(reader.GetBool(Messages.ReadField()),reader.GetBool(Messages.WriteField()),reader.GetBool(Messages.ManageField()));
        }
        
        public  void Write(JsonWriter writer, bool compact)
        {
            writer.BeginObject();
            writer.WriteName(Messages.ReadField()).Write(this.Read());
            // this.Write() with no arguments calls the flag accessor, not the serializer, so it
            // writes the boolean value.
            writer.WriteName(Messages.WriteField()).Write(this.Write());
            writer.WriteName(Messages.ManageField()).Write(this.Manage());
            // EndContainer closes the object opened by BeginObject, and every Write in these
            // records pairs the two calls.
            writer.EndContainer();
        }
        
        /// <summary>
        /// A shared all-false instance. It is immutable, so it can be reused anywhere without
        /// copying.
        /// </summary>
        public static readonly AccessRights None = new AccessRights(false,false,false);
    }

    /// <summary>
    /// An immutable account record. The optional parts (two tri-state flags, raw rights data and a
    /// secret) are written only when they were present or set, so reading and then writing keeps a
    /// field absent when it was absent.
    /// </summary>
    public sealed class UserAccount : Serializable2
    {
        private readonly AccessRights access;
        public  AccessRights Access()
        {
            return this.access;
        }
        
        private readonly ContactInfo group;
        public  ContactInfo Group()
        {
            return this.group;
        }

        private readonly bool enabled;
        public  bool Enabled()
        {
            return this.enabled;
        }

        private readonly int level;
        public  int Level()
        {
            return this.level;
        }

        private readonly bool locked;
        public  bool Locked()
        {
            return this.locked;
        }

        private readonly bool hidden;
        public  bool Hidden()
        {
            return this.hidden;
        }

        /// <summary>
        /// Null means the field was absent. Write emits the field only when a value is set.
        /// </summary>
        private readonly bool? optionalFlag;
        public  bool? OptionalFlag()
        {
            return this.optionalFlag;
        }

        private readonly bool? extraFlag;
        public  bool? ExtraFlag()
        {
            return this.extraFlag;
        }
        
        /// <summary>
        /// Kept as the untyped value found in the bag, not converted, so Write can emit it in the
        /// same shape.
        /// </summary>
        private readonly  object rightsData;
        
        public  object RightsData
        {
            get
            {
                return this.rightsData;
            }
        }
        
        private readonly  string secret;
        
        public  string Secret
        {
            get
            {
                return this.secret;
            }
        }

        /// <summary>
        /// Records whether the rights field was present when read. It is separate from rightsData
        /// because a present field can hold null. Example: a field holding null gives flagged true
        /// and rightsData null, so Write emits the field as null. An absent field gives flagged
        /// false, and Write leaves the field out.
        /// </summary>
        private readonly bool flagged;
        public  bool Flagged()
        {
            return this.flagged;
        }
        
        /// <summary>
        /// The parameter droits becomes rightsData. A caller passing only the first six arguments
        /// gets no optional flags, no rights data, flagged false and no secret, so Write emits only
        /// the six base fields.
        /// </summary>
        public UserAccount(AccessRights access, ContactInfo group, bool enabled, int level, bool locked, bool hidden, bool? optionalFlag = default, bool? extraFlag = default, object droits = null, bool flagged = false, string secret = null)
        {
            this.access = access;
            this.group = group;
            this.enabled = enabled;
            this.level = level;
            this.locked = locked;
            this.hidden = hidden;
            this.optionalFlag = optionalFlag;
            this.extraFlag = extraFlag;
            this.rightsData = droits;
            this.flagged = flagged;
            this.secret = secret;
        }

        public static  UserAccount Load(DataBag bag)
        {
            // Wraps the whole bag in a FieldReader under the user account path and delegates to
            // FromReader. Nested objects are read through reader.GetObject.
            return FromReader(new FieldReader(bag, Messages.UserAccountPath(), 500, Messages.EmptyText()));
        }
        
        public static  UserAccount FromReader(FieldReader reader)
        {
            // Access and group are read as nested objects, each through its own type's reader.
            AccessRights access = AccessRights.FromReader(reader.GetObject(Messages.AccessField()));
            ContactInfo group = ContactInfo.Read(reader.GetObject(Messages.GroupField()));
            bool enabled = reader.GetBool(Messages.EnabledField());
            int level = reader.GetInt(Messages.LevelField());
            bool locked = reader.GetBool(Messages.LockedField());
            bool hidden = reader.GetBool(Messages.HiddenField());
            // The Has check comes first, so an absent field gives null without calling
            // GetNullableBool. If a present field reads as null, the next Write leaves it out,
            // because Write tests HasValue.
            bool? optionalFlag = reader.Has(Messages.OptionalFlagField()) ? reader.GetNullableBool(Messages.OptionalFlagField()) : (bool?) null;
            bool? extraFlag = reader.Has(Messages.ExtraFlagField()) ? reader.GetNullableBool(Messages.ExtraFlagField()) : (bool?) null;

            // The rights value is taken raw through Values().Get, with null as the default. The
            // flag passed after it comes from Has, which is what keeps a present null apart from
            // an absent field.
            return new UserAccount(access, group, enabled, level, locked, hidden, optionalFlag, extraFlag, reader.Values().Get(Messages.RightsField(), null), reader.Has(Messages.RightsField()),
                reader.Has(Messages.SecretField()) ? reader.GetStringOrNull(Messages.SecretField()) : null);
        }
        
        public  void Write(JsonWriter writer, bool compact)
        {
            writer.BeginObject();
            writer.WriteName(Messages.AccessField()).Write(this.Access());
            writer.WriteName(Messages.GroupField()).Write(this.Group());
            writer.WriteName(Messages.EnabledField()).Write(this.Enabled());
            writer.WriteName(Messages.LevelField()).Write(this.Level());
            writer.WriteName(Messages.LockedField()).Write(this.Locked());
            writer.WriteName(Messages.HiddenField()).Write(this.Hidden());
            // Only a value that is set is written. A null flag produces no field at all, not a
            // JSON null.
            if (this.OptionalFlag().HasValue)
            {
                writer.WriteName(Messages.OptionalFlagField()).Write(this.OptionalFlag().Value);
            }
            if (this.ExtraFlag().HasValue)
            {
                writer.WriteName(Messages.ExtraFlagField()).Write(this.ExtraFlag().Value);
            }
            // The test is on Flagged, not on RightsData being non-null, so a rights field that
            // held null is written back as null.
            if (this.Flagged())
            {
                writer.WriteName(Messages.RightsField()).Write(this.RightsData);
            }
            // The secret is written with WriteString and only when non-null, which mirrors the Has
            // check in FromReader.
            if (this.Secret != null)
            {
                writer.WriteName(Messages.SecretField()).WriteString(this.Secret);
            }
            writer.EndContainer();
        }
    }
    
    /// <summary>
    /// A signed configuration document holding an identifier, a schema version, a creation time, a
    /// source name, the root settings, an optional signing key and a control string. Parse rejects
    /// text that is not a JSON object or whose identifier differs. Dispose releases the key and
    /// clears it.
    /// </summary>
    public sealed class ConfigurationFile : Serializable2, IDisposable
    {
        public const string ConfigurationId = "ComptesAD-configuration";

        private readonly string identifier;
        public string Identifier()
        {
            return this.identifier;
        }
        
        private readonly int schemaVersion;
        public  int SchemaVersion()
        {
            return this.schemaVersion;
        }
        
        private readonly DateTimeOffset createdAt;
        public  DateTimeOffset CreatedAt()
        {
            return this.createdAt;
        }
        
        private readonly string source;
        public  string Source()
        {
            return this.source;
        }
        
        private readonly RootSettings scope;
        public  RootSettings Scope()
        {
            return this.scope;
        }
        
        /// <summary>
        /// Set only by the constructor and by Dispose. After Dispose it is null, so Write then
        /// emits a null key, and a second Dispose does nothing.
        /// </summary>
        public  SigningKey SecretKey
        {
            get;
            private set;
        }
        
        /// <summary>
        /// At creation this is the default fingerprint of the key, or null when there is no key. On
        /// parse it is whatever string the control field holds.
        /// </summary>
        private readonly  string control;
        public  string Control
        {
            get
            {
                return this.control;
            }
        }
        
        public ConfigurationFile(string identifier, int schemaVersion, DateTimeOffset createdAt, string source, RootSettings scope, SigningKey secret, string controle)
        {
            this.identifier = identifier;
            this.schemaVersion = schemaVersion;
            this.createdAt = createdAt;
            this.source = source;
            this.scope = scope;
            this.SecretKey = secret;
            this.control = controle;
        }

        /// <summary>
        /// Fixes the identifier to Messages.ConfigurationFormat() and the schema version to 1. It
        /// takes the time from the supplied clock and the source from settings.Metadata.Name.
        /// Because the identifier is set here, the returned text passes the identifier check in
        /// Parse. A null secret gives a null key and a null control.
        /// </summary>
        public static  string Create(RootSettings settings, SigningKey secret, ProgressReporter clock)
        {
            return Json.Serialize(new ConfigurationFile(Messages.ConfigurationFormat(), 1, clock.CurrentTime(), settings.Metadata.Name, settings, secret, secret?.ComputeDefaultFingerprint()), false);
        }
        
        /// <summary>
        /// Parses the JSON first, then checks the identifier, and only then reads the remaining
        /// fields. A document with a wrong identifier fails before any other field is read.
        /// </summary>
        public static  ConfigurationFile Parse(string text)
        {
            DataBag bag;
            try
            {
                // Any ServiceException from parsing is replaced below by one carrying the
                // localized invalid-configuration message. Malformed JSON and a wrong identifier
                // therefore report the same message.
                bag = Json.ParseObject(text);
            }
            catch (ServiceException)
            {
                throw new ServiceException(Messages.ConfigurationPath(), Localizer.Translate(Messages.InvalidConfigurationMessage()), 200, null);
            }

            FieldReader reader = new FieldReader(bag, Messages.ConfigurationPath(), 200, Messages.EmptyText());
            // A missing identifier is replaced by Messages.EmptyText(), so the ordinal comparison
            // always receives a non-null string.
            string identifier = reader.GetStringOrNull(Messages.IdentifierField()) ?? Messages.EmptyText();
            // The comparison is ordinal, so any difference in case or characters fails and throws
            // the same exception as a parse error.
            if (!string.Equals(identifier, Messages.ConfigurationFormat(), StringComparison.Ordinal))
            {
                throw new ServiceException(Messages.ConfigurationPath(), Localizer.Translate(Messages.InvalidConfigurationMessage()), 200, null);
            }
            
            // The field named by SecretField holds the Base64 key text. The control string is read
            // separately from ControlField at the end.
            string controle = reader.GetStringOrNull(Messages.SecretField());
            // An absent key field leaves the key null. Otherwise the text is decoded by
            // SigningKey.FromBase64.
            SigningKey key = (controle == null) ? null : SigningKey.FromBase64(controle);
            // The remaining arguments are read left to right: schema version, creation time,
            // source, nested scope settings, then the control string, which may be null.
            return new ConfigurationFile(identifier, reader.GetInt(Messages.SchemaVersionField()), reader.GetDateTimeOffset(Messages.CreatedAtField()), reader.GetString(Messages.SourceField()), RootSettings.Read(reader.GetObject(Messages.ScopeField())), key, reader.GetStringOrNull(Messages.ControlField()));
        }
        
        public  void Write(JsonWriter writer, bool compact)
        {
            writer.BeginObject();
            writer.WriteName(Messages.IdentifierField()).WriteString(this.Identifier());
            writer.WriteName(Messages.SchemaVersionField()).Write(this.SchemaVersion());
            writer.WriteName(Messages.CreatedAtField()).Write(this.CreatedAt());
            writer.WriteName(Messages.SourceField()).WriteString(this.Source());
            writer.WriteName(Messages.ScopeField()).Write(this.Scope());
            // Writes the key as Base64 or as null, which matches the null check Parse applies to
            // this field.
            writer.WriteName(Messages.SecretField()).WriteString(SecretKey?.ToBase64());
            writer.WriteName(Messages.ControlField()).WriteString(this.Control);
            writer.EndContainer();
        }
        
        /// <summary>
        /// The key is copied to a local before the null test and disposed. The property is then
        /// cleared so the file no longer refers to the released key.
        /// </summary>
        public  void Dispose()
        {
            SigningKey key;
            if ((key = SecretKey) != null)
            {
                key.Dispose();
            }
            this.SecretKey = null;
        }
    }

    /// <summary>
    /// A group record in one of two shapes, chosen by hasRole. With a role it carries a role and a
    /// key. Without one it carries an admin description. The group id, name, label, domain, default
    /// flag and member ids are common to both.
    /// </summary>
    public sealed class GroupEntry : Serializable2
    {
        private readonly Guid groupId;
        public  Guid GroupId()
        {
            return this.groupId;
        }
        
        private readonly string groupName;
        public  string GroupName()
        {
            return this.groupName;
        }
        
        private readonly string label;
        public  string Label()
        {
            return this.label;
        }
        
        private readonly string domain;
        public  string Domain()
        {
            return this.domain;
        }
        
        private readonly bool isDefault;
        public  bool IsDefault()
        {
            return this.isDefault;
        }
        
        /// <summary>
        /// Stored apart from role because the role field can be present with a null value. The
        /// presence of the field, not the role value, decides which shape is read and written.
        /// </summary>
        private readonly bool hasRole;
        public  bool HasRole()
        {
            return this.hasRole;
        }
        
        private readonly GroupRole? role;
        public  GroupRole? Role()
        {
            return this.role;
        }
        
        private readonly  string key;
        public  string Key
        {
            get
            {
                return this.key;
            }
        }
        
        private readonly  string adminDescription;
        public  string AdminDescription
        {
            get
            {
                return this.adminDescription;
            }
        }
        
        private readonly  IReadOnlyList<Guid> memberIds;
        public  IReadOnlyList<Guid> MemberIds()
        {
            return this.memberIds;
        }
        
        /// <summary>
        /// The parameter cle becomes key. The two factories below fill this constructor for each
        /// shape so the unused fields stay null.
        /// </summary>
        public GroupEntry(Guid groupId, string groupName, string label, string domain, bool isDefault, bool hasRole, GroupRole? role, string cle, string adminDescription, IReadOnlyList<Guid> memberIds)
        {
            this.groupId = groupId;
            this.groupName = groupName;
            this.label = label;
            this.domain = domain;
            this.isDefault = isDefault;
            this.hasRole = hasRole;
            this.role = role;
            this.key = cle;
            this.adminDescription = adminDescription;
            this.memberIds = memberIds;
        }
        
        /// <summary>
        /// Sets hasRole to true and leaves the admin description null, so Write emits the role and
        /// key fields.
        /// </summary>
        public static  GroupEntry CreateWithRole(Guid groupId, string groupName, string label, string domain, bool isDefault, GroupRole role, string cle, IReadOnlyList<Guid> memberIds)
        {
            return new GroupEntry(groupId, groupName, label, domain, isDefault, true, new GroupRole?(role), cle, null, memberIds);
        }
        
        /// <summary>
        /// Sets hasRole to false, with a null role and key, so Write emits the admin description
        /// field instead.
        /// </summary>
        public static  GroupEntry CreateWithAdminDescription(Guid groupId, string groupName, string label, string domain, bool isDefault, string adminDescription, IReadOnlyList<Guid> memberIds)
        {
            return new GroupEntry(groupId, groupName, label, domain, isDefault, false, default(GroupRole?), null, adminDescription, memberIds);
        }
        
        public static  GroupEntry FromReader(FieldReader reader)
        {
            // The shape is decided by whether the role field exists, read before anything else.
            bool hasRole = reader.Has(Messages.RoleField());
            Guid groupId = reader.GetGuid(Messages.GroupIdField());
            string groupName = reader.GetString(Messages.GroupNameField());
            string label = reader.GetString(Messages.LabelField());
            // The domain is stored under Messages.Domain(), the same text that labels
            // AccountLocation.Domain.
            string domain = reader.GetString(Messages.Domain());
            bool isDefault = reader.GetBool(Messages.IsDefaultField());
            
            GroupRole? role;
            if (! hasRole)
            {
                role = null;
            }
            else
            {
                // The role text is turned back into a GroupRole through the label table's
                // FindCode, which inverts what Write stored through GetLabel.
                role = reader.GetItems<GroupRole>(Messages.RoleField(), EnumLabels.LabelsForLowerM.FindCode);
            }

            // The key is read only for role entries and the admin description only for the others.
            // If a document holds both fields, the one that does not fit its shape is dropped.
            return new GroupEntry(groupId, groupName, label, domain, isDefault, hasRole,
                role, hasRole ? reader.GetStringOrNull(Messages.Key()) : null, hasRole ? null : reader.GetStringOrNull(Messages.AdminDescriptionField()), reader.GetGuidList(Messages.MemberIdsField()));
        }
        
        public  void Write(JsonWriter writer, bool compact)
        {
            writer.BeginObject();
            writer.WriteName(Messages.GroupIdField()).Write(this.GroupId());
            writer.WriteName(Messages.GroupNameField()).WriteString(this.GroupName());
            writer.WriteName(Messages.LabelField()).WriteString(this.Label());
            writer.WriteName(Messages.Domain()).WriteString(this.Domain());
            writer.WriteName(Messages.IsDefaultField()).Write(this.IsDefault());
            if (this.HasRole())
            {
                // The role is stored as its label text. A null role is written as null, which
                // still creates the field, so reading back keeps hasRole true.
                writer.WriteName(Messages.RoleField()).WriteString((this.Role() != null) ? EnumLabels.GetLabel(this.Role().Value) : null);
                // The key goes under Messages.Key(), the same text that labels
                // StartMarker.Conflict.
                writer.WriteName(Messages.Key()).WriteString(this.Key);
            }
            else
            {
                writer.WriteName(Messages.AdminDescriptionField()).WriteString(this.AdminDescription);
            }
            // Member ids are written as a list, which FromReader reads back through GetGuidList.
            writer.WriteName(Messages.MemberIdsField()).Write(this.MemberIds());
            writer.EndContainer();
        }
    }
}
