using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Access;
using ActiveDirectorySync;
using Annotations;
using App.Columns;
using App.Commands;
using ComptesAD.Interface.Dto;
using ComptesAD.Interface.Ecrans;
using ComptesAD.Interface.Formulaires;
using ComptesAD.Interface.Import;
using Core;
using Directory;
using Reporting;
using Models;
using Reporting2;
using Xunit;
using M = Resources.Messages;
using AppContext = Annotations.AppContext;

namespace ComptesAD.Tests
{
    /// <summary>
    /// One test per screen job: the window model driven as FenetrePrincipale drives it (commands,
    /// property changes), over the real engine started as Program.Main wires it, in the all-users
    /// mode on the simulated directory; the test answers the dialogs (host, scheduler, unlock).
    /// </summary>
    public sealed class ScreenJobTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "ecrans-" + Guid.NewGuid().ToString("N"));
        private readonly CancellationTokenSource annulation = new CancellationTokenSource();
        private readonly Moteur moteur;
        private readonly RequestServer serveur;
        private readonly EcransTests.FakeHost hote = new EcransTests.FakeHost();
        private readonly EcransTests.FakeScheduler planificateur = new EcransTests.FakeScheduler();
        private readonly ModeleFenetre fenetre;
        private readonly RunTests.Horloge horloge = new RunTests.Horloge(DateTimeOffset.Now);

        public ScreenJobTests()
        {
            System.IO.Directory.CreateDirectory(Path.Combine(root, "outil"));
            // The directory holds the departures' container the settings below name.
            DataBag annuaire = Json.ParseObject(EcoleSimulee.EtatAvecEleve());
            ((System.Collections.Generic.List<object>)annuaire[M.na()]).Add(EcoleSimulee.Bag(M.EO(), Guid.NewGuid().ToString(), M.dY(), M.MH(), M.Im(), EcoleSimulee.Dn("Anciens")));
            File.WriteAllText(Path.Combine(root, "annuaire.json"), Json.Serialize(annuaire, false));
            // The school's settings, as the settings check accepts them: no school code (its
            // pattern is a hidden string) and the departures' container beside the pupils'.
            DataBag reglages = Json.ParseObject(Json.Serialize(EcoleSimulee.Reglages(), false));
            reglages.GetBag(M.eu())[M.Ge()] = "";
            reglages.GetBag(M.ev())[M.ir()] = EcoleSimulee.Dn("Anciens");
            EcoleSimulee.Chemins(root, Json.Serialize(reglages, false));
            moteur = new Moteur(EcoleSimulee.Ligne(root, Path.Combine(root, "annuaire.json")), file => EcoleSimulee.Contexte(root, file), annulation.Token, horloge: horloge);
            serveur = moteur.Serveur;
            Assert.True(moteur.Demarre());
            fenetre = new ModeleFenetre(serveur, hote, planificateur, new EcransTests.FakeUnlock(UnlockOutcome.Success), 1);
        }

        public void Dispose()
        {
            annulation.Cancel();
            moteur.Fil.Join(TimeSpan.FromSeconds(60));
            try { System.IO.Directory.Delete(root, true); } catch (IOException) { }
        }

        private T Ecran<T>() where T : ModeleEcran => Assert.IsType<T>(fenetre.Navigation.EcranCourant);

        /// <summary>An action button's command, as the view runs it.</summary>
        private static Task Executer(ActionMessage action) => ((AsyncCommands.AsyncRelayCommand)action.Commande).ExecuteAsync();

        private static Task Lien(ModeleAccueil accueil, string id) => Executer(accueil.Liens.Single(lien => lien.IdAutomatisation == id));

        /// <summary>The startup screen, then home once the engine answers.</summary>
        private async Task<ModeleAccueil> Accueil()
        {
            await fenetre.ShowStartup();
            Assert.IsType<ModeleDemarrage>(fenetre.EcranAffiche);
            await fenetre.InitializeAsync();
            return Ecran<ModeleAccueil>();
        }

        /// <summary>
        /// Home after a first save of the school's settings on the settings screen: the engine then
        /// makes the session's key (ImportItems), without which it refuses to read pupils.
        /// </summary>
        private async Task<ModeleAccueil> AccueilAvecCle()
        {
            await Lien(await Accueil(), "rechercherErreurs");
            await Ecran<ModeleReglages>().Enregistrer.ExecuteAsync();
            await Ecran<ModeleReglages>().RetourAccueil.ExecuteAsync();
            return Ecran<ModeleAccueil>();
        }

        [Fact]
        public async Task StartupThenHomeWithItsBannersAndLinks()
        {
            ModeleAccueil accueil = await Accueil();

            Assert.True(accueil.Charge);
            // The all-users mode is the sandbox: the trial decoration; the settings are present,
            // so the file import is the main action and every link is offered.
            Assert.Equal(GenreMode.Essai, fenetre.Mode);
            Assert.True(fenetre.Etat.Serveur.IsVerified);
            Assert.Equal(M.IdActionPrincipale(), accueil.ActionPrincipale.IdAutomatisation);
            Assert.Equal(new[] { "appliquerAnnulation", "annulerModification", "rechercherErreurs", "afficherUtilitaires", "modifierConfiguration", "afficherAPropos", "ouvrirContributions", "repasserDepartFinal" },
                accueil.Liens.Select(lien => lien.IdAutomatisation));
            // The engine's warning on the simulated directory's contact becomes a banner.
            MessageEcran bandeau = Assert.Single(accueil.Bandeaux);
            Assert.Equal(Localizer.Translate(M._l16176_a232efe367f1fcff2_aB), bandeau.Texte);
            Assert.NotNull(accueil.LigneEtat);

            await Executer(accueil.ActionPrincipale);
            Ecran<ModeleFichier>();
        }

        [Fact]
        public async Task SettingsSaveRefusedThenValidThenExportAndImport()
        {
            await Lien(await Accueil(), "rechercherErreurs");
            ModeleReglages reglages = Ecran<ModeleReglages>();
            Assert.True(reglages.Charge);
            Assert.True(reglages.Onglets);
            Assert.Equal(4, reglages.Sections.Count);
            ChampTexte nom = Assert.IsType<ChampTexte>(reglages.Sections[0].TrouverChamp(M.kS()));
            Assert.Equal("Collège", nom.Valeur);
            // The compound names' choices show their texts, as the section's other choices do.
            GroupeChoix prenomCompose = Assert.IsType<GroupeChoix>(reglages.Sections[1].TrouverChamp(M.cle_identifiants_prenom_compose()));
            Assert.Equal(Localizer.Translate(M.choix_prenom_compose_conserver()), prenomCompose.FindOption(M.cle_conserver()).Libelle);

            // The engine refuses the school without a name: the field is listed to be corrected.
            nom.Valeur = "";
            await reglages.Enregistrer.ExecuteAsync();
            Assert.Equal(NiveauMessageEcran.Erreur, reglages.MessageZone.Niveau);
            Assert.Equal(M.kS(), Assert.Single(reglages.Erreurs).IdAutomatisation.Substring(ConstantesProvisoires.PrefixeIdErreur.Length));
            Assert.NotNull(nom.Erreur);

            // A valid save: the checks come back; the engine made the session's secret, so the
            // screen offers to export the settings with it, and the host saves the file.
            hote.Dossier = root;
            nom.Valeur = "Collège Jean Moulin";
            await reglages.Enregistrer.ExecuteAsync();
            Assert.Equal(NiveauMessageEcran.Succes, reglages.MessageZone.Niveau);
            Assert.Empty(reglages.Erreurs);
            Assert.Equal("Collège Jean Moulin", fenetre.Etat.Configuration.GetBag(M.eu()).GetString(M.dX()));
            string sauvegarde = hote.Enregistre;
            Assert.True(File.Exists(sauvegarde));

            // Export, then import of the exported file: the settings screen opens on the import.
            File.Delete(sauvegarde);
            await reglages.Exporter.ExecuteAsync();
            Assert.Equal(NiveauMessageEcran.Succes, reglages.MessageZone.Niveau);
            Assert.True(File.Exists(hote.Enregistre));
            hote.Ouvrir = hote.Enregistre;
            await reglages.Importer.ExecuteAsync();
            ModeleReglages importe = Ecran<ModeleReglages>();
            Assert.NotSame(reglages, importe);
            Assert.True(importe.Charge);
            Assert.Equal("Collège Jean Moulin", Assert.IsType<ChampTexte>(importe.Sections[0].TrouverChamp(M.kS())).Valeur);
            Assert.NotEmpty(importe.Intro);
        }

        [Fact]
        public async Task SettingsTreeCreatesAUnitUnderTheDomainsRoot()
        {
            await Lien(await Accueil(), "rechercherErreurs");
            var emplacements = Assert.IsType<Interface.Reglages.SectionEmplacements>(Ecran<ModeleReglages>().Sections[0]);
            var racine = emplacements.Arbre.Racine;
            Assert.Contains(racine.Enfants, noeud => noeud.Dn == EcoleSimulee.Eleves);

            // The root selected, a unit created for the first role: directly under the domain.
            racine.Selectionne = true;
            var role = emplacements.Roles[0];
            role.NomNouveau = "Top 2027";
            await role.Creer.ExecuteAsync();
            Assert.Equal(NiveauMessageEcran.Succes, role.MessageLocal.Niveau);
            Assert.Equal(EcoleSimulee.Dn("Top 2027"), role.Champ.Valeur, ignoreCase: true);
            Assert.Contains(racine.Enfants, noeud => noeud.Dn == EcoleSimulee.Eleves);
        }

        [Fact]
        public async Task FichesListThenDeleteAll()
        {
            await Lien(await Accueil(), "afficherUtilitaires");
            ModeleFiches fiches = Ecran<ModeleFiches>();
            Assert.True(fiches.Charge);
            Assert.Null(fiches.ErreurListe);
            Assert.True(fiches.AucunLot);

            await fiches.ToutSupprimer.ExecuteAsync();
            Assert.Equal(NiveauMessageEcran.Succes, fiches.MessageZone.Niveau);
            Assert.True(fiches.AucunLot);
        }

        [Fact]
        public async Task LicenceStatusInTheSandbox()
        {
            await Lien(await Accueil(), "afficherAPropos");
            ModeleLicence licence = Ecran<ModeleLicence>();
            Assert.True(licence.Charge);
            // The all-users mode has no licence to activate: only the status is shown.
            Assert.True(licence.EnEssai);
            Assert.False(licence.ChoisirFichier.CanExecute(null));
            Assert.False(licence.MettreAJour.CanExecute(null));
            Assert.Equal(EcoleSimulee.Suffixe, licence.Domaine);
            await licence.RetourAccueil.ExecuteAsync();
            Ecran<ModeleAccueil>();
        }

        [Fact]
        public async Task QuitStopsTheEngine()
        {
            await Accueil();

            await fenetre.Quitter.ExecuteAsync();

            Assert.True(fenetre.Arrete);
            Assert.Equal(1, hote.Quits);
            Assert.True(moteur.Fil.Join(TimeSpan.FromSeconds(60)));
            Assert.False(serveur.IsRunning);
        }

        /// <summary>Waits until the condition holds (the run screen polls on its own).</summary>
        private static void Attendre(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(60)));

        /// <summary>From home, a CSV of pupils dropped on the file screen, its columns chosen (the
        /// class is the column screen's third main field), then the preview.</summary>
        private async Task<ModeleApercu> Apercu(string eleves)
        {
            if (fenetre.Navigation.EcranCourant is ModeleAccueil accueil)
                await Executer(accueil.ActionPrincipale);
            string fichier = Path.Combine(root, "eleves.csv");
            File.WriteAllText(fichier, "Nom;Prenom;Classe\r\n" + eleves);
            // The file dropped on the screen, as DepotFichier hands it over.
            await Ecran<ModeleFichier>().OnPropertyChanged(fichier);
            ModeleColonnes colonnes = Ecran<ModeleColonnes>();
            await colonnes.DefinirColonne("attNomFamille", 0);
            await colonnes.DefinirColonne("attPrenom", 1);
            await colonnes.DefinirColonne("attDateNaissance", 2);
            await colonnes.Voir.ExecuteAsync();
            return Ecran<ModeleApercu>();
        }

        /// <summary>A decision on a line: the preview is computed again with it.</summary>
        private static void Cocher(ModeleApercu apercu, LigneApercu ligne, bool coche)
        {
            ligne.Coche = coche;
            Attendre(() => !apercu.Recalcul);
            Assert.Null(apercu.MessageZone);
        }

        /// <summary>The confirmation (the preview's warnings acknowledged, the departures' phrase
        /// typed when there are some), the run polled to its end, then the end screen.</summary>
        private async Task<ModeleFin> Appliquer(ModeleApercu apercu, bool departs)
        {
            await apercu.Continuer.ExecuteAsync();
            ModeleConfirmation confirmation = Ecran<ModeleConfirmation>();
            Assert.NotEmpty(confirmation.Phrases);
            Assert.Equal(departs, confirmation.SaisieDeparts != null);
            if (departs)
                confirmation.SaisieDeparts.Valeur = confirmation.SaisieDeparts.Attendue;
            Assert.False(confirmation.Appliquer.CanExecute(null));
            confirmation.CaseLu.Coche = true;
            Assert.True(confirmation.Appliquer.CanExecute(null), confirmation.Indication);
            await confirmation.Appliquer.ExecuteAsync();
            Assert.IsType<ModeleApplication>(fenetre.Navigation.EcranCourant);
            Attendre(() => fenetre.Navigation.EcranCourant is ModeleFin fin && fin.Charge);
            ModeleFin fin = Ecran<ModeleFin>();
            Assert.Null(fin.ErreurRapport);
            Assert.NotEqual(Localizer.Translate(M.ResumeVide()), fin.Resume);
            return fin;
        }

        [Fact]
        public async Task FileImportColumnsPreviewConfirmationRunEnd()
        {
            await AccueilAvecCle();
            ModeleApercu apercu = await Apercu("Rubin;Leo;6B\r\nLubin;Noel;6B\r\n");
            // Two accounts to create, on the creations' card; one left out, then taken back.
            Assert.Equal(CleImport.Creation, apercu.CarteActive);
            Assert.Equal(2, apercu.LignesAffichees.Count);
            Cocher(apercu, apercu.LignesAffichees[0], false);
            Assert.True(apercu.LignesAffichees[0].Decochee);
            Cocher(apercu, apercu.LignesAffichees[0], true);
            ModeleFin fin = await Appliquer(apercu, false);
            Assert.True(fin.AFiches);
            await fin.RetourAccueil.ExecuteAsync();

            // Noel has left. The scope widened to the file's classes puts his account in reach; his
            // departure is switched on, and the confirmation asks for its phrase.
            apercu = await Apercu("Rubin;Leo;6B\r\n");
            apercu.Perimetre.Valeur = ModeleColonnes.PerimeterChoices[1].Item1;
            Attendre(() => !apercu.Recalcul);
            apercu.ChoisirCategorie(CleImport.Depart);
            LigneApercu noel = Assert.Single(apercu.LignesAffichees);
            Assert.False(noel.Coche);
            Cocher(apercu, noel, true);
            await (await Appliquer(apercu, true)).RetourAccueil.ExecuteAsync();
            Ecran<ModeleAccueil>();
        }

        [Fact]
        public async Task PreviewExportSavesThePlansCsv()
        {
            await AccueilAvecCle();
            ModeleApercu apercu = await Apercu("Martin;Anne;6A\r\nLefebvre;Ines;2A\r\nMoreau;Hugo;2A\r\n");
            hote.Dossier = root;

            await apercu.Exporter.ExecuteAsync();

            // The file the engine names, holding its header and one line per planned account.
            Assert.Equal(NiveauMessageEcran.Succes, apercu.MessageZone.Niveau);
            Assert.EndsWith(".csv", hote.Enregistre);
            Assert.Equal(4, File.ReadAllLines(hote.Enregistre).Length);
        }

        [Fact]
        public async Task ColumnsScreenShowsTheEnginesCounts()
        {
            string Nombre(int n, string un, string plusieurs) => CodeFormatter.FormatNumberWithUnits(n, Localizer.Translate(un), Localizer.Translate(plusieurs));
            await Executer((await AccueilAvecCle()).ActionPrincipale);
            string fichier = Path.Combine(root, "eleves.csv");
            File.WriteAllText(fichier, "Nom;Prenom;Classe\r\nMartin;Anne;6A\r\nLefebvre;Ines;2A\r\nMoreau;Hugo;2A\r\n");
            await Ecran<ModeleFichier>().OnPropertyChanged(fichier);
            ModeleColonnes colonnes = Ecran<ModeleColonnes>();

            // Its columns not yet mapped, the engine rejects the three lines: no creations, the error.
            Assert.Equal(Nombre(0, "Creation", "Creations") + " · " + Nombre(0, "MiseAJour", "MisesAJour") + " · " + Nombre(3, "IdentifiantReussi", "IdentifiantsReussis"), colonnes.LigneStats);
            Assert.Equal(NiveauMessageEcran.Erreur, colonnes.Avertissements[0].Niveau);

            // Mapped: three creations in two classes and no error; the preview creates the three.
            await colonnes.DefinirColonne("attNomFamille", 0);
            await colonnes.DefinirColonne("attPrenom", 1);
            await colonnes.DefinirColonne("attDateNaissance", 2);
            Assert.Equal(Nombre(3, "Creation", "Creations") + " · " + Nombre(2, "MiseAJour", "MisesAJour"), colonnes.LigneStats);
            Assert.DoesNotContain(colonnes.Avertissements, avertissement => avertissement.Niveau == NiveauMessageEcran.Erreur);
            await colonnes.Voir.ExecuteAsync();
            ModeleApercu apercu = Ecran<ModeleApercu>();
            Assert.Equal((CleImport.Creation, 3), (apercu.CarteActive, apercu.LignesAffichees.Count));
            Assert.Equal(new[] { "2A", "6A" }, fenetre.Etat.ClassesConnues);
        }

        [Fact]
        public async Task ColumnsScreenSheetChoiceShowsThatSheetsHeaders()
        {
            await Executer((await AccueilAvecCle()).ActionPrincipale);
            string fichier = Path.Combine(root, "eleves.xlsx");
            File.WriteAllBytes(fichier, ImportTests.Xlsx(
                ("Inscrits", new[] { new[] { "Nom", "Prenom", "Classe" }, new[] { "Martin", "Anne", "6A" } }),
                ("Nouveaux", new[] { new[] { "Eleve", "Usuel", "Division" }, new[] { "Durand", "Paul", "6B" } })));
            await Ecran<ModeleFichier>().OnPropertyChanged(fichier);
            ModeleColonnes colonnes = Ecran<ModeleColonnes>();
            // A workbook is not Siecle: full mode, with the sheet choice on the first sheet.
            Assert.True(colonnes.EstComplet);
            Assert.Equal("Inscrits", colonnes.ChoixFeuille.Valeur);
            CaseACocher premiereLigne = colonnes.PremiereLigne;

            colonnes.ChoixFeuille.Valeur = "Nouveaux";

            // The rebuild replaces the selectors, then this checkbox.
            Attendre(() => colonnes.PremiereLigne != premiereLigne);
            Assert.Equal(new[] { "Eleve", "Usuel", "Division" }, colonnes.ChoixColonnes[0].Options.Skip(1).Take(3).Select(option => option.Libelle.Split(" (")[0]));
        }

        [Fact]
        public async Task ManualEntryToThePreview()
        {
            await Lien(await AccueilAvecCle(), "appliquerAnnulation");
            ModeleAjout ajout = Ecran<ModeleAjout>();
            LigneSaisie ligne = Assert.Single(ajout.Lignes);
            ligne.Nom.Valeur = "Rubin";
            ligne.Prenom.Valeur = "Leo";
            ligne.Classe.Valeur = "6B";

            await ajout.VoirCompte.ExecuteAsync();

            Assert.NotEmpty(Ecran<ModeleApercu>().LignesAffichees);
        }

        [Fact]
        public async Task DirectorySourceToTheColumns()
        {
            await Executer((await AccueilAvecCle()).ActionPrincipale);
            await Ecran<ModeleFichier>().LireAnnuaire.ExecuteAsync();
            ModeleSource source = Ecran<ModeleSource>();
            source.Serveur = EcoleSimulee.Hote;
            source.Base = EcoleSimulee.Eleves;

            await source.Lire.ExecuteAsync();

            // The pupil read from the pupils' container is the columns screen's sample.
            Assert.Single(Ecran<ModeleColonnes>().Echantillon);

            // DirectoryExporter's columns mapped (family name, given name, class), the read's scope
            // as the read set it: the preview creates the pupil.
            ModeleColonnes colonnes = Ecran<ModeleColonnes>();
            await colonnes.DefinirColonne("attNomFamille", 0);
            await colonnes.DefinirColonne("attPrenom", 1);
            await colonnes.DefinirColonne("attDateNaissance", 2);
            await colonnes.Voir.ExecuteAsync();
            ModeleApercu apercu = Ecran<ModeleApercu>();
            Assert.Equal((CleImport.Creation, 1), (apercu.CarteActive, apercu.LignesAffichees.Count));
        }

        [Fact]
        public async Task LogsListCopyOpenAndPurge()
        {
            await Lien(await Accueil(), "modifierConfiguration");
            ModeleJournaux journaux = Ecran<ModeleJournaux>();
            Assert.True(journaux.Charge);
            Assert.Null(journaux.ErreurListe);

            journaux.Copier.Execute(null);
            Assert.Equal(journaux.Dossier, hote.Copie);
            await journaux.OuvrirDossier.ExecuteAsync();
            Assert.Equal(NiveauMessageEcran.Information, journaux.MessageZone.Niveau);
            await journaux.Purger.ExecuteAsync();
            Assert.Equal(NiveauMessageEcran.Succes, journaux.MessageZone.Niveau);
        }

        [Fact]
        public async Task SecretReplacementByItsPhrase()
        {
            // After a run, another key in the session, as after a reinstall that lost the key file.
            await AccueilAvecCle();
            ModeleFin fin = await Appliquer(await Apercu("Rubin;Leo;6B\r\n"), false);
            SyncHelpers.ApplyRecord(moteur.Session, SigningKey.FromRandom(moteur.Session.GetNotifier()));
            await fin.RetourAccueil.ExecuteAsync();

            // Home offers the repair: import the settings holding the key, or replace the secret.
            MessageEcran bandeau = Ecran<ModeleAccueil>().Bandeaux.Single(b => b.IdAutomatisation == M.IdBandeauReassociation());
            Assert.Equal(new[] { "reparerAccueil", "effacerSessionActuelle" }, bandeau.Actions.Select(action => action.IdAutomatisation));
            await Executer(bandeau.Actions[1]);
            ModeleSecret secret = Ecran<ModeleSecret>();
            Assert.False(secret.Remplacer.CanExecute(null));
            secret.Phrase.Valeur = secret.Phrase.Attendue;

            await secret.Remplacer.ExecuteAsync();

            // The settings are present: the file import follows, and the preview is asked in the "tous" scope.
            Ecran<ModeleFichier>();
            ModeleApercu apercu = await Apercu("Rubin;Leo;6B\r\nDurand;Zoe;5A\r\n");
            Assert.Equal("tous", fenetre.Etat.Perimetre);
            // The engine computes it as the reassociation's plan: the notice, and no other scope offered.
            Assert.Contains(apercu.BandeauxIntro, b => b.Texte == ExtraStrings.ExtraText04());
            Assert.Null(apercu.Perimetre);
            await (await Appliquer(apercu, false)).RetourAccueil.ExecuteAsync();

            // The directory's state account holds the new key: home shows the ready state, and neither the repair nor the reassociation.
            Assert.Equal(M.SelectionScopeAll(), fenetre.Etat.Serveur.Label);
            Assert.False(fenetre.Etat.Reassociation);
            Assert.DoesNotContain(Ecran<ModeleAccueil>().Bandeaux, b => b.IdAutomatisation == M.IdBandeauReassociation());
        }

        [Fact]
        public async Task StalePreviewAtTheConfirmationIsRebuilt()
        {
            await AccueilAvecCle();
            ModeleApercu apercu = await Apercu("Rubin;Leo;6B\r\n");
            await apercu.Continuer.ExecuteAsync();
            ModeleConfirmation confirmation = Ecran<ModeleConfirmation>();
            int revision = fenetre.Etat.Vue.GetInt(M.Es(), 0);
            string perimetre = fenetre.Etat.Vue.GetString(M.EV());
            // The plan computed again after the confirmation opened, as the preview sends it, in another scope: a new revision.
            Assert.True((await fenetre.Contexte.SendRequest(M.KT(), RegleImport.ApplyDecisions(fenetre.Etat.Vue, fenetre.Etat.Decisions, ModeleColonnes.PerimeterChoices[1].Item1))).IsSuccess);
            confirmation.CaseLu.Coche = true;

            await confirmation.Appliquer.ExecuteAsync();

            // Back on the preview, rebuilt on the plan's current revision, which it says, in the preview's scope.
            Assert.Equal(NiveauMessageEcran.Information, Ecran<ModeleApercu>().MessageZone.Niveau);
            Assert.True(fenetre.Etat.Vue.GetInt(M.Es(), 0) > revision + 1);
            Assert.Equal(perimetre, fenetre.Etat.Vue.GetString(M.EV()));
        }

        [Fact]
        public async Task HomeUndoesARunsDepartures()
        {
            // Noel's account made, then his departure, in the scope widened to the file's classes.
            await AccueilAvecCle();
            await (await Appliquer(await Apercu("Rubin;Leo;6B\r\nLubin;Noel;6B\r\n"), false)).RetourAccueil.ExecuteAsync();
            ModeleApercu apercu = await Apercu("Rubin;Leo;6B\r\n");
            apercu.Perimetre.Valeur = ModeleColonnes.PerimeterChoices[1].Item1;
            Attendre(() => !apercu.Recalcul);
            apercu.ChoisirCategorie(CleImport.Depart);
            Cocher(apercu, Assert.Single(apercu.LignesAffichees), true);
            await (await Appliquer(apercu, true)).RetourAccueil.ExecuteAsync();

            // Home's entry for that run: the preview brings Noel back, and its run restores his account.
            await Executer(Assert.Single(Ecran<ModeleAccueil>().ApplicationsAvecDeparts));
            apercu = Ecran<ModeleApercu>();
            Assert.Equal((CleImport.Retour, "Noel LUBIN"), (apercu.CarteActive, Assert.Single(apercu.LignesAffichees).NomEleve));
            await apercu.Continuer.ExecuteAsync();
            await Ecran<ModeleConfirmation>().Appliquer.ExecuteAsync();
            Attendre(() => fenetre.Navigation.EcranCourant is ModeleFin fin && fin.Charge);
            DataBag noel = ((System.Collections.Generic.List<object>)Json.ParseObject(File.ReadAllText(Path.Combine(root, "donnees", M.NOM_FICHIER_ETAT)))[M.na()]).Cast<DataBag>()
                .Single(compte => compte.GetString(M.Im()) == EcoleSimulee.Rdn(M.asm(), "Noel LUBIN") + M.n() + EcoleSimulee.Rdn(M.asN(), "6B") + M.n() + EcoleSimulee.Eleves);
            Assert.Equal(512, noel.GetBag(M.nD()).GetInt(M.mi(), 0));

            // His class group has him back and still holds Leo.
            DataBag[] etat = ((System.Collections.Generic.List<object>)Json.ParseObject(File.ReadAllText(Path.Combine(root, "donnees", M.NOM_FICHIER_ETAT)))[M.na()]).Cast<DataBag>().ToArray();
            Assert.Contains(etat.Single(compte => compte.GetString(M.Im()) == EcoleSimulee.Rdn(M.asm(), "Leo RUBIN") + M.n() + EcoleSimulee.Rdn(M.asN(), "6B") + M.n() + EcoleSimulee.Eleves).GetString(M.EO()), etat.Single(compte => compte.GetString(M.hs()) == "G-6B").GetStrings(M.nd()));
        }

        [Fact]
        public async Task HomePurgesTheOldFiches()
        {
            // A run's lot of fiches, ten days later: past the seven days home keeps them, home offers to purge it.
            await AccueilAvecCle();
            ModeleFin fin = await Appliquer(await Apercu("Rubin;Leo;6B\r\n"), false);
            horloge.Shift = TimeSpan.FromDays(10);
            await fin.RetourAccueil.ExecuteAsync();

            await Executer(Ecran<ModeleAccueil>().Bandeaux.SelectMany(bandeau => bandeau.Actions ?? new ActionMessage[0]).Single(action => action.IdAutomatisation == M.IdPurgerFiches()));

            // Home again, saying how many lots went; none is left.
            Assert.Equal(CodeFormatter.FormatNumberWithUnits(1, Localizer.Translate(M.CleFicheUne()), Localizer.Translate(M.CleFichesPlusieurs())) + M.SuffixeSupprimes(), Ecran<ModeleAccueil>().MessageZone.Texte);
            Assert.Empty(System.IO.Directory.GetDirectories(Path.Combine(root, "fiches")));
        }
    }
}
