/*
 * Turns the screens' request bags into calls on the session's providers, and turns the results
 * back into reply bags. The gateway and facade classes wrap store, reader and calculator calls.
 * Some build a helper on first use and keep it in a field. The static command classes read the
 * body, check the session's state, call the providers through conteneur.GetProviders(), and record
 * the results on the ParticipantSession. An import registers a Submission under a random id,
 * Synchronize turns it into a FileRecord plan, ModifyEntry revises that plan under a revision
 * check, and CompleteSession starts a run that SessionCommands then tracks through a SessionToken.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Access;
using ActiveDirectorySync;
using Advisor;
using Annotations;
using App.Accounts;
using App.Columns;
using App.Commands;
using AsyncCommands;
using Core;
using Directory;
using Models;
using Reporting;
using Reporting2;

namespace AsyncCommands
{
    /// <summary>
    /// Maps the directory gateway interface onto a FicheStore. The listing call and the
    /// int-returning calls go straight to the store. The two schedule calls go through an exporter
    /// and a class writer, each built on first use and then reused for the gateway's lifetime.
    /// </summary>
    [ByteTag((byte)1)]
    [Bytes((byte)0)]
    public sealed class DirectoryGateway : IDirectoryGateway
    {

        /// <summary>
        /// The store that every call reaches, either directly or through the cached helpers.
        /// </summary>
        private readonly FicheStore dependances;

        /// <summary>
        /// Passed only to the FicheExporter when it is first built; the gateway does not use it
        /// itself.
        /// </summary>
        private readonly AppPaths protection;

        /// <summary>
        /// Passed to both the FicheExporter and the ClassWriter when each is first built.
        /// </summary>
        private readonly FileSystem configuration;

        /// <summary>
        /// Passed to both helpers; the gateway never calls it directly.
        /// </summary>
        private readonly IPasswordProtector evenements;

        /// <summary>
        /// Null until the first SearchSchedule builds it with the embedded text data; later calls
        /// reuse the same exporter, so that text is loaded once per gateway.
        /// </summary>
        [Bytes((byte)2)]
        private FicheExporter? prechargement;

        /// <summary>
        /// Null until the first CountSchedule builds and keeps it; later calls reuse it.
        /// </summary>
        [Bytes((byte)2)]
        private ClassWriter? diagnostic;

        public DirectoryGateway(FicheStore dependances, AppPaths protection, FileSystem configuration, IPasswordProtector evenements)
        {
            this.dependances = dependances;
            this.protection = protection;
            this.configuration = configuration;
            this.evenements = evenements;
        }

        public IReadOnlyList<ReportSection> GetScheduleItems()
        {
            return dependances.ListSummaries();
        }

        public IReadOnlyList<string> SearchSchedule(
          string sourceReference,
          IReadOnlyList<string> dnExclues,
          string domaine,
          FormatSpec source)
        {
            // The ??= pattern builds the exporter only while the field is still null, then calls
            // BuildFichesWithOptions with the four arguments unchanged.
            return (prechargement ?? (prechargement = new FicheExporter(dependances, protection, configuration, evenements, ComptesAD.Moteur.Donnees.DonneesEmbarquees.LoadText()))).BuildFichesWithOptions(sourceReference, dnExclues, domaine, source);
        }

        public int CountSchedule(string sourceReference, IReadOnlyList<string> dnExclues, string domaine, FormatSpec source, INotifier filtres)
        {
            // Returns the int that ClassWriter.WriteClasses gives; the notifier is passed to this
            // call only and is not kept.
            return (diagnostic ?? (diagnostic = new ClassWriter(dependances, configuration, evenements))).WriteClasses(sourceReference, dnExclues, domaine, source, filtres);
        }

        /// <summary>
        /// This method and the next three hand their single argument, or none, to the store's
        /// Delete methods and return that int unchanged; the gateway adds no check of its own.
        /// </summary>
        public int CountByKey(string dn)
        {
            return dependances.DeleteFiches(dn);
        }

        public int CountByCode(string domaine)
        {
            return dependances.DeleteFiche(domaine);
        }

        public int LookupById(int anneeScolaire)
        {
            return dependances.DeleteOlderThan(anneeScolaire);
        }

        public int CountAll()
        {
            return dependances.DeleteAll();
        }
    }

    /// <summary>
    /// Person lookup built on a document reader and on the table, candidate and identifier
    /// builders, all sharing one ProgressReporter; only the embedded settings used by GetRole are
    /// cached.
    /// </summary>
    [ByteTag((byte)1)]
    [Bytes((byte)0)]
    public sealed class ChangeGateway : IPersonLookup
    {
        private readonly DocumentReader parcours;
        private readonly ProgressReporter horloge;

        /// <summary>
        /// Embedded settings, loaded on the first GetRole and reused for every later call.
        /// </summary>
        [Bytes((byte)2)]
        private KeyedLists? brouillonRepriseApresEchec;

        public ChangeGateway(ProgressReporter horloge)
        {
            // The reader receives the same reporter that GetRole later passes to TableBuilder.
            parcours = new DocumentReader(horloge);
            this.horloge = horloge;
        }

        public App.Accounts.Document FindPerson(Section cache)
        {
            return parcours.ReadDocument(cache);
        }

        public SheetDefinition GetRole(App.Accounts.Document prochain, RootSettings chiffrage)
        {
            return TableBuilder.BuildResult(prochain, chiffrage, brouillonRepriseApresEchec ?? (brouillonRepriseApresEchec = ComptesAD.Moteur.Donnees.DonneesEmbarquees.LoadSettings()), horloge);
        }

        public AccountGroup Authorize(App.Accounts.Document prochain, SheetDefinition preflight, RootSettings chiffrage, [Bytes((byte)2)] SigningKey? secret, CalendarDate sonde)
        {
            // A plain pass-through; the signing key may be null and is handed on as it is.
            return CandidateBuilder.BuildResult(prochain, preflight, chiffrage, secret, sonde);
        }

        public IReadOnlyList<object> ListHistory(
          AccountGroup calcul,
          RootSettings chiffrage,
          int ordreDansLePoint)
        {
            // Copies each proposed Account into a list of object so the interface can return an
            // untyped list; the last argument to ProposeIdentifiers is passed as null.
            List<object> evenements = new();
            foreach (Account evenement in FiscalYear.ProposeIdentifiers(calcul, chiffrage, ordreDansLePoint, null))
            {
                evenements.Add(evenement);
            }

            return evenements;
        }
    }

    /// <summary>
    /// Turns a request document into a password policy and returns that policy's estimate under the
    /// given strength context.
    /// </summary>
    public sealed class PlanAdapter : IPlanAdapter
    {
        [ByteTag((byte)1)]
        public PasswordEstimate MapPlan(Models.Document metier, PasswordStrength contexte)
        {
            return Access.PasswordPolicy.Estimate(Access.PasswordPolicy.FromRequest(metier), contexte);
        }
    }

    /// <summary>
    /// Student directory backed by static builders. FindStudent parses the text it receives.
    /// MapStudentAccount passes three bags, the optional students and the UPN suffix to
    /// TimetableBuilder, together with the reporter kept from construction.
    /// </summary>
    [ByteTag((byte)1)]
    [Bytes((byte)0)]
    public sealed class PrincipalResolver : IStudentDirectory
    {
        private readonly ProgressReporter horloge;

        public PrincipalResolver(ProgressReporter horloge)
        {
            this.horloge = horloge;
        }

        public TextRules FindStudent(string masterPassword)
        {
            return MessageTemplate.ParseAsResult(masterPassword);
        }

        public DataBag MapStudentAccount(
          DataBag brouillonChiffre,
          DataBag clePriveeChiffree,
          DataBag clePubliqueChiffree,
          [Bytes(new byte[] { 2, (byte)1 })] IReadOnlyList<Document2>? eleves,
          [Bytes((byte)2)] string? suffixeUpn)
        {
            // eleves and suffixeUpn may both be null; PreviewLogins in this file calls with no
            // student list.
            return TimetableBuilder.BuildTimetable(brouillonChiffre, clePriveeChiffree, clePubliqueChiffree, eleves, suffixeUpn, horloge);
        }
    }

    /// <summary>
    /// Report builder over the static calculator, rule, advice and validation helpers. Its own
    /// logic concerns the clock only: each calculation goes through WithEndDate so the record has
    /// an end date, and advice is dated with the clock's current time.
    /// </summary>
    [ByteTag((byte)1)]
    [Bytes((byte)0)]
    public sealed class AdjustmentFacade : IReportBuilder
    {
        private readonly ProgressReporter horloge;

        /// <summary>
        /// With no argument the facade uses a SystemClock.
        /// </summary>
        public AdjustmentFacade() : this(new SystemClock())
        {
        }

        public AdjustmentFacade(ProgressReporter horloge)
        {
            // A null clock is refused here, so the later CurrentTime calls can rely on it.
            this.horloge = horloge ?? throw new ArgumentNullException(nameof(horloge));
        }

        /// <summary>
        /// Returns the record itself when it already has an end date. Otherwise it builds a new
        /// record that copies the first fourteen values and puts the clock's current time as the
        /// end date. Example: a record without an end date passed at 10:00 comes back as a new
        /// record ending at 10:00, while one that already ends yesterday comes back unchanged.
        /// </summary>
        private DocumentRecord WithEndDate(DocumentRecord protection)
        {
            if (protection.EndDate().HasValue)
            {
                return protection;
            }

            return new DocumentRecord(
                protection.Name(),
                protection.Version(),
                protection.Kind(),
                protection.Code(),
                protection.Label(),
                protection.Hash(),
                protection.Period(),
                protection.Index(),
                protection.IsActive(),
                protection.IsHidden(),
                protection.Retires,
                protection.Source,
                protection.FileFingerprint,
                protection.StartDate(),
                horloge.CurrentTime());
        }

        public App.Accounts.Catalog BuildReport(IReadOnlyList<Document2> eleves, Models.Dossier diagnostic, RootSettings chiffrage, bool eleveDejaPresent)
        {
            // eleveDejaPresent selects the state: true gives ValidationState.Invalid and false
            // gives Valid. Synchronize passes the session's connected flag here.
            return RuleHelper.BuildCatalog(eleves, diagnostic, chiffrage, eleveDejaPresent ? ValidationState.Invalid : ValidationState.Valid);
        }

        public App.Accounts.Submission BuildAdjustedReport(
          IReadOnlyList<Document2> eleves,
          App.Accounts.Catalog groupes,
          Models.Dossier instantane,
          RootSettings chiffrage,
          PlanMode categorieCible,
          [Bytes((byte)2)] RuleProfile? ajustements,
          DocumentRecord protection)
        {
            // ajustements may be null, as it is when Synchronize builds a first plan; the record
            // reaches the calculator with an end date filled in.
            return Calculator.Compute(eleves, groupes, instantane, chiffrage, categorieCible, ajustements, WithEndDate(protection));
        }

        public App.Accounts.Submission BuildReportForName(string selecteur, Models.Dossier instantane, RootSettings chiffrage, DocumentRecord protection)
        {
            // Builds a report for a single name; ImportSnapshot passes the requested DN here and
            // refuses a result with no links.
            return Calculator.Compute(selecteur, instantane, chiffrage, WithEndDate(protection));
        }

        public App.Accounts.Submission BuildFromSnapshot(App.Accounts.Submission cache, RuleProfile modifications, IReadOnlyList<Document2> eleves, Models.Dossier instantane, RootSettings chiffrage, DocumentRecord protection)
        {
            // Recalculates from the previous submission and the modification profile; ModifyEntry
            // calls this with a record whose version is already one higher.
            return Calculator.Recalculate(cache, modifications, eleves, instantane, chiffrage, WithEndDate(protection));
        }

        public IReadOnlyList<ValidationMessage> ListEntries(
          App.Accounts.Submission calcul,
          [Bytes((byte)2)] Models.Dossier? instantane,
          Ticket chantier,
          RootSettings chiffrage,
          UserAccount selecteur)
        {
            // Advice is dated with the clock's current time, not with any time stored on the
            // submission.
            return AdviceBuilder.BuildAdvice(calcul, instantane, chantier, chiffrage, selecteur, horloge.CurrentTime());
        }

        public ConstraintList SubmitSelection(App.Accounts.Submission calcul, [Bytes((byte)2)] string? saisie, [Bytes((byte)2)] string? saisieSuppression, bool garantirSaisieBrouillon)
        {
            // CompleteSession treats a result whose Enabled() is false as a refusal and reads the
            // first item of that result.
            return ValidationRules.Validate(calcul, saisie, saisieSuppression, garantirSaisieBrouillon);
        }

        public IReadOnlyList<AdjustmentEntry> CompareSets(
          IReadOnlyList<App.Accounts.Dossier> avant,
          IReadOnlyList<App.Accounts.Dossier> apres)
        {
            // ModifyEntry calls this with the links from before and after a recalculation and
            // sends the result to the screen.
            return ScheduleExporter.FindChanges(avant, apres);
        }
    }
}

namespace Directory
{
    /// <summary>
    /// Immutable holder of a year, a DN and two flags, read through accessor methods; both flags
    /// default to false.
    /// </summary>
    [ByteTag((byte)2)]
    [Bytes((byte)0)]
    public sealed class StepRecord
    {
        private readonly int anneeScolaire;

        private readonly string dn;

        private readonly bool groupeParDefaut;

        private readonly bool manuel;

        public StepRecord(int anneeScolaire, string dn, bool groupeParDefaut = false, bool manuel = false)
        {
            this.anneeScolaire = anneeScolaire;
            this.dn = dn;
            this.groupeParDefaut = groupeParDefaut;
            this.manuel = manuel;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public int Index()
        {
            return anneeScolaire;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string Label()
        {
            return dn;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public bool IsHidden()
        {
            return groupeParDefaut;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public bool IsLocked()
        {
            return manuel;
        }
    }

    /// <summary>
    /// Immutable holder of four strings and an option bag, each returned by one accessor in
    /// constructor order: HostName gives the first argument, UserName the second, Password the
    /// third, DomainName the fourth and Options the bag.
    /// </summary>
    [ByteTag((byte)1)]
    [Bytes((byte)0)]
    public sealed class ConnectionInfo
    {
        private readonly string sourceReference;

        private readonly string domaine;

        private readonly string dn;

        private readonly string nom;

        private readonly DataBag metier;

        public ConnectionInfo(string sourceReference, string domaine, string dn, string nom, DataBag metier)
        {
            this.sourceReference = sourceReference;
            this.domaine = domaine;
            this.dn = dn;
            this.nom = nom;
            this.metier = metier;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string HostName()
        {
            return sourceReference;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string UserName()
        {
            return domaine;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string Password()
        {
            return dn;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string DomainName()
        {
            return nom;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public DataBag Options()
        {
            return metier;
        }
    }

    /// <summary>
    /// Request handlers for the directory screens. Each reads the body and the current period of
    /// the session, then calls the session's resolver or target provider.
    /// </summary>
    [ByteTag((byte)1)]
    [Bytes((byte)0)]
    public static class CommandHandlers
    {
        public static object ListAccounts(DataBag charge, ParticipantSession conteneur)
        {
            // sourceReference is optional; when it is absent or empty, the period owner's Phone
            // value is used as the base to list under.
            string domaine = SyncHelpers.GetOptionalString(charge, "sourceReference");
            Models.Document periode = SyncHelpers.RequireCurrentPeriod(conteneur);
            if (string.IsNullOrEmpty(domaine))
            {
                domaine = periode.Owner().Phone;
            }
            List<object> scans = new();
            // Each child group becomes a bag under the keys the screen reads: Name under
            // sourceReference, Description under domaine, HasChildren under dn and ChildCount
            // under nom.
            foreach (DirectoryItem item in conteneur.GetProviders().Resolver().GetChildGroups(periode, domaine))
            {
                DataBag ligne = new DataBag();
                ligne["sourceReference"] = item.Name;
                ligne["domaine"] = item.Description;
                ligne["dn"] = item.HasChildren;
                ligne["nom"] = item.ChildCount;

                scans.Add(ligne);
            }
            var resultat = new DataBag();
            // The list is returned under scans, even when it is empty.
            resultat["scans"] = scans;
            return resultat;
        }
        public static object CreateAccount(DataBag charge, ParticipantSession conteneur)
        {
            // Refused while a run is in progress, before any input is read.
            SyncHelpers.CheckNotRunning(conteneur);
            string sourceReference = SyncHelpers.GetRequiredString(charge, "sourceReference");
            // The name is trimmed first, so surrounding spaces neither count toward the
            // 64-character limit nor reach the resolver.
            string domaine = SyncHelpers.GetRequiredString(charge, "domaine").Trim();
            // Accepts 1 to 64 characters with no character that NamePattern matches. Example: "3e
            // A" passes, while "3e/A" is refused because of the slash, and a name of spaces only
            // is refused because trimming leaves it empty.
            if (domaine.Length == 0 || domaine.Length > 64 || NamePattern.IsMatch(domaine))
            {
                throw SyncHelpers.CreateException("dn_invalide", Labels.ErrorText(), 200, null);
            }

            Models.Document periode = SyncHelpers.RequireCurrentPeriod(conteneur);
            string domaineAutorise = periode.Owner().Phone;
            // The domain check applies only when the period owner's value is non-empty; an empty
            // value lets any sourceReference through. Both errors here are raised with status 200
            // and a code.
            if (domaineAutorise.Length > 0 && !SyncHelpers.MatchesNameOrSuffix(sourceReference, domaineAutorise))
            {
                throw SyncHelpers.CreateException("domaine_non_attendu", Localizer.Format("Le DN n'appartient pas au domaine autorisé {0}.", new object[] { domaineAutorise }), 200, null);
            }
            DataBag resultat = new DataBag();
            // The resolver's group name is returned under sourceReference.
            resultat["sourceReference"] = conteneur.GetProviders().Resolver().GetGroupName(periode, sourceReference, domaine);
            return resultat;
        }

        public static object ListGroupMembers(DataBag charge, ParticipantSession conteneur)
        {
            // The master password section is required; a missing one fails before any settings are
            // read.
            DataBag motDePasse = SyncHelpers.GetRequiredSection(charge, "masterPassword");
            // With no certificate on the session, default settings are used. Otherwise the
            // certificate is serialized and parsed back into a bag, and the master password is set
            // on that bag before RootSettings reads it.
            DataBag parametres = conteneur.Certificate == null
                ? SyncHelpers.BuildDefaultSettings()
                : Json.ParseObject(Json.Serialize(conteneur.Certificate, false));
            parametres["masterPassword"] = motDePasse;
            RootSettings chiffrage = RootSettings.Read(FieldReader.FromValues(parametres));
            Models.Document periode = SyncHelpers.RequireCurrentPeriod(conteneur);
            List<object> historique = new();
            // Each section the resolver returns for this period and these settings is passed back
            // as it is, under historique.
            foreach (UserEntry entree in conteneur.GetProviders().Resolver().GetSections(periode, chiffrage))
            {
                historique.Add(entree);
            }
            DataBag resultat = new();
            resultat["historique"] = historique;
            // domaineAttendu carries the period's IsArchived flag.
            resultat["domaineAttendu"] = periode.IsArchived();
            return resultat;
        }

        /// <summary>
        /// The logins a naming model gives, for the settings screen's live examples: the model, the
        /// accounts' and groups' settings the screen sends, and the saved settings' UPN suffix.
        /// </summary>
        public static object PreviewLogins(DataBag charge, ParticipantSession conteneur)
        {
            // No student list is passed, so the target maps the three optional sections alone; the
            // UPN suffix is null when the session has no certificate.
            return conteneur.GetProviders().Target().MapStudentAccount(
                SyncHelpers.GetOptionalSection(charge, global::Resources.Messages.cle_identifiant()),
                SyncHelpers.GetOptionalSection(charge, global::Resources.Messages.cle_comptes()),
                SyncHelpers.GetOptionalSection(charge, global::Resources.Messages.cle_groupes()),
                null,
                conteneur.Certificate?.Connection.UpnSuffix);
        }

        /// <summary>
        /// Matches any single character that is not a letter, a decimal digit, a hyphen, either
        /// apostrophe, a dot or whitespace; CreateAccount refuses a name that contains any such
        /// character.
        /// </summary>
        private static readonly Regex NamePattern = new(
            "[^\\p{L}\\p{Nd}\\-'’.\\s]",
            RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Plan-building handlers. Synchronize turns an uploaded file into a plan, ImportSnapshot
    /// builds one from a single name, ModifyEntry revises a plan under a revision check, and
    /// ExportReport writes a plan as CSV. Plans are stored through SyncHelpers.RegisterPlan as
    /// FileRecord entries, and the read and compute times go back with the rendered report.
    /// </summary>
    [ByteTag((byte)1)]
    [Bytes((byte)0)]
    public static class SyncCommands
    {
        /// <summary>
        /// perimetre (the scope the screens send) defaults to the given default, or to "centrale"
        /// when the default is null. An unknown label raises a field error on perimetre.
        /// </summary>
        private static PlanMode ResolveStatus(DataBag charge, ParticipantSession conteneur, [Bytes((byte)2)] Submission? fichier, [Bytes((byte)2)] string? defaut)
        {
            string poste = SyncHelpers.GetStringOrDefault(charge, "perimetre", defaut ?? "centrale");
            PlanMode? statut = EnumLabels.LabelsForLowerH.FindCode(poste);
            if (!statut.HasValue)
            {
                throw ServiceException.CreateForField("perimetre");
            }
            // The label is checked before this point, so an unknown perimetre is refused even when
            // the result would be Simulation. A connected session, or a file uploaded as Test,
            // forces Simulation whatever the label says.
            if (conteneur.IsConnected() || fichier != null && fichier.GetAuthor() == UploadSource.Test)
            {
                return PlanMode.Simulation;
            }
            return statut.Value;
        }

        private static Models.Dossier LoadSnapshot(ParticipantSession conteneur, RootSettings chiffrage)
        {
            // RequireSession is evaluated first; a missing keystore then raises scan_invalide
            // before Execute runs.
            return SyncHelpers.RequireSession(conteneur)
                .Execute(chiffrage, conteneur.Keystore ?? throw SyncHelpers.CreateException("scan_invalide", Labels.Heading(), 200, null));
        }

        public static object Synchronize(DataBag charge, ParticipantSession conteneur)
        {
            // Refused when changes are pending; the false argument is passed on as it is.
            SyncHelpers.CheckNoPendingChanges(conteneur, false);
            RootSettings chiffrage = SyncHelpers.RequireCurrentPlan(conteneur);
            // The file's id, under the key the upload's analysis gives it and the screens send back.
            string sourceReference = SyncHelpers.GetRequiredString(charge, "ichesParseurExcel");
            Submission fichier = SyncHelpers.RequireFile(conteneur, sourceReference, false);
            // With no default given, the perimetre falls back to centrale.
            PlanMode statut = ResolveStatus(charge, conteneur, fichier, null);
            SyncHelpers.RequireReadyStatus(conteneur);
            // Two timings are taken: reading the snapshot gives dureeLecture, and after Restart,
            // computing the plan gives dureeCalcul; RenderReport receives both.
            Stopwatch chrono = Stopwatch.StartNew();
            Models.Dossier instantane = LoadSnapshot(conteneur, chiffrage);
            SyncHelpers.RefreshEntries(conteneur);
            long dureeLecture = chrono.ElapsedMilliseconds;
            // The page number is set to the active count of the freshly read snapshot.
            conteneur.GetCriteria().SetPageNumber(SyncHelpers.CountActive(instantane));
            chrono.Restart();

            // A file without a schedule is refused with sonde_manquante.
            AccountGroup groupe = fichier.GetSchedule()
                ?? throw SyncHelpers.CreateException("sonde_manquante", Labels.Hint(), 200, null);
            // In Template mode, a group built without the birth dates (IsDefault: CandidateBuilder's
            // TrackDefinitions) with a recipient is authorized again and stored
            // back on the file. The keystore cannot be null here, because LoadSnapshot already
            // threw in that case.
            if (chiffrage.Names.Level == NamingLevel.Template
                && !groupe.IsDefault()
                && fichier.GetRecipient() != null)
            {
                groupe = conteneur.GetProviders().Source().Authorize(
                    fichier.GetRecipient()!,
                    fichier.Association,
                    chiffrage,
                    conteneur.Keystore!,
                    conteneur.GetClock().CurrentDate());
                fichier.SetSchedule(groupe);
            }

            IReadOnlyList<Document2> eleves = groupe.Items();
            // The connected flag is passed as eleveDejaPresent, so a connected session builds the
            // catalog in the Invalid state.
            App.Accounts.Catalog groupes = conteneur.GetProviders().Mapper().BuildReport(
                eleves,
                instantane,
                chiffrage,
                conteneur.IsConnected());
            Ticket resume = SyncHelpers.BuildSummary(fichier);
            string libelle = SyncHelpers.BuildDisplayName(fichier);
            // The new record starts at version 1 and carries the group's lock flag, plus the
            // file's summary and display name.
            DocumentRecord protection = SyncHelpers.BuildReport(conteneur, 1, groupe.IsLocked(), resume, libelle, resume.Summary());
            App.Accounts.Submission calcul = conteneur.GetProviders().Mapper().BuildAdjustedReport(
                eleves,
                groupes,
                instantane,
                chiffrage,
                statut,
                null,
                protection);
            // Rules are applied before PrepareSync; ModifyEntry keeps the same order.
            calcul = SyncHelpers.ApplyRules(conteneur, calcul, eleves);
            calcul = SyncHelpers.PrepareSync(conteneur, calcul, instantane);
            long dureeCalcul = chrono.ElapsedMilliseconds;

            // Recipient and origin are set to null on the file once the plan is built.
            fichier.SetRecipient(null);
            fichier.SetOrigin(null);
            // Any earlier plans are dropped, so the session keeps only this one; the record stores
            // the file id and whether the upload came from Test.
            conteneur.GetFileRecords().Clear();
            SyncHelpers.RegisterPlan(conteneur, new FileRecord(calcul, eleves, instantane, protection, sourceReference, fichier.GetAuthor() == UploadSource.Test));
            return new SyncHelpers.LookupKey(SyncHelpers.RenderReport(conteneur, calcul, dureeLecture, dureeCalcul, null));
        }

        /// <summary>
        /// Requires the body's revision to equal the submission's Version. Otherwise it throws
        /// revision_en_conflit with status 409 and the current version in details. Example: a body
        /// with revision 3 against a plan at version 4 gets a 409 whose details hold revision 4.
        /// </summary>
        private static void EnsureRevision(DataBag charge, App.Accounts.Submission calcul)
        {
            if (SyncHelpers.GetRequiredInt(charge, "revision") != calcul.Version())
            {
                DataBag details = new DataBag();
                details["revision"] = calcul.Version();
                throw SyncHelpers.CreateException(
                    "revision_en_conflit",
                    Localizer.Format(
                        "La catégorie a changé depuis le dernier scan (révision {0}). Recharger l'état puis recommencer.",
                        new object[] { calcul.Version().ToString(CultureInfo.InvariantCulture) }),
                    409,
                    details);
            }
        }

        public static object ModifyEntry(DataBag charge, ParticipantSession conteneur)
        {
            string reference = SyncHelpers.GetRequiredString(charge, "eleveReference");
            // Read and discarded, as are the five fields below; the whole body still reaches the
            // profile through the clone.
            _ = SyncHelpers.GetOptionalInt(charge, "revision");
            // The plan is found by the student reference, and the revision is checked before
            // anything is recomputed.
            FileRecord plan = SyncHelpers.RequirePlan(conteneur, reference, null);
            App.Accounts.Submission calcul = plan.GetPublisher();
            EnsureRevision(charge, calcul);

            _ = SyncHelpers.GetOptionalList(charge, "depuisGroupes");
            _ = SyncHelpers.GetOptionalList(charge, "depuisMembresSpeciaux");
            _ = SyncHelpers.GetOptionalSection(charge, "depuisReleve");
            _ = SyncHelpers.GetOptionalSection(charge, "depuisObservation");
            _ = SyncHelpers.GetOptionalSection(charge, "depuisDecisionManuelle");
            bool absenceObservation = SyncHelpers.GetBoolOrDefault(charge, "absenceObservation", false);
            // The default perimetre is the label of the plan's current level, so a body without
            // one keeps that level.
            PlanMode statut = ResolveStatus(charge, conteneur, null, EnumLabels.GetLabel(calcul.Level()));
            // Also forced to Simulation when the plan is final; ResolveStatus already handles the
            // connected case.
            if (conteneur.IsConnected() || plan.IsFinal())
            {
                statut = PlanMode.Simulation;
            }
            DataBag parametres = charge.Clone();
            // perimetre in the profile holds the resolved status, so a forced Simulation takes
            // precedence over the value the caller sent.
            parametres["perimetre"] = EnumLabels.GetLabel(statut);
            RuleProfile ajustements = RuleProfile.FromDictionary(parametres);
            RootSettings chiffrage = SyncHelpers.RequireCurrentPlan(conteneur);
            long dureeLecture = 0L;
            Stopwatch chrono = Stopwatch.StartNew();

            // The snapshot is read again and stored on the plan only when absenceObservation is
            // true; otherwise the stored snapshot is reused and dureeLecture stays 0.
            if (absenceObservation)
            {
                SyncHelpers.RequireReadyStatus(conteneur);
                plan.SetStatus(LoadSnapshot(conteneur, chiffrage));
                SyncHelpers.RefreshEntries(conteneur);
                dureeLecture = chrono.ElapsedMilliseconds;
                conteneur.GetCriteria().SetPageNumber(SyncHelpers.CountActive(plan.GetStatus()));
                chrono.Restart();
            }

            DocumentRecord ancien = plan.GetMetadata();
            // The new record copies the old one except for two values: the version becomes the
            // submission's version plus one, and the period becomes the clock's current date.
            // Example: a plan whose submission is at version 4 gets a record at version 5.
            DocumentRecord protection = new(
                ancien.Name(),
                calcul.Version() + 1,
                ancien.Kind(),
                ancien.Code(),
                ancien.Label(),
                ancien.Hash(),
                conteneur.GetClock().CurrentDate(),
                ancien.Index(),
                ancien.IsActive(),
                ancien.IsHidden(),
                ancien.Retires,
                ancien.Source,
                ancien.FileFingerprint,
                ancien.StartDate(),
                ancien.EndDate());

            // The recalculation starts from the stored submission and uses the plan's own items
            // and snapshot, not the uploaded file.
            App.Accounts.Submission nouveau = conteneur.GetProviders().Mapper().BuildFromSnapshot(calcul, ajustements, plan.GetItems(), plan.GetStatus(), chiffrage, protection);
            nouveau = SyncHelpers.ApplyRules(conteneur, nouveau, plan.GetItems());
            nouveau = SyncHelpers.PrepareSync(conteneur, nouveau, plan.GetStatus());
            IReadOnlyList<AdjustmentEntry> changements = conteneur.GetProviders().Mapper().CompareSets(
                calcul.Links(),
                nouveau.Links());
            long dureeCalcul = chrono.ElapsedMilliseconds;

            // Metadata and publisher are replaced only after the recalculation and the comparison
            // have returned.
            plan.SetMetadata(protection);
            plan.SetPublisher(nouveau);
            // When the recalculated submission has a different reference, the entry under the old
            // reference is removed before RegisterPlan runs.
            if (!string.Equals(nouveau.Reference(), reference, StringComparison.Ordinal))
            {
                _ = conteneur.GetFileRecords().Remove(reference);
            }
            SyncHelpers.RegisterPlan(conteneur, plan);
            // The list of changes goes to the screen together with the two timings.
            return new SyncHelpers.LookupKey(SyncHelpers.RenderReport(conteneur, nouveau, dureeLecture, dureeCalcul, changements));
        }
        public static object ImportSnapshot(DataBag charge, ParticipantSession conteneur)
        {
            SyncHelpers.CheckNoPendingChanges(conteneur, false);
            RootSettings chiffrage = SyncHelpers.RequireCurrentPlan(conteneur);
            string dn = SyncHelpers.GetRequiredString(charge, "dn");
            // A dn that InvalidCharsRegex does not match is refused as a field error on dn.
            if (!SyncHelpers.InvalidCharsRegex.IsMatch(dn))
            {
                throw ServiceException.CreateForField("dn");
            }
            SyncHelpers.RequireReadyStatus(conteneur);
            Stopwatch chrono = Stopwatch.StartNew();
            Models.Dossier instantane = LoadSnapshot(conteneur, chiffrage);
            SyncHelpers.RefreshEntries(conteneur);
            long dureeLecture = chrono.ElapsedMilliseconds;
            conteneur.GetCriteria().SetPageNumber(SyncHelpers.CountActive(instantane));
            chrono.Restart();
            // Version 1, not locked, with the three text arguments null.
            DocumentRecord protection = SyncHelpers.BuildReport(conteneur, 1, false, null, null, null);
            App.Accounts.Submission calcul = conteneur.GetProviders().Mapper().BuildReportForName(dn, instantane, chiffrage, protection);
            // A name that yields no links is reported as eleve_introuvable, and no plan is stored.
            if (calcul.Links().Count == 0)
            {
                throw SyncHelpers.CreateException("eleve_introuvable", Labels.SuccessText(), 200, null);
            }

            // Unlike Synchronize, no rules are applied before PrepareSync.
            calcul = SyncHelpers.PrepareSync(conteneur, calcul, instantane);
            long dureeCalcul = chrono.ElapsedMilliseconds;
            conteneur.GetFileRecords().Clear();
            // Earlier plans are cleared first; the record holds no students, no file id and the
            // non-test flag.
            SyncHelpers.RegisterPlan(conteneur, new FileRecord(calcul, new Document2[0], instantane, protection, null, false));
            return new SyncHelpers.LookupKey(SyncHelpers.RenderReport(conteneur, calcul, dureeLecture, dureeCalcul, null));
        }

        public static object ExportReport(DataBag charge, ParticipantSession conteneur)
        {
            string reference = SyncHelpers.GetRequiredString(charge, "eleveReference");
            // Reads the stored plan without any revision check.
            FileRecord plan = SyncHelpers.RequirePlan(conteneur, reference, null);
            App.Accounts.Submission calcul = plan.GetPublisher();
            Dictionary<Guid, DirectoryAccount> comptes = new();
            // Directory accounts indexed by id; when an id appears twice, the first account is
            // kept.
            foreach (DirectoryAccount compte in plan.GetStatus().Headers())
            {
                if (!comptes.ContainsKey(compte.GetAccountId()))
                {
                    comptes[compte.GetAccountId()] = compte;
                }
            }

            StringBuilder csv = new();
            // The text starts with a byte-order mark, and each line ends with CRLF; the header
            // names eight columns and each row writes eight fields.
            _ = csv.Append('\uFEFF').Append("source_reference;dn;categorie;cui_eleve;nom_eleve;libelle_eleve;groupe;membres\r\n");
            foreach (App.Accounts.Dossier dossier in calcul.Links())
            {
                string nom = "";
                string libelle = "";
                // Name and label come from the holder when there is one. Otherwise they come from
                // the directory account that matches the beneficiary's id (its email and surname).
                // If no account matches, only the beneficiary's name is used and the label stays
                // empty.
                if (dossier.Holder() != null)
                {
                    nom = dossier.Holder()!.SecondValue;
                    libelle = dossier.Holder()!.ThirdValue;
                }
                else if (dossier.Beneficiary() != null)
                {
                    if (comptes.TryGetValue(dossier.Beneficiary()!.Id(), out DirectoryAccount? compte))
                    {
                        nom = compte.GetEmail() ?? "";
                        libelle = compte.GetSurname() ?? "";
                    }
                    else
                    {
                        nom = dossier.Beneficiary()!.Name();
                    }
                }
                // The current DN is the closed entry's dn value, else the holder's first value,
                // else empty; the target DN comes only from the opened entry.
                string dnActuel = dossier.ClosedOn() != null
                    ? dossier.ClosedOn()!.GetString("dn") ?? ""
                    : dossier.Holder() != null ? dossier.Holder()!.FirstValue : "";
                string dnCible = dossier.OpenedOn() != null
                    ? dossier.OpenedOn()!.GetString("dn") ?? ""
                    : "";
                // The CUI is taken from the closed entry, then from the opened entry, then from
                // the beneficiary's classification. A currentCui key with any non-null value
                // decides the choice, even if its string form is null, which then gives an empty
                // field.
                string cui = "";
                if (dossier.ClosedOn() != null && dossier.ClosedOn()!.Get("currentCui", null) != null)
                {
                    cui = dossier.ClosedOn()!.GetString("currentCui") ?? "";
                }
                else if (dossier.OpenedOn() != null && dossier.OpenedOn()!.Get("currentCui", null) != null)
                {
                    cui = dossier.OpenedOn()!.GetString("currentCui") ?? "";
                }
                else if (dossier.Beneficiary() != null)
                {
                    cui = dossier.Beneficiary()!.Classification ?? "";
                }
                // Categories listed in ReasonLabels use that text; any other category falls back
                // to its enum label.
                string categorie = ReasonLabels.TryGetValue(dossier.Owner(), out string? code) ? code : EnumLabels.GetLabel(dossier.Owner());
                string membres = string.Join(",", dossier.Notes);
                // The second field is SPECIAL for priority links and ACTUEL otherwise;
                // CsvFormatter joins the eight fields into one line.
                _ = csv.Append(CsvFormatter.JoinFields(new string[] { categorie, dossier.IsPriority() ? "SPECIAL" : "ACTUEL", nom, libelle, dnActuel, dnCible, cui, membres })).Append("\r\n");
            }

            DataBag resultat = new();
            // The filename uses the default ToString of the clock's date.
            resultat["filename"] = "scan-" + conteneur.GetClock().CurrentDate().ToString() + ".csv";
            resultat["csv"] = csv.ToString();
            return resultat;
        }
        /// <summary>
        /// Text written in the CSV's first column for each job type; some entries go through
        /// Localizer.Translate and some are raw codes.
        /// </summary>
        private static readonly Dictionary<JobType, string> ReasonLabels = new()
        {
            { JobType.Pending, Localizer.Translate("candidat") },
            { JobType.Create, "candidat_manuel" },
            { JobType.Move, Localizer.Translate("absence_manuelle") },
            { JobType.Rename, "sp_groupe_unique" },
            { JobType.Reactivate, "membre_special" },
            { JobType.Linked, Localizer.Translate("changement_cui") },
            { JobType.Update, "filtre_classe" },
            { JobType.NoClass, Localizer.Translate("scope") },
            { JobType.Disable, "doublon_invariant" },
            { JobType.Expire, "parcours_termine" },
            { JobType.Scheduled, Localizer.Translate("diagnostic") },
            { JobType.Unchanged, Localizer.Translate("terminale_sortie") },
            { JobType.Ignored, Localizer.Translate("scan_identifiant") }
        };
    }

    /// <summary>
    /// The import requests: a file or its sections, a typed list, or the accounts of a directory
    /// become a submission of the session (the file that Synchronize previews), analysed by the
    /// person lookup. The analysis the screens read is the sheet definition and the group's
    /// counters, notices and preview rows, with the file's id.
    /// </summary>
    public static class ImportCommands
    {
        /// <summary>As long as a computed plan (PlanBuilder: 60 minutes).</summary>
        private const int MinutesValidite = 60;

        /// <summary>
        /// The column screen's fields and the import's field keys they name, as the two check a
        /// complete mapping (TableBuilder: family and first name or full name, and the class or
        /// one sheet per class). The column screen's other fields name no known key.
        /// </summary>
        private static readonly string[][] Champs =
        {
            new[] { "attNomFamille", global::Resources.Messages.dX() },
            new[] { "attPrenom", global::Resources.Messages.dx() },
            new[] { "attNomComplet", global::Resources.Messages.Ij() },
            new[] { "attDateNaissance", global::Resources.Messages.dY() },
        };

        public static object Upload(DataBag charge, ParticipantSession conteneur)
        {
            // The body's kind selects the section reader, and the person lookup then turns the
            // section into a document.
            Section section = ReadSection(charge);
            App.Accounts.Document document = conteneur.GetProviders().Source().FindPerson(section);
            // Only an encrypted blob section carries a display name; other kinds register with a
            // null name.
            string nom = section is App.Models.EncryptedBlob fichier ? fichier.DisplayName() : null;
            // The section's Kind value is cast directly to UploadSource.
            return Register(conteneur, document, (UploadSource)section.Kind(), nom);
        }

        /// <summary>
        /// Reads the accounts under the search base of the directory the screen names, through the
        /// session's directory opener (the simulated directory in the all-users mode).
        /// </summary>
        public static object ReadDirectory(DataBag charge, ParticipantSession conteneur)
        {
            // Server and search base are required; the two credential strings default to empty and
            // LDAPS defaults to off.
            string serveur = SyncHelpers.GetRequiredString(charge, global::Resources.Messages.ft());
            string baseRecherche = SyncHelpers.GetRequiredString(charge, global::Resources.Messages.Kg());
            bool ldaps = SyncHelpers.GetBoolOrDefault(charge, global::Resources.Messages.KJ(), false);
            // The LDAPS flag is passed twice to the settings, in the fifth and seventh positions.
            CredentialSettings reglages = new CredentialSettings(serveur, baseRecherche,
                SyncHelpers.GetStringOrDefault(charge, global::Resources.Messages.En(), ""),
                SyncHelpers.GetStringOrDefault(charge, global::Resources.Messages.KI(), ""), ldaps, null, ldaps);
            // Grouping by service reads the accounts' attribute, by container their DN.
            NameMode regroupement = SyncHelpers.GetOptionalString(charge, global::Resources.Messages.Ki()) == global::Resources.Messages.Gu()
                ? NameMode.Attribute : NameMode.DistinguishedName;
            App.Accounts.Document document;
            try
            {
                // The opener is a function held by the session; the using block disposes the
                // session it returns when the export ends or throws.
                using (IDirectorySession annuaire = conteneur.GetMapper()(reglages))
                {
                    document = DirectoryExporter.ExportPersons(annuaire, baseRecherche, regroupement,
                        SyncHelpers.GetBoolOrDefault(charge, global::Resources.Messages.Kj(), false));
                }
            }
            catch (Exception ex) when (!(ex is ServiceException))
            {
                throw DirectoryExporter.WrapError(ex, serveur);
            }
            // A directory read registers with the default UploadSource and no name.
            return Register(conteneur, document, default(UploadSource), null);
        }

        /// <summary>
        /// Analyses the file again with the screen's sheet, header row, per-class reading and
        /// column mapping; the mapping goes to the settings' memorised mappings (kept when the
        /// screen asks to).
        /// </summary>
        public static object Reanalyse(DataBag charge, ParticipantSession conteneur)
        {
            // The file must exist; the true argument is passed to RequireFile as it is.
            string id = SyncHelpers.GetRequiredString(charge, global::Resources.Messages.rName);
            Submission fichier = SyncHelpers.RequireFile(conteneur, id, true);
            RootSettings reglages = SyncHelpers.RequireCurrentPlan(conteneur);
            DataBag demandees = SyncHelpers.GetOptionalSection(charge, "correspondancesDevinees");
            DataBag colonnes = new DataBag();
            // Only fields that have an index in correspondancesDevinees are copied, under the
            // import's key. Example: {attPrenom: 2} gives a mapping with the first-name key set to
            // 2, and an absent section gives no mapping.
            foreach (string[] champ in Champs)
            {
                int? colonne = demandees == null ? null : SyncHelpers.GetOptionalInt(demandees, champ[0]);
                if (colonne.HasValue)
                {
                    colonnes[champ[1]] = colonne.Value;
                }
            }
            // With at least one mapping, the settings' extras are copied and the mapping is stored
            // under the file's sheet signature, replacing any earlier one for that signature. The
            // change reaches the session only with mettreAJour; otherwise it applies to this
            // analysis alone.
            if (colonnes.Count() > 0)
            {
                DataBag memorisees = reglages.Extras.Clone();
                memorisees[fichier.Association.Signature] = colonnes;
                reglages = reglages.WithExtras(memorisees);
                if (SyncHelpers.GetBoolOrDefault(charge, "mettreAJour", false))
                {
                    SyncHelpers.SetPlan(conteneur, reglages);
                }
            }
            App.Accounts.Document document = fichier.GetRecipient();
            SheetDefinition feuille = conteneur.GetProviders().Source().GetRole(document, reglages);
            // The sheet name defaults to the guessed sheet's name.
            string nomFeuille = SyncHelpers.GetOptionalString(charge, global::Resources.Messages.SheetNameKey()) ?? feuille.SheetName;
            // Another sheet than the guessed one gives its own headers and columns, read from it alone.
            SheetDefinition lue = feuille;
            // When several sections share the chosen name, the last one read is kept.
            foreach (Table section in document.Sections())
            {
                if (nomFeuille != feuille.SheetName && section.Name() == nomFeuille)
                {
                    // A one-section copy of the document that keeps its codec, encoding,
                    // separator, header flag, footer and blocks.
                    lue = conteneur.GetProviders().Source().GetRole(new App.Accounts.Document(document.Codec(), document.EncodingName, document.Separator,
                        new[] { section }, document.HasHeader(), document.Footer(), document.Blocks()), reglages);
                }
            }
            // The per-class flag defaults to the guessed sheet's IsHidden value and is passed
            // twice to the new definition.
            bool parClasse = SyncHelpers.GetBoolOrDefault(charge, global::Resources.Messages.HiddenKey(), feuille.IsHidden());
            // The new definition combines sources: the sheet list comes from the guessed analysis,
            // the name and flags from the body, the row limit from the body or else the read
            // sheet, and the headers, signature, columns and filters from the read sheet.
            feuille = new SheetDefinition(nomFeuille,
                feuille.GetItems(), parClasse, parClasse, SyncHelpers.GetOptionalInt(charge, global::Resources.Messages.RowLimitKey()) ?? lue.RowLimit(),
                lue.GetHeaders(), lue.Signature, lue.Columns, lue.GetColumnIndexes(), lue.IsEnabled(), lue.IsReadOnly(), lue.GetFilters());
            // The group is authorized against the new definition with the session keystore and the
            // current date, and both are then stored on the file.
            AccountGroup groupe = conteneur.GetProviders().Source().Authorize(document, feuille, reglages, conteneur.Keystore, conteneur.GetClock().CurrentDate());
            fichier.Association = feuille;
            fichier.SetSchedule(groupe);
            return Reply(id, document, feuille, groupe);
        }

        /// <summary>The section the body holds, by its kind.</summary>
        private static Section ReadSection(DataBag charge)
        {
            // Three kinds are accepted; any other kind raises a field error on the kind key.
            string genre = SyncHelpers.GetRequiredString(charge, global::Resources.Messages.eh());
            FieldReader lecteur = FieldReader.FromValues(charge);
            if (genre == global::Resources.Messages.sB())
            {
                return App.Models.ContactList.FromReader(lecteur);
            }
            if (genre == global::Resources.Messages.Wk())
            {
                return App.Models.EncryptedBlob.FromReader(lecteur);
            }
            if (genre == global::Resources.Messages.RecordSectionKind())
            {
                return App.Models.RecordSection.FromReader(lecteur);
            }
            throw ServiceException.CreateForField(global::Resources.Messages.eh());
        }

        /// <summary>
        /// Analyses the document with the session's certificate as settings, authorizes the group,
        /// and stores a new Submission under a random id that expires MinutesValidite minutes from
        /// now; the three trailing constructor arguments are null.
        /// </summary>
        private static DataBag Register(ParticipantSession conteneur, App.Accounts.Document document, UploadSource auteur, string nom)
        {
            RootSettings reglages = conteneur.Certificate;
            SheetDefinition feuille = conteneur.GetProviders().Source().GetRole(document, reglages);
            AccountGroup groupe = conteneur.GetProviders().Source().Authorize(document, feuille, reglages, conteneur.Keystore, conteneur.GetClock().CurrentDate());
            // The id is random hex produced through the session, with 16 passed as the size.
            string id = SyncHelpers.GenerateRandomHex(conteneur, 16);
            conteneur.GetSubmissions()[id] = new Submission(auteur, nom, document, feuille, groupe,
                conteneur.GetClock().CurrentTime().AddMinutes(MinutesValidite), null, null, null);
            return Reply(id, document, feuille, groupe);
        }

        private static DataBag Reply(string id, App.Accounts.Document document, SheetDefinition feuille, AccountGroup groupe)
        {
            // The reply starts as the sheet definition serialized and parsed back into a bag, so
            // its own fields appear next to the ones added below.
            DataBag analyse = Json.ParseObject(Json.Serialize(feuille, false));
            analyse[global::Resources.Messages.rName] = id;
            Counters compteurs = groupe.Policy();
            // The counters object is added whole here and again as five named counts further down.
            analyse[global::Resources.Messages.jq()] = compteurs;
            analyse[global::Resources.Messages.GA()] = new List<object>(groupe.Members());
            analyse[global::Resources.Messages.jR()] = groupe.IsLocked();
            // The preview rows, each with its notes (Tags) under the column screen's "dateurArbre".
            List<object> lignes = new List<object>();
            foreach (App.Accounts.Account compte in groupe.Children())
            {
                DataBag ligne = Json.ParseObject(Json.Serialize(compte, false));
                ligne["dateurArbre"] = new List<object>(compte.Tags());
                lignes.Add(ligne);
            }
            analyse[global::Resources.Messages.jQ()] = lignes;
            // The counts under the column screen's names: accepted, classes, without class, rejected, merged.
            analyse["bilanLigness"] = new DataBag { ["nbCreations"] = compteurs.Value1, ["nbMaj"] = compteurs.Value2,
                ["nbSansBiget"] = compteurs.Value3, ["eruptionsNumeroAcheve"] = compteurs.Value4, ["nbIgnoreImport"] = compteurs.Value5 };
            // The file's sheets (name, rows, read with the chosen one), its notices' texts and its kind.
            List<object> feuilles = new List<object>();
            foreach (RuleSummary resume in feuille.GetItems())
            {
                feuilles.Add(new DataBag { ["attNomFamille"] = resume.Name, ["nbLignes"] = resume.Count, ["feuilleDeClasse"] = resume.IsRequired });
            }
            analyse["arbre"] = feuilles;
            List<object> remarques = new List<object>();
            foreach (LineBlock bloc in feuille.GetFilters())
            {
                remarques.Add(bloc.Subheading());
            }
            // Notices list the sheet's filters first, then the group's members, each one by its
            // subheading.
            foreach (LineBlock bloc in groupe.Members())
            {
                remarques.Add(bloc.Subheading());
            }
            analyse["dateurArbre"] = remarques;
            analyse["classeAnalyseeDansLeFichier"] = document.Codec().GetLabel();
            // The guessed columns under the column screen's field names.
            DataBag devinees = new DataBag();
            foreach (string[] champ in Champs)
            {
                // Only columns the sheet found are reported, each with its Minimum under idx.
                LengthBounds colonne = feuille.FindColumn(champ[1]);
                if (colonne != null)
                {
                    devinees[champ[0]] = new DataBag { ["idx"] = colonne.Minimum };
                }
            }
            analyse["correspondancesDevinees"] = devinees;
            return analyse;
        }
    }

    /// <summary>
    /// Run lifecycle handlers built around a single SessionToken on the session. CompleteSession
    /// starts a run and creates the token, FetchStatus polls the run, ConfirmClose and
    /// DiscardSession end it, and OpenSession reopens a run by reference. RequireToken guards the
    /// calls that need a token for the same reference.
    /// </summary>
    [ByteTag((byte)1)]
    [Bytes((byte)0)]
    public static class SessionCommands
    {
        public static object CompleteSession(DataBag charge, ParticipantSession conteneur)
        {
            // cuiActuel, categorieCible and observation are optional, while the revision is
            // required here.
            string reference = SyncHelpers.GetRequiredString(charge, "eleveReference");
            int revision = SyncHelpers.GetRequiredInt(charge, "revision");
            string cuiActuel = SyncHelpers.GetOptionalString(charge, "cuiActuel");
            string categorieCible = SyncHelpers.GetOptionalString(charge, "categorieCible");
            bool sansGroupePreexistant = SyncHelpers.GetBoolOrDefault(charge, "modifieSansGroupePreexistant", false);
            string observation = SyncHelpers.GetOptionalString(charge, "observation");
            FileRecord plan = SyncHelpers.RequirePlan(conteneur, reference, null);
            App.Accounts.Submission calcul = plan.GetPublisher();
            List<object> bloquantes;
            // The checks run in order (revision, expiry, host, then the session's running and
            // pending-change state), and the first failure throws.
            if (revision != calcul.Version())
            {
                DataBag details = new();
                details["revision"] = calcul.Version();
                throw SyncHelpers.CreateException("revision_en_conflit", Localizer.Format("La catégorie a changé depuis le dernier scan (révision {0}). Recharger l'état puis recommencer.", new object[] { calcul.Version().ToString(CultureInfo.InvariantCulture) }), 409, details);
            }
            // The submission's UpdatedAt serves as a deadline: once the current UTC time is past
            // it, the plan is refused as expired.
            if (conteneur.GetClock().CurrentTime().UtcDateTime > calcul.UpdatedAt().UtcDateTime)
            {
                throw SyncHelpers.CreateException("projection_humaine_expiree", Labels.Details(), 409, null);
            }
            // A plan built for a host other than the session's current host is refused.
            if (calcul.Kind() != conteneur.GetHost())
            {
                throw SyncHelpers.CreateException("sonde_changee", Labels.Footer(), 409, null);
            }
            SyncHelpers.CheckNotRunning(conteneur);
            // The true argument is passed on as it is, whereas Synchronize and ImportSnapshot pass
            // false.
            SyncHelpers.CheckNoPendingChanges(conteneur, true);
            // The plan is prepared again and stored before the checks below, so even a refused
            // request leaves the refreshed submission on the plan.
            calcul = SyncHelpers.PrepareSync(conteneur, calcul, plan.GetStatus());
            plan.SetPublisher(calcul);
            bloquantes = new();
            // Only messages with Error severity block the run; their list goes back in details
            // under anomaliesBloquantes.
            foreach (ValidationMessage message in calcul.Attachments())
            {
                if (message.Severity == MessageSeverity.Error)
                {
                    bloquantes.Add(message);
                }
            }
            if (bloquantes.Count > 0)
            {
                DataBag details = new()
                {
                    ["anomaliesBloquantes"] = bloquantes
                };
                throw SyncHelpers.CreateException("blocage_preflight", Localizer.Translate("Le scan actif contient des anomalies bloquantes."), 200, details);
            }
            // A submission with no references is refused as scan_vide.
            if (calcul.References().Count == 0)
            {
                throw SyncHelpers.CreateException("scan_vide", Labels.HelpText(), 200, null);
            }
            ConstraintList refus = conteneur.GetProviders().Mapper().SubmitSelection(calcul, cuiActuel, categorieCible, sansGroupePreexistant);
            if (!refus.Enabled())
            {
                // The first refused item gives the field and the value; with no items, the field
                // defaults to cuiActuel. A missing value falls back to the submission's
                // confirmation text for that field. Example: a refusal on categorieCible with no
                // expected value reports DeletionConfirmation.
                ExpectedValueAssertion? premier = refus.Items().Count > 0 ? refus.Items()[0] : null;
                string champ = premier?.GetActual() ?? "cuiActuel";
                string? valeur = premier?.Expected;
                if (valeur == null)
                {
                    if (string.Equals(champ, "cuiActuel", StringComparison.Ordinal))
                    {
                        valeur = calcul.ExpectedConfirmation;
                    }
                    else if (string.Equals(champ, "categorieCible", StringComparison.Ordinal))
                    {
                        valeur = calcul.DeletionConfirmation;
                    }
                }
                DataBag details = new DataBag();
                details["valeurRefusee"] = valeur;
                details["champRefuse"] = champ;
                string texte = valeur == null ? Localizer.Translate("La valeur fournie n'est pas autorisée pour ce preflight.") : Localizer.Format("La valeur « {0} » n'est pas autorisée pour ce preflight.", new object[] { valeur });
                throw SyncHelpers.CreateException("modification_refusee", texte, 200, details);
            }
            // observation may be absent or exactly "present"; any other value is refused.
            if (observation != null && !string.Equals(observation, "present", StringComparison.Ordinal))
            {
                DataBag details = new DataBag();
                details["valeurRefusee"] = "present";
                details["champRefuse"] = "observation";
                throw SyncHelpers.CreateException("modification_refusee", Localizer.Format("L'observation « {0} » ne peut pas être enregistrée pendant la sonde.", new object[] { Localizer.Translate("absent_visible_pendant_probe") }), 200, details);
            }
            // The ready flag is true only when observation is "present". It stays set during
            // OpenRecord and is reset to false in the finally block, even when OpenRecord throws.
            conteneur.SetReady(string.Equals(observation, "present", StringComparison.Ordinal));
            UserProfile resultatScan;
            try
            {
                resultatScan = conteneur.GetProviders().Writer()
                .OpenRecord(calcul, SyncHelpers.RequireCurrentPeriod(conteneur), SyncHelpers.RequireCurrentPlan(conteneur), conteneur.IsReady());
            }
            finally
            {
                conteneur.SetReady(false);
            }

            // The token is created not stopped. A later status poll or close confirmation marks
            // it stopped.
            conteneur.Token = new SessionToken(reference, false);

            // After a successful start, pending submissions are cleared and the page number is
            // reset to null.
            conteneur.GetSubmissions().Clear();
            conteneur.GetCriteria().SetPageNumber(null);
            DataBag resultat = new DataBag();
            // The profile's accessors fill the reply: name, age, email, phone and address, under
            // the keys shown.
            resultat["eleveReference"] = resultatScan.GetName();
            resultat["journalExterne"] = resultatScan.GetAge();
            resultat["indexLocal"] = resultatScan.GetEmail();
            resultat["filename"] = resultatScan.GetPhone();
            resultat["csv"] = resultatScan.GetAddress();
            return resultat;
        }

        /// <summary>
        /// Throws scan_absent when no token is held and scan_expire when the token belongs to
        /// another reference.
        /// </summary>
        private static SessionToken RequireToken(ParticipantSession conteneur, string reference)
        {
            SessionToken jeton = conteneur.Token;
            if (jeton == null)
            {
                throw SyncHelpers.CreateException("scan_absent", Labels.ConfirmText(), 200, null);
            }
            if (!string.Equals(jeton.GetToken(), reference, StringComparison.Ordinal))
            {
                throw SyncHelpers.CreateException("scan_expire", Labels.Summary(), 200, null);
            }
            return jeton;
        }

        public static object FetchStatus(DataBag charge, ParticipantSession conteneur)
        {
            string reference = SyncHelpers.GetRequiredString(charge, "eleveReference");
            SessionToken jeton = RequireToken(conteneur, reference);
            // Polls the writer with the session's page size.
            PauseSnapshot etat = conteneur.GetProviders().Writer()
                .GetItem(reference, conteneur.GetPageSize());

            // A finished run ends the session. It clears the token, the active count and the file
            // records, and drops the connected flag. Otherwise a paused run marks the token
            // stopped.
            if (etat.IsFinished())
            {
                conteneur.Token = null;
                conteneur.GetCriteria().SetPageNumber(null);
                conteneur.GetFileRecords().Clear();
                if (conteneur.IsConnected())
                {
                    conteneur.SetConnected(false);
                }
            }
            else if (etat.IsPaused())
            {
                jeton.SetStopped(true);
            }

            // The state object is returned as it is in every branch.
            return etat;
        }

        public static object ConfirmClose(DataBag charge, ParticipantSession conteneur)
        {
            string reference = SyncHelpers.GetRequiredString(charge, "eleveReference");
            SessionToken jeton = RequireToken(conteneur, reference);
            conteneur.GetProviders().Writer()
                .Delete(reference);
            // The token is marked stopped only after the provider's Delete returns without
            // throwing.
            jeton.SetStopped(true);
            return new DataBag
            {
                ["valide"] = true
            };
        }

        public static object OpenSession(DataBag charge, ParticipantSession conteneur)
        {
            string reference = SyncHelpers.GetRequiredString(charge, "eleveReference");
            // Refused while a run is in progress, before the token is examined.
            SyncHelpers.CheckNotRunning(conteneur);
            SessionToken jeton = conteneur.Token;
            // A token for another reference blocks the open with a 409. The same reference may be
            // opened again, and this replaces the token with a fresh one that is not stopped.
            if (jeton != null && !string.Equals(jeton.GetToken(), reference, StringComparison.Ordinal))
            {
                throw SyncHelpers.CreateException("scan_concurrent", Labels.Title(), 409, null);
            }
            // Query runs before the token is replaced, so a failing query leaves the old token in
            // place.
            IntPairSection ouverture = conteneur.GetProviders().Writer()
                .Query(reference, conteneur.IsReady());
            conteneur.Token = new SessionToken(reference, false);
            var resultat = new DataBag();
            resultat["inscriptionIgnoree"] = ouverture.First();
            resultat["retireCandidatsSp"] = ouverture.Second();
            return resultat;
        }

        public static object DiscardSession(DataBag charge, ParticipantSession conteneur)
        {
            string reference = SyncHelpers.GetRequiredString(charge, "eleveReference");
            // With no token held, the provider's Flush runs before the discard.
            if (conteneur.Token == null)
            {
                conteneur.GetProviders().Writer().Flush();
            }

            // Fetch runs whether or not a token is held; the token is cleared only when it matches
            // this reference.
            FlagCountSection bilan = conteneur.GetProviders().Writer().Fetch(reference);
            if (conteneur.Token != null
                && string.Equals(conteneur.Token.GetToken(), reference, StringComparison.Ordinal))
            {
                conteneur.Token = null;
            }

            // The page number is reset on every call that gets this far.
            conteneur.GetCriteria().SetPageNumber(null);

            var resultat = new DataBag();
            // The flag is returned under scansRestants and the count under filename.
            resultat["scansRestants"] = bilan.Flag();
            resultat["filename"] = bilan.Count();
            return resultat;
        }

        public static object ListSessions(DataBag charge, ParticipantSession conteneur)
        {
            string reference = SyncHelpers.GetRequiredString(charge, "eleveReference");
            // Returns the writer's result for the reference as it is, with no token check.
            return conteneur.GetProviders().Writer().Load(reference);
        }
    }
}
