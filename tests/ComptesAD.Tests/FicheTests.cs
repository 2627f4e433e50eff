using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Columns;
using Core;
using Models;
using Reporting2;
using Xunit;
using Messages = Resources.Messages;

namespace ComptesAD.Tests
{
    public class FicheTests : IDisposable
    {
        private static readonly DateTimeOffset Maintenant = new DateTimeOffset(2026, 9, 1, 10, 0, 0, TimeSpan.Zero);

        private static readonly string Lot = NomLot("2026-09-01");

        /// <summary>A run's lot, as SessionManager names it: the stamp (Qf), QF, the run's name.</summary>
        private static string NomLot(string jour) =>
            jour + "T100000" + Messages.QF() + Messages.hL() + "20260901100000" + Messages.hM() + "0A1B2C";

        private readonly string dossier = Path.Combine(Path.GetTempPath(), "fiches-" + Guid.NewGuid().ToString("N"));
        private readonly FileStore fichiers = new FileStore();
        private readonly CharArrayConverter protecteur = new CharArrayConverter();
        private readonly AppPaths chemins;
        private readonly FicheStore store;

        public FicheTests()
        {
            string rapports = Path.Combine(dossier, "rapports");
            System.IO.Directory.CreateDirectory(rapports);
            chemins = new AppPaths(dossier, null, null, rapports, null, null, null, null, null, null, null, null);
            store = new FicheStore(chemins, fichiers, protecteur, new ElapsedClock(Maintenant), false);
        }

        public void Dispose()
        {
            System.IO.Directory.Delete(dossier, true);
        }

        private void Enregistrer(string lot, string classe, string identifiant, string motDePasse)
        {
            store.Save(lot, Applicant.Create(Maintenant, classe, "Nom " + identifiant, null, identifiant, null,
                protecteur.Serialize(motDePasse.ToCharArray()), true, "NOM", identifiant));
        }

        private sealed class Sortie : INotifier
        {
            public readonly List<string> Appels = new List<string>();
            public readonly List<char[]> Codes = new List<char[]>();

            public void Notify(FormatSpec spec, string message, int value) => Appels.Add("Notify " + message + " " + value);
            public void NotifyUser(string message, int value) => Appels.Add("NotifyUser " + message + " " + value);

            public void Broadcast(FicheLabels labels, char[] text)
            {
                Appels.Add("Broadcast " + labels.Label1 + " " + labels.Label4 + " " + new string(text));
                Codes.Add(text);
            }

            public void Flush() => Appels.Add("Flush");
        }

        [Fact]
        public void ARunLotGivesOneSheetPerClassAndACombinedSheet()
        {
            Enregistrer(Lot, "6B", "bob.b", "mdp2");
            Enregistrer(Lot, "6A", "ann.a", "mdp1");
            FicheExporter export = new FicheExporter(store, chemins, fichiers, protecteur, ComptesAD.Moteur.Donnees.DonneesEmbarquees.LoadText());

            IReadOnlyList<string> fiches = export.BuildFichesWithOptions(Lot, null, "Ecole", FormatSpec.Default);

            string lot = Path.Combine(chemins.ReportsDirectory, Lot);
            Assert.Equal(3, fiches.Count);
            Assert.Equal(Path.Combine(lot, Messages.AllClassesFileName()), fiches[2]);
            Assert.All(fiches, f => Assert.True(File.Exists(f)));
            Assert.True(File.Exists(Path.Combine(lot, FicheStore.FileName)));
            string premiere = File.ReadAllText(fiches[0]);
            Assert.Contains("6A", premiere);
            Assert.Contains("ann.a", premiere);
            Assert.Contains("mdp1", premiere);
            Assert.DoesNotContain("mdp2", premiere);
            Assert.Contains("mdp2", File.ReadAllText(fiches[2]));

            IReadOnlyList<string> etiquettes = export.BuildFichesWithOptions(Lot, null, "Ecole",
                new FormatSpec(PrintStyle.Labels, PaperFormat.Sheets[0], PageOrientation.Auto));
            Assert.Equal(3, etiquettes.Count);
            Assert.Contains("mdp1", File.ReadAllText(etiquettes[0]));
        }

        [Fact]
        public void ChosenClassesAloneAreExported()
        {
            Enregistrer(Lot, "6A", "ann.a", "mdp1");
            Enregistrer(Lot, "6B", "bob.b", "mdp2");
            FicheExporter export = new FicheExporter(store, chemins, fichiers, protecteur, ComptesAD.Moteur.Donnees.DonneesEmbarquees.LoadText());

            IReadOnlyList<string> uneClasse = export.BuildFichesWithOptions(Lot, new[] { "6b" }, "Ecole", FormatSpec.Default);

            Assert.Single(uneClasse);
            Assert.Contains("mdp2", File.ReadAllText(uneClasse[0]));
            Assert.Empty(export.BuildFichesWithOptions(Lot, new[] { "5C" }, "Ecole", FormatSpec.Default));
        }

        [Fact]
        public void PrintingSendsEachClassAndFicheThenClearsThePasswords()
        {
            Enregistrer(Lot, "6B", "bob.b", "mdp2");
            Enregistrer(Lot, "6A", "ann.a", "mdp1");
            Sortie sortie = new Sortie();

            int envoyees = new ClassWriter(store, fichiers, protecteur).WriteClasses(Lot, null, "Ecole", null, sortie);

            Assert.Equal(2, envoyees);
            Assert.Equal(new[]
            {
                "Notify Ecole 2", "NotifyUser 6A 1", "Broadcast 6A ann.a mdp1", "NotifyUser 6B 1", "Broadcast 6B bob.b mdp2", "Flush"
            }, sortie.Appels);
            Assert.All(sortie.Codes, code => Assert.All(code, c => Assert.Equal('\0', c)));
        }

        [Fact]
        public void TheListShowsEachLotWithItsClassesAndFollowsTheFile()
        {
            Enregistrer(Lot, "6B", "bob.b", "mdp2");
            Enregistrer(Lot, "6A", "ann.a", "mdp1");

            ReportSection section = Assert.Single(store.ListSummaries());
            Assert.Equal(Lot, section.Title());
            Assert.Equal(2, section.Count());
            Assert.Equal(new[] { "6A", "6B" }, section.Labels());
            Assert.True(section.Readable());
            DataBag ecrit = Json.ParseObject(Json.Serialize(section));
            Assert.Equal(Lot, ecrit.GetString(Messages.fh()));
            Assert.Equal(2, ecrit.GetInt(Messages.fi(), 0));

            // A password set on the account marks the fiche without removing it from the lot.
            Assert.Equal(Access.ApplicantCategory.Complete, store.GetFiche(Lot, "ann.a").Source);
            store.Save(Lot, Applicant.CreateMinimal(Maintenant, "operateur", "ann.a"));
            Assert.Equal(Access.ApplicantCategory.Minimal, store.GetFiche(Lot, "ann.a").Source);
            Assert.Equal("mdp1", new string(protecteur.Deserialize(store.GetFiche(Lot, "ann.a").Record.PostalCode())));
            Enregistrer(Lot, "6A", "cid.c", "mdp3");
            Assert.Equal(3, Assert.Single(store.ListSummaries()).Count());

            // A file rewritten shorter is read again from its start.
            string fichier = Path.Combine(chemins.ReportsDirectory, Lot, FicheStore.FileName);
            File.WriteAllText(fichier, File.ReadAllLines(fichier)[0] + "\n");
            Assert.Equal(new[] { "6B" }, Assert.Single(store.ListSummaries()).Labels());
        }

        [Fact]
        public void LotsAreDeletedOneByOneByAgeOrAll()
        {
            string autre = NomLot("2026-08-01");
            Enregistrer(Lot, "6A", "ann.a", "mdp1");
            Enregistrer(autre, "6B", "bob.b", "mdp2");
            string dossierLot = Path.Combine(chemins.ReportsDirectory, Lot);

            Assert.Equal(1, store.DeleteFiches(Lot));
            Assert.True(System.IO.Directory.Exists(dossierLot));
            Assert.Equal(1, store.DeleteFiche(Lot));
            Assert.False(System.IO.Directory.Exists(dossierLot));
            Assert.Throws<ServiceException>(() => store.DeleteFiche("autre-dossier"));

            // A lot's age comes from the date in its name: the other lot is 31 days old.
            Assert.Equal(0, store.DeleteOlderThan(31));
            Assert.Equal(1, store.DeleteOlderThan(30));

            Enregistrer(Lot, "6A", "ann.a", "mdp1");
            Enregistrer(autre, "6B", "bob.b", "mdp2");
            Assert.Equal(2, store.DeleteAll());
            Assert.Empty(store.ListSummaries());
        }
    }
}
