using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Annotations;
using App.Commands;
using AsyncCommands;
using Core;
using Reporting2;
using Xunit;
using Messages = Resources.Messages;

namespace ComptesAD.Tests
{
    public class LicenceTests : IDisposable
    {
        private readonly string dossier = Path.Combine(Path.GetTempPath(), "licence-" + Guid.NewGuid().ToString("N"));
        private readonly FileStore fichiers = new FileStore();

        public LicenceTests()
        {
            System.IO.Directory.CreateDirectory(dossier);
        }

        public void Dispose()
        {
            System.IO.Directory.Delete(dossier, true);
        }

        private static LicenseData Licence(string signature)
        {
            return new LicenseData(Messages.aLR(), 1, "Nom", "0000000A", new[] { "module" },
                new CalendarDate(2026, 1, 1), new CalendarDate(2026, 6, 30), new CalendarDate(2026, 7, 1),
                "edition", new string[0], signature);
        }

        private LicenceError Verifier(byte[] contenu)
        {
            string chemin = Path.Combine(dossier, "licence-a-verifier");
            File.WriteAllBytes(chemin, contenu);
            return LicenceVerifier.CreateDefault().VerifyLicenceRequest(
                LicenceFile.Locate(fichiers, chemin, null, null), new CalendarDate(2026, 3, 1), null, null);
        }

        [Fact]
        public void StartCheckRefusesAMissingFileWithTheFoldersSearched()
        {
            LicenceFile fichier = LicenceFile.Locate(fichiers, null, dossier, Path.Combine(dossier, "profil"));
            LicenceError statut = LicenceVerifier.CreateDefault().VerifyLicenceRequest(
                fichier, new CalendarDate(2026, 3, 1), null, null);

            Assert.True(fichier.IsMissing);
            Assert.Equal(2, fichier.SearchedPaths.Count);
            Assert.Equal(Path.Combine(dossier, Messages.LicenceFileName), fichier.SearchedPaths[0]);
            Assert.Equal(LicenceErrorKind.Missing, statut.Kind);
            // HasProblem is what opens the session read-only (SetupRunner).
            Assert.True(statut.HasProblem);
            Assert.Null(statut.Owner);
        }

        [Fact]
        public void StartCheckRefusesUnreadableUnparsableTamperedAndUnsignedFiles()
        {
            // Invalid UTF-8, then text that is not JSON, then a well-formed licence whose signature
            // no key verifies, then the same licence without its signature.
            byte[][] contenus =
            {
                new byte[] { 0xFF, 0xFE, 0xFD },
                Encodings.Utf8.GetBytes("pas du json"),
                Encodings.Utf8.GetBytes(Json.Serialize(Licence(Convert.ToBase64String(new byte[384])), false)),
                Encodings.Utf8.GetBytes(Json.Serialize(Licence(null), false)),
            };
            foreach (byte[] contenu in contenus)
            {
                LicenceError statut = Verifier(contenu);
                Assert.Equal(LicenceErrorKind.Unreadable, statut.Kind);
                Assert.True(statut.HasProblem);
                Assert.Null(statut.Owner);
                Assert.False(string.IsNullOrEmpty(statut.ErrorMessage));
            }
        }

        [Fact]
        public void DatesOutsideTheLicenceGetTheirOwnKindAndDate()
        {
            LicenseData licence = Licence(null);
            Localizer.LoadOverrides("{\"NotYetValidFormat\":\"{1}|{2}\",\"ExpiredFormat\":\"{1}|{2}\"}");
            try
            {
                LicenceError avant = LicenceError.ForBeforeStart(licence, new CalendarDate(2025, 12, 20));
                LicenceError apres = LicenceError.ForAfterEnd(licence, new CalendarDate(2026, 7, 10));

                Assert.Equal(LicenceErrorKind.NotYetValid, avant.Kind);
                Assert.StartsWith(DisplayFormat.FormatDateValue(licence.GetStartDate()) + "|12", avant.ErrorMessage);
                Assert.Equal(LicenceErrorKind.Expired, apres.Kind);
                Assert.StartsWith(DisplayFormat.FormatDateValue(licence.GetEndDate()) + "|10", apres.ErrorMessage);
                Assert.Equal(-10, apres.DaysLeft);
            }
            finally
            {
                Localizer.ClearOverrides();
            }
        }

        [Fact]
        public void DownloadFailsCleanlyWhenNoServerAnswers()
        {
            TcpListener ecoute = new TcpListener(IPAddress.Loopback, 0);
            ecoute.Start();
            int port = ((IPEndPoint)ecoute.LocalEndpoint).Port;
            ecoute.Stop();

            ILicenceService service = new LicenceClient("http://127.0.0.1:" + port + "/");
            LicenceResult2 reponse = service.RequestLicence("domaine.local", "0001", null);

            Assert.Equal(LicenceStatus.Failure, reponse.Status);
            Assert.Null(reponse.Content);
            Assert.False(string.IsNullOrEmpty(reponse.Message));
        }
    }
}
