using System;
using System.Collections.Generic;
using System.Linq;
using Access;
using Advisor;
using App.Accounts;
using Core;
using App.Columns;
using App.Commands;
using Models;
using Xunit;
using M = Resources.Messages;
using Dossier = Models.Dossier;
using Catalog = App.Accounts.Catalog;

namespace ComptesAD.Tests
{
    /// <summary>
    /// The plan (src/Advisor), on pupils imported from a typed list. The directory snapshot is
    /// made with the model constructors, filled as Reporting.CatalogBuilder fills them (RunTests
    /// reads it from the simulated directory).
    /// </summary>
    public class AdvisorTests
    {
        private const string Domaine = "DC=ecole,DC=lan";
        private const string Eleves = "OU=Eleves," + Domaine;
        private const string Anciens = "OU=Anciens," + Domaine;
        private const string Ou6A = "OU=6A," + Eleves;
        private static readonly DateTimeOffset Jour = new DateTimeOffset(2025, 9, 15, 10, 0, 0, TimeSpan.Zero);
        private static readonly string Dossiers = @"\\srv\eleves\" + M.lg();
        private static readonly string Modele = "{" + M.GivenNameToken() + "}{" + M.FamilyNameToken() + "}{" + M.CounterToken() + "}";
        private readonly Guid groupe6A = Guid.NewGuid();
        private readonly List<DirectoryAccount> comptes = new List<DirectoryAccount>();

        private static RootSettings Reglages() => new RootSettings(1,
            new LabelPair("Collège", "0750001A"),
            new FlaggedText("dc1", "ecole.lan"),
            new ScopedEntry(Eleves, ContactVisibility.A, M.gl(), Anciens, "OU=Groupes," + Domaine, true),
            new ServiceSetting("G-" + M.gl(), "", false, "N-" + M.Ld()),
            new ItemSettings(Modele, LoginFormat.Default, LoginFormat.Default, 20, new ScopedValue(NamingMode.A, 2), RenamePolicy.Enforce, new string[0]),
            new LabelSettings(M.gl(), true, "", M.FirstPlaceholder() + " " + M.SecondPlaceholder()),
            new WrapperSettings(ActivityState.Required),
            new NameSettings(PasswordStrength.Auto, true, false),
            new ExtendedSettings(Dossiers, "H:", "", "", true, CopyOptions.Full, HomeFolderPolicy.a),
            new LimitSettings(90, false),
            new TimingSettings(10, 50, 25, 60, 5, 30, 20),
            new DataBag(), new string[0], 4, 50);

        private static readonly ProgressReporter Horloge = new Reporting2.ElapsedClock(Jour);

        /// <summary>The pupils as the import gives them (EcoleSimulee.Importer), in their order.</summary>
        private static Document2[] Importer(params (string Nom, string Prenom, string Classe, string Id)[] eleves)
        {
            using (SigningKey cle = SigningKey.FromRandom(new Reporting2.SecureRandom()))
            {
                IReadOnlyList<Document2> lus = EcoleSimulee.Importer(Horloge, cle, eleves);
                return eleves.Select(eleve => lus.Single(lu => lu.GetDescription() == eleve.Prenom)).ToArray();
            }
        }

        /// <summary>
        /// An account as CatalogBuilder reads it: the names and the codes (the pupil's tags) the
        /// program wrote, the class in the title and department, the scope from its container.
        /// </summary>
        private DirectoryAccount Compte(string login, string nom, string prenom, string classe, string parent, AccountIdKind? kind, bool desactive = false,
            CalendarDate? expiration = null, IReadOnlyList<string> codes = null, AccountCategory statut = AccountCategory.Student)
        {
            codes = codes ?? new string[0];
            ScopeKind portee = parent.EndsWith(Eleves) ? ScopeKind.Managed : parent == Anciens ? ScopeKind.Secondary : ScopeKind.Default;
            DirectoryAccount compte = new DirectoryAccount(Guid.NewGuid(), "S-1-5-21-1-2-3-" + (1100 + comptes.Count), 1100 + comptes.Count, "CN=" + login + "," + parent, parent,
                portee, login, prenom + " " + nom, prenom + " " + nom, prenom, nom, prenom + " " + nom, classe, classe, desactive, null, kind, null, false, expiration,
                global::App.Columns.CodeListHelper.MergeCodes(codes, null), codes, new string[0], null, null, classe == "6A" && !desactive ? new[] { groupe6A } : new Guid[0],
                statut, false, null, false, Dossiers.Replace(M.lg(), login), "H:", null, null, null);
            comptes.Add(compte);
            return compte;
        }

        private Dossier Instantane() => new Dossier(Jour, "ecole.lan", comptes,
            new[] { GroupEntry.CreateWithRole(groupe6A, "CN=G-6A,OU=Groupes," + Domaine, "G-6A", "G-6A", false, GroupRole.Prefixed, "6A", new Guid[0]) },
            new GroupEntry[0], null, new[] { Eleves, Ou6A, Anciens, "OU=Groupes," + Domaine }, 0, new HashSet<string>(), new HashSet<string>(),
            new List<KeyValuePair<string, HashSet<string>>>());

        private static DocumentRecord Releve() => new DocumentRecord("R1", 1, InstallMode.AllUsers, "code", "libellé", "empreinte", CalendarDate.FromDateTimeOffset(Jour), 2025,
            false, false, ReferenceList.Empty, null, null, null, null);

        private Submission Calculer(params Document2[] eleves) =>
            Calculer(null, eleves);

        private Submission Calculer(RuleProfile ajustements, params Document2[] eleves)
        {
            Dossier instantane = Instantane();
            Catalog catalogue = RuleHelper.BuildCatalog(eleves, instantane, Reglages(), ValidationState.Valid);
            return Calculator.Compute(eleves, catalogue, instantane, Reglages(), PlanMode.ByClass, ajustements, Releve());
        }

        [Fact]
        public void ComputeGivesTheOrderedStepsOfThePlan()
        {
            Document2[] eleves = Importer(("Dubois", "Bruno", "5B", "102"), ("Aubert", "Chloé", "5B", "103"), ("Leroy", "Denis", "6A", "104"), ("Moreau", "Emma", "6A", "105"));
            Compte("chloe.aubert", "AUBERT", "Chloé", "6A", Ou6A, AccountIdKind.Root, codes: eleves[1].GetTags());
            Compte("denis.leroi", "LEROI", "Denis", "6A", Ou6A, AccountIdKind.Root, codes: eleves[2].GetTags());
            Compte("emma.moreau", "MOREAU", "Emma", "6A", Anciens, AccountIdKind.Dated, true, new CalendarDate(2025, 7, 1), eleves[3].GetTags());
            DirectoryAccount fanny = Compte("fanny.roux", "Roux", "Fanny", "6A", Ou6A, AccountIdKind.Root);
            Compte("gael.blanc", "Blanc", "Gaël", "6A", Eleves, AccountIdKind.Dated, false, new CalendarDate(2025, 1, 1));
            // Disabling an unclaimed account starts switched off by class; the user switches it on.
            Submission plan = Calculer(EcoleSimulee.Ajustements(new[] { M.qp() + fanny.GetAccountId() }, new DataBag()), eleves);

            Assert.Equal(new[] { JobType.Create, JobType.Move, JobType.Rename, JobType.Reactivate, JobType.Disable, JobType.Expire },
                plan.Links().Select(lien => lien.Owner()));
            Assert.Equal(new[]
            {
                (ActionKind.FindOrCreateContainer, 10), (ActionKind.CreateGroup, 12), (ActionKind.RenamePage, 25), (ActionKind.EditPage, 30),
                (ActionKind.EditPage, 30), (ActionKind.SyncObject, 40), (ActionKind.ModifyObject, 45), (ActionKind.SyncMembers, 60),
                (ActionKind.SyncMembers, 60), (ActionKind.SyncAllMembers, 65), (ActionKind.SavePage, 70), (ActionKind.DeletePage, 80),
                (ActionKind.ResolveDirectory, 85)
            }, plan.References().Select(etape => (etape.Domain(), etape.Level())));
            Assert.Equal("brunodubois2025", plan.References().Single(etape => etape.Domain() == ActionKind.SyncObject).End.GetString(M.hs()));
            DataBag comptes = Json.ParseObject(Json.Serialize(plan.Schedule(), false));
            Assert.Equal(new[] { 1, 1, 1, 1, 1 }, new[] { M.MetricCreateKey(), M.MetricMoveKey(), M.MetricExpireKey(), M.MetricContainersToCreateKey(), M.MetricGroupsToCreateKey() }
                .Select(cle => comptes.GetInt(cle, 0)));
        }

        [Fact]
        public void CatalogPairsByIdentifierOrNameAndAsksWhenUnsure()
        {
            Document2[] eleves = Importer(("Dubois", "Anne", "6A", "101"), ("Hubert", "Paul", "6A", ""), ("Rubin", "Léa", "6A", ""), ("Dupont", "Marc", "6A", ""),
                ("Aubry", "Zoé", "6A", "105"), ("Leger", "Inès", "6A", "106"));
            DirectoryAccount anne = Compte("anne.dubois", "Dubois", "Anne", "6A", Ou6A, AccountIdKind.Root, codes: eleves[0].GetTags());
            DirectoryAccount paul = Compte("paul.hubert", "Hubert", "Paul", "6A", Ou6A, AccountIdKind.Root);
            DirectoryAccount lea = Compte("lea.rubin", "Rubin", "Léa", "4C", Eleves, AccountIdKind.Root);
            Compte("marc.dupont", "Dupont", "Marc", "6A", Ou6A, AccountIdKind.Root);
            Compte("marc.dupont2", "Dupont", "Marc", "5B", Eleves, AccountIdKind.Root);
            // Another person's identifier: an account of the same name that is not this pupil's.
            DirectoryAccount zoe = Compte("zoe.aubry", "Aubry", "Zoé", "6A", Ou6A, AccountIdKind.Root, codes: new[] { M.PZ() + "X" });
            DirectoryAccount ines = Compte("ines.leger", "Leger", "Inès", "", "OU=Profs," + Domaine, null, codes: eleves[5].GetTags(), statut: AccountCategory.Staff);

            Catalog catalogue = RuleHelper.BuildCatalog(eleves, Instantane(), Reglages(), ValidationState.Invalid);

            // By identifier; by name in the same class, or in another (unconfirmed); a staff account is a conflict.
            Assert.Equal(new[] { (eleves[0], anne, StartMarker.Matched, EndMarker.Confirmed), (eleves[1], paul, StartMarker.Previous, EndMarker.Confirmed),
                (eleves[2], lea, StartMarker.Previous, EndMarker.Unconfirmed), (eleves[5], ines, StartMarker.Conflict, EndMarker.Confirmed) },
                catalogue.Addresses().Select(paire => (eleves.Single(eleve => eleve.GetCode() == paire.Name()), comptes.Single(compte => compte.GetAccountId() == paire.Identifier()),
                    paire.Format(), paire.Mode())).OrderBy(paire => Array.IndexOf(eleves, paire.Item1)));
            // Two accounts of that name: a question with both, create and skip.
            Answer question = Assert.Single(catalogue.Phones());
            Assert.Equal((eleves[3].GetCode(), DetailKind.Pending), (question.Code(), question.Subject()));
            Assert.Equal(new[] { true, true, false, false }, question.Parties().Select(choix => choix.Name().StartsWith(M.IdPrefix())));
            Assert.Equal(new[] { M.rp(), M.Rg() }, question.Parties().Skip(2).Select(choix => choix.Name()));
            // The account of that name belongs to another person: create, with the account as fallback.
            Assert.Equal(new[] { eleves[4].GetCode() }, catalogue.Emails());
            global::App.Accounts.Reference repli = Assert.Single(catalogue.Notes());
            Assert.Equal((eleves[4].GetCode(), zoe.GetAccountId()), (repli.Label(), repli.Identifier()));

            ComputationResult resultat = RuleHelper.ConvertToResult(catalogue);
            Assert.True(resultat.IsValid());
            Assert.Equal(new[] { M.sC() }, resultat.Messages());
            Assert.Equal(2, resultat.GroupIds()[0].Count);
            Assert.Equal(new[] { 6, 6, 3, 0 }, new[] { M.sZ(), M.TB(), M.sz(), M.TA() }.Select(cle => resultat.Settings().GetInt(cle, -1)));
        }

        private static global::App.Accounts.Dossier Lien(Submission plan, Document2 eleve) => plan.Links().Single(lien => lien.Holder()?.FirstValue == eleve.GetCode());

        [Fact]
        public void RecalculateAppliesTheAnswers()
        {
            Document2[] eleves = Importer(("Dupont", "Marc", "6A", ""), ("Aubry", "Zoé", "6A", "105"));
            Compte("marc.dupont", "Dupont", "Marc", "6A", Ou6A, AccountIdKind.Root);
            Compte("marc.dupont2", "Dupont", "Marc", "5B", Eleves, AccountIdKind.Root);
            Compte("zoe.aubry", "Aubry", "Zoé", "6A", Ou6A, AccountIdKind.Root, codes: new[] { M.PZ() + "X" });
            Submission plan = Calculer(eleves);
            global::App.Accounts.Dossier marc = Lien(plan, eleves[0]);
            Assert.Equal((JobType.Pending, DetailKind.Pending), (marc.Owner(), marc.History().Subject()));
            Assert.Equal(DetailKind.Homonym, Lien(plan, eleves[1]).History().Subject());

            DataBag reponses = new DataBag();
            reponses[marc.Identifier] = marc.History().Parties()[0].Name();
            Submission suite = Calculator.Recalculate(plan, EcoleSimulee.Ajustements(new string[0], reponses), eleves, Instantane(), Reglages(), Releve());

            Assert.Equal(plan.Version() + 1, suite.Version());
            Assert.NotEqual(JobType.Pending, Lien(suite, eleves[0]).Owner());
            Assert.Equal(reponses[marc.Identifier], Lien(suite, eleves[0]).History().Response);
            reponses["inconnu"] = "x";
            ServiceException erreur = Assert.Throws<ServiceException>(() => Calculator.Recalculate(plan, EcoleSimulee.Ajustements(new string[0], reponses), eleves, Instantane(), Reglages(), Releve()));
            Assert.Equal(M.InvalidAdjustmentCode(), erreur.ErrorCode());
        }

        [Fact]
        public void ValidateAsksForTheExpectedPhraseAndForAcknowledgement()
        {
            // Twenty pupils and none of the student accounts found: the wrong file, an error.
            for (int i = 0; i < 3; i++)
            {
                Compte("compte" + i, "Nom" + i, "Prenom" + i, "6A", Ou6A, AccountIdKind.Root);
            }
            Submission plan = Calculer(Importer(Enumerable.Range(0, 20).Select(i => ("Nom", "Prenom" + (char)('a' + i), "6A", "")).ToArray()));
            Assert.Contains(plan.Attachments(), message => message.Code == M.TF() && message.Severity == MessageSeverity.Error);
            Assert.Equal(M.AcknowledgementField(), Assert.Single(ValidationRules.Validate(plan, null, null, false).Items()).GetActual());
            Assert.True(ValidationRules.Validate(plan, null, null, true).Enabled());

            // A share of moves above the threshold asks for a typed phrase.
            DataBag details = new DataBag();
            details[M.IC()] = 12;
            plan = ValidationRules.ApplyMessages(plan, new[] { new ValidationMessage(M.es(), MessageSeverity.Warning, "", details) });
            Assert.NotNull(plan.ExpectedConfirmation);
            Assert.Equal(M.ConfirmationField(), Assert.Single(ValidationRules.Validate(plan, "autre chose", null, false).Items()).GetActual());
            Assert.True(ValidationRules.Validate(plan, plan.ExpectedConfirmation, null, false).Enabled());
        }

        [Fact]
        public void TimetableGivesTheNamingPreview()
        {
            DataBag identifiants = new DataBag();
            identifiants[M.Li()] = Modele;
            DataBag groupes = new DataBag();
            groupes[M.ClassTemplateKey()] = "G-" + M.gl();
            Reporting2.SystemClock horloge = new Reporting2.SystemClock();
            DataBag apercu = TimetableBuilder.BuildTimetable(identifiants, null, groupes, Importer(("Dubois", "Bruno", "5B", "")), "ecole.lan", horloge);

            Assert.True((bool)apercu[M.Uj()]);
            DataBag exemple = (DataBag)((List<object>)apercu[M.UK()]).Last();
            Assert.Equal("brunodubois" + PeriodMath.ToPeriodIndexFromMeta(horloge), exemple[M.dv()]);
            Assert.Equal("G-5B", ((DataBag)Assert.Single((List<object>)apercu[M.eW()]))[M.dX()]);

            identifiants[M.Li()] = "{inconnu}";
            apercu = TimetableBuilder.BuildTimetable(identifiants, null, groupes, null, null, horloge);
            Assert.False((bool)apercu[M.Uj()]);
            Assert.NotEmpty((List<object>)apercu[M.JJ()]);
            Assert.Empty((List<object>)apercu[M.UK()]);
            Assert.Throws<ArgumentNullException>(() => TimetableBuilder.BuildTimetable(null, null, null, null, null, null));
        }
    }
}
