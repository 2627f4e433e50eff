using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Access;
using Annotations;
using App.Commands;
using ComptesAD.Interface.Termes;
using Core;
using Directory;
using Models;
using Reporting2;
using Xunit;
using M = Resources.Messages;
using static ComptesAD.Tests.EcoleSimulee;

namespace ComptesAD.Tests
{
    /// <summary>
    /// The requests the import, manual entry, directory source, secret, logs, settings and fiche
    /// screens send, through the request server of the engine started in the all-users mode on
    /// the simulated school (as EngineTests starts it), with its settings and key. The bodies are
    /// the screens' own (ModeleFichier, ModeleColonnes, ModeleAjout, ModeleSource, ModeleSecret,
    /// ModeleJournaux, ModeleAccueil, SectionIdentifiants, PrintHelper).
    /// </summary>
    public sealed class RouteTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "routes-" + Guid.NewGuid().ToString("N"));
        private readonly CancellationTokenSource annulation = new CancellationTokenSource();
        private readonly Moteur moteur;
        private readonly RequestServer serveur;
        private readonly AppPaths chemins;

        public RouteTests()
        {
            System.IO.Directory.CreateDirectory(Path.Combine(root, "outil"));
            File.WriteAllText(Path.Combine(root, "annuaire.json"), EtatAvecEleve());
            chemins = Chemins(root, Json.Serialize(Reglages(), false));
            using (SigningKey cle = SigningKey.FromRandom(new SecureRandom()))
                cle.WriteTo(new FileStore(), chemins.CacheDirectory, new SystemClock());

            moteur = new Moteur(Ligne(root, Path.Combine(root, "annuaire.json")), file => Contexte(root, file), annulation.Token);
            serveur = moteur.Serveur;
            Assert.True(moteur.Demarre());
        }

        public void Dispose()
        {
            serveur.SendRequest(M.RequeteQuitter(), new DataBag()).Wait();
            annulation.Cancel();
            SetupRunner.Shutdown();
            try { System.IO.Directory.Delete(root, true); } catch (IOException) { }
        }

        private async Task<DataBag> Envoyer(string route, DataBag corps)
        {
            ServiceResponse reponse = await serveur.SendRequest(route, corps);
            Assert.True(reponse.IsSuccess, reponse.ErrorCode + " " + reponse.ErrorMessage);
            return reponse.Payload;
        }

        private static DataBag Fichier(string nom, byte[] contenu) =>
            Bag(M.eh(), M.Wk(), M.IW(), nom, M.ff(), (long)contenu.Length, M.aTX(), Convert.ToBase64String(contenu));

        [Fact]
        public async Task AFileIsUploadedReanalysedWithTheColumnMappingAndPreviewed()
        {
            // A workbook sent raw is refused with the code on which the file screen reads it itself.
            ServiceResponse classeur = await serveur.SendRequest(M.Kr(), Fichier("eleves.xls", new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 0 }));
            Assert.Equal(M.wN(), classeur.ErrorCode);

            // A CSV whose headers the program does not know: read, analysed, no column guessed.
            DataBag analyse = await Envoyer(M.Kr(), Fichier("eleves.csv", Encodings.Utf8.GetBytes("NOM;PRENOM;DIV\nMartin;Leo;5B\nPetit;Ines;5A\n")));
            string id = analyse.GetString("ichesParseurExcel");
            Assert.NotNull(id);
            Assert.Equal(new[] { "NOM", "PRENOM", "DIV" }, analyse.GetStrings("entetes"));
            Assert.Empty(analyse.GetBag("correspondancesDevinees").Keys());

            // The column screen's mapping, to be kept: the rows are now pupils, and the mapping is
            // memorised in the saved settings.
            DataBag correspondances = Bag("attNomFamille", 0, "attPrenom", 1, "attDateNaissance", 2, "attSexe", null);
            analyse = await Envoyer("reanalyser", Bag("ichesParseurExcel", id, "clasePorteUneDate", null, "clasesResolusLocalement", false,
                "arbreProjeteIdx", 1, "correspondancesDevinees", correspondances, "mettreAJour", true));
            Assert.Equal(2, analyse.GetList("trinôme").Count);
            Assert.Equal("MARTIN", ((DataBag)analyse.GetList("trinôme")[0]).GetString(M.dX()));
            Assert.Equal(0, analyse.GetBag("correspondancesDevinees").GetBag("attNomFamille").GetInt("idx", -1));
            Assert.Single(RootSettings.FromBag(Json.ParseObject(File.ReadAllText(chemins.LogFile))).Extras.Keys());

            // The preview of that file, with the column screen's scope.
            DataBag vue = await Envoyer("apercu", Bag("ichesParseurExcel", id, "perimetre", ModeleColonnesPremierPerimetre));
            Assert.Single(moteur.Session.GetFileRecords());
            Assert.NotEmpty(vue.GetList(M.Ex()));
            // An id the session does not hold: the code on which the column screen offers another file.
            Assert.Equal("fichier_introuvable", (await serveur.SendRequest("apercu", Bag("ichesParseurExcel", "autre", "perimetre", ModeleColonnesPremierPerimetre))).ErrorCode);
        }

        private static string ModeleColonnesPremierPerimetre => ComptesAD.Interface.Ecrans.ModeleColonnes.PerimeterChoices[0].Item1;

        [Fact]
        public async Task ATypedListIsCheckedThenPreviewed()
        {
            DataBag liste = Bag(M.eMethode, M.sMethodeAjouter, M.eComptesAD, new List<object>
            {
                Bag(M.sEleveNom, "Leroy", M.sElevePrenom, "Jade", M.sEleveClasse, "4C", M.sEleveIne, "", M.sEleveNaissance, "2012-03-04")
            });
            DataBag analyse = await Envoyer(M.ContrôleAjout, liste);
            Assert.Equal("4C", ((DataBag)Assert.Single(analyse.GetList(M.jQ()))).GetString(M.dY()));

            await Envoyer(M.ApercuAjout, Bag(M.rName, analyse[M.rName], M.eFichierOu, M.TexteAjout));
            Assert.Single(moteur.Session.GetFileRecords());
        }

        [Fact]
        public async Task TheDirectoryIsReadAsASource()
        {
            DataBag analyse = await Envoyer(M.kE(), Bag(M.ft(), Hote, M.Kg(), Eleves, M.En(), "", M.KI(), "", M.KJ(), false, M.Ki(), M.mP(), M.Kj(), false));
            // One table: the exported attributes, then the pupil; no column of it is known yet.
            Assert.NotNull(analyse[M.rName]);
            Assert.Equal(Reporting.DirectoryExporter.ExportAttributes, analyse.GetStrings("entetes"));
            Assert.Single(analyse.GetList(M.jQ()));
        }

        [Fact]
        public async Task TheSecretIsReplacedOnlyWithItsPhrase()
        {
            string avant = moteur.Session.Keystore.ComputeDefaultFingerprint();
            ServiceResponse refus = await serveur.SendRequest(M.KP(), Bag(M.ef(), "autre chose"));
            Assert.Equal((false, avant), (refus.IsSuccess, moteur.Session.Keystore.ComputeDefaultFingerprint()));

            await Envoyer(M.KP(), Bag(M.ef(), ExtraStrings.ExtraText11()));
            Assert.NotEqual(avant, moteur.Session.Keystore.ComputeDefaultFingerprint());
            Assert.Equal(moteur.Session.Keystore.ComputeDefaultFingerprint(), SigningKey.FromStore(new FileStore(), chemins.CacheDirectory).ComputeDefaultFingerprint());
        }

        [Fact]
        public async Task TheJournalsAreListedShownAndPurged()
        {
            // The folder is given back; while it does not exist, it is not opened.
            DataBag dossier = await Envoyer(M.Kz(), new DataBag());
            Assert.Equal((chemins.ConfigDirectory, false), (dossier.GetString(M.Gx()), dossier.GetBool(M.KA(), true)));

            // A run's journal of 2020, named as SessionManager names it.
            System.IO.Directory.CreateDirectory(chemins.ConfigDirectory);
            string nom = "2020-01-15T101500" + M.QF() + M.hL() + "20200115101500" + M.hM() + "0A1B2C" + M.IX();
            File.WriteAllText(Path.Combine(chemins.ConfigDirectory, nom), "x");

            DataBag liste = await Envoyer(M.KZ(), new DataBag());
            DataBag journal = (DataBag)Assert.Single(liste.GetList(M.jZ()));
            Assert.Equal((chemins.ConfigDirectory, nom, "2020-01-15", 1), (liste.GetString(M.jz()), journal.GetString(M.FileKey()), journal.GetString(M.DateKey()), journal.GetInt(M.SizeKey(), -1)));
            // The end screen asks for it too.
            Assert.Equal(chemins.ConfigDirectory, (await Envoyer(M.RequeteJournal(), new DataBag())).GetString(M.CleCheminJournal()));

            // The home screen's purge of the journals older than twelve months, then the logs screen's.
            Assert.Equal(1, (await Envoyer(M.RequetePurgerJournaux(), Bag(M.CleMois(), 12))).GetInt(M.CleSupprimes(), -1));
            Assert.False(File.Exists(Path.Combine(chemins.ConfigDirectory, nom)));
            Assert.Equal(0, (await Envoyer(M.kA(), Bag(M.Ka(), 12))).GetInt(M.jI(), -1));
        }

        [Fact]
        public async Task TheSettingsShowLiveLoginExamples()
        {
            DataBag modele = Bag(M.Li(), "{" + M.GivenNameToken() + "}{" + M.FamilyNameToken() + "}{" + M.CounterToken() + "}");
            DataBag exemples = await Envoyer(M.requete_modele(), Bag(M.cle_identifiant(), modele, M.cle_comptes(), null, M.cle_groupes(), null, M.cle_manuel(), null));
            Assert.True(exemples.GetBool(M.cle_forcer(), false));
            Assert.NotEmpty(exemples.GetList(M.cle_identifiants_exemples()));
            // The groups carry the class they are for and their account name, which the section lists.
            Assert.Contains(exemples.GetList(M.cle_groupes()), groupe => ((DataBag)groupe).GetString(M.cle_cle()) != null && ((DataBag)groupe).GetString(M.cle_dn()) != null);

            modele[M.Li()] = "{inconnu}";
            exemples = await Envoyer(M.requete_modele(), Bag(M.cle_identifiant(), modele));
            Assert.NotEmpty(exemples.GetStrings(M.cle_erreurs()));
        }

        [Fact]
        public async Task ThePrintedNoticeIsTaken()
        {
            await Envoyer(cle.ImpressionEffectuee, Bag(cle.Titre, "lot"));
            Assert.False((await serveur.SendRequest(cle.ImpressionEffectuee, new DataBag())).IsSuccess);
        }
    }
}
