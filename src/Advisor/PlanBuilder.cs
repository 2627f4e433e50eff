/*
 * Plans directory account changes for a set of student records. Each student is matched to an
 * existing account, to a new account or to an open question, and each case becomes a ProjectInfo
 * operation with directives, group additions and removals, and needed containers. Create, or
 * CreateFromPlanId when reactivating archived accounts, builds the instance; the constructor
 * indexes the dossier's accounts and groups. Create then builds a SymbolContext per student, plans
 * logins, registers the class group lines, sends every context to one Build*Operation method and
 * handles leftover accounts. The builders share the operations list, the target and column caches,
 * the renames and reservedNames sets, the login rules and the reporter registry that keeps common
 * names unique. BuildResult must run last: it settles which operations are emitted, sorts and
 * numbers them, batches membership changes into numbered steps and packs everything into a
 * Submission.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Access;
using ActiveDirectorySync;
using App.Accounts;
using App.Commands;
using Core;
using Models;

namespace Advisor
{
    /// <summary>
    /// Instances come from Create or CreateFromPlanId, which fill the lookup tables and the
    /// operations before BuildResult is called. Most collections are public readonly fields whose
    /// contents the Build* methods change. Calling a Build* method again for the same input
    /// therefore appends a second operation, because CreateOperation always adds to the list.
    /// </summary>
    internal sealed class PlanBuilder
    {
        /// <summary>
        /// Links one directive to every operation that depends on it. BuildResult can then give the
        /// step a sequential id and write that id into the Notes of each linked operation.
        /// </summary>
        private sealed class PendingStep
        {
            public CriterionInfo Step;

            public List<ProjectInfo> Operations;

            public string SortKey;

            public PendingStep(CriterionInfo step, List<ProjectInfo> operations)
            {
                this.Step = step;
                this.Operations = operations;
                // The key puts the position first, formatted with the sG() format under the
                // invariant culture, then the normalized label, then the reference, joined by the
                // rd() separator. Steps with equal positions are therefore ordered by label and
                // then by reference.
                this.SortKey = step.Position.ToString(Resources.Messages.sG(), CultureInfo.InvariantCulture) + Resources.Messages.rd() + TextHelpers.Normalize(step.Label) + Resources.Messages.rd() + step.Reference;
            }
        }

        /// <summary>
        /// One contributor to a batched membership step: the operation whose Summary is written
        /// into the batch, and the membership key it supplied, such as qp() plus the account id.
        /// </summary>
        private sealed class StepOwner
        {
            public ProjectInfo Operation;

            public string Key;

            public StepOwner(ProjectInfo operation, string key)
            {
                this.Operation = operation;
                this.Key = key;
            }
        }

        public readonly ReportModel options;

        public readonly DocumentRecord source;

        /// <summary>
        /// Reference date taken from the record's period. The DaysUntil checks for recently expired
        /// accounts and for expiry operations measure against it.
        /// </summary>
        public readonly CalendarDate sourceType;

        /// <summary>
        /// Formatted form of sourceType. It is written into the office-location text of disabled
        /// accounts and into the folder value built by GetPathSplit.
        /// </summary>
        public readonly string typeName;

        /// <summary>
        /// Record.Index() when positive, otherwise derived from sourceType by
        /// PeriodMath.ToPeriodIndex. FileNameBuilder and DemandPlanner both receive this value, so
        /// every login planned in one run uses the same index.
        /// </summary>
        public readonly int precision;

        public readonly CookieData context;

        public readonly global::Models.Dossier catalog;

        public readonly RootSettings mapping;

        /// <summary>
        /// Scope filter read by IsInScope. None rejects every account, ByClass and ByLevel restrict
        /// to classes registered through RegisterClass, and any other value accepts all accounts.
        /// </summary>
        public PlanMode mode;

        /// <summary>
        /// When set, every disable operation from BuildSpecialOperation is created with ShouldEmit
        /// false and an explanatory tag.
        /// </summary>
        public bool isShared;

        /// <summary>
        /// Copied from record.IsActive(). When true, the expected home-folder codes of a non-staff
        /// student with tags come from the tags alone instead of a MemberOf check. In that mode
        /// notes-based homonym pairs are not collected, no expiry operations are built, and
        /// BuildResult counts unreferenced student accounts.
        /// </summary>
        public bool isFlat;

        /// <summary>
        /// Create leaves this at its default and CreateFromPlanId sets it to Linked. BuildResult
        /// lists staff and service accounts only when it equals ItemType.Full, and writes it into
        /// the Submission.
        /// </summary>
        public ItemType status;

        /// <summary>
        /// Starts from record.Source. When it is null, BuildResult builds a fresh Ticket from the
        /// student counters instead.
        /// </summary>
        public Ticket? plan;

        public string? planText;

        /// <summary>
        /// Fields that BuildCallOperation compares one by one. The array order is the order in
        /// which changed keys are recorded and later listed in the Update tag. GetAccountField maps
        /// each of these keys to an account value.
        /// </summary>
        private static readonly string[] FieldKeys = new string[]
        {
            Resources.Messages.md(),
            Resources.Messages.mE(),
            Resources.Messages.mD(),
            Resources.Messages.me(),
            Resources.Messages.hw(),
            Resources.Messages.mc(),
            Resources.Messages.mg(),
            Resources.Messages.mI(),
            Resources.Messages.mH(),
            Resources.Messages.mh(),
            Resources.Messages.hs(),
            Resources.Messages.ht(),
            Resources.Messages.IM(),
            Resources.Messages.hT()
        };

        /// <summary>
        /// Starts as the report model's Surname and is replaced by the dossier tag equal to it
        /// ignoring case, so the dossier's own casing is kept. ResolveTarget appends it to every
        /// generated container path, and CreateEmptyTarget uses it as the path of empty targets.
        /// </summary>
        public string keyName;

        /// <summary>
        /// Same lookup as keyName but starting from GivenName. BuildSpecialOperation moves disabled
        /// accounts under this path.
        /// </summary>
        public string ownerName;

        /// <summary>
        /// Sum of identifier counts over the answer batches named sD(). It is set at the end of
        /// Create and written as info.Version by BuildResult.
        /// </summary>
        private int batchCount;

        /// <summary>
        /// Issue codes that make HasSpecialFlag true. Create counts students carrying any of them
        /// in countMissing.
        /// </summary>
        private static readonly string[] IssueCodes = new string[]
        {
            Resources.Messages.sM(),
            Resources.Messages.sm(),
            Resources.Messages.ro(),
            Resources.Messages.sN()
        };

        /// <summary>
        /// Translated labels for the same four codes. DescribeIssues formats any other code with
        /// SB() instead.
        /// </summary>
        private static readonly Dictionary<string, string> IssueLabels = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { Resources.Messages.sM(), Localizer.Translate(Resources.Messages.sn()) },
            { Resources.Messages.sm(), Localizer.Translate(Resources.Messages.sO()) },
            { Resources.Messages.ro(), Localizer.Translate(Resources.Messages.so()) },
            { Resources.Messages.sN(), Localizer.Translate(Resources.Messages.sP()) }
        };

        /// <summary>
        /// Sort order of operation kinds in BuildResult, and the full set of counters it seeds.
        /// Every JobType assigned to an operation must appear here: the counter dictionary is
        /// seeded only from this array, so incrementing the count for a missing kind would throw.
        /// </summary>
        private static readonly JobType[] KindOrder = new JobType[]
        {
            JobType.Pending,
            JobType.Create,
            JobType.Move,
            JobType.Rename,
            JobType.Reactivate,
            JobType.Linked,
            JobType.Update,
            JobType.NoClass,
            JobType.Disable,
            JobType.Expire,
            JobType.Scheduled,
            JobType.Unchanged,
            JobType.Ignored
        };

        /// <summary>
        /// Only these references, in this order, are copied into each output dossier entry. Other
        /// references added through AddReference are not copied.
        /// </summary>
        private static readonly string[] TaggedKeys = new string[]
        {
            Resources.Messages.D(),
            Resources.Messages.E(),
            Resources.Messages.F(),
            Resources.Messages.G(),
            Resources.Messages.H(),
            Resources.Messages.I(),
            Resources.Messages.J(),
            Resources.Messages.K(),
            Resources.Messages.L()
        };

        /// <summary>
        /// Settings from the answer annotations, stored by Create. BuildResult passes them on and
        /// gives the column catalog a clone, or an empty DataBag when this is null.
        /// </summary>
        private DataBag? summaryBag;

        /// <summary>
        /// Every operation in creation order. CreateOperation is the only method that adds to it.
        /// </summary>
        public readonly List<ProjectInfo> operations = new List<ProjectInfo>();

        /// <summary>
        /// Dossier accounts keyed by their id as formatted by GuidToString, compared ignoring case.
        /// For a duplicate id only the first account is kept.
        /// </summary>
        public readonly Dictionary<string, DirectoryAccount> columnsByName = new Dictionary<string, DirectoryAccount>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The deduplicated accounts, ordered by their id strings through
        /// CollectionHelpers.SortByKeys. The leftover-account passes in Create, CreateFromPlanId
        /// and BuildResult walk this list.
        /// </summary>
        public readonly List<DirectoryAccount> members = new List<DirectoryAccount>();

        /// <summary>
        /// Every group line keyed by id; a later line with the same id replaces the earlier one.
        /// RegisterNames reads IsDefault from these entries.
        /// </summary>
        public readonly Dictionary<string, GroupEntry> parametersByName = new Dictionary<string, GroupEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only group lines whose role is Prefixed, Tagged or Labelled, turned into TableRows.
        /// GetSortedMembers keeps an account's managed groups only when they are found here.
        /// </summary>
        public readonly Dictionary<string, TableRow> actualsByName = new Dictionary<string, TableRow>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Groups from dossier.Notes() keyed by id. HasMatchingParameter checks their member lists
        /// and BuildColumnOperation reads their AdminDescription.
        /// </summary>
        public readonly Dictionary<string, GroupEntry> parameterInfoByName = new Dictionary<string, GroupEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The dossier tags with nulls replaced. ResolveTarget searches them for existing container
        /// paths.
        /// </summary>
        public readonly List<string> names = new List<string>();

        /// <summary>
        /// ResultContexts keyed by their Reference. Different class and level pairs that render to
        /// the same container share one instance, and so share one container step.
        /// </summary>
        private readonly Dictionary<string, ResultContext> targetsByKey = new Dictionary<string, ResultContext>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Cache of ResolveTarget results for each pair, keyed by class and level names joined with
        /// rd() and compared ordinally.
        /// </summary>
        private readonly Dictionary<string, ResultContext> targetsByPair = new Dictionary<string, ResultContext>(StringComparer.Ordinal);

        /// <summary>
        /// BuildColumnList results keyed by class key and level key. Every caller with the same
        /// keys receives the same List instance.
        /// </summary>
        private readonly Dictionary<string, List<ReportLine>> columnListCache = new Dictionary<string, List<ReportLine>>(StringComparer.Ordinal);

        /// <summary>
        /// Registered group lines by Code. targetList holds the same lines in first-registration
        /// order, and a line registered again under an existing code takes over the original
        /// position.
        /// </summary>
        public readonly Dictionary<string, ReportLine> orderedTargets = new Dictionary<string, ReportLine>(StringComparer.OrdinalIgnoreCase);

        public readonly List<ReportLine> targetList = new List<ReportLine>();

        /// <summary>
        /// Tracks the names already taken in each container, for ResolveUniqueName. Create and
        /// CreateFromPlanId replace it with a registry seeded from the dossier before any operation
        /// is built.
        /// </summary>
        public OwnershipRegistry reporter = new OwnershipRegistry();

        /// <summary>
        /// Data bags for groups to be created whose Footer matched QuotePattern. BuildResult fills
        /// them and passes them to the method body info.
        /// </summary>
        public readonly List<DataBag> extras = new List<DataBag>();

        /// <summary>
        /// Login planning results from DemandPlanner. They are keyed by student code for new
        /// accounts, and by Rj() plus the code for rename proposals.
        /// </summary>
        public readonly Dictionary<string, Advisory> rules = new Dictionary<string, Advisory>(StringComparer.Ordinal);

        /// <summary>
        /// Planning results that carry a source and for which an answer existed, gathered in
        /// Create.
        /// </summary>
        public readonly List<NameBundle> notes = new List<NameBundle>();

        /// <summary>
        /// References of targets whose group-creation question was answered with mX(). For these,
        /// the creation prompt is skipped and the account operation is built directly.
        /// </summary>
        public readonly HashSet<string> reservedNames = CollectionHelpers.CreateIgnoreCaseSet();

        /// <summary>
        /// Maps a normalized class key to the first spelling seen for it in Create. GetAliasName
        /// and BuildCallOperation read it, so all students of one class share one spelling.
        /// </summary>
        public readonly Dictionary<string, string> renames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Account ids claimed by a student context or an attachment. BuildResult leaves staff
        /// accounts in this set out of its account list.
        /// </summary>
        public readonly HashSet<string> keyColumns = CollectionHelpers.CreateIgnoreCaseSet();

        /// <summary>
        /// Account ids referenced by attachments, answers, annotations, batches or matched
        /// contexts. The leftover-account pass in Create skips these, and the flat-mode count in
        /// BuildResult ignores them.
        /// </summary>
        public readonly HashSet<string> usedNames = CollectionHelpers.CreateIgnoreCaseSet();

        /// <summary>
        /// Student accounts whose scope is neither Default nor Managed. BuildResult reports them by
        /// login and distinguished name.
        /// </summary>
        public readonly List<DirectoryAccount> pendingMembers = new List<DirectoryAccount>();

        /// <summary>
        /// Headings of hidden group lines, without duplicates, reported in info.Comments.
        /// </summary>
        public readonly List<string> fixedNames = new List<string>();

        /// <summary>
        /// Normalized class keys of registered students. In ByClass mode, IsInScope checks account
        /// titles against this set.
        /// </summary>
        public readonly HashSet<string> allowedNames = CollectionHelpers.CreateIgnoreCaseSet();

        /// <summary>
        /// Target, source and version signatures already passed to RegisterClass, so each distinct
        /// combination is registered once.
        /// </summary>
        public readonly HashSet<string> seenSignatures = CollectionHelpers.CreateIgnoreCaseSet();

        /// <summary>
        /// Normalized version labels and class labels of registered students. In ByLevel mode,
        /// IsInScope checks account class labels against this set.
        /// </summary>
        public readonly HashSet<string> allowedSignatures = CollectionHelpers.CreateIgnoreCaseSet();

        /// <summary>
        /// Names of descriptors whose Kind is sC(). BuildResult lists the pending, unanswered
        /// operations that carry these identifiers.
        /// </summary>
        public readonly List<string> tableNames = new List<string>();

        /// <summary>
        /// Copies the settings, derives the period values and indexes the dossier. When the
        /// constructor returns, the reporter, rules, renames and reserved sets are still empty;
        /// Create or CreateFromPlanId fills them.
        /// </summary>
        public PlanBuilder(ReportModel reportModel, DocumentRecord record, CookieData cookies, global::Models.Dossier dossier, RootSettings settings, PlanMode planMode, bool shared)
        {
            options = reportModel;
            source = record;
            context = cookies;
            catalog = dossier;
            mapping = settings;
            mode = planMode;
            isShared = shared;
            sourceType = record.Period();
            typeName = global::Core.DateTimeFormatting.FormatCalendarDate(sourceType);
            precision = ((record.Index() > 0) ? record.Index() : PeriodMath.ToPeriodIndex(sourceType));
            isFlat = record.IsActive();
            plan = record.Source;
            planText = record.FileFingerprint;
            keyName = reportModel.Surname;
            ownerName = reportModel.GivenName;
            // Null tags become Resources.Messages.a(), so the later string comparisons never meet
            // null.
            foreach (string tag in dossier.Tags())
            {
                names.Add(tag ?? Resources.Messages.a());
            }

            // When several tags match ignoring case, the last match wins, separately for keyName
            // and for ownerName.
            foreach (string name in names)
            {
                bool flag2 = TextUtilities.EqualsIgnoreCase(name, reportModel.Surname);
                if (flag2)
                {
                    keyName = name;
                }

                bool flag3 = TextUtilities.EqualsIgnoreCase(name, reportModel.GivenName);
                if (flag3)
                {
                    ownerName = name;
                }
            }

            List<DirectoryAccount> accounts = new List<DirectoryAccount>();
            List<string> keys = new List<string>();
            foreach (DirectoryAccount account in dossier.Headers())
            {
                string key = TextUtilities.GuidToString(account.GetAccountId());
                // A repeated id keeps the first account and is left out of members.
                if (!columnsByName.ContainsKey(key))
                {
                    columnsByName[key] = account;
                    accounts.Add(account);
                    keys.Add(key);
                }
            }

            members.AddRange(CollectionHelpers.SortByKeys<DirectoryAccount>((IReadOnlyList<DirectoryAccount>)accounts, (IReadOnlyList<string>)keys));
            foreach (GroupEntry group in dossier.Lines())
            {
                string id = TextUtilities.GuidToString(group.GroupId());
                parametersByName[id] = group;
                GroupRole? role = group.Role();
                // Groups with any other role stay only in parametersByName and never appear among
                // an account's current groups.
                if (role != GroupRole.Prefixed && role != GroupRole.Tagged && role != GroupRole.Labelled)
                {
                    continue;
                }

                string value = TextHelpers.Normalize(group.Key);
                // Suffix joins the role text from DescribeRole, the normalized key and the id.
                // GetSortedMembers orders rows by it, so rows are grouped by role text first.
                actualsByName[id] = new TableRow
                {
                    Name = id,
                    Prefix = group.Domain() ?? Resources.Messages.a(),
                    Kind = role.Value,
                    Value = value,
                    Suffix = DescribeRole(role.Value) + Resources.Messages.rd() + value + Resources.Messages.rd() + id
                };
            }

            // A later group with the same id replaces the earlier one.
            foreach (GroupEntry group in dossier.Notes())
            {
                parameterInfoByName[TextUtilities.GuidToString(group.GroupId())] = group;
            }
        }

        /// <summary>
        /// Student tallies filled by Create: all students, students not Rejected, students carrying
        /// an issue code, students with the ro() issue, and Unassigned students. BuildResult copies
        /// them into the method body info.
        /// </summary>
        public int countAll;

        public int countNonDefault;

        public int countMissing;

        public int countMarked;

        public int countSpecial;

        /// <summary>
        /// Every operation must be created here to be sorted, numbered and emitted by BuildResult.
        /// The kind passed in is only a starting value; callers overwrite it through Settings.
        /// </summary>
        public ProjectInfo CreateOperation(string identifier, JobType jobType)
        {
            ProjectInfo j = new ProjectInfo();
            j.Identifier = identifier;
            j.Settings = jobType;
            ProjectInfo j2 = j;
            operations.Add(j2);
            return j2;
        }

        /// <summary>
        /// Maps one of the FieldKeys to the account's current value using ordinal string equality.
        /// A null or unknown key gives null, which the field loop treats like a blank current
        /// value.
        /// </summary>
        private static string? GetAccountField(DirectoryAccount account, string key)
        {
            if (key == null)
            {
                return null;
            }

            if (key == Resources.Messages.md())
            {
                return account.GetSurname();
            }

            if (key == Resources.Messages.mE())
            {
                return account.GetEmail();
            }

            if (key == Resources.Messages.mD())
            {
                return account.GetPhone();
            }

            if (key == Resources.Messages.me())
            {
                return account.GetTitle();
            }

            if (key == Resources.Messages.hw())
            {
                return account.GetDepartment();
            }

            if (key == Resources.Messages.mc())
            {
                return account.GetHomeFolder();
            }

            if (key == Resources.Messages.mg())
            {
                return account.GetCity();
            }

            if (key == Resources.Messages.mI())
            {
                return account.GetRegion();
            }

            if (key == Resources.Messages.mH())
            {
                return account.GetCountry();
            }

            if (key == Resources.Messages.mh())
            {
                return account.GetZipCode();
            }

            if (key == Resources.Messages.hs())
            {
                return account.SamAccountName;
            }

            if (key == Resources.Messages.ht())
            {
                return account.GetDisplayName();
            }

            if (key == Resources.Messages.IM())
            {
                return account.ParentPath;
            }

            if (key == Resources.Messages.hT())
            {
                return account.CommonName;
            }

            return null;
        }

        /// <summary>
        /// Plans the update of an existing account matched to a student. It returns early with a
        /// Pending operation for an unrecognized account, for an unconfirmed staff identity, or for
        /// a container that still needs a creation answer. Otherwise it computes the expected
        /// attributes, the group changes and any rename, adds a directive for each kind of change,
        /// picks one JobType from a fixed priority chain and adds explanatory tags and references.
        /// </summary>
        public ProjectInfo BuildCallOperation(SymbolContext item)
        {
            Document2 student = item.Target;
            DirectoryAccount account = item.Handler;
            string code = item.Text;
            string accountId = TextUtilities.GuidToString(account.GetAccountId());
            string login = account.SamAccountName ?? Resources.Messages.a();
            bool isStaff = account.GetStatus() == AccountCategory.Staff;
            AccountIdKind? accountType = account.GetAccountType();
            bool disabled = account.IsDisabled();
            IReadOnlyList<string> tags = student.GetTags();
            List<TableRow> currentGroups = GetSortedMembers(account);
            // Accounts of Unrecognized type are never changed. The operation stays Pending,
            // records the current state and shows the office location.
            if (accountType.GetValueOrDefault() == AccountIdKind.Unrecognized)
            {
                ProjectInfo locked = CreateOperation(code, JobType.Pending);
                locked.Location = CreateHolder(student, code);
                ApplyNames(locked, student);
                locked.Compilation = ToBeneficiary(account);
                locked.Start = BuildAccountBag(account, currentGroups);
                locked.AddTag(Localizer.Format(Resources.Messages.Rf(), new object[] { account.GetOfficeLocation() }));
                return locked;
            }

            Question? identityQuestion = null;
            string note = TextUtilities.TrimValue(account.GetNote());
            // A staff account with a note is linked only after the question built here is answered
            // with Rh(). Students without tags skip the question.
            if (isStaff && note.Length > 0 && tags.Count > 0)
            {
                string hint = note;
                // When the note matches SeparatorPattern, only its last three characters are shown
                // after the RG() prefix. Math.Max keeps shorter notes whole; for example, a
                // two-character note gives Substring(0).
                if (TextUtilities.SeparatorPattern.IsMatch(note))
                {
                    hint = Resources.Messages.RG() + note.Substring(Math.Max(0, note.Length - 3));
                }

                Party[] choices = new Party[]
                {
                    new global::App.Accounts.Party(Resources.Messages.Rg(), Localizer.Translate(Resources.Messages.RH())),
                    new global::App.Accounts.Party(Resources.Messages.Rh(), Localizer.Translate(Resources.Messages.RI()))
                };
                // The stored answer counts only if it equals a choice name ignoring case; anything
                // else becomes null.
                string? answer = ResolveChoice(choices, false, context.GetScopedText(code, DetailKind.IdentityCheck));
                identityQuestion = new Question(DetailKind.IdentityCheck, Localizer.Format(Resources.Messages.Ri(), new object[] { login, hint }), choices, false, answer, null);
                // Any answer other than Rh(), including no answer, ends the method here. Rg() adds
                // the CloseTag text, a missing answer adds LeadingSeparator, and the question is
                // attached as Owner.
                if (!string.Equals(answer, Resources.Messages.Rh(), StringComparison.Ordinal))
                {
                    ProjectInfo pending = CreateOperation(code, JobType.Pending);
                    pending.Location = CreateHolder(student, code);
                    ApplyNames(pending, student);
                    pending.Compilation = ToBeneficiary(account);
                    pending.Start = BuildAccountBag(account, currentGroups);
                    pending.Owner = identityQuestion;
                    pending.AddTag(string.Equals(answer, Resources.Messages.Rg(), StringComparison.Ordinal) ? CloseTag() : LeadingSeparator());
                    return pending;
                }
            }

            string className = TextHelpers.CollapseSpaces(student.GetSource());
            // A student counts as having no class when enrollment is Unassigned or when the class
            // name is blank after spaces are collapsed.
            bool noClass = student.GetScale() == EnrollmentStatus.Unassigned || className.Length == 0;
            // Dated and Suffixed types take the archived path with a RenamePage step, and Named
            // takes the UpdateGroup step. keepDisabled marks archived accounts with mail enabled
            // and is inverted into the Qa() value written later.
            bool archived = accountType.GetValueOrDefault() == AccountIdKind.Dated || accountType.GetValueOrDefault() == AccountIdKind.Suffixed;
            bool pendingAccount = accountType.GetValueOrDefault() == AccountIdKind.Named;
            bool keepDisabled = archived && account.IsMailEnabled();
            string parentPath = account.ParentPath ?? Resources.Messages.a();
            string title = TextUtilities.TrimValue(account.GetTitle());
            string classKey = student.GetTarget() ?? Resources.Messages.a();
            if (classKey.Length == 0 && className.Length > 0)
            {
                classKey = TextHelpers.Normalize(className);
            }

            string aliasName = Resources.Messages.a();
            string fallbackName = Resources.Messages.a();
            ResultContext target;
            // Without a class, a non-archived account gets a target at its own parent path, so
            // moved stays false and nothing is relocated. An archived account gets
            // CreateEmptyTarget, whose path is keyName. Both targets have HasErrors true, so no
            // container step is requested for them.
            if (noClass)
            {
                ResultContext empty;
                if (!archived)
                {
                    empty = new ResultContext();
                    empty.Message = parentPath;
                    empty.HasErrors = true;
                    empty.Detail = Resources.Messages.a();
                    empty.Reference = Resources.Messages.a();
                }
                else
                {
                    empty = CreateEmptyTarget();
                }

                target = empty;
            }
            else
            {
                // The renames table gives the class spelling shared by every student with this
                // class key. The fallback label comes from the version, or else from the class
                // label of the alias.
                aliasName = renames.TryGetValue(classKey, out string? renamed) ? renamed : className;
                fallbackName = TextHelpers.CollapseSpaces(student.GetVersion());
                if (fallbackName.Length == 0)
                {
                    fallbackName = global::App.Commands.TextNormalizer.GetClassLabel(aliasName);
                }

                // HasErrors false means ResolveTarget found no existing container. Unless creation
                // is switched off or the user already accepted this container (reservedNames), the
                // account is not updated yet; BuildAliasOperation asks whether to create the
                // container instead.
                target = ResolveTarget(aliasName, fallbackName);
                if (!target.HasErrors && !options.IsDisabled && !reservedNames.Contains(target.Reference))
                {
                    return BuildAliasOperation(item, target, account);
                }
            }

            // Paths are compared trimmed and ignoring case, so a difference in trailing spaces
            // alone does not count as a move.
            bool moved = !string.Equals(parentPath.Trim(), target.Message.Trim(), StringComparison.OrdinalIgnoreCase);
            string fullName = NameFormatter.Format(student.GetDescription(), student.GetFooter(), options.Address);
            DataBag expected = new DataBag();
            expected[Resources.Messages.md()] = TextUtilities.TrimValue(student.GetDescription());
            expected[Resources.Messages.mE()] = TextUtilities.TrimValue(student.GetFooter());
            expected[Resources.Messages.mD()] = fullName;
            // me() and hw() are set only in these branches. A non-staff, non-archived student
            // without a class gets neither key, so those fields are left alone. An archived
            // account without a class has me() set to null.
            if (noClass)
            {
                if (archived)
                {
                    expected[Resources.Messages.me()] = null;
                    expected[Resources.Messages.hw()] = options.Group;
                }
                else if (isStaff)
                {
                    expected[Resources.Messages.hw()] = options.Group;
                }
            }
            else
            {
                expected[Resources.Messages.me()] = aliasName;
                // The hw() value is the Nationality template with the gl() token replaced by the
                // class alias and the Ld() token by the fallback label, the same result
                // ReplaceTokens gives for a non-empty class.
                expected[Resources.Messages.hw()] = options.Nationality.Replace(Resources.Messages.gl(), aliasName).Replace(Resources.Messages.Ld(), fallbackName);
            }

            string? homeFolder = account.GetHomeFolder();
            string? expectedGroups;
            bool groupsChanged = false;
            // Staff always get the merged tag codes, with no change flag. Flat-mode students with
            // tags get the same merge, flagged as changed if it differs from the current
            // home-folder value. All other students are checked against MemberOf below.
            if (isStaff)
            {
                expectedGroups = global::App.Columns.CodeListHelper.MergeCodes(tags, null);
            }
            else if (isFlat && tags.Count > 0)
            {
                expectedGroups = global::App.Columns.CodeListHelper.MergeCodes(tags, null);
                if (!global::App.Columns.CodeListHelper.SameCodes(homeFolder, expectedGroups))
                {
                    groupsChanged = true;
                }
            }
            else
            {
                HashSet<string> memberOf = CollectionHelpers.CreateIgnoreCaseSet();
                foreach (string dn in account.MemberOf)
                {
                    memberOf.Add(dn);
                }

                bool missing = false;
                foreach (string tag in tags)
                {
                    // A tag that is empty, starts with RJ() or already appears in MemberOf needs
                    // nothing. The first tag that does not meet these conditions stops the loop
                    // and triggers a merge with the current MemberOf list.
                    if (!string.IsNullOrEmpty(tag) && !tag.StartsWith(Resources.Messages.RJ(), StringComparison.Ordinal) && !memberOf.Contains(tag))
                    {
                        missing = true;
                        break;
                    }
                }

                // The expected value defaults to the current one, so no change is recorded unless
                // a tag was missing and the merged codes differ.
                expectedGroups = homeFolder;
                if (missing)
                {
                    expectedGroups = global::App.Columns.CodeListHelper.MergeCodes(tags, account.MemberOf);
                    if (!global::App.Columns.CodeListHelper.SameCodes(homeFolder, expectedGroups))
                    {
                        groupsChanged = true;
                    }
                }
            }

            string? newLogin = null;
            string? newDisplayName = null;
            // A rename proposal planned in Create under Rj() plus the code applies only when the
            // advisory has no source and its login differs from the current login ignoring case.
            if (rules.TryGetValue(Resources.Messages.Rj() + code, out Advisory? advisory) && !advisory.HasSource() && !string.Equals(advisory.Prefix(), login, StringComparison.OrdinalIgnoreCase))
            {
                newLogin = advisory.Prefix();
                newDisplayName = advisory.QualifiedName();
            }

            string? proposedLogin = newLogin;
            // The proposal stays in proposedLogin for the tags and the K() reference. The login
            // and display name actually change only when the code is among the context roles.
            if (newLogin != null && !context.GetRoles().Contains(code))
            {
                newLogin = null;
                newDisplayName = null;
            }

            string effectiveLogin = newLogin ?? login;
            string commonName = account.CommonName ?? Resources.Messages.a();
            string newCommonName = commonName;
            string truncated = fullName;
            // The common name is compared with the full name cut to 64 characters. For a
            // 70-character full name, the TextHelpers.Truncate result is what gets compared, so a
            // long name that was already cut does not count as changed.
            if (truncated.Length > 64)
            {
                truncated = TextHelpers.Truncate(fullName, 64);
            }

            // A new unique name is resolved only when the account moves or its common name
            // differs. ResolveUniqueName also registers the name in reporter, so later accounts in
            // the same container avoid it.
            if (moved || !string.Equals(commonName, truncated, StringComparison.Ordinal))
            {
                newCommonName = ResolveUniqueName(fullName, effectiveLogin, target.Message);
            }

            // Students without a class who are neither archived nor staff keep their current
            // groups, and targetValues stays equal to currentValues.
            bool skipGroups = noClass && !archived && !isStaff;
            List<ReportLine> missingGroups = new List<ReportLine>();
            List<TableRow> extraGroups = new List<TableRow>();
            List<object?> currentValues = ToTargetValues((IEnumerable<TableRow>)currentGroups);
            List<object?> targetValues = currentValues;
            if (!skipGroups)
            {
                // Each wanted line is looked up among the current groups by DisplayText, compared
                // ordinally. The wanted-names set ignores case and is used after the loop to find
                // the groups the account should leave.
                List<ReportLine> wanted = BuildColumnList(student, noClass);
                HashSet<string> wantedNames = CollectionHelpers.CreateIgnoreCaseSet();
                foreach (ReportLine line in wanted)
                {
                    string lineName = line.DisplayText();
                    if (lineName.Length > 0)
                    {
                        wantedNames.Add(lineName);
                    }

                    bool found = false;
                    if (lineName.Length > 0)
                    {
                        foreach (TableRow row in currentGroups)
                        {
                            if (string.Equals(row.Name, lineName, StringComparison.Ordinal))
                            {
                                found = true;
                            }
                        }
                    }

                    // A line with no Text but a Fallback id refers to a group from the dossier
                    // notes. Membership in it is checked through that group's member ids instead.
                    if (!found && line.Text.Length == 0 && line.Fallback.Length > 0)
                    {
                        found = HasMatchingParameter(line.Fallback, accountId);
                    }

                    if (!found)
                    {
                        missingGroups.Add(line);
                    }
                }

                foreach (TableRow row in currentGroups)
                {
                    if (!wantedNames.Contains(row.Name))
                    {
                        extraGroups.Add(row);
                    }
                }

                targetValues = ToTargetValues((IEnumerable<ReportLine>)wanted);
            }

            // Created as Unchanged; the final kind is chosen below, once all differences are
            // known.
            ProjectInfo operation = CreateOperation(code, JobType.Unchanged);
            operation.Location = CreateHolder(student, code);
            ApplyNames(operation, student);
            operation.Compilation = ToBeneficiary(account);
            // The start state uses the headings of the current groups in GetSortedMembers order.
            // The end state, set later, uses the headings of the wanted lines.
            operation.Start = BuildAccountBag(account.SamAccountName, account.GetDisplayName(), account.CommonName, account.ParentPath, title, currentValues);
            // An identity question that was answered Rh() takes precedence over the question from
            // the context.
            operation.Owner = identityQuestion ?? item.Parent;
            string classLabel = noClass ? title : aliasName;
            if (classLabel.Length == 0)
            {
                classLabel = Localizer.Translate(Resources.Messages.RK());
            }

            OptionalId targetId = ToOptionalId(accountId);
            // Staff accounts get an UpdateObject step at position 20. It sets the office location
            // to Rk() and the home-folder codes, and sets the Eq() flag when the code is among the
            // context tags.
            if (isStaff)
            {
                DataBag before = new DataBag();
                before[Resources.Messages.mF()] = account.GetOfficeLocation();
                before[Resources.Messages.mc()] = homeFolder;
                DataBag after = new DataBag();
                after[Resources.Messages.mF()] = Resources.Messages.Rk();
                after[Resources.Messages.mc()] = expectedGroups ?? homeFolder;
                DataBag extra = new DataBag();
                extra[Resources.Messages.Eq()] = context.GetTags().Contains(code);
                operation.Directives.Add(new CriterionInfo(ActionKind.UpdateObject, 20, Localizer.Format(Resources.Messages.RL(), new object[] { login, classLabel }), targetId, before, after, extra, accountId));
            }

            bool reactivate = false;
            CalendarDate? expiry = null;
            bool recentlyExpired = false;
            if (archived)
            {
                expiry = account.GetExpiry();
                // recentlyExpired needs an expiry date whose DaysUntil(sourceType) is 7 or less;
                // for example, 5 gives true and 12 gives false. Reactivation also needs
                // options.IsBoarder and an account that is neither keepDisabled nor recently
                // expired.
                recentlyExpired = expiry.HasValue && !(expiry.Value.DaysUntil(sourceType) > 7);
                reactivate = options.IsBoarder && !keepDisabled && !recentlyExpired;
                DataBag before = new DataBag();
                before[Resources.Messages.mF()] = account.GetOfficeLocation();
                before[Resources.Messages.IM()] = parentPath;
                before[Resources.Messages.Qa()] = disabled;
                DataBag after = new DataBag();
                after[Resources.Messages.mF()] = Resources.Messages.Rk();
                after[Resources.Messages.IM()] = target.Message;
                after[Resources.Messages.hT()] = newCommonName;
                after[Resources.Messages.Qa()] = !keepDisabled;
                // Class and department come from the expected values when those were set,
                // otherwise from the current account, so the RenamePage step carries both values.
                // The field loop below skips these two keys for archived accounts.
                after[Resources.Messages.me()] = expected.Contains(Resources.Messages.me()) ? TextUtilities.TrimToNull(expected[Resources.Messages.me()] as string) : TextUtilities.TrimToNull(title);
                after[Resources.Messages.hw()] = expected.Contains(Resources.Messages.hw()) ? expected[Resources.Messages.hw()] : TextUtilities.TrimToNull(account.GetDepartment());
                DataBag extra = new DataBag();
                extra[Resources.Messages.Rl()] = reactivate;
                operation.Directives.Add(new CriterionInfo(ActionKind.RenamePage, 25, Localizer.Format(Resources.Messages.RM(), new object[] { login, classLabel }), targetId, before, after, extra, accountId));
                operation.HasErrors = reactivate;
            }

            // Named accounts get an UpdateGroup step at position 40 that sets Rk() and a true Qa()
            // value, and the operation is flagged HasErrors.
            if (pendingAccount)
            {
                DataBag before = new DataBag();
                before[Resources.Messages.mF()] = account.GetOfficeLocation();
                DataBag after = new DataBag();
                after[Resources.Messages.mF()] = Resources.Messages.Rk();
                after[Resources.Messages.Qa()] = true;
                operation.Directives.Add(new CriterionInfo(ActionKind.UpdateGroup, 40, Localizer.Format(Resources.Messages.Rm(), new object[] { login, classLabel }), targetId, before, after, null, accountId));
                operation.HasErrors = true;
            }

            DataBag oldValues = new DataBag();
            DataBag newValues = new DataBag();
            List<string> changedKeys = new List<string>();
            DataBag? formatArgs = null;
            // Template values for the remaining fields are built only when at least one of the
            // three templates is configured. The effective login, including any confirmed rename,
            // fills the login token.
            if (options.Level.Length > 0 || options.BirthPlace.Length > 0 || options.Guardian.Length > 0)
            {
                formatArgs = BuildFormatArgs(effectiveLogin);
            }

            // Each key has its own rule for counting as changed. The three name keys always
            // compare trimmed values. me() and hw() count only for non-archived accounts with an
            // expected value, mc() only for non-staff with groupsChanged, hs() and ht() only with
            // a confirmed new login, IM() only for a non-archived move, and hT() for a
            // non-archived name change. Any other key only fills a blank current value from the
            // templates and never overwrites an existing value.
            foreach (string key in FieldKeys)
            {
                string? oldValue = null;
                string? newValue = null;
                bool changed = false;
                if (key == Resources.Messages.md() || key == Resources.Messages.mE() || key == Resources.Messages.mD())
                {
                    oldValue = GetAccountField(account, key);
                    newValue = expected[key] as string;
                    changed = !string.Equals(TextUtilities.TrimValue(oldValue), TextUtilities.TrimValue(newValue), StringComparison.Ordinal);
                }
                else if (key == Resources.Messages.me() || key == Resources.Messages.hw())
                {
                    if (!archived && expected.Contains(key))
                    {
                        oldValue = GetAccountField(account, key);
                        newValue = expected[key] as string;
                        changed = !string.Equals(TextUtilities.TrimValue(oldValue), TextUtilities.TrimValue(newValue), StringComparison.Ordinal);
                    }
                }
                else if (key == Resources.Messages.mc())
                {
                    if (!isStaff & groupsChanged)
                    {
                        oldValue = homeFolder;
                        newValue = expectedGroups;
                        changed = true;
                    }
                }
                else if (key == Resources.Messages.hs())
                {
                    if (newLogin != null)
                    {
                        oldValue = login;
                        newValue = newLogin;
                        changed = true;
                    }
                }
                else if (key == Resources.Messages.ht())
                {
                    if (newLogin != null)
                    {
                        oldValue = account.GetDisplayName();
                        newValue = newDisplayName;
                        changed = true;
                    }
                }
                else if (key == Resources.Messages.IM())
                {
                    if (!archived & moved)
                    {
                        oldValue = parentPath;
                        newValue = target.Message;
                        changed = true;
                    }
                }
                else if (key == Resources.Messages.hT())
                {
                    if (!archived && !string.Equals(commonName, newCommonName, StringComparison.Ordinal))
                    {
                        oldValue = commonName;
                        newValue = newCommonName;
                        changed = true;
                    }
                }
                else if (formatArgs != null && formatArgs.Contains(key) && TextUtilities.TrimValue(GetAccountField(account, key)).Length == 0)
                {
                    oldValue = GetAccountField(account, key);
                    newValue = formatArgs[key] as string;
                    changed = true;
                }

                if (changed)
                {
                    // Changed values are stored trimmed, with blanks as null, and changedKeys
                    // keeps the FieldKeys order.
                    oldValues[key] = TextUtilities.TrimToNull(oldValue);
                    newValues[key] = TextUtilities.TrimToNull(newValue);
                    changedKeys.Add(key);
                }
            }

            // Because && binds tighter than ||, the !moved test applies only to the common-name
            // check. A common-name change counts as an identity change only when the account is
            // not moving; a change of any other listed key counts either way.
            bool identityChanged = TextUtilities.ContainsItem(changedKeys, Resources.Messages.md()) || TextUtilities.ContainsItem(changedKeys, Resources.Messages.mE()) || TextUtilities.ContainsItem(changedKeys, Resources.Messages.mD()) || TextUtilities.ContainsItem(changedKeys, Resources.Messages.hs()) || TextUtilities.ContainsItem(changedKeys, Resources.Messages.hT()) && !moved;
            // With no title, the current class falls back to the value of the first Prefixed group
            // in the sorted current groups.
            string currentClass = TextHelpers.Normalize(title);
            if (currentClass.Length == 0)
            {
                foreach (TableRow row in currentGroups)
                {
                    if (row.Kind == GroupRole.Prefixed)
                    {
                        currentClass = row.Value;
                        break;
                    }
                }
            }

            // A class change needs a student with a class, plus either a move or a known current
            // class that differs ordinally from the class key.
            bool classChanged = !noClass && (moved || currentClass.Length > 0 && !string.Equals(currentClass, classKey, StringComparison.Ordinal));
            // The first matching case wins: staff give Linked, archived Reactivate, Named Create,
            // a class change Move, an identity change Rename, any field or group difference
            // Update, no class NoClass, a leaving student Scheduled, and otherwise Unchanged. For
            // example, a moved student whose surname also changed becomes Move, not Rename.
            JobType jobType = JobType.Unchanged;
            if (isStaff)
            {
                jobType = JobType.Linked;
            }
            else if (archived)
            {
                jobType = JobType.Reactivate;
            }
            else if (pendingAccount)
            {
                jobType = JobType.Create;
            }
            else if (classChanged)
            {
                jobType = JobType.Move;
            }
            else if (identityChanged)
            {
                jobType = JobType.Rename;
            }
            else if (changedKeys.Count > 0 || missingGroups.Count > 0 || extraGroups.Count > 0)
            {
                jobType = JobType.Update;
            }
            else if (noClass)
            {
                jobType = JobType.NoClass;
            }
            else if (student.GetUnit() == DepartureStatus.Leaving)
            {
                jobType = JobType.Scheduled;
            }

            // A homonym question left unanswered forces Pending, whatever kind was found above.
            if (item.IsExtern)
            {
                jobType = JobType.Pending;
            }

            operation.Settings = jobType;
            // Only ordinary student updates feed the BuildResult counts. IsGenerated marks them,
            // IsHidden records a class change, and IsPublic records a change to one of the three
            // name keys.
            if (!isStaff && !archived && !pendingAccount)
            {
                operation.IsGenerated = true;
                operation.IsHidden = classChanged;
                operation.IsPublic = TextUtilities.ContainsItem(changedKeys, Resources.Messages.md()) || TextUtilities.ContainsItem(changedKeys, Resources.Messages.mE()) || TextUtilities.ContainsItem(changedKeys, Resources.Messages.mD());
            }

            if (changedKeys.Count > 0)
            {
                // The EditPage step at position 30 carries only the changed keys. Its label names
                // the previous class for a Move and uses RO() for a Rename.
                string label = Localizer.Format(Resources.Messages.RN(), new object[] { login, classLabel });
                if (jobType == JobType.Move)
                {
                    string previous = title.Length == 0 ? Localizer.Translate(Resources.Messages.RK()) : title;
                    label = Localizer.Format(Resources.Messages.Rn(), new object[] { login, previous, classLabel });
                }
                else if (jobType == JobType.Rename)
                {
                    label = Localizer.Format(Resources.Messages.RO(), new object[] { login, classLabel });
                }

                operation.Directives.Add(new CriterionInfo(ActionKind.EditPage, 30, label, targetId, oldValues, newValues, null, accountId));
                // With IsExempt set, a non-null new mg() value also yields a ModifyObject step at
                // position 45, keyed by the effective login.
                if (options.IsExempt && newValues.Contains(Resources.Messages.mg()) && newValues[Resources.Messages.mg()] != null)
                {
                    DataBag folder = new DataBag();
                    folder[Resources.Messages.hs()] = effectiveLogin;
                    folder[Resources.Messages.Gx()] = newValues[Resources.Messages.mg()];
                    operation.Directives.Add(new CriterionInfo(ActionKind.ModifyObject, 45, Localizer.Format(Resources.Messages.Ro(), new object[] { effectiveLogin }), targetId, null, null, folder, accountId));
                }
            }

            foreach (ReportLine line in missingGroups)
            {
                // Missing groups are recorded per line and extra groups per row, both keyed by
                // qp() plus the account id. BuildResult gathers them into batched membership
                // steps.
                operation.Exports.Add(new ItemBinding(line, Resources.Messages.qp() + accountId));
            }

            foreach (TableRow row in extraGroups)
            {
                operation.StringTriples.Add(new StringTriple(row.Name, row.Prefix, Resources.Messages.qp() + accountId));
            }

            // The target joins Members, and so gets a FindOrCreateContainer step in BuildResult,
            // only when the account moves or is archived and ResolveTarget did not mark the target
            // with HasErrors.
            if ((moved | archived) && !target.HasErrors)
            {
                operation.Members.Add(target);
            }

            // The end class is the expected me() value when one was set; a null value there
            // becomes Resources.Messages.a(). Otherwise the current title is kept.
            string expectedClass;
            if (!expected.Contains(Resources.Messages.me()))
            {
                expectedClass = title;
            }
            else
            {
                expectedClass = expected[Resources.Messages.me()] as string ?? Resources.Messages.a();
            }

            string? newDisplay = newLogin != null ? newDisplayName : account.GetDisplayName();
            operation.End = BuildAccountBag(effectiveLogin, newDisplay, newCommonName, target.Message, expectedClass, targetValues);
            // An operation with no directive, no group change and no question cannot be switched
            // on or off through the context flags in BuildResult.
            operation.ShouldValidate = operation.Directives.Count > 0 || missingGroups.Count > 0 || extraGroups.Count > 0 || operation.Owner != null;
            StartMarker? start = item.StartPosition;
            if (isStaff)
            {
                // Staff tags depend on how the account was matched, checked in this order: a
                // conflict start, an unconfirmed end, a matched start, the account already in the
                // class, or none of these.
                if (start.GetValueOrDefault() == StartMarker.Conflict)
                {
                    operation.AddReference(Resources.Messages.I());
                    operation.AddTag(Localizer.Translate(Resources.Messages.RP()));
                    operation.AddTag(context.GetTags().Contains(code) ? Localizer.Translate(Resources.Messages.RQ()) : Localizer.Translate(Resources.Messages.Rp()));
                }
                else if (item.EndPosition.GetValueOrDefault() == EndMarker.Unconfirmed)
                {
                    operation.AddReference(Resources.Messages.J());
                    operation.AddTag(Localizer.Translate(Resources.Messages.Rq()));
                }
                else if (start.GetValueOrDefault() == StartMarker.Matched)
                {
                    operation.AddTag(Localizer.Translate(Resources.Messages.RR()));
                }
                else if (IsInClass(account, classKey))
                {
                    operation.AddTag(Localizer.Translate(Resources.Messages.Rr()));
                }
                else
                {
                    operation.AddTag(Localizer.Translate(Resources.Messages.RS()));
                }

                if (identityQuestion != null)
                {
                    operation.AddTag(Localizer.Translate(Resources.Messages.Rs()));
                }
            }
            else
            {
                // For students, an unconfirmed match adds reference J(). A group change on a
                // previous or matched start adds reference H(), which the Update branch checks
                // before adding its own group-change tag.
                if (item.EndPosition.GetValueOrDefault() == EndMarker.Unconfirmed)
                {
                    operation.AddReference(Resources.Messages.J());
                    operation.AddTag(Localizer.Translate(Resources.Messages.RT()));
                }

                if (groupsChanged)
                {
                    if (start.GetValueOrDefault() == StartMarker.Previous || start.GetValueOrDefault() == StartMarker.Matched)
                    {
                        operation.AddReference(Resources.Messages.H());
                        operation.AddTag(Localizer.Translate(Resources.Messages.Rt()));
                    }
                }
            }

            if (archived)
            {
                // The expiry text is either the Ru() text or RU() with the formatted date.
                string expiryText = !account.GetExpiry().HasValue ? Localizer.Translate(Resources.Messages.Ru()) : Localizer.Format(Resources.Messages.RU(), new object[] { TextUtilities.FormatDate(account.GetExpiry()!.Value) });
                // The tag tells whether the archived account keeps its state, is reactivated,
                // expired too recently (with the day count), or is otherwise only moved.
                if (keepDisabled)
                {
                    operation.AddReference(Resources.Messages.G());
                    operation.AddTag(Localizer.Format(Resources.Messages.RV(), new object[] { expiryText }));
                }
                else if (reactivate)
                {
                    operation.AddTag(Localizer.Format(Resources.Messages.Rv(), new object[] { expiryText }));
                }
                else if (recentlyExpired && options.IsBoarder)
                {
                    operation.AddTag(Localizer.Format(Resources.Messages.RW(), new object[] { expiryText, TextHelpers.FormatInt(expiry!.Value.DaysUntil(sourceType)) }));
                }
                else
                {
                    operation.AddTag(Localizer.Format(Resources.Messages.Rw(), new object[] { expiryText }));
                }
            }
            else if (!disabled && !pendingAccount)
            {
                // A student account that is neither archived, disabled nor Named gets reference
                // G() and the RX() tag.
                operation.AddReference(Resources.Messages.G());
                operation.AddTag(Localizer.Translate(Resources.Messages.RX()));
            }

            if (pendingAccount)
            {
                operation.AddTag(Localizer.Translate(Resources.Messages.Rx()));
            }

            if (noClass && !archived && !isStaff)
            {
                operation.AddTag(Localizer.Translate(Resources.Messages.RY()));
            }

            // Rename tags prefer a confirmed new login, then an unconfirmed proposal, then a
            // display-name difference, then a change of common name alone.
            if (jobType == JobType.Rename || identityChanged && jobType != JobType.Linked)
            {
                string currentName = TextUtilities.GetDisplayName(account);
                if (newLogin != null)
                {
                    operation.AddTag(Localizer.Format(Resources.Messages.Ry(), new object[] { currentName, fullName, newLogin }));
                }
                else if (proposedLogin != null)
                {
                    operation.AddTag(Localizer.Format(Resources.Messages.RZ(), new object[] { currentName, fullName, login, proposedLogin }));
                }
                else if (!string.Equals(currentName, fullName, StringComparison.Ordinal))
                {
                    operation.AddTag(Localizer.Format(Resources.Messages.Rz(), new object[] { currentName, fullName, login }));
                }
                else if (TextUtilities.ContainsItem(changedKeys, Resources.Messages.hT()))
                {
                    operation.AddTag(Localizer.Format(Resources.Messages.rA(), new object[] { newCommonName }));
                }
            }

            if (jobType == JobType.Update)
            {
                if (missingGroups.Count > 0)
                {
                    List<string> groupNames = new List<string>();
                    foreach (ReportLine line in missingGroups)
                    {
                        groupNames.Add(line.Heading);
                    }

                    // The wording is chosen from the count; for example, one missing group uses
                    // rB() and two use ra().
                    operation.AddTag(Localizer.Format(Localizer.IsSingular((long)groupNames.Count) ? Resources.Messages.rB() : Resources.Messages.ra(), new object[] { global::App.Columns.ImportHelpers.JoinValues(groupNames) }));
                }

                if (extraGroups.Count > 0)
                {
                    List<string> groupNames = new List<string>();
                    foreach (TableRow row in extraGroups)
                    {
                        groupNames.Add(row.Prefix);
                    }

                    operation.AddTag(Localizer.Format(Localizer.IsSingular((long)groupNames.Count) ? Resources.Messages.rC() : Resources.Messages.rb(), new object[] { global::App.Columns.ImportHelpers.JoinValues(groupNames) }));
                }

                // The changed-field list leaves out mc(). That change is reported separately,
                // unless reference H() already covers it.
                List<string> fields = new List<string>();
                foreach (string key in changedKeys)
                {
                    if (key != Resources.Messages.mc())
                    {
                        fields.Add(key);
                    }
                }

                if (fields.Count > 0)
                {
                    operation.AddTag(Localizer.Format(Resources.Messages.rc(), new object[] { string.Join(Resources.Messages.fL(), fields.ToArray()) }));
                }

                if (TextUtilities.ContainsItem(changedKeys, Resources.Messages.mc()) && !TextUtilities.ContainsItem(operation.References, Resources.Messages.H()))
                {
                    operation.AddTag(Localizer.Translate(Resources.Messages.rD()));
                }
            }

            // A blocked account that would move or be reactivated gets reference F() and the
            // OpenTag text.
            if (account.IsBlocked() && (moved | archived))
            {
                operation.AddReference(Resources.Messages.F());
                operation.AddTag(OpenTag());
            }

            if (item.IsExtern)
            {
                operation.AddTag(GetDisplayName(item));
            }

            if (student.GetUnit() == DepartureStatus.Leaving)
            {
                ApplyStatus(operation, student);
            }

            if (proposedLogin != null)
            {
                operation.AddReference(Resources.Messages.K());
            }

            // Unconfirmed matches default to not emitted. When ShouldValidate is true, BuildResult
            // can still enable them through the context flag keyed by the operation identifier.
            if (item.EndPosition.GetValueOrDefault() == EndMarker.Unconfirmed)
            {
                operation.ShouldEmit = false;
            }

            return operation;
        }

        /// <summary>
        /// True when the normalized title, or the normalized name extracted from the parent path,
        /// equals the class key. An empty class key never matches.
        /// </summary>
        private static bool IsInClass(DirectoryAccount account, string classKey)
        {
            if (classKey.Length == 0)
            {
                return false;
            }

            if (string.Equals(TextHelpers.Normalize(account.GetTitle()), classKey, StringComparison.Ordinal))
            {
                return true;
            }

            return string.Equals(TextHelpers.Normalize(TextUtilities.ExtractName(account.ParentPath)), classKey, StringComparison.Ordinal);
        }

        /// <summary>
        /// Targets the keyName path with HasErrors true, so callers neither ask to create it nor
        /// add a container step for it.
        /// </summary>
        public ResultContext CreateEmptyTarget()
        {
            return new ResultContext
            {
                Message = keyName,
                HasErrors = true,
                Detail = Resources.Messages.a(),
                Reference = Resources.Messages.a(),
            };
        }

        /// <summary>
        /// Maps a class and level name to a container target. The Phone template is filled with
        /// both names, and the rendered text, normalized behind rE(), becomes the Reference. A path
        /// found in names gives HasErrors true, meaning the container exists. No match gives the
        /// path kN() plus the escaped text plus n() plus keyName, with HasErrors false. Both caches
        /// are filled, so each pair is resolved once.
        /// </summary>
        public ResultContext ResolveTarget(string className, string levelName)
        {
            string text = className + Resources.Messages.rd() + levelName;
            if (targetsByPair.TryGetValue(text, out var value))
            {
                return value;
            }

            string text2 = options.Phone;
            string text3 = ((text2.Length == 0) ? Resources.Messages.a() : TextHelpers.CollapseSpaces(text2.Replace(Resources.Messages.gl(), className).Replace(Resources.Messages.Ld(), levelName)));
            // An empty template or result, a missing level under Internal visibility, or a missing
            // class otherwise all give the empty target. For example, with Internal visibility a
            // class and an empty level give the empty target, even if the template renders text.
            bool num = text2.Length == 0 || text3.Length == 0 || options.Status == ContactVisibility.Internal && levelName.Length == 0 || options.Status != ContactVisibility.Internal && className.Length == 0;
            if (num)
            {
                value = CreateEmptyTarget();
                targetsByPair[text] = value;
                return value;
            }

            string text4 = Resources.Messages.rE() + TextHelpers.Normalize(text3);
            // Two pairs that render to the same normalized text reuse the first ResultContext, so
            // their accounts share one container step.
            if (targetsByKey.TryGetValue(text4, out value))
            {
                targetsByPair[text] = value;
                return value;
            }

            string text5 = Resources.Messages.kN() + StringEscaper.EscapeDnValue(text3) + Resources.Messages.n() + keyName;
            string? text6 = null;
            // An exact path match, ignoring case, is tried first.
            foreach (string item in names)
            {
                if (string.Equals(item, text5, StringComparison.OrdinalIgnoreCase))
                {
                    text6 = item;
                    break;
                }
            }

            if (text6 == null)
            {
                string encoded = TextHelpers.Normalize(text3);
                // Failing that, a name is accepted when its RemainingAfterComma result equals
                // keyName ignoring case and its extracted, normalized name equals the normalized
                // text.
                foreach (string item2 in names)
                {
                    if (TextUtilities.EqualsIgnoreCase(global::Core.StringEscaper.RemainingAfterComma(item2), keyName) && string.Equals(TextHelpers.Normalize(TextUtilities.ExtractName(item2)), encoded, StringComparison.Ordinal))
                    {
                        text6 = item2;
                        break;
                    }
                }
            }

            value = ((text6 != null) ? new ResultContext
            {
                Message = text6,
                HasErrors = true,
                Detail = text3,
                Reference = text4
            } : new ResultContext
            {
                Message = text5,
                HasErrors = false,
                Detail = text3,
                Reference = text4
            });
            targetsByKey[text4] = value;
            targetsByPair[text] = value;
            return value;
        }

        /// <summary>
        /// Class alias for a student. It is blank when there is no class; otherwise it is the
        /// renames entry for the class key (the target, or the normalized class when the target is
        /// empty), or else the collapsed class name.
        /// </summary>
        public string GetAliasName(Document2? e)
        {
            if (e == null)
            {
                return Resources.Messages.a();
            }

            string text = TextHelpers.CollapseSpaces(e.GetSource());
            if (text.Length == 0)
            {
                return Resources.Messages.a();
            }

            string text2 = e.GetTarget() ?? Resources.Messages.a();
            if (text2.Length == 0)
            {
                text2 = TextHelpers.Normalize(text);
            }

            if (!renames.TryGetValue(text2, out var value))
            {
                return text;
            }

            return value;
        }

        /// <summary>
        /// Collapsed version text, or the class label derived from the source when the version is
        /// blank.
        /// </summary>
        public static string GetFallbackName(Document2 student)
        {
            string text = TextHelpers.CollapseSpaces(student.GetVersion());
            if (text.Length == 0)
            {
                text = global::App.Commands.TextNormalizer.GetClassLabel(student.GetSource());
            }

            return text;
        }

        /// <summary>
        /// Role text placed first in a TableRow Suffix. Any role other than the three listed gives
        /// re().
        /// </summary>
        public static string DescribeRole(GroupRole role)
        {
            switch (role)
            {
                case GroupRole.Labelled:
                    return Resources.Messages.rF();
                case GroupRole.Tagged:
                    return Resources.Messages.rf();
                case GroupRole.Prefixed:
                    return Resources.Messages.QB();
            }

            return Resources.Messages.re();
        }

        /// <summary>
        /// Turns the groups that GroupBuilder derives from the class and level names into
        /// ReportLines, each keyed by its kind label plus PI() plus the title. Text holds the
        /// parent group id and Fallback the owner id; each stays empty when absent. A line
        /// registered again under an existing code replaces the old line in place, so targetList
        /// keeps its first-registration order.
        /// </summary>
        public void RegisterNames(IReadOnlyList<string> classNames, IReadOnlyList<string> levelNames)
        {
            foreach (ContactRecord item in GroupBuilder.BuildGroups(classNames, levelNames, mapping, catalog))
            {
                string text = item.Title ?? Resources.Messages.a();
                string text2 = EnumLabels.GetLabel(item.Kind()) + Resources.Messages.PI() + text;
                ReportLine value = new ReportLine
                {
                    Code = text2,
                    Mode = item.Kind(),
                    Title = text,
                    Heading = (item.Name() ?? Resources.Messages.a()),
                    Subtitle = (item.Email() ?? Resources.Messages.a()),
                    Note = item.Label,
                    Text = ((!item.ParentId().HasValue) ? Resources.Messages.a() : TextUtilities.GuidToString(item.ParentId()!.Value)),
                    Fallback = ((!item.OwnerId().HasValue) ? Resources.Messages.a() : TextUtilities.GuidToString(item.OwnerId()!.Value)),
                    IsVisible = true,
                    Footer = (item.Note ?? Resources.Messages.a()),
                };
                // Hidden comes from IsDefault of the group found by Text, or else by Fallback.
                if (value.Text.Length > 0 && parametersByName.TryGetValue(value.Text, out var value2))
                {
                    value.IsHidden = value2.IsDefault();
                }
                else if (value.Fallback.Length > 0 && parameterInfoByName.TryGetValue(value.Fallback, out var value3))
                {
                    value.IsHidden = value3.IsDefault();
                }

                // Lines known only by an owner id take their visibility from the context flag qp()
                // plus that id. An absent flag means visible, and a value that is not a bool means
                // hidden.
                if (value.Text.Length == 0 && value.Fallback.Length > 0)
                {
                    string text3 = Resources.Messages.qp() + value.Fallback;
                    value.IsVisible = (context.GetFlags().Contains(text3) ? (context.GetFlags().Get(text3, null) is bool flag && flag) : true);
                }

                // Hidden lines are always invisible, and each heading is collected once in
                // fixedNames.
                if (value.IsHidden)
                {
                    value.IsVisible = false;
                    if (!fixedNames.Contains(value.Heading))
                    {
                        fixedNames.Add(value.Heading);
                    }
                }

                if (!orderedTargets.ContainsKey(text2))
                {
                    targetList.Add(value);
                }
                else
                {
                    // The old line is found by reference in targetList and overwritten at the same
                    // index.
                    targetList[targetList.IndexOf(orderedTargets[text2])] = value;
                }

                orderedTargets[text2] = value;
            }
        }

        /// <summary>
        /// Returns the wanted group lines for a student: codes rG() plus the class key, rg() plus
        /// the fallback key when IsTransferred is set, and always rH(), in that order, keeping only
        /// registered visible lines. With withoutClass, only the rH() line can appear. Results are
        /// cached per key pair, so RegisterNames must run before the first call.
        /// </summary>
        public List<ReportLine> BuildColumnList(Document2 student, bool withoutClass)
        {
            string text = Resources.Messages.a();
            string text2 = Resources.Messages.a();
            if (!withoutClass)
            {
                text = student.GetTarget() ?? Resources.Messages.a();
                if (text.Length == 0)
                {
                    text = TextHelpers.Normalize(student.GetSource());
                }

                if (options.IsTransferred)
                {
                    text2 = TextHelpers.Normalize(GetFallbackName(student));
                }
            }

            string key = text + Resources.Messages.rd() + text2;
            if (columnListCache.TryGetValue(key, out var value))
            {
                return value;
            }

            value = new List<ReportLine>();
            List<string> list = new List<string>();
            if (text.Length > 0)
            {
                list.Add(Resources.Messages.rG() + text);
            }

            if (text2.Length > 0)
            {
                list.Add(Resources.Messages.rg() + text2);
            }

            list.Add(Resources.Messages.rH());
            foreach (string item in list)
            {
                if (orderedTargets.TryGetValue(item, out var value2) && value2.IsVisible)
                {
                    value.Add(value2);
                }
            }

            columnListCache[key] = value;
            return value;
        }

        /// <summary>
        /// Current groups of an account: its managed group ids found in actualsByName, sorted
        /// ordinally by Suffix using an insertion sort, which keeps rows with equal suffixes in
        /// their original order. For example, rows with suffixes b1 and a2 come out as a2, b1.
        /// </summary>
        public List<TableRow> GetSortedMembers(DirectoryAccount account)
        {
            List<TableRow> list = new List<TableRow>();
            foreach (Guid item in account.ManagedGroups)
            {
                if (actualsByName.TryGetValue(TextUtilities.GuidToString(item), out var value))
                {
                    list.Add(value);
                }
            }

            for (int i = 1; i < list.Count; i++)
            {
                TableRow j = list[i];
                int num;
                for (num = i - 1; num >= 0 && string.CompareOrdinal(list[num].Suffix, j.Suffix) > 0; num--)
                {
                    list[num + 1] = list[num];
                }

                list[num + 1] = j;
            }

            return list;
        }

        /// <summary>
        /// Group values for account bags: the Prefix of each current row.
        /// </summary>
        public static List<object?> ToTargetValues(IEnumerable<TableRow> rows)
        {
            List<object?> list = new List<object?>();
            foreach (TableRow item in rows)
            {
                list.Add(item.Prefix);
            }

            return list;
        }

        /// <summary>
        /// Headings of the wanted lines, in list order.
        /// </summary>
        public static List<object?> ToTargetValues(IEnumerable<ReportLine> lines)
        {
            List<object?> list = new List<object?>();
            foreach (ReportLine item in lines)
            {
                list.Add(item.Heading);
            }

            return list;
        }

        /// <summary>
        /// True when the note group with this id lists the account among its member ids, compared
        /// ignoring case. An unknown group id gives false.
        /// </summary>
        public bool HasMatchingParameter(string groupId, string accountId)
        {
            if (!parameterInfoByName.TryGetValue(groupId, out var value))
            {
                return false;
            }

            foreach (Guid item in value.MemberIds())
            {
                if (string.Equals(TextUtilities.GuidToString(item), accountId, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Asks UniqueNameBuilder for a name not yet taken in the container, then records it with
        /// the login, so the next call for the same container treats it as taken.
        /// </summary>
        public string ResolveUniqueName(string fullName, string login, string container)
        {
            string text = UniqueNameBuilder.BuildUniqueName(fullName, login, container, reporter);
            reporter.Register(container, text, login);
            return text;
        }

        /// <summary>
        /// Builds values for blank account fields from the templates. mg() comes from Level with
        /// the lg() token replaced by the login, and mI() is set only when both Level and Sex are
        /// set. mH() comes from BirthPlace with the same replacement, and mh() is Guardian as
        /// given. A template that is not set leaves its key out.
        /// </summary>
        public DataBag BuildFormatArgs(string login)
        {
            DataBag s = new DataBag();
            if (options.Level.Length > 0)
            {
                s[Resources.Messages.mg()] = options.Level.Replace(Resources.Messages.lg(), login);
                if (options.Sex.Length > 0)
                {
                    s[Resources.Messages.mI()] = options.Sex;
                }
            }

            if (options.BirthPlace.Length > 0)
            {
                s[Resources.Messages.mH()] = options.BirthPlace.Replace(Resources.Messages.lg(), login);
            }

            if (options.Guardian.Length > 0)
            {
                s[Resources.Messages.mh()] = options.Guardian;
            }

            return s;
        }

        /// <summary>
        /// Splits the home path into a parent path and a folder name. This needs Level to be set,
        /// IsExempt on, a policy other than Keep, and an account whose login and current GetCity
        /// value are not blank. That value must also equal the Level template filled with the
        /// login, ignoring case and trailing backslashes; otherwise the result is null.
        /// </summary>
        public KeyValuePair<string, string>? GetPathSplit(DirectoryAccount account)
        {
            string text = options.Level;
            if (text.Length != 0 && options.IsExempt && options.Timetable != HomeFolderPolicy.Keep)
            {
                string text2 = account.SamAccountName ?? Resources.Messages.a();
                string text3 = TextUtilities.TrimValue(account.GetCity());
                if (text2.Length != 0 && text3.Length != 0)
                {
                    if (!string.Equals(text3.TrimEnd('\\'), text.Replace(Resources.Messages.lg(), text2).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    {
                        return null;
                    }

                    int num = text.IndexOf(Resources.Messages.lg(), StringComparison.Ordinal);
                    if (num < 0)
                    {
                        return null;
                    }

                    int num2 = text.IndexOf('\\', num);
                    if (num2 < 0)
                    {
                        num2 = text.Length;
                    }

                    int num3 = text.LastIndexOf('\\', num);
                    if (num3 <= 1)
                    {
                        return null;
                    }

                    string key = text.Substring(0, num2).Replace(Resources.Messages.lg(), text2);
                    string text4 = text.Substring(0, num3);
                    string text5 = text.Substring(num3 + 1, num2 - num3 - 1).Replace(Resources.Messages.lg(), text2);
                    return new KeyValuePair<string, string>(key, text4 + Resources.Messages.rh() + text5 + Resources.Messages.QF() + typeName);
                }
            }

            return null;
        }

        /// <summary>
        /// Department text: options.Group when the class is empty, otherwise the Nationality
        /// template with its gl() and Ld() tokens replaced.
        /// </summary>
        public string ReplaceTokens(string className, string levelName)
        {
            if (className.Length == 0)
            {
                return options.Group;
            }

            return options.Nationality.Replace(Resources.Messages.gl(), className).Replace(Resources.Messages.Ld(), levelName);
        }

        /// <summary>
        /// Holder for the student with its footer, description, source and category; nulls become
        /// Resources.Messages.a().
        /// </summary>
        public static AccountHolder CreateHolder(Document2 student, string code)
        {
            return new AccountHolder(code, student.GetFooter() ?? Resources.Messages.a(), student.GetDescription() ?? Resources.Messages.a(), student.GetSource() ?? Resources.Messages.a(), student.GetCategory() ?? Resources.Messages.a());
        }

        /// <summary>
        /// The display text is the GetPhone value, or else the common name, or else the login. A
        /// blank title becomes null.
        /// </summary>
        public static Beneficiary ToBeneficiary(DirectoryAccount account)
        {
            string text = TextUtilities.TrimValue(account.GetPhone());
            if (text.Length == 0)
            {
                text = TextUtilities.TrimValue(account.CommonName);
            }

            if (text.Length == 0)
            {
                text = account.SamAccountName ?? Resources.Messages.a();
            }

            string text2 = TextUtilities.TrimValue(account.GetTitle());
            return new Beneficiary(account.GetAccountId(), account.SamAccountName ?? Resources.Messages.a(), text, (text2.Length == 0) ? null : text2, account.GetLastLogon(), account.IsBlocked());
        }

        /// <summary>
        /// Snapshot used as an operation's Start or End. A blank class is stored as null, and the
        /// groups list is stored as given.
        /// </summary>
        public static DataBag BuildAccountBag(string? login, string? displayName, string? commonName, string? container, string? className, List<object?> groupes)
        {
            DataBag s = new DataBag();
            s[Resources.Messages.hs()] = login;
            s[Resources.Messages.ht()] = displayName;
            s[Resources.Messages.hT()] = commonName;
            s[Resources.Messages.mP()] = container;
            string text = TextUtilities.TrimValue(className);
            s[Resources.Messages.dY()] = ((text.Length == 0) ? null : text);
            s[Resources.Messages.eW()] = groupes;
            return s;
        }

        /// <summary>
        /// When no rows are given, the current groups are computed by GetSortedMembers.
        /// </summary>
        public DataBag BuildAccountBag(DirectoryAccount account, List<TableRow>? actuels = null)
        {
            if (actuels == null)
            {
                actuels = GetSortedMembers(account);
            }

            return BuildAccountBag(account.SamAccountName, account.GetDisplayName(), account.CommonName, account.ParentPath, account.GetTitle(), ToTargetValues((IEnumerable<TableRow>)actuels));
        }

        /// <summary>
        /// A locale text containing '|' supplies the signature and title, split at the first bar;
        /// for example, ab|cd|e gives ab and cd|e. Otherwise the normalized footer and description
        /// are used. Description is the class key. After the kind, these three fields order the
        /// operations in BuildResult.
        /// </summary>
        public static void ApplyNames(ProjectInfo operation, Document2 student)
        {
            string text = student.GetLocale() ?? Resources.Messages.a();
            int num = text.IndexOf('|');
            if (num >= 0)
            {
                operation.Signature = text.Substring(0, num);
                operation.Title = text.Substring(num + 1);
            }
            else
            {
                operation.Signature = TextHelpers.Normalize(student.GetFooter());
                operation.Title = TextHelpers.Normalize(student.GetDescription());
            }

            string text2 = student.GetTarget() ?? Resources.Messages.a();
            if (text2.Length == 0 && !string.IsNullOrEmpty(student.GetSource()))
            {
                text2 = TextHelpers.Normalize(student.GetSource());
            }

            operation.Description = text2;
        }

        /// <summary>
        /// Signature from the email, or else the display name; title from the surname; description
        /// from the title.
        /// </summary>
        public static void ApplyNames(ProjectInfo operation, DirectoryAccount account)
        {
            operation.Signature = TextHelpers.Normalize(account.GetEmail());
            operation.Title = TextHelpers.Normalize(account.GetSurname());
            if (operation.Signature.Length == 0)
            {
                operation.Signature = TextHelpers.Normalize(TextUtilities.GetDisplayName(account));
            }

            operation.Description = TextHelpers.Normalize(account.GetTitle());
        }

        /// <summary>
        /// Parses the id and leaves the second part null. Group-creation steps in BuildResult fill
        /// only that second part, with a name.
        /// </summary>
        public static OptionalId ToOptionalId(string id)
        {
            return new OptionalId(TextUtilities.ParseGuid(id), null);
        }

        /// <summary>
        /// Non-ByClass, non-ByLevel modes other than None accept every account.
        /// </summary>
        public bool IsInScope(DirectoryAccount account)
        {
            switch (mode)
            {
                case PlanMode.None:
                    return false;
                case PlanMode.ByClass:
                    return allowedNames.Contains(TextHelpers.Normalize(account.GetTitle()));
                case PlanMode.ByLevel:
                    return allowedSignatures.Contains(TextHelpers.Normalize(global::App.Commands.TextNormalizer.GetClassLabel(account.GetTitle())));
                default:
                    return true;
            }
        }

        /// <summary>
        /// Adds the student's class key to allowedNames, and its normalized version and class label
        /// to allowedSignatures, skipping blank values.
        /// </summary>
        public void RegisterClass(Document2 student)
        {
            string text = student.GetTarget() ?? Resources.Messages.a();
            if (text.Length == 0)
            {
                text = TextHelpers.Normalize(student.GetSource());
            }

            if (text.Length > 0)
            {
                allowedNames.Add(text);
            }

            string[] array = new string[] { student.GetVersion() ?? Resources.Messages.a(), global::App.Commands.TextNormalizer.GetClassLabel(student.GetSource()) };
            foreach (string text2 in array)
            {
                string text3 = TextHelpers.Normalize(text2);
                if (text3.Length > 0)
                {
                    allowedSignatures.Add(text3);
                }
            }
        }

        [System.Runtime.CompilerServices.SpecialName]
        public static string LeadingSeparator()
        {
            return Localizer.Translate(Resources.Messages.rI());
        }

        [System.Runtime.CompilerServices.SpecialName]
        public static string TrailingSeparator()
        {
            return Localizer.Translate(Resources.Messages.ri());
        }

        [System.Runtime.CompilerServices.SpecialName]
        public static string OpenTag()
        {
            return Localizer.Translate(Resources.Messages.rJ());
        }

        [System.Runtime.CompilerServices.SpecialName]
        public static string CloseTag()
        {
            return Localizer.Translate(Resources.Messages.rj());
        }

        /// <summary>
        /// Resolves a stored answer. Null stays null; free text is trimmed and a blank result
        /// becomes null. Otherwise the answer must equal a choice name ignoring case, and the
        /// choice's own spelling is returned; for example, YES gives yes when that is the choice
        /// name.
        /// </summary>
        public static string? ResolveChoice(IReadOnlyList<Party> options, bool freeText, string? answer)
        {
            if (answer == null)
            {
                return null;
            }

            if (freeText)
            {
                if (!(answer.Trim().Length == 0))
                {
                    return answer.Trim();
                }

                return null;
            }

            foreach (Party item in options)
            {
                if (string.Equals(item.Name(), answer, StringComparison.OrdinalIgnoreCase))
                {
                    return item.Name();
                }
            }

            return null;
        }

        /// <summary>
        /// Student name formatted from description and footer, with Resources.Messages.a() as the
        /// third argument.
        /// </summary>
        public static string DescribeParameter(Document2 student)
        {
            return NameFormatter.Format(student.GetDescription(), student.GetFooter(), Resources.Messages.a());
        }

        /// <summary>
        /// The student name followed by the class, or the rK() text when the class is blank,
        /// between EB() and Eb().
        /// </summary>
        private static string DescribeWithClass(Document2 student)
        {
            string text = student.GetSource() ?? Resources.Messages.a();
            if (text.Length == 0)
            {
                text = Localizer.Translate(Resources.Messages.rK());
            }

            return DescribeParameter(student) + Resources.Messages.EB() + text + Resources.Messages.Eb();
        }

        /// <summary>
        /// Builds the question text for one descriptor. A class choice of kind rk() lists the
        /// choices other than Rg(). Any other class choice lists the distinct classes of its alias
        /// students, or their revisions when fewer than two classes are distinct. Kind rN() names
        /// the last imported account found, and anything else uses the rO() text.
        /// </summary>
        private string DescribeQuestion(ClassDescriptor descriptor, Document2 student, IReadOnlyDictionary<string, Document2> students)
        {
            if (descriptor.Project == DetailKind.ClassChoice && string.Equals(descriptor.Kind, Resources.Messages.rk(), StringComparison.Ordinal))
            {
                List<string> list = new List<string>();
                foreach (Party item in descriptor.Children)
                {
                    if (!string.Equals(item.Name(), Resources.Messages.Rg(), StringComparison.Ordinal))
                    {
                        list.Add(item.Name());
                    }
                }

                return Localizer.Format(Resources.Messages.rL(), new object[2]
                {
                    DescribeParameter(student),
                    global::App.Columns.ImportHelpers.JoinValues(list)
                });
            }

            if (descriptor.Project == DetailKind.ClassChoice)
            {
                List<string> list2 = new List<string>();
                List<string> list3 = new List<string>();
                HashSet<string> hashSet = CollectionHelpers.CreateIgnoreCaseSet();
                if (descriptor.Aliases != null)
                {
                    foreach (string item2 in descriptor.Aliases)
                    {
                        if (students.TryGetValue(item2, out var value))
                        {
                            list3.Add(TextHelpers.FormatInt(value.GetRevision()));
                            string text = value.GetSource() ?? Resources.Messages.a();
                            if (text.Length == 0)
                            {
                                text = Localizer.Translate(Resources.Messages.rK());
                            }

                            // Classes are counted once per entry in a set that ignores case, keyed
                            // by the normalized name plus PI() plus the raw name.
                            if (hashSet.Add(TextHelpers.Normalize(text) + Resources.Messages.PI() + text))
                            {
                                list2.Add(Localizer.Format(Resources.Messages.rl(), new object[1]
                                {
                                    text
                                }));
                            }
                        }
                    }
                }

                // With at least two distinct classes the question lists classes; for example, one
                // shared class falls through to the list of revisions.
                if (list2.Count >= 2)
                {
                    return Localizer.Format(Resources.Messages.rM(), new object[1]
                    {
                        global::App.Columns.ImportHelpers.JoinValues(list2)
                    });
                }

                return Localizer.Format(Resources.Messages.rm(), new object[1]
                {
                    global::App.Columns.ImportHelpers.JoinValues(list3)
                });
            }

            if (string.Equals(descriptor.Kind, Resources.Messages.rN(), StringComparison.Ordinal))
            {
                string text2 = Resources.Messages.a();
                foreach (string item3 in descriptor.Imports)
                {
                    if (columnsByName.TryGetValue(item3, out var value2))
                    {
                        text2 = value2.SamAccountName ?? Resources.Messages.a();
                    }
                }

                return Localizer.Format(Resources.Messages.rn(), new object[2]
                {
                    text2,
                    DescribeWithClass(student)
                });
            }

            return Localizer.Format(Resources.Messages.rO(), new object[1]
            {
                DescribeWithClass(student)
            });
        }

        /// <summary>
        /// Returns a copy of the student, with the class replaced when classe is given and the
        /// enrollment recomputed. A missing footer or description gives Rejected. A missing class
        /// gives Unassigned when allowed, or else Rejected with the ro() issue. Anything else gives
        /// Valid. Issues are reset to match this result, and the last constructor argument is null.
        /// </summary>
        public static Document2 WithClassName(Document2 student, string? classe, bool allowWithoutClass)
        {
            string text = student.GetSource() ?? Resources.Messages.a();
            string text2 = student.GetTarget() ?? Resources.Messages.a();
            string text3 = student.GetVersion() ?? Resources.Messages.a();
            EnrollmentStatus enrollment;
            IReadOnlyList<string> issues;
            if (classe != null)
            {
                text = classe.Trim();
                text2 = TextHelpers.Normalize(text);
                string text4 = global::App.Commands.TextNormalizer.GetClassLabel(text);
                // The version is replaced only when the new class yields a label.
                if (text4.Length > 0)
                {
                    text3 = text4;
                }
            }

            issues = Array.Empty<string>();
            if (string.IsNullOrEmpty(student.GetFooter()) || string.IsNullOrEmpty(student.GetDescription()))
            {
                enrollment = EnrollmentStatus.Rejected;
            }
            else if (text.Length == 0)
            {
                if (allowWithoutClass)
                {
                    enrollment = EnrollmentStatus.Unassigned;
                }
                else
                {
                    enrollment = EnrollmentStatus.Rejected;
                    issues = new string[] { Resources.Messages.ro() };
                }
            }
            else
            {
                enrollment = EnrollmentStatus.Valid;
            }

            return new Document2(student.GetCode(), student.GetRevision(), student.GetHeader(), student.GetFooter(), student.GetCreator(), student.GetOwner(), student.GetDescription(), text, text2, text3, student.GetTags(), student.GetLocale(), student.GetLinks(), student.GetCategory(), student.GetPeriod(), student.GetUnit(), enrollment, issues, student.GetReviewers(), student.GetNotes(), student.Divisions, null);
        }

        /// <summary>
        /// Decides how a student will be handled before any operation exists. Descriptors are
        /// processed in order, and a missing or Rg() answer returns at once with IsIterator set,
        /// plus IsStatic for Rg(). A class-choice descriptor of kind rk() is held back and applied
        /// after the others. When no descriptor decides, the attachment or the awaiting-creation
        /// flag does. A student still to be created whose notes pair names a known account finally
        /// gets a homonym question.
        /// </summary>
        public SymbolContext BuildContext(Document2 student, IReadOnlyList<ClassDescriptor> descriptors, Attachment? paire, bool awaitingCreation, KeyValuePair<string, string>? secours, IReadOnlyDictionary<string, Document2> students)
        {
            SymbolContext k = new SymbolContext(student);
            string text = k.Text;
            string text2 = Resources.Messages.a();

            // The pair supplies the candidate account id, and in Suffix a note that selects the
            // wording of the homonym question.
            if (secours.HasValue)
            {
                text2 = secours.Value.Key;
                k.Suffix = secours.Value.Value;
            }

            bool flag = false;
            ClassDescriptor? classChoice = null;
            foreach (ClassDescriptor item in descriptors)
            {
                if (string.Equals(item.Kind, Resources.Messages.rk(), StringComparison.Ordinal))
                {
                    classChoice = item;
                    continue;
                }

                // Each processed descriptor replaces Parent with its own question, so the last one
                // processed without an early return is the one kept.
                string? text3 = ResolveChoice(item.Children, false, context.GetScopedText(text, item.Project));
                k.Parent = new Question(item.Project, DescribeQuestion(item, student, students), item.Children, false, text3, null);
                if (item.Project == DetailKind.ClassChoice && item.Imports.Count >= 1 && columnsByName.TryGetValue(item.Imports[0], out var value))
                {
                    k.Initializer = value;
                }

                if (text3 == null)
                {
                    k.IsIterator = true;
                    return k;
                }

                if (string.Equals(text3, Resources.Messages.Rg(), StringComparison.Ordinal))
                {
                    k.IsIterator = true;
                    k.IsStatic = true;
                    return k;
                }

                if (item.Project == DetailKind.ClassChoice)
                {
                    Document2? t = null;
                    // An answer with the rP() prefix names a student code in the text after its
                    // first six characters. Otherwise the answer is matched against the class of
                    // each alias student, ignoring case.
                    if (text3.StartsWith(Resources.Messages.rP(), StringComparison.Ordinal))
                    {
                        students.TryGetValue(text3.Substring(6), out t);
                    }
                    else if (item.Aliases != null)
                    {
                        foreach (string item2 in item.Aliases)
                        {
                            if (students.TryGetValue(item2, out var value2) && string.Equals(value2.GetSource() ?? Resources.Messages.a(), text3, StringComparison.OrdinalIgnoreCase))
                            {
                                t = value2;
                                break;
                            }
                        }
                    }

                    if (t == null)
                    {
                        k.IsIterator = true;
                        return k;
                    }

                    k.Target = WithClassName(t, null, options.IsActive);
                    // Exactly one import links that account with Chosen and Confirmed markers.
                    // Several imports leave the student open, and no import means a new account.
                    if (item.Imports.Count == 1 && columnsByName.TryGetValue(item.Imports[0], out var value3))
                    {
                        k.Handler = value3;
                        k.StartPosition = StartMarker.Chosen;
                        k.EndPosition = EndMarker.Confirmed;
                    }
                    else
                    {
                        if (item.Imports.Count != 0)
                        {
                            k.IsIterator = true;
                            return k;
                        }

                        k.IsAsync = true;
                    }

                    flag = true;
                }
                else if (string.Equals(text3, Resources.Messages.rp(), StringComparison.Ordinal))
                {
                    // This answer marks the student for a new account.
                    k.IsAsync = true;
                    flag = true;
                }
                else if (text3.StartsWith(Resources.Messages.qp(), StringComparison.OrdinalIgnoreCase))
                {
                    // An answer starting with qp() names an account id in the text after its first
                    // five characters. An unknown id leaves the student open.
                    string key = text3.Substring(5).ToLowerInvariant();
                    if (columnsByName.TryGetValue(key, out var value4))
                    {
                        k.Handler = value4;
                        k.StartPosition = StartMarker.Matched;
                        k.EndPosition = EndMarker.Confirmed;
                        flag = true;
                    }
                    else
                    {
                        k.IsIterator = true;
                        return k;
                    }
                }
            }

            // When no descriptor decided, an attachment whose id is a known account links it,
            // using the attachment's own markers. Otherwise an email answer marks the student for
            // creation.
            if (!flag)
            {
                if (paire != null)
                {
                    if (columnsByName.TryGetValue(TextUtilities.GuidToString(paire.Identifier()), out var value5))
                    {
                        k.Handler = value5;
                        k.StartPosition = paire.Format();
                        k.EndPosition = paire.Mode();
                    }
                }
                else if (awaitingCreation)
                {
                    k.IsAsync = true;
                }
            }

            if (classChoice != null)
            {
                string? text4 = ResolveChoice(classChoice.Children, false, context.GetScopedText(text, DetailKind.ClassChoice));
                k.Parent = new Question(DetailKind.ClassChoice, DescribeQuestion(classChoice, student, students), classChoice.Children, false, text4, null);
                // An unanswered or Rg() class choice keeps the linked account as Initializer and
                // returns open; IsStatic is set only when an answer exists.
                if (text4 == null || string.Equals(text4, Resources.Messages.Rg(), StringComparison.Ordinal))
                {
                    k.Initializer = k.Handler;
                    k.IsIterator = true;
                    k.IsStatic = text4 != null;
                    return k;
                }

                // The chosen class replaces the student's class, and enrollment is checked again
                // with options.IsActive.
                k.Target = WithClassName(k.Target, text4, options.IsActive);
            }

            // The question is asked only when the student is to be created and the notes pair
            // names a known account.
            if (k.IsAsync && text2.Length > 0 && columnsByName.TryGetValue(text2, out var value6))
            {
                Party[] choices = new Party[]
                {
                    new global::App.Accounts.Party(Resources.Messages.IV(), Localizer.Translate(Resources.Messages.rQ())),
                    new global::App.Accounts.Party(Resources.Messages.Iu(), Localizer.Translate(Resources.Messages.rq()))
                };
                string? text5 = ResolveChoice(choices, false, context.GetScopedText(text, DetailKind.Homonym));
                string text6 = DescribeParameter(k.Target);
                string text7 = k.Target.GetSource() ?? Resources.Messages.a();
                if (text7.Length > 0)
                {
                    text6 = text6 + Resources.Messages.fL() + text7;
                }

                string text8 = TextUtilities.TrimValue(value6.GetTitle());
                // The choice counts as unsafe when the other account is not Dated and lies within
                // scope. GetDisplayName uses this to choose the wording of the tag.
                bool unsafeChoice = value6.GetAccountType().GetValueOrDefault() != AccountIdKind.Dated && IsInScope(value6);
                string text9;
                // The pair's note picks the wording: rR() shows the expiry, rT() shows the login
                // with the title, and anything else shows the login, adding the title when it
                // differs from the student's class.
                if (string.Equals(k.Suffix, Resources.Messages.rR(), StringComparison.Ordinal))
                {
                    string text10 = ((!value6.GetExpiry().HasValue) ? Localizer.Translate(Resources.Messages.rS()) : Localizer.Format(Resources.Messages.rr(), new object[1]
                    {
                        TextUtilities.FormatDate(value6.GetExpiry()!.Value)
                    }));
                    text9 = Localizer.Format(Resources.Messages.rs(), new object[3]
                    {
                        text6,
                        value6.SamAccountName,
                        text10
                    });
                }
                else if (string.Equals(k.Suffix, Resources.Messages.rT(), StringComparison.Ordinal))
                {
                    string text11 = value6.SamAccountName ?? Resources.Messages.a();
                    if (text8.Length > 0)
                    {
                        text11 = text11 + Resources.Messages.fL() + text8;
                    }

                    text9 = Localizer.Format(Resources.Messages.rt(), new object[2]
                    {
                        text6,
                        text11
                    });
                }
                else
                {
                    text9 = Localizer.Format(Resources.Messages.rU(), new object[2]
                    {
                        DescribeParameter(k.Target),
                        value6.SamAccountName
                    });
                    if (text8.Length > 0 && !string.Equals(TextHelpers.Normalize(text8), TextHelpers.Normalize(text7), StringComparison.Ordinal))
                    {
                        text9 = Localizer.Format(Resources.Messages.ru(), new object[3]
                        {
                            text6,
                            value6.SamAccountName,
                            text8
                        });
                    }
                }

                k.IsUnsafe = unsafeChoice;
                k.Parent = new Question(DetailKind.Homonym, text9, choices, false, text5, null);
                // Answer IV() links the existing account and cancels creation. Otherwise creation
                // goes ahead, the other account's id is kept in Prefix, and IsExtern is set while
                // the question is unanswered, which later forces Pending.
                if (string.Equals(text5, Resources.Messages.IV(), StringComparison.Ordinal))
                {
                    k.Handler = value6;
                    k.StartPosition = StartMarker.Matched;
                    k.EndPosition = EndMarker.Confirmed;
                    k.IsAsync = false;
                }
                else
                {
                    k.Prefix = text2;
                    k.IsExtern = text5 == null;
                }
            }

            return k;
        }

        /// <summary>
        /// Login of the account named by Prefix, formatted with rV() when the choice was unsafe and
        /// rv() otherwise.
        /// </summary>
        public string GetDisplayName(SymbolContext item)
        {
            string text = (columnsByName.TryGetValue(item.Prefix, out DirectoryAccount? value) ? (value.SamAccountName ?? Resources.Messages.a()) : Resources.Messages.a());
            if (item.IsUnsafe)
            {
                return Localizer.Format(Resources.Messages.rV(), new object[1]
                {
                    text
                });
            }

            return Localizer.Format(Resources.Messages.rv(), new object[1]
            {
                text
            });
        }

        /// <summary>
        /// Pending operation for an open context. The tag gives the reason: an nc() restriction
        /// kind, an rw() parent path, an Rg() answer, a linked account, or no linked account.
        /// </summary>
        public ProjectInfo BuildDirectOperation(SymbolContext item)
        {
            ProjectInfo j = CreateOperation(item.Text, JobType.Pending);
            Document2 student = item.Target;
            j.Location = CreateHolder(student, item.Text);
            ApplyNames(j, student);
            j.Owner = item.Parent;
            if (item.Initializer != null)
            {
                j.Compilation = ToBeneficiary(item.Initializer);
                j.Start = BuildAccountBag(item.Initializer, null);
            }

            // A non-empty Extra, which Create sets from a link note, stops the context flags from
            // toggling this operation in BuildResult.
            if (item.Extra.Length > 0)
            {
                j.ShouldValidate = false;
            }

            if (string.Equals(item.Extra, Resources.Messages.nc(), StringComparison.Ordinal))
            {
                string text = ((item.Initializer != null) ? DescribeStorageKind(item.Initializer.GetRole()) : Resources.Messages.a());
                j.AddTag(Localizer.Format(Resources.Messages.rW(), new object[1]
                {
                    text
                }));
            }
            else if (string.Equals(item.Extra, Resources.Messages.rw(), StringComparison.Ordinal))
            {
                string text2 = item.Initializer?.ParentPath ?? Resources.Messages.a();
                j.AddTag(Localizer.Format(Resources.Messages.rX(), new object[1]
                {
                    text2
                }));
            }
            else if (item.IsStatic)
            {
                j.AddTag(CloseTag());
            }
            else if (j.Compilation != null)
            {
                j.AddTag(TrailingSeparator());
            }
            else
            {
                j.AddTag(LeadingSeparator());
            }

            return j;
        }

        /// <summary>
        /// Translated text for a restriction reason. Null or an unlisted reason gives
        /// Resources.Messages.a().
        /// </summary>
        public static string DescribeStorageKind(RestrictionReason? origin)
        {
            if (origin.HasValue)
            {
                switch (origin.GetValueOrDefault())
                {
                    case RestrictionReason.Protected:
                        return Localizer.Translate(Resources.Messages.rx());
                    case RestrictionReason.BuiltIn:
                        return Localizer.Translate(Resources.Messages.rY());
                    case RestrictionReason.Critical:
                        return Localizer.Translate(Resources.Messages.ry());
                    case RestrictionReason.Privileged:
                        return Localizer.Translate(Resources.Messages.rZ());
                    case RestrictionReason.Excluded:
                        return Localizer.Translate(Resources.Messages.rz());
                    case RestrictionReason.NonUser:
                        return Localizer.Translate(Resources.Messages.SA());
                }
            }

            return Resources.Messages.a();
        }

        /// <summary>
        /// Issue labels for a student, skipping empty codes and Sa(). When none remain, the Sb()
        /// text is added, so the list is never empty.
        /// </summary>
        private static List<string> DescribeIssues(Document2 student)
        {
            List<string> list = new List<string>();
            foreach (string item in student.GetAuthors())
            {
                if (!string.IsNullOrEmpty(item) && !string.Equals(item, Resources.Messages.Sa(), StringComparison.Ordinal))
                {
                    list.Add(IssueLabels.TryGetValue(item, out var value) ? value : Localizer.Format(Resources.Messages.SB(), new object[1]
                    {
                        item
                    }));
                }
            }

            if (list.Count == 0)
            {
                list.Add(Localizer.Translate(Resources.Messages.Sb()));
            }

            return list;
        }

        /// <summary>
        /// True when any author code is one of IssueCodes.
        /// </summary>
        public static bool HasSpecialFlag(Document2 student)
        {
            foreach (string item in student.GetAuthors())
            {
                if (Array.IndexOf(IssueCodes, item) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Operation for a rejected or unmatched student. When a student account is linked it is
        /// Pending and can still be toggled; otherwise it is Ignored and cannot be toggled. Each
        /// issue label becomes a tag.
        /// </summary>
        public ProjectInfo BuildReferenceOperation(SymbolContext item)
        {
            Document2 student = item.Target;
            DirectoryAccount? account = item.Handler;
            bool num = account != null && account.GetStatus() == AccountCategory.Student;
            ProjectInfo j = CreateOperation(item.Text, num ? JobType.Pending : JobType.Ignored);
            j.Location = CreateHolder(student, item.Text);
            ApplyNames(j, student);
            foreach (string issue in DescribeIssues(student))
            {
                j.AddTag(issue);
            }

            if (num)
            {
                j.Compilation = ToBeneficiary(account!);
                j.Start = BuildAccountBag(account!, null);
                j.AddTag(TrailingSeparator());
            }
            else
            {
                j.ShouldValidate = false;
            }

            return j;
        }

        /// <summary>
        /// Asks whether the missing container should be created. Create turns a stored mX() answer
        /// into a reservedNames entry, after which the account operation is built normally. The tag
        /// reflects an Rg() answer, a linked account, or neither.
        /// </summary>
        public ProjectInfo BuildAliasOperation(SymbolContext item, ResultContext target, DirectoryAccount? compte)
        {
            ProjectInfo j = CreateOperation(item.Text, JobType.Pending);
            Document2 student = item.Target;
            j.Location = CreateHolder(student, item.Text);
            ApplyNames(j, student);
            Party[] choices = new Party[]
            {
                new global::App.Accounts.Party(Resources.Messages.mX(), Localizer.Format(Resources.Messages.SC(), new object[1]
                {
                    target.Detail
                })),
                new global::App.Accounts.Party(Resources.Messages.Rg(), Localizer.Translate(Resources.Messages.Sc()))
            };
            string? text = ResolveChoice(choices, false, context.GetScopedText(item.Text, DetailKind.GroupCreation));
            j.Owner = new Question(DetailKind.GroupCreation, Localizer.Format(Resources.Messages.SD(), new object[1]
            {
                target.Detail
            }), choices, false, text, null);
            if (compte != null)
            {
                j.Compilation = ToBeneficiary(compte);
                j.Start = BuildAccountBag(compte, null);
            }

            if (string.Equals(text, Resources.Messages.Rg(), StringComparison.Ordinal))
            {
                j.AddTag(CloseTag());
            }
            else if (compte != null)
            {
                j.AddTag(TrailingSeparator());
            }
            else
            {
                j.AddTag(LeadingSeparator());
            }

            return j;
        }

        public static void ApplyStatus(ProjectInfo operation, Document2 student)
        {
            if (student.GetUnit() == DepartureStatus.Leaving && student.GetPeriod().HasValue)
            {
                operation.AddTag(Localizer.Format(Resources.Messages.Sd(), new object[1]
                {
                    TextUtilities.FormatDate(student.GetPeriod()!.Value)
                }));
            }
        }

        /// <summary>
        /// Plans a new account. Without a rule, or with a rule that has a source, the login is
        /// asked as free text, using the rule's Target as the question when set. Otherwise the
        /// class container is resolved, possibly prompting through BuildAliasOperation, and a
        /// SyncObject step at position 40 carries every attribute of the new account.
        /// </summary>
        public ProjectInfo BuildPlanOperation(SymbolContext item)
        {
            Document2 student = item.Target;
            string code = item.Text;
            rules.TryGetValue(code, out var value);
            if (value == null || value.HasSource())
            {
                string text = Localizer.Translate(Resources.Messages.SE());
                if (value != null && !string.IsNullOrEmpty(value.Target()))
                {
                    text = value.Target();
                }

                ProjectInfo j2 = CreateOperation(code, JobType.Pending);
                j2.Location = CreateHolder(student, code);
                ApplyNames(j2, student);
                j2.Owner = new Question(DetailKind.AccountCreation, text, Array.Empty<Party>(), true, context.GetScopedText(code, DetailKind.AccountCreation), null);
                j2.AddTag(LeadingSeparator());
                return j2;
            }

            // No class means Unassigned enrollment or a null or empty source. Such students get
            // the empty target and the NoClass kind.
            bool num = student.GetScale() == EnrollmentStatus.Unassigned || string.IsNullOrEmpty(student.GetSource());
            string text2 = Resources.Messages.a();
            string text3 = Resources.Messages.a();
            ResultContext target = CreateEmptyTarget();
            if (!num)
            {
                text2 = GetAliasName(student);
                text3 = GetFallbackName(student);
                target = ResolveTarget(text2, text3);
                if (!target.HasErrors && !options.IsDisabled && !reservedNames.Contains(target.Reference))
                {
                    return BuildAliasOperation(item, target, null);
                }
            }

            string text4 = value.Prefix() ?? Resources.Messages.a();
            string text5 = value.QualifiedName();
            string text6 = NameFormatter.Format(student.GetDescription(), student.GetFooter(), options.Address);
            // The common name is made unique within the target container and registered there.
            string text7 = ResolveUniqueName(text6, text4, target.Message);
            List<ReportLine> list = BuildColumnList(student, num);
            JobType num2 = (num ? JobType.NoClass : JobType.Create);
            if (item.IsExtern)
            {
                num2 = JobType.Pending;
            }

            ProjectInfo j = CreateOperation(code, num2);
            j.Location = CreateHolder(student, code);
            ApplyNames(j, student);
            j.Owner = item.Parent;
            j.End = BuildAccountBag(text4, text5, text7, target.Message, text2, ToTargetValues((IEnumerable<ReportLine>)list));
            // Rule tags become references, and rule notes become tags further down.
            foreach (string tag in value.Tags)
            {
                j.AddReference(tag);
            }

            if (num)
            {
                j.AddTag(Localizer.Translate(Resources.Messages.Se()));
            }

            foreach (string note in value.Notes)
            {
                j.AddTag(note);
            }

            if (item.IsExtern)
            {
                j.AddTag(GetDisplayName(item));
            }

            ApplyStatus(j, student);
            DataBag s = BuildFormatArgs(text4);
            DataBag s2 = new DataBag();
            s2[Resources.Messages.hs()] = text4;
            s2[Resources.Messages.ht()] = text5;
            s2[Resources.Messages.hT()] = text7;
            s2[Resources.Messages.IM()] = target.Message;
            s2[Resources.Messages.md()] = TextUtilities.TrimValue(student.GetDescription());
            s2[Resources.Messages.mE()] = TextUtilities.TrimValue(student.GetFooter());
            s2[Resources.Messages.mD()] = text6;
            s2[Resources.Messages.me()] = TextUtilities.TrimToNull(text2);
            s2[Resources.Messages.hw()] = ReplaceTokens(text2, text3);
            s2[Resources.Messages.mc()] = global::App.Columns.CodeListHelper.MergeCodes(student.GetTags(), null);
            // The four template keys are always present in the step values, as null when
            // BuildFormatArgs left them out.
            string[] array = new string[] { Resources.Messages.mg(), Resources.Messages.mI(), Resources.Messages.mH(), Resources.Messages.mh() };
            foreach (string key in array)
            {
                s2[key] = s.Get(key, null);
            }

            DataBag s3 = new DataBag();
            s3[Resources.Messages.SF()] = TextUtilities.FormatList((IEnumerable<string>)student.GetTags());
            string classLabel = text2.Length == 0 ? Localizer.Translate(Resources.Messages.Sf()) : text2;
            // No account id exists yet, so the step has no target id and is referenced by Sg()
            // plus the code.
            j.Directives.Add(new CriterionInfo(ActionKind.SyncObject, 40, Localizer.Format(Resources.Messages.SG(), new object[] { text4, classLabel }), null, null, s2, s3, Resources.Messages.Sg() + code));
            j.HasErrors = true;
            if (options.IsExempt && s2[Resources.Messages.mg()] != null)
            {
                DataBag s4 = new DataBag();
                s4[Resources.Messages.hs()] = text4;
                s4[Resources.Messages.Gx()] = s2[Resources.Messages.mg()];
                j.Directives.Add(new CriterionInfo(ActionKind.ModifyObject, 45, Localizer.Format(Resources.Messages.SH(), new object[1]
                {
                    text4
                }), null, null, null, s4, Resources.Messages.Sg() + code));
            }

            if (!target.HasErrors)
            {
                j.Members.Add(target);
            }

            foreach (ReportLine item4 in list)
            {
                // Group additions are keyed by qQ() plus the planned login, because the new
                // account has no id yet.
                j.Exports.Add(new ItemBinding(item4, Resources.Messages.qQ() + text4));
            }

            return j;
        }

        /// <summary>
        /// Plans disabling an account, either for a departed student (e and message given) or for a
        /// leftover account. The account moves under ownerName with a unique common name and gets
        /// new office-location and department texts, and its managed groups are listed. The flag
        /// marks Root accounts that are not yet disabled and mail-enabled archived accounts; both
        /// get reference G().
        /// </summary>
        public ProjectInfo BuildSpecialOperation(DirectoryAccount account, Document2? e, string message)
        {
            string text = TextUtilities.GuidToString(account.GetAccountId());
            string text2 = account.SamAccountName ?? Resources.Messages.a();
            bool num = account.IsDisabled();
            string text3 = ((e != null) ? (e.GetCode() ?? Resources.Messages.a()) : (Resources.Messages.qp() + text));
            ProjectInfo j = CreateOperation(text3, JobType.Disable);
            if (e != null)
            {
                j.Location = CreateHolder(e, text3);
                ApplyNames(j, e);
            }
            else
            {
                ApplyNames(j, account);
            }

            j.Compilation = ToBeneficiary(account);
            j.Start = BuildAccountBag(account, null);
            bool flag = false;
            AccountIdKind? x = account.GetAccountType();
            if (x == AccountIdKind.Root)
            {
                flag = !num;
            }
            else if (x.GetValueOrDefault() == AccountIdKind.Dated || x.GetValueOrDefault() == AccountIdKind.Suffixed)
            {
                flag = account.IsMailEnabled();
            }

            string? text4 = account.GetOfficeLocation();
            CalendarDate d = sourceType;
            // Accounts not of Dated type get a new office location built from typeName and the
            // source name, with SI() appended when flagged. Dated accounts keep their office
            // location, and their expiry, when present, dates the department text.
            if (x.GetValueOrDefault() != AccountIdKind.Dated)
            {
                text4 = Resources.Messages.Sh() + typeName + Resources.Messages.PA() + source.Name();
                if (flag)
                {
                    text4 += Resources.Messages.SI();
                }
            }
            else if (account.GetExpiry().HasValue)
            {
                d = account.GetExpiry()!.Value;
            }

            string text5 = account.CommonName ?? Resources.Messages.a();
            // The common name is recomputed only when the account is not already under ownerName.
            if (!TextUtilities.EqualsIgnoreCase(account.ParentPath, ownerName))
            {
                string text8 = TextUtilities.TrimValue(account.GetPhone());
                if (text8.Length == 0)
                {
                    text8 = text5;
                }

                text5 = ResolveUniqueName(text8, text2, ownerName);
            }

            DataBag s = new DataBag();
            s[Resources.Messages.mF()] = account.GetOfficeLocation();
            s[Resources.Messages.IM()] = account.ParentPath;
            DataBag s2 = new DataBag();
            s2[Resources.Messages.mF()] = text4;
            s2[Resources.Messages.IM()] = ownerName;
            s2[Resources.Messages.hT()] = text5;
            s2[Resources.Messages.Qa()] = false;
            s2[Resources.Messages.hw()] = Resources.Messages.Si() + DateTimeFormatting.FormatCalendarDate(d) + Resources.Messages.SJ();
            DataBag s3 = new DataBag();
            s3[Resources.Messages.Sj()] = flag;
            List<object> list = new List<object>();
            foreach (Guid item in account.ManagedGroups)
            {
                list.Add(TextUtilities.GuidToString(item));
            }

            s3[Resources.Messages.SK()] = list;
            string text6 = TextUtilities.TrimValue(account.GetTitle());
            string text7 = ((text6.Length == 0) ? Localizer.Translate(Resources.Messages.Sf()) : text6);
            j.Directives.Add(new CriterionInfo(ActionKind.SavePage, 70, Localizer.Format(Resources.Messages.Sk(), new object[] { text2, text7 }), ToOptionalId(text), s, s2, s3, text));
            j.End = BuildAccountBag(account.SamAccountName, account.GetDisplayName(), text5, ownerName, text6, new List<object?>());
            if (flag)
            {
                j.AddReference(Resources.Messages.G());
                j.AddTag(Localizer.Translate(Resources.Messages.SL()));
            }

            if (message.Length > 0)
            {
                j.AddTag(message);
            }

            x = account.GetAccountType();
            if (x.GetValueOrDefault() == AccountIdKind.Named)
            {
                j.AddTag(Localizer.Translate(Resources.Messages.Sl()));
            }
            else
            {
                x = account.GetAccountType();
                if (x.GetValueOrDefault() == AccountIdKind.Suffixed)
                {
                    j.AddTag(Localizer.Translate(Resources.Messages.SM()));
                }
                else
                {
                    x = account.GetAccountType();
                    if (x.GetValueOrDefault() == AccountIdKind.Dated)
                    {
                        j.AddTag(Localizer.Translate(Resources.Messages.Sm()));
                    }
                }
            }

            if (account.IsBlocked())
            {
                j.AddReference(Resources.Messages.F());
                j.AddTag(OpenTag());
            }

            if (isShared)
            {
                j.ShouldEmit = false;
                j.AddTag(Localizer.Translate(Resources.Messages.SN()));
            }

            // In ByClass or ByLevel mode, a leftover account (one with no message) is not emitted
            // by default. It gets reference L() and a tag naming its class, or its level label in
            // ByLevel mode.
            if (mode == PlanMode.ByClass || mode == PlanMode.ByLevel)
            {
                if (message.Length == 0)
                {
                    j.ShouldEmit = false;
                    j.AddReference(Resources.Messages.L());
                    string text9 = ((text6.Length == 0) ? Localizer.Translate(Resources.Messages.SO()) : Localizer.Format(Resources.Messages.Sn(), new object[1]
                    {
                        text6
                    }));
                    if (mode == PlanMode.ByLevel)
                    {
                        string text10 = global::App.Commands.TextNormalizer.GetClassLabel(text6);
                        if (text10.Length > 0)
                        {
                            text9 = Localizer.Format(Resources.Messages.So(), new object[1]
                            {
                                text10
                            });
                        }
                    }

                    j.AddTag(Localizer.Format(Resources.Messages.SP(), new object[1]
                    {
                        text9
                    }));
                }
            }

            return j;
        }

        /// <summary>
        /// Plans removing an archived account; the caller checks the expiry threshold. A DeletePage
        /// step at position 80 records the first MemberOf entry. When GetPathSplit applies, a
        /// ResolveDirectory step at position 85 handles the home folder. Nothing is emitted by
        /// default when the context is not enabled.
        /// </summary>
        public ProjectInfo BuildExpiryOperation(DirectoryAccount account, CalendarDate expiry)
        {
            string text = TextUtilities.GuidToString(account.GetAccountId());
            ProjectInfo j = CreateOperation(Resources.Messages.qp() + text, JobType.Expire);
            ApplyNames(j, account);
            j.Compilation = ToBeneficiary(account);
            j.Start = BuildAccountBag(account, null);
            int i = expiry.DaysUntil(sourceType);
            j.AddTag(Localizer.Format(Resources.Messages.Sp(), new object[2]
            {
                TextUtilities.FormatDate(expiry),
                TextHelpers.FormatInt(i)
            }));
            if (account.IsBlocked())
            {
                j.AddReference(Resources.Messages.F());
                j.AddTag(OpenTag());
            }

            if (!context.GetEnabled())
            {
                j.ShouldEmit = false;
            }

            DataBag s = new DataBag();
            s[Resources.Messages.mF()] = account.GetOfficeLocation();
            s[Resources.Messages.IM()] = account.ParentPath;
            s[Resources.Messages.Qa()] = false;
            DataBag s2 = new DataBag();
            s2[Resources.Messages.hs()] = account.SamAccountName;
            s2[Resources.Messages.SQ()] = ((account.MemberOf.Count > 0) ? account.MemberOf[0] : null);
            j.Directives.Add(new CriterionInfo(ActionKind.DeletePage, 80, Resources.Messages.Sq() + account.SamAccountName, ToOptionalId(text), s, null, s2, text));
            KeyValuePair<string, string>? keyValuePair = GetPathSplit(account);
            if (keyValuePair.HasValue)
            {
                DataBag s3 = new DataBag();
                s3[Resources.Messages.hs()] = account.SamAccountName;
                s3[Resources.Messages.Gx()] = keyValuePair.Value.Key;
                s3[Resources.Messages.SR()] = keyValuePair.Value.Value;
                j.Directives.Add(new CriterionInfo(ActionKind.ResolveDirectory, 85, Localizer.Format(Resources.Messages.Sr(), new object[1]
                {
                    account.SamAccountName
                }), ToOptionalId(text), null, null, s3, text));
                j.AddTag(Localizer.Format(Resources.Messages.SS(), new object[1]
                {
                    keyValuePair.Value.Value
                }));
            }

            return j;
        }

        /// <summary>
        /// Handles a student marked Left. A student account that is Root, Named or Suffixed, or
        /// Dated and disabled or outside Managed scope, is disabled through BuildSpecialOperation,
        /// unless mode is None, in which case it is only noted as Unchanged. Any other student
        /// account is noted as Unchanged; no account, or a non-student account, gives Ignored.
        /// </summary>
        public ProjectInfo BuildInactiveOperation(SymbolContext item)
        {
            Document2 student = item.Target;
            DirectoryAccount? account = item.Handler;
            string text = (student.GetPeriod().HasValue ? TextUtilities.FormatDate(student.GetPeriod()!.Value) : Resources.Messages.a());
            if (account != null && account.GetStatus() == AccountCategory.Student)
            {
                AccountIdKind? x = account.GetAccountType();
                bool archivedActive = x.GetValueOrDefault() == AccountIdKind.Dated && (account.IsDisabled() || !(account.GetScope() == ScopeKind.Managed));
                bool active = x == AccountIdKind.Root || x == AccountIdKind.Named || x == AccountIdKind.Suffixed;
                if (active | archivedActive)
                {
                    if (mode != PlanMode.None)
                    {
                        return BuildSpecialOperation(account, student, Localizer.Format(Resources.Messages.Ss(), new object[1]
                        {
                            text
                        }));
                    }

                    ProjectInfo j = CreateOperation(item.Text, JobType.Unchanged);
                    j.ShouldValidate = false;
                    j.Location = CreateHolder(student, item.Text);
                    ApplyNames(j, student);
                    j.Compilation = ToBeneficiary(account);
                    j.Start = BuildAccountBag(account, null);
                    j.End = j.Start;
                    j.AddTag(Localizer.Format(Resources.Messages.ST(), new object[1]
                    {
                        text
                    }));
                    return j;
                }

                ProjectInfo j2 = CreateOperation(item.Text, JobType.Unchanged);
                j2.ShouldValidate = false;
                j2.Location = CreateHolder(student, item.Text);
                ApplyNames(j2, student);
                j2.Compilation = ToBeneficiary(account);
                j2.Start = BuildAccountBag(account, null);
                j2.End = j2.Start;
                j2.AddTag(Localizer.Format(Resources.Messages.St(), new object[1]
                {
                    text
                }));
                return j2;
            }

            ProjectInfo j3 = CreateOperation(item.Text, JobType.Ignored);
            j3.ShouldValidate = false;
            j3.Location = CreateHolder(student, item.Text);
            ApplyNames(j3, student);
            j3.AddTag((account != null) ? Localizer.Format(Resources.Messages.Su(), new object[1]
            {
                text
            }) : Localizer.Format(Resources.Messages.SU(), new object[1]
            {
                text
            }));
            return j3;
        }

        /// <summary>
        /// Operation that links an existing owner group to the plan. An UpdateAttribute step at
        /// position 12 sets the group's description from the line's role and title. line.Fallback
        /// must be a key of parameterInfoByName, or the indexer throws KeyNotFoundException.
        /// </summary>
        public ProjectInfo BuildColumnOperation(ReportLine line)
        {
            GroupEntry v = parameterInfoByName[line.Fallback];
            ProjectInfo j = CreateOperation(Resources.Messages.qp() + line.Fallback, JobType.Linked);
            j.Signature = TextHelpers.Normalize(line.Heading);
            j.Description = TextHelpers.Normalize(line.Note);
            j.Compilation = new Beneficiary(TextUtilities.ParseGuid(line.Fallback), line.Subtitle, line.Heading, line.Note, null, false);
            j.AddTag(Localizer.Format(Resources.Messages.SV(), new object[1]
            {
                line.Heading
            }));
            string description = Resources.Messages.Sv();
            GroupRole role = line.Mode;
            if (role == GroupRole.Prefixed)
            {
                description = Resources.Messages.SW() + line.Title;
            }
            else if (role == GroupRole.Tagged)
            {
                description = Resources.Messages.Sw() + line.Title;
            }

            DataBag before = new DataBag();
            before[Resources.Messages.mG()] = v.AdminDescription;
            DataBag after = new DataBag();
            after[Resources.Messages.mG()] = description;
            j.Directives.Add(new CriterionInfo(ActionKind.UpdateAttribute, 12, Localizer.Format(Resources.Messages.SX(), new object[1]
            {
                line.Heading
            }), ToOptionalId(line.Fallback), before, after, null, line.Fallback));
            // The line keeps a link to this operation.
            line.Detail = j;
            return j;
        }

        /// <summary>
        /// Plans reactivating an archived account for a plan id. A Document2 whose only filled
        /// fields are the class name, key and label from the account title lets BuildColumnList and
        /// ResolveTarget run as they do for a student. A container that does not exist yet gives a
        /// Pending operation, unless creation is switched off.
        /// </summary>
        public ProjectInfo BuildRelationOperation(DirectoryAccount account, string period)
        {
            string text = TextUtilities.GuidToString(account.GetAccountId());
            string text2 = account.SamAccountName ?? Resources.Messages.a();
            string text3 = TextHelpers.CollapseSpaces(account.GetTitle());
            string text4 = TextHelpers.Normalize(text3);
            string text5 = global::App.Commands.TextNormalizer.GetClassLabel(text3);
            Document2 student = new Document2(Resources.Messages.a(), 0, Resources.Messages.a(), Resources.Messages.a(), Resources.Messages.a(), Resources.Messages.a(), Resources.Messages.a(), text3, text4, text5, Array.Empty<string>(), Resources.Messages.a(), Array.Empty<string>(), Resources.Messages.a(), null, DepartureStatus.Present, EnrollmentStatus.Valid, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), null, null);
            bool flag = text3.Length == 0;
            ResultContext target = (flag ? CreateEmptyTarget() : ResolveTarget(text3, text5));
            ProjectInfo j2 = CreateOperation(Resources.Messages.qp() + text, JobType.Reactivate);
            ApplyNames(j2, account);
            j2.Compilation = ToBeneficiary(account);
            j2.Start = BuildAccountBag(account, null);
            CalendarDate? value2 = account.GetExpiry();
            string a3 = ((!value2.HasValue) ? Localizer.Format(Resources.Messages.SY(), new object[] { period }) : Localizer.Format(Resources.Messages.Sx(), new object[] { TextUtilities.FormatDate(value2.Value), period }));
            if (!target.HasErrors && !options.IsDisabled)
            {
                j2.Settings = JobType.Pending;
                j2.AddTag(Localizer.Format(Resources.Messages.Sy(), new object[] { target.Detail }));
                return j2;
            }

            bool flag2 = account.IsMailEnabled();
            string text8 = TextUtilities.TrimValue(account.GetPhone());
            if (text8.Length == 0)
            {
                text8 = account.CommonName ?? Resources.Messages.a();
            }

            string text9 = account.CommonName ?? Resources.Messages.a();
            // A new unique name is resolved when the account moves or when its common name differs
            // from the 64-character cut of its display text.
            if (!TextUtilities.EqualsIgnoreCase(account.ParentPath, target.Message) || !string.Equals(text9, TextHelpers.Truncate(text8, 64), StringComparison.Ordinal))
            {
                text9 = ResolveUniqueName(text8, text2, target.Message);
            }

            DataBag s = new DataBag();
            s[Resources.Messages.mF()] = account.GetOfficeLocation();
            s[Resources.Messages.IM()] = account.ParentPath;
            s[Resources.Messages.Qa()] = account.IsDisabled();
            DataBag s2 = new DataBag();
            s2[Resources.Messages.mF()] = Resources.Messages.Rk();
            s2[Resources.Messages.IM()] = target.Message;
            s2[Resources.Messages.hT()] = text9;
            s2[Resources.Messages.Qa()] = !flag2;
            s2[Resources.Messages.me()] = TextUtilities.TrimToNull(text3);
            s2[Resources.Messages.hw()] = ReplaceTokens(text3, text5);
            DataBag s3 = new DataBag();
            s3[Resources.Messages.Rl()] = false;
            string text10 = ((text3.Length == 0) ? Localizer.Translate(Resources.Messages.Sf()) : text3);
            j2.Directives.Add(new CriterionInfo(ActionKind.RenamePage, 25, Localizer.Format(Resources.Messages.SZ(), new object[] { text2, text10 }), ToOptionalId(text), s, s2, s3, text));
            if (!target.HasErrors)
            {
                j2.Members.Add(target);
            }

            // Group additions and removals are worked out as in BuildCallOperation, keyed by qp()
            // plus the account id.
            List<ReportLine> list = BuildColumnList(student, flag);
            List<TableRow> list2 = GetSortedMembers(account);
            HashSet<string> hashSet = CollectionHelpers.CreateIgnoreCaseSet();
            foreach (ReportLine item in list)
            {
                string key = item.DisplayText();
                if (key.Length > 0)
                {
                    hashSet.Add(key);
                }

                bool num2 = false;
                foreach (TableRow item2 in list2)
                {
                    if (string.Equals(item2.Name, key, StringComparison.Ordinal))
                    {
                        num2 = true;
                    }
                }

                if (!num2 && item.Text.Length == 0 && item.Fallback.Length > 0)
                {
                    num2 = HasMatchingParameter(item.Fallback, text);
                }

                if (!num2)
                {
                    j2.Exports.Add(new ItemBinding(item, Resources.Messages.qp() + text));
                }
            }

            foreach (TableRow item3 in list2)
            {
                if (!hashSet.Contains(item3.Name))
                {
                    j2.StringTriples.Add(new StringTriple(item3.Name, item3.Prefix, Resources.Messages.qp() + text));
                }
            }

            j2.End = BuildAccountBag(account.SamAccountName, account.GetDisplayName(), text9, target.Message, text3, ToTargetValues((IEnumerable<ReportLine>)list));
            // The tag notes mail-enabled accounts with reference G(); otherwise it tells whether a
            // class was known.
            if (flag2)
            {
                j2.AddReference(Resources.Messages.G());
                j2.AddTag(Localizer.Format(Resources.Messages.Sz(), new object[] { a3 }));
            }
            else if (flag)
            {
                j2.AddTag(Localizer.Format(Resources.Messages.sA(), new object[] { a3 }));
            }
            else
            {
                j2.AddTag(Localizer.Format(Resources.Messages.sa(), new object[] { a3, text3 }));
            }

            if (account.IsBlocked())
            {
                j2.AddReference(Resources.Messages.F());
                j2.AddTag(OpenTag());
            }

            return j2;
        }

        /// <summary>
        /// Pairs each answer with the annotation at the same index. Kind and Imports are filled
        /// only while the annotations hold a message at that index, and GroupIds must then have an
        /// entry at the same index.
        /// </summary>
        private static List<ClassDescriptor> BuildDescriptors(global::App.Accounts.Catalog answers)
        {
            ComputationResult? annotations = ObjectAnnotations.Lookup(answers);
            List<ClassDescriptor> list = new List<ClassDescriptor>();
            for (int i = 0; i < answers.Phones().Count; i++)
            {
                Answer answer = answers.Phones()[i];
                ClassDescriptor descriptor = new ClassDescriptor();
                descriptor.Name = answer.Code();
                descriptor.Aliases = answer.Choices;
                descriptor.Project = answer.Subject();
                descriptor.Children = answer.Parties();
                if (annotations != null && i < annotations.Messages().Count)
                {
                    descriptor.Kind = annotations.Messages()[i];
                    foreach (Guid item in annotations.GroupIds()[i])
                    {
                        descriptor.Imports.Add(TextUtilities.GuidToString(item));
                    }
                }

                list.Add(descriptor);
            }

            return list;
        }

        /// <summary>
        /// Runs in fixed phases: index students and class spellings, index answers, build a context
        /// per student, register class groups, reserve accepted containers, plan logins, build the
        /// operations for each context, then handle leftover accounts and owner groups. Each phase
        /// reads state written by earlier ones; for example, operations need rules and
        /// reservedNames.
        /// </summary>
        public static PlanBuilder Create(IReadOnlyList<Document2?>? eleves, global::App.Accounts.Catalog answers, global::Models.Dossier dossier, RootSettings settings, PlanMode planMode, CookieData cookies, DocumentRecord record)
        {
            ReportModel model = ReportModel.Create(settings);
            // An active record, or a source whose subject is sB(), switches scoping off.
            if (record.IsActive() || string.Equals(record.Source?.Subject(), Resources.Messages.sB(), StringComparison.Ordinal))
            {
                planMode = PlanMode.None;
            }

            ComputationResult? annotations = ObjectAnnotations.Lookup(answers);
            // Shared mode comes from the annotations when present, or else from record.IsHidden().
            bool shared = annotations?.IsValid() ?? record.IsHidden();
            PlanBuilder builder = new PlanBuilder(model, record, cookies, dossier, settings, planMode, shared);
            List<Document2> list = new List<Document2>();
            List<string> list2 = new List<string>();
            if (eleves != null)
            {
                foreach (Document2? item in eleves)
                {
                    // Null students and students without a code are dropped; the rest are sorted
                    // by code.
                    if (item != null && !string.IsNullOrEmpty(item.GetCode()))
                    {
                        list.Add(item);
                        list2.Add(item.GetCode());
                    }
                }
            }

            Document2[] array = CollectionHelpers.SortByKeys<Document2>(list, list2);
            Dictionary<string, Document2> dictionary = new Dictionary<string, Document2>(StringComparer.OrdinalIgnoreCase);
            foreach (Document2 item2 in array)
            {
                // A later duplicate of a code replaces the earlier one in the lookup, while
                // renames keeps the first spelling for each class key.
                dictionary[item2.GetCode()] = item2;
                string text = (item2.GetSource() ?? Resources.Messages.a()).Trim();
                if (text.Length != 0)
                {
                    // A class name containing sb() has its whitespace runs replaced by EF().
                    if (text.IndexOf(Resources.Messages.sb(), StringComparison.Ordinal) >= 0)
                    {
                        text = TextHelpers.WhitespacePattern.Replace(text, Resources.Messages.EF());
                    }

                    string text2 = item2.GetTarget() ?? Resources.Messages.a();
                    if (text2.Length == 0)
                    {
                        text2 = TextHelpers.Normalize(text);
                    }

                    if (!builder.renames.ContainsKey(text2))
                    {
                        builder.renames[text2] = text;
                    }
                }
            }

            Dictionary<string, Attachment> dictionary2 = new Dictionary<string, Attachment>(StringComparer.Ordinal);
            foreach (Attachment item3 in answers.Addresses())
            {
                dictionary2[item3.Name()] = item3;
                // Attachment ids count as used, so their accounts are not treated as leftovers.
                builder.usedNames.Add(TextUtilities.GuidToString(item3.Identifier()));
            }

            Dictionary<string, List<ClassDescriptor>> dictionary3 = new Dictionary<string, List<ClassDescriptor>>(StringComparer.Ordinal);
            HashSet<string> hashSet = CollectionHelpers.CreateIgnoreCaseSet();
            foreach (ClassDescriptor item4 in BuildDescriptors(answers))
            {
                if (!dictionary3.TryGetValue(item4.Name, out var value))
                {
                    value = new List<ClassDescriptor>();
                    dictionary3[item4.Name] = value;
                }

                value.Add(item4);
                // Students named as aliases by a descriptor of another name are skipped when
                // contexts are built.
                if (item4.Aliases != null)
                {
                    foreach (string item5 in item4.Aliases)
                    {
                        if (!string.Equals(item5, item4.Name, StringComparison.Ordinal))
                        {
                            hashSet.Add(item5);
                        }
                    }
                }

                if (string.Equals(item4.Kind, Resources.Messages.sC(), StringComparison.Ordinal))
                {
                    builder.tableNames.Add(item4.Name);
                }
            }

            HashSet<string> hashSet2 = CollectionHelpers.CreateIgnoreCaseSet();
            foreach (string item6 in answers.Emails())
            {
                hashSet2.Add(item6);
            }

            Dictionary<string, KeyValuePair<string, string>> dictionary4 = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.Ordinal);
            foreach (global::App.Accounts.Reference item7 in answers.Notes())
            {
                string key = TextUtilities.GuidToString(item7.Identifier());
                string value2 = (string.IsNullOrEmpty(item7.Note()) ? Resources.Messages.sc() : item7.Note());
                // Notes pairs are kept only outside flat mode and for known accounts. When the
                // note is the default sc(), the account must also be in scope.
                if (!builder.isFlat && builder.columnsByName.TryGetValue(key, out var value3) && (!string.Equals(value2, Resources.Messages.sc(), StringComparison.Ordinal) || builder.IsInScope(value3)))
                {
                    dictionary4[item7.Label()] = new KeyValuePair<string, string>(key, value2);
                }
            }

            Dictionary<string, Link> dictionary5 = new Dictionary<string, Link>(StringComparer.Ordinal);
            foreach (Link link in answers.References())
            {
                dictionary5[link.Target()] = link;
            }

            foreach (Guid item8 in answers.Identifiers())
            {
                builder.usedNames.Add(TextUtilities.GuidToString(item8));
            }

            if (annotations != null)
            {
                foreach (Guid item9 in annotations.RuleIds())
                {
                    builder.usedNames.Add(TextUtilities.GuidToString(item9));
                }
            }

            foreach (Batch item10 in answers.Signatures())
            {
                foreach (Guid item11 in item10.Identifiers())
                {
                    builder.usedNames.Add(TextUtilities.GuidToString(item11));
                }
            }

            foreach (Attachment value4 in dictionary2.Values)
            {
                builder.keyColumns.Add(TextUtilities.GuidToString(value4.Identifier()));
            }

            List<SymbolContext> list3 = new List<SymbolContext>();
            foreach (Document2 item12 in array)
            {
                string text3 = item12.GetCode();
                // The counters include skipped alias students, since they are updated before the
                // alias check.
                builder.countAll++;
                if (item12.GetScale() != EnrollmentStatus.Rejected)
                {
                    builder.countNonDefault++;
                }

                if (item12.GetScale() == EnrollmentStatus.Unassigned)
                {
                    builder.countSpecial++;
                }

                if (HasSpecialFlag(item12))
                {
                    builder.countMissing++;
                }

                foreach (string item13 in item12.GetAuthors())
                {
                    if (string.Equals(item13, Resources.Messages.ro(), StringComparison.Ordinal))
                    {
                        builder.countMarked++;
                        break;
                    }
                }

                // RegisterClass runs once per distinct combination of target, source and version.
                if (builder.seenSignatures.Add(item12.GetTarget() + Resources.Messages.rd() + item12.GetSource() + Resources.Messages.rd() + item12.GetVersion()))
                {
                    builder.RegisterClass(item12);
                }

                // Alias students get no context and no operation.
                if (hashSet.Contains(text3))
                {
                    continue;
                }

                List<ClassDescriptor> value5 = (dictionary3.TryGetValue(text3, out var value6) ? value6 : new List<ClassDescriptor>());
                dictionary2.TryGetValue(text3, out var value7);
                KeyValuePair<string, string>? value8 = dictionary4.TryGetValue(text3, out var pair) ? pair : (KeyValuePair<string, string>?)null;
                SymbolContext obj = builder.BuildContext(item12, value5, value7, hashSet2.Contains(text3), value8, dictionary);
                // A link forces the context open, with the link note as Extra and the linked
                // account as Initializer when it is known.
                if (dictionary5.TryGetValue(text3, out var value9))
                {
                    string key2 = TextUtilities.GuidToString(value9.Identifier());
                    obj.IsIterator = true;
                    obj.Extra = (value9.Note() ?? Resources.Messages.a());
                    if (builder.columnsByName.TryGetValue(key2, out var value10))
                    {
                        obj.Initializer = value10;
                    }
                }

                list3.Add(obj);
                // Open contexts claim every account their descriptors import, so none of those
                // accounts is disabled as a leftover.
                if (obj.IsIterator)
                {
                    foreach (ClassDescriptor item14 in value5)
                    {
                        foreach (string item15 in item14.Imports)
                        {
                            builder.usedNames.Add(item15);
                            builder.keyColumns.Add(item15);
                        }
                    }
                }

                if (obj.Handler != null)
                {
                    string item16 = TextUtilities.GuidToString(obj.Handler.GetAccountId());
                    builder.usedNames.Add(item16);
                    builder.keyColumns.Add(item16);
                }

                // When BuildContext replaced the student with a different class, that class is
                // registered too.
                if (!ReferenceEquals(obj.Target, item12))
                {
                    builder.RegisterClass(obj.Target);
                }
            }

            List<string> list4 = new List<string>();
            List<string> list5 = new List<string>();
            HashSet<string> hashSet3 = CollectionHelpers.CreateIgnoreCaseSet();
            HashSet<string> hashSet4 = CollectionHelpers.CreateIgnoreCaseSet();
            foreach (SymbolContext item17 in list3)
            {
                Document2 student = item17.Target;
                // Only Valid students contribute class and level names. Duplicates are dropped by
                // normalized name, keeping the first spelling.
                if (student.GetScale() != EnrollmentStatus.Valid)
                {
                    continue;
                }

                string text4 = builder.GetAliasName(student);
                if (text4.Length > 0 && hashSet3.Add(TextHelpers.Normalize(text4)))
                {
                    list4.Add(text4);
                }

                if (model.IsTransferred)
                {
                    string text5 = GetFallbackName(student);
                    if (text5.Length > 0 && hashSet4.Add(TextHelpers.Normalize(text5)))
                    {
                        list5.Add(text5);
                    }
                }
            }

            // Registers the group lines before any operation asks BuildColumnList for them.
            builder.RegisterNames(list4, list5);
            List<string> list6 = new List<string>();
            foreach (ReportLine item18 in builder.targetList)
            {
                // Subtitles of lines with neither Text nor Fallback are passed to AccountProfile
                // for login planning.
                if (item18.Text.Length == 0 && item18.Fallback.Length == 0 && item18.Subtitle.Length > 0)
                {
                    list6.Add(item18.Subtitle);
                }
            }

            foreach (SymbolContext item19 in list3)
            {
                // Containers accepted through an mX() answer are reserved before operations are
                // built, so BuildCallOperation and BuildPlanOperation skip the creation prompt for
                // them.
                if (!string.Equals(cookies.GetScopedText(item19.Text, DetailKind.GroupCreation), Resources.Messages.mX(), StringComparison.Ordinal))
                {
                    continue;
                }

                Document2 a2 = item19.Target;
                ResultContext g = builder.ResolveTarget(builder.GetAliasName(a2), GetFallbackName(a2));
                if (!g.HasErrors)
                {
                    builder.reservedNames.Add(g.Reference);
                }
            }

            List<SourceEntry> list7 = new List<SourceEntry>();
            Dictionary<string, string> dictionary6 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            AccountProfile profile = AccountProfile.FromAccount(settings, null, null);
            foreach (SymbolContext item20 in list3)
            {
                // Open contexts, rejected students and departed students are not planned.
                if (item20.IsIterator)
                {
                    continue;
                }

                Document2 a3 = item20.Target;
                if (a3.GetScale() == EnrollmentStatus.Rejected || a3.GetUnit() == DepartureStatus.Left)
                {
                    continue;
                }

                string text6 = item20.Text;
                string? answer = cookies.GetTexts().Contains(text6) ? cookies.GetTexts()[text6] as string : null;
                // Students to be created are always planned, with the stored answer or, when there
                // is none, the account-creation answer.
                if (item20.IsAsync)
                {
                    string? scoped = cookies.GetScopedText(text6, DetailKind.AccountCreation);
                    if (answer == null && scoped != null)
                    {
                        answer = scoped;
                    }

                    list7.Add(new SourceEntry(text6, a3));
                    if (answer != null)
                    {
                        dictionary6[text6] = answer;
                    }
                }
                else
                {
                    DirectoryAccount? dye = item20.Handler;
                    // Under the Enforce policy, an existing student account whose name differs
                    // from the student's gets a rename entry when the generated login differs from
                    // the current one, ignoring case. A failing FileNameBuilder call skips the
                    // entry.
                    if (dye != null && model.Track == RenamePolicy.Enforce && dye.GetStatus() == AccountCategory.Student)
                    {
                        AccountIdKind? x = dye.GetAccountType();
                        if (x.GetValueOrDefault() != AccountIdKind.Unrecognized)
                        {
                            string text7 = TextHelpers.Normalize(dye.GetEmail()) + Resources.Messages.PI() + TextHelpers.Normalize(dye.GetSurname());
                            string text8 = TextHelpers.Normalize(a3.GetFooter()) + Resources.Messages.PI() + TextHelpers.Normalize(a3.GetDescription());
                            if (!string.Equals(text7, text8, StringComparison.Ordinal))
                            {
                                string? text10;
                                try
                                {
                                    text10 = FileNameBuilder.BuildFileName(a3, profile, Resources.Messages.a(), 0, builder.precision);
                                }
                                catch (Exception)
                                {
                                    text10 = null;
                                }

                                if (!string.IsNullOrEmpty(text10) && !string.Equals(TextHelpers.NormalizeUpper(text10), TextHelpers.NormalizeUpper(dye.SamAccountName), StringComparison.Ordinal))
                                {
                                    list7.Add(new SourceEntry(Resources.Messages.Rj() + text6, a3));
                                    if (answer != null)
                                    {
                                        dictionary6[Resources.Messages.Rj() + text6] = answer;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (list7.Count > 0)
            {
                AccountProfile a4 = new AccountProfile(settings.Items, model.Remarks, list6, builder.sourceType);
                // Each result replaces the rule for its key. Results with a source for which an
                // answer existed are also kept in notes, dropping the first ten characters of keys
                // that start with Rj().
                foreach (KeyValuePair<string, Advisory> item21 in DemandPlanner.PlanPages(list7, a4, AccountScope.FromDirectory(dossier), record.Retires, dictionary6, builder.precision))
                {
                    builder.rules[item21.Key] = item21.Value;
                    if (item21.Value.HasSource() && dictionary6.ContainsKey(item21.Key))
                    {
                        string key4 = (item21.Key.StartsWith(Resources.Messages.Rj(), StringComparison.Ordinal) ? item21.Key.Substring(10) : item21.Key);
                        builder.notes.Add(new NameBundle
                        {
                            Key = key4,
                            Value = (item21.Value.Source() ?? Resources.Messages.a()),
                            Alias = item21.Value.Kind() ?? Resources.Messages.a(),
                            Comment = (item21.Value.Target() ?? Resources.Messages.a())
                        });
                    }
                }
            }

            // The registry is rebuilt from the dossier just before the operations are built, so
            // unique names start from the directory's names plus those registered during this
            // pass.
            builder.reporter = new OwnershipRegistry(dossier);
            // Dispatch order decides the outcome: an open context wins over rejection, rejection
            // over departure, departure over a linked account, and a linked account over creation.
            // Anything left over is handled as unmatched.
            foreach (SymbolContext item22 in list3)
            {
                Document2 a5 = item22.Target;
                if (item22.IsIterator)
                {
                    builder.BuildDirectOperation(item22);
                }
                else if (a5.GetScale() == EnrollmentStatus.Rejected)
                {
                    builder.BuildReferenceOperation(item22);
                }
                else if (a5.GetUnit() == DepartureStatus.Left)
                {
                    builder.BuildInactiveOperation(item22);
                }
                else if (item22.Handler != null)
                {
                    builder.BuildCallOperation(item22);
                }
                else if (item22.IsAsync)
                {
                    builder.BuildPlanOperation(item22);
                }
                else
                {
                    builder.BuildReferenceOperation(item22);
                }
            }

            // Student accounts not claimed above are disabled or expired when in scope, and
            // accounts with an unexpected scope are only listed.
            foreach (DirectoryAccount account in builder.members)
            {
                if (account.GetStatus() != AccountCategory.Student)
                {
                    continue;
                }

                if (account.GetScope() != ScopeKind.Default && account.GetScope() != ScopeKind.Managed)
                {
                    builder.pendingMembers.Add(account);
                    continue;
                }

                if (builder.usedNames.Contains(TextUtilities.GuidToString(account.GetAccountId())))
                {
                    continue;
                }

                AccountIdKind? x = account.GetAccountType();
                if (x == AccountIdKind.Root || x == AccountIdKind.Named || x == AccountIdKind.Suffixed)
                {
                    if (builder.IsInScope(account))
                    {
                        builder.BuildSpecialOperation(account, null, Resources.Messages.a());
                    }
                }
                else if (x == AccountIdKind.Dated)
                {
                    // Dated accounts that are disabled or unmanaged are disabled. Managed active
                    // ones get an expiry operation outside flat mode once their
                    // DaysUntil(sourceType) reaches model.Rank.
                    if (account.IsDisabled() || account.GetScope() != ScopeKind.Managed)
                    {
                        if (builder.IsInScope(account))
                        {
                            builder.BuildSpecialOperation(account, null, Resources.Messages.a());
                        }
                    }
                    else if (!builder.isFlat && builder.IsInScope(account))
                    {
                        CalendarDate? expiry = account.GetExpiry();
                        if (expiry.HasValue && expiry.Value.DaysUntil(builder.sourceType) >= model.Rank)
                        {
                            builder.BuildExpiryOperation(account, expiry.Value);
                        }
                    }
                }
            }

            // Owner groups that are not hidden and have no parent id get a linking operation.
            foreach (ReportLine line in builder.targetList)
            {
                if (line.Text.Length == 0 && line.Fallback.Length > 0 && !line.IsHidden)
                {
                    builder.BuildColumnOperation(line);
                }
            }

            builder.summaryBag = annotations?.Settings();
            builder.batchCount = 0;
            // Only batches named sD() add to the count.
            foreach (Batch item23 in answers.Signatures())
            {
                if (string.Equals(item23.Name(), Resources.Messages.sD(), StringComparison.Ordinal))
                {
                    builder.batchCount += item23.Identifiers().Count;
                }
            }

            return builder;
        }

        /// <summary>
        /// Builds a planner, with no student data, that reactivates archived student accounts whose
        /// manager equals the plan id. Scoping is off and status is Linked.
        /// </summary>
        public static PlanBuilder CreateFromPlanId(string? planIdSource, global::Models.Dossier dossier, RootSettings settings, DocumentRecord record, CookieData cookies)
        {
            ReportModel model = ReportModel.Create(settings);
            PlanBuilder builder = new PlanBuilder(model, record, cookies, dossier, settings, PlanMode.None, false)
            {
                status = ItemType.Linked,
                isFlat = false
            };
            string planId = planIdSource ?? Resources.Messages.a();
            string text = planId;
            // When the id matches EscapePattern, its three groups are joined in reverse order with
            // sd(); for example, groups A, B and C give C sd() B sd() A. That text goes into each
            // reactivation tag.
            Match match = TextUtilities.EscapePattern.Match(planId);
            if (match.Success)
            {
                text = match.Groups[3].Value + Resources.Messages.sd() + match.Groups[2].Value + Resources.Messages.sd() + match.Groups[1].Value;
            }

            List<DirectoryAccount> list = new List<DirectoryAccount>();
            List<string> list2 = new List<string>();
            List<string> list3 = new List<string>();
            HashSet<string> hashSet = CollectionHelpers.CreateIgnoreCaseSet();
            HashSet<string> hashSet2 = CollectionHelpers.CreateIgnoreCaseSet();
            foreach (DirectoryAccount item in builder.members)
            {
                if (item.GetStatus() != AccountCategory.Student)
                {
                    continue;
                }

                if (item.GetAccountType().GetValueOrDefault() != AccountIdKind.Dated && item.GetAccountType().GetValueOrDefault() != AccountIdKind.Suffixed)
                {
                    continue;
                }

                if (planId.Length != 0 && string.Equals(item.GetManager() ?? Resources.Messages.a(), planId, StringComparison.OrdinalIgnoreCase))
                {
                    list.Add(item);
                    string text2 = TextHelpers.CollapseSpaces(item.GetTitle());
                    if (text2.Length > 0)
                    {
                        if (hashSet.Add(TextHelpers.Normalize(text2)))
                        {
                            list2.Add(text2);
                        }

                        string text3 = global::App.Commands.TextNormalizer.GetClassLabel(text2);
                        if (model.IsTransferred && text3.Length > 0 && hashSet2.Add(TextHelpers.Normalize(text3)))
                        {
                            list3.Add(text3);
                        }
                    }
                }
            }

            builder.RegisterNames(list2, list3);
            builder.reporter = new OwnershipRegistry(dossier);
            foreach (DirectoryAccount item in list)
            {
                builder.BuildRelationOperation(item, text);
            }

            // Only owner-group lines that some operation exports into, found by reference
            // equality, get a linking operation.
            foreach (ReportLine line in builder.targetList)
            {
                if (line.Text.Length <= 0 && line.Fallback.Length != 0)
                {
                    bool flag = false;
                    foreach (ProjectInfo operation in builder.operations)
                    {
                        foreach (ItemBinding binding in operation.Exports)
                        {
                            if (ReferenceEquals(binding.Entry, line))
                            {
                                flag = true;
                            }
                        }
                    }

                    if (flag)
                    {
                        builder.BuildColumnOperation(line);
                    }
                }
            }

            // The plan ticket carries only the plan id, and planText is cleared.
            builder.plan = new Ticket(null, null, null, null, null, null, 0, 0, planId);
            builder.planText = null;
            return builder;
        }

        /// <summary>
        /// Splits the membership changes for one group into steps of at most 50 owners; for
        /// example, 120 owners give steps of 50, 50 and 20 with references key plus rd() plus 0, 1
        /// and 2. Each step lists Summary and key pairs and links every distinct operation in its
        /// chunk. The label shows the group name, the count and a singular or plural word.
        /// </summary>
        private void AddBatches(List<PendingStep> steps, ActionKind kind, int position, string groupName, OptionalId target, string key, List<StepOwner> owners)
        {
            int count = owners.Count;
            int num = 0;
            for (int i = 0; i < count; i += 50)
            {
                int num2 = Math.Min(50, count - i);
                List<object> list = new List<object>();
                List<ProjectInfo> list2 = new List<ProjectInfo>();
                for (int j = i; j < i + num2; j++)
                {
                    DataBag s = new DataBag();
                    s[Resources.Messages.Ex()] = owners[j].Operation.Summary;
                    s[Resources.Messages.Em()] = owners[j].Key;
                    list.Add(s);
                    if (!list2.Contains(owners[j].Operation))
                    {
                        list2.Add(owners[j].Operation);
                    }
                }

                DataBag s2 = new DataBag();
                s2[Resources.Messages.nd()] = list;
                string text = ((kind == ActionKind.SyncAllMembers) ? Localizer.Translate(Resources.Messages.se()) : Localizer.Translate(Resources.Messages.sE()));
                string text2 = text + groupName + Resources.Messages.EB() + TextHelpers.FormatInt(num2) + Resources.Messages.EF() + (Localizer.IsSingular(num2) ? Localizer.Translate(Resources.Messages.sF()) : Localizer.Translate(Resources.Messages.sf())) + Resources.Messages.Eb();
                steps.Add(new PendingStep(new CriterionInfo(kind, position, text2, target, null, null, s2, key + Resources.Messages.rd() + num.ToString(Resources.Messages.sG(), CultureInfo.InvariantCulture)), list2));
                num++;
            }
        }

        /// <summary>
        /// Builds the Submission in order: settle IsStrict for each operation, sort and number the
        /// operations, turn their directives and membership changes into steps, then sort and
        /// number the steps. Counts, account lists and the column catalog come last. Summary ids
        /// must exist before steps are built, because batches and records copy them.
        /// </summary>
        public Submission BuildResult(DateTimeOffset now)
        {
            foreach (ProjectInfo item in operations)
            {
                bool flag = item.ShouldEmit;
                // A stored flag overrides ShouldEmit only for operations with ShouldValidate set.
                // A stored value that is not a bool counts as false.
                if (item.ShouldValidate && context.GetFlags().Contains(item.Identifier))
                {
                    object? value = context.GetFlags().Get(item.Identifier, null);
                    flag = value is bool enabled && enabled;
                }

                item.IsStrict = flag;
            }

            List<string> list = new List<string>();
            foreach (ProjectInfo item2 in operations)
            {
                // Operations sort by their KindOrder index, then by signature, title, description
                // and identifier, joined by rd().
                int index = Array.IndexOf(KindOrder, item2.Settings);
                list.Add(string.Concat(new string[]
                {
                    index.ToString(Resources.Messages.sg(), CultureInfo.InvariantCulture),
                    Resources.Messages.rd(),
                    item2.Signature,
                    Resources.Messages.rd(),
                    item2.Title,
                    Resources.Messages.rd(),
                    item2.Description,
                    Resources.Messages.rd(),
                    item2.Identifier
                }));
            }

            ProjectInfo[] array = CollectionHelpers.SortByKeys<ProjectInfo>(operations, list);
            for (int i = 0; i < array.Length; i++)
            {
                ProjectInfo j = array[i];
                string text2 = Resources.Messages.sH();
                int num = i + 1;
                // Summary ids follow the sorted order, counting from 1 in the sh() format.
                j.Summary = text2 + num.ToString(Resources.Messages.sh(), CultureInfo.InvariantCulture);
            }

            List<PendingStep> list2 = new List<PendingStep>();
            List<KeyValuePair<ReportLine, List<StepOwner>>> list3 = new List<KeyValuePair<ReportLine, List<StepOwner>>>();
            Dictionary<string, int> dictionary = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            List<KeyValuePair<StringTriple, List<StepOwner>>> list4 = new List<KeyValuePair<StringTriple, List<StepOwner>>>();
            Dictionary<string, int> dictionary2 = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            List<KeyValuePair<ResultContext, List<ProjectInfo>>> list5 = new List<KeyValuePair<ResultContext, List<ProjectInfo>>>();
            Dictionary<string, int> dictionary3 = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Only strict operations contribute steps, and each of their own directives becomes a
            // step with a single owner.
            foreach (ProjectInfo item3 in array)
            {
                if (!item3.IsStrict)
                {
                    continue;
                }

                foreach (CriterionInfo item4 in item3.Directives)
                {
                    list2.Add(new PendingStep(item4, new List<ProjectInfo> { item3 }));
                }

                foreach (ItemBinding item5 in item3.Exports)
                {
                    // Group additions are gathered per line Code in first-seen order, and removals
                    // per group id, ignoring case.
                    if (!dictionary.TryGetValue(item5.Entry.Code, out var value))
                    {
                        value = list3.Count;
                        dictionary[item5.Entry.Code] = value;
                        list3.Add(new KeyValuePair<ReportLine, List<StepOwner>>(item5.Entry, new List<StepOwner>()));
                    }

                    KeyValuePair<ReportLine, List<StepOwner>> keyValuePair = list3[value];
                    keyValuePair.Value.Add(new StepOwner(item3, item5.Key));
                }

                foreach (StringTriple item6 in item3.StringTriples)
                {
                    if (!dictionary2.TryGetValue(item6.First, out var value2))
                    {
                        value2 = list4.Count;
                        dictionary2[item6.First] = value2;
                        list4.Add(new KeyValuePair<StringTriple, List<StepOwner>>(item6, new List<StepOwner>()));
                    }

                    KeyValuePair<StringTriple, List<StepOwner>> keyValuePair2 = list4[value2];
                    keyValuePair2.Value.Add(new StepOwner(item3, item6.Third));
                }

                // Container needs are gathered only from operations that carry at least one
                // directive, and each operation is linked once per container Reference.
                if (item3.Directives.Count <= 0)
                {
                    continue;
                }

                foreach (ResultContext item7 in item3.Members)
                {
                    if (!dictionary3.TryGetValue(item7.Reference, out var value3))
                    {
                        value3 = list5.Count;
                        dictionary3[item7.Reference] = value3;
                        list5.Add(new KeyValuePair<ResultContext, List<ProjectInfo>>(item7, new List<ProjectInfo>()));
                    }

                    KeyValuePair<ResultContext, List<ProjectInfo>> keyValuePair3 = list5[value3];
                    if (!keyValuePair3.Value.Contains(item3))
                    {
                        keyValuePair3 = list5[value3];
                        keyValuePair3.Value.Add(item3);
                    }
                }
            }

            int num2 = 0;
            foreach (KeyValuePair<ReportLine, List<StepOwner>> item8 in list3)
            {
                ReportLine key = item8.Key;
                string text3 = key.DisplayText();
                OptionalId target;
                // An existing group is targeted by its id. A group without an id is first created
                // by a CreateGroup step at position 12, targeted by its subtitle name and linked
                // to each distinct operation adding members to it.
                if (text3.Length > 0)
                {
                    target = ToOptionalId(text3);
                }
                else
                {
                    target = new OptionalId(null, key.Subtitle);
                    List<ProjectInfo> list6 = new List<ProjectInfo>();
                    foreach (StepOwner item9 in item8.Value)
                    {
                        if (!list6.Contains(item9.Operation))
                        {
                            list6.Add(item9.Operation);
                        }
                    }

                    DataBag s = new DataBag();
                    s[Resources.Messages.dX()] = key.Heading;
                    s[Resources.Messages.hs()] = key.Subtitle;
                    s[Resources.Messages.IM()] = options.Email;
                    s[Resources.Messages.PL()] = EnumLabels.GetLabel(key.Mode);
                    s[Resources.Messages.SQ()] = ((key.Title.Length > 0) ? key.Title : null);
                    s[Resources.Messages.EY()] = Resources.Messages.sI();
                    list2.Add(new PendingStep(new CriterionInfo(ActionKind.CreateGroup, 12, Localizer.Format(Resources.Messages.si(), new object[] { key.Heading }), null, null, null, s, key.Subtitle), list6));
                    num2++;
                    // A Footer matching QuotePattern stores its first capture, together with the
                    // group heading and subtitle, in extras.
                    Match match = TextUtilities.QuotePattern.Match(key.Footer);
                    if (match.Success)
                    {
                        DataBag s2 = new DataBag();
                        s2[Resources.Messages.dX()] = key.Heading;
                        s2[Resources.Messages.hs()] = key.Subtitle;
                        s2[Resources.Messages.sJ()] = match.Groups[1].Value;
                        extras.Add(s2);
                    }
                }

                // Additions use SyncMembers at position 60 and removals SyncAllMembers at position
                // 65, both batched by AddBatches.
                AddBatches(list2, ActionKind.SyncMembers, 60, key.Heading, target, key.Code, item8.Value);
            }

            foreach (KeyValuePair<StringTriple, List<StepOwner>> item10 in list4)
            {
                AddBatches(list2, ActionKind.SyncAllMembers, 65, item10.Key.Second, ToOptionalId(item10.Key.First), item10.Key.First, item10.Value);
            }

            int num3 = 0;
            // Adds one FindOrCreateContainer step at position 10 per distinct container, linked to
            // every operation that needs it.
            foreach (KeyValuePair<ResultContext, List<ProjectInfo>> item11 in list5)
            {
                DataBag s3 = new DataBag();
                s3[Resources.Messages.dX()] = item11.Key.Detail;
                s3[Resources.Messages.IM()] = keyName;
                list2.Add(new PendingStep(new CriterionInfo(ActionKind.FindOrCreateContainer, 10, Localizer.Format(Resources.Messages.sj(), new object[] { item11.Key.Detail }), null, null, null, s3, item11.Key.Message), item11.Value));
                num3++;
            }

            List<string> list7 = new List<string>();
            foreach (PendingStep item12 in list2)
            {
                list7.Add(item12.SortKey);
            }

            PendingStep[] array2 = CollectionHelpers.SortByKeys<PendingStep>(list2, list7);
            List<global::App.Accounts.Record> list8 = new List<global::App.Accounts.Record>();
            // Step ids follow the sorted order. Every linked operation records the step id, and
            // each record lists its operations' Summary ids, sorted ordinally and without
            // duplicates.
            for (int k = 0; k < array2.Length; k++)
            {
                PendingStep obj7 = array2[k];
                string text4 = Resources.Messages.u();
                int num = k + 1;
                string text5 = text4 + num.ToString(Resources.Messages.sh(), CultureInfo.InvariantCulture);
                List<string> list9 = new List<string>();
                foreach (ProjectInfo item13 in obj7.Operations)
                {
                    if (!list9.Contains(item13.Summary))
                    {
                        list9.Add(item13.Summary);
                    }

                    item13.Notes.Add(text5);
                }

                list9.Sort(StringComparer.Ordinal);
                CriterionInfo obj8 = obj7.Step;
                list8.Add(new global::App.Accounts.Record(text5, obj8.Definition, obj8.Position, list9, obj8.Label, obj8.Options, obj8.Defaults, obj8.Overrides, obj8.Values, null));
            }

            List<global::App.Accounts.Dossier> list10 = new List<global::App.Accounts.Dossier>();
            Dictionary<JobType, int> dictionary4 = new Dictionary<JobType, int>();
            JobType[] array3 = KindOrder;
            foreach (JobType key2 in array3)
            {
                dictionary4[key2] = 0;
            }

            // Each operation is counted under its kind and copied with only its TaggedKeys
            // references and its sorted step ids.
            foreach (ProjectInfo j2 in array)
            {
                dictionary4[j2.Settings]++;
                List<string> list11 = new List<string>();
                foreach (string text6 in TaggedKeys)
                {
                    if (j2.References.Contains(text6))
                    {
                        list11.Add(text6);
                    }
                }

                j2.Notes.Sort(StringComparer.Ordinal);
                list10.Add(new global::App.Accounts.Dossier(j2.Summary, j2.Settings, j2.IsStrict, j2.ShouldValidate, j2.Location, j2.Compilation, j2.Start, j2.End, list11, j2.Tags.ToArray(), j2.Owner, j2.Notes.ToArray()));
            }

            // The metric set adds the number of container steps and of group creations to the
            // per-kind counts.
            MetricSet g = new MetricSet(dictionary4[JobType.Create], dictionary4[JobType.Move], dictionary4[JobType.Rename], dictionary4[JobType.Reactivate], dictionary4[JobType.Linked], dictionary4[JobType.Disable], dictionary4[JobType.Expire], dictionary4[JobType.Unchanged], dictionary4[JobType.Pending], dictionary4[JobType.Ignored], dictionary4[JobType.NoClass], dictionary4[JobType.Update], dictionary4[JobType.Scheduled], num3, num2);
            List<TextRecord> list12 = new List<TextRecord>();
            List<string> list13 = new List<string>();
            // In Full status the list covers Default-scope staff accounts not claimed by a
            // student, plus all Default-scope service accounts. In ByClass or ByLevel mode it
            // keeps only in-scope accounts, and it is sorted by upper-case login and then id.
            if (status == ItemType.Full)
            {
                foreach (DirectoryAccount item14 in members)
                {
                    if (item14.GetScope() != ScopeKind.Default)
                    {
                        continue;
                    }

                    if (item14.GetStatus() == AccountCategory.Staff)
                    {
                        if (keyColumns.Contains(TextUtilities.GuidToString(item14.GetAccountId())))
                        {
                            continue;
                        }
                    }
                    else if (item14.GetStatus() != AccountCategory.Service)
                    {
                        continue;
                    }

                    if (mode != PlanMode.ByClass && mode != PlanMode.ByLevel || IsInScope(item14))
                    {
                        list12.Add(new TextRecord(item14.SamAccountName, item14.DistinguishedName, TextUtilities.GetDisplayName(item14)));
                        list13.Add(TextHelpers.NormalizeUpper(item14.SamAccountName) + Resources.Messages.rd() + TextUtilities.GuidToString(item14.GetAccountId()));
                    }
                }
            }

            TextRecord[] array4 = CollectionHelpers.SortByKeys<TextRecord>(list12, list13);
            MethodBodyInfo info = new MethodBodyInfo();
            info.Counter = context;
            info.Method = sourceType;
            info.Order = precision;
            // AdviceBuilder tallies the dossier into info before the student counters are copied
            // in.
            AdviceBuilder.TallyRecords(catalog, info);
            info.EndLine = countAll;
            info.StartColumn = countNonDefault;
            info.EndColumn = countMissing;
            info.ILOffset = countMarked;
            info.ILSize = countSpecial;
            foreach (ProjectInfo item15 in array)
            {
                // Pending operations for table-name descriptors whose question has no response are
                // listed by Summary.
                if (tableNames.Contains(item15.Identifier) && item15.Settings == JobType.Pending && item15.Owner != null && item15.Owner.Response == null)
                {
                    info.Labels.Add(item15.Summary);
                }
            }

            info.Locals = new List<string>(allowedNames);
            info.Locals.Sort(StringComparer.Ordinal);
            info.Sources = new List<string>(allowedSignatures);
            info.Sources.Sort(StringComparer.Ordinal);
            info.Scope = summaryBag;
            // Every ordinary student update is counted. Strict ones are also counted by class
            // change and by name change.
            foreach (ProjectInfo item16 in array)
            {
                if (!item16.IsGenerated)
                {
                    continue;
                }

                info.LocalCount++;
                if (!item16.IsStrict)
                {
                    continue;
                }

                if (item16.IsHidden)
                {
                    info.ParamCount++;
                }

                if (item16.IsPublic)
                {
                    info.Flags++;
                }
            }

            info.Version = batchCount;
            // In flat mode, student accounts that were never referenced are counted.
            if (isFlat)
            {
                foreach (DirectoryAccount item17 in members)
                {
                    if (item17.GetStatus() == AccountCategory.Student && !usedNames.Contains(TextUtilities.GuidToString(item17.GetAccountId())))
                    {
                        info.Depth++;
                    }
                }
            }

            info.Children.AddRange(extras);
            foreach (DirectoryAccount item18 in pendingMembers)
            {
                DataBag s4 = new DataBag();
                s4[Resources.Messages.hs()] = item18.SamAccountName;
                s4[Resources.Messages.Im()] = item18.DistinguishedName;
                info.Nested.Add(s4);
            }

            info.Comments.AddRange(fixedNames);
            Dictionary<string, int> dictionary6 = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, SlotInfo> slot in info.NamedSlots)
            {
                dictionary6[slot.Key] = slot.Value.Index;
            }

            Dictionary<string, int> dictionary7 = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, SlotInfo> item19 in info.IndexedSlots)
            {
                dictionary7[item19.Key] = item19.Value.Index;
            }

            HashSet<string> hashSet = CollectionHelpers.CreateIgnoreCaseSet();
            foreach (DataBag extra in extras)
            {
                hashSet.Add(extra.GetString(Resources.Messages.hs()) ?? Resources.Messages.a());
            }

            // The catalog gets the slot indices, the sorted classes and signatures, a copy of the
            // settings and the logins of the groups in extras.
            global::App.Columns.Catalog columns = new global::App.Columns.Catalog(context.ToStore(), dictionary6, dictionary7, info.Locals.ToArray(), info.Sources.ToArray(), summaryBag?.Clone() ?? new DataBag(), hashSet, info.LocalCount, info.ParamCount, info.Flags, now);
            MethodBodyInfo.Associate(columns, info);
            DateTimeOffset? started = source.StartDate();
            // Creation time is the source's start date, or now when it has none. The submission
            // expires 60 minutes after now.
            DateTimeOffset createdAt = started.GetValueOrDefault(now);
            Ticket ticket = plan ?? new Ticket(null, null, null, null, null, null, countAll, countNonDefault, null);
            bool? secure = context.GetSecure();
            // A secure setting stored in the context overrides options.IsRepeating.
            Flags flags = new Flags(secure.HasValue ? secure.GetValueOrDefault() : options.IsRepeating, context.GetEnabled());
            return new Submission(1, source.Name(), source.Version(), status, source.Kind(), isFlat, isShared, createdAt, now.AddMinutes(60.0), source.Hash(), source.Code(), source.Label(), planText, Hashes.HashText(Json.Serialize(mapping, false)), SerializeSchema(catalog), ticket, mode, flags, g, Array.Empty<ValidationMessage>(), null, null, array4, list10, list8, columns, null);
        }

        /// <summary>
        /// Hashes a JSON rendering of the dossier's label, accounts, groups, notes, state, tags and
        /// page count, giving one value that identifies the directory data the plan was built from.
        /// </summary>
        internal static string SerializeSchema(global::Models.Dossier dossier)
        {
            StringBuilder stringBuilder = new StringBuilder();
            JsonWriter writer = new JsonWriter(stringBuilder, false);
            writer.BeginObject();
            writer.WriteName(Resources.Messages.ft()).WriteString(dossier.Label());
            writer.WriteName(Resources.Messages.fi()).Write<DirectoryAccount>(dossier.Headers());
            writer.WriteName(Resources.Messages.SK()).Write<GroupEntry>(dossier.Lines());
            writer.WriteName(Resources.Messages.sK()).Write<GroupEntry>(dossier.Notes());
            writer.WriteName(Resources.Messages.sk()).Write((Serializable2)dossier.State);
            writer.WriteName(Resources.Messages.sL()).Write(dossier.Tags());
            writer.WriteName(Resources.Messages.sl()).Write(dossier.PageCount());
            writer.EndContainer();
            return Hashes.HashText(stringBuilder.ToString());
        }
    }
}
