using System;
using System.Collections.Generic;
using System.Linq;
using Access;
using App.Commands;
using Core;
using Xunit;
using Messages = Resources.Messages;
using Record = App.Commands.Record;

namespace ComptesAD.Tests
{
    public class ShareCommandTests
    {
        private const string Modification = "S-1-5-21-1-2-3-1001";
        private const string Lecture = "S-1-5-21-1-2-3-1002";

        // The placeholder path pattern accepts a path holding its own text.
        private static readonly string Dossier = "D:\\" + Messages.MotifChemin();

        /// <summary>
        /// The local machine as the share command sees it: accounts resolve to themselves and every
        /// write is recorded.
        /// </summary>
        private sealed class Poste : IDocumentStore
        {
            public readonly List<string> Ecritures = new List<string>();
            public IReadOnlyList<string> Systeme = new string[0];
            public DescripteurDossier Existant;

            public bool IsOpen() => true;
            public bool IsDirty() => false;
            public TypeSupport ReadStatus(string name) => TypeSupport.Fixe;
            public string ReadContent(string name) => null;
            public IReadOnlyList<string> ListNames() => Systeme;
            public bool Exists(string name) => Existant != null;
            public bool IsLocked(string name) => false;
            public void Create(string name) => Ecritures.Add(nameof(Create));
            public DescripteurDossier Lookup(string name) => Existant;
            public void Store(string name, IReadOnlyList<Record> records) => Ecritures.Add(nameof(Store));
            public string LoadText(string name) => name;
            public string ReadName(string name) => name;
            public EntryInfo Resolve(string name) => null;
            public void SaveRecord(string name, string kind, string label, byte[] content) => Ecritures.Add(nameof(SaveRecord));
            public void SaveBytes(string name, byte[] content) => Ecritures.Add(nameof(SaveBytes));
            public void SaveVersion(string name, int version) => Ecritures.Add(nameof(SaveVersion));
            public string GetPath() => "srv.ecole.local";
        }

        private static bool Contient(ValidationReport rapport, Severity niveau, string texte)
        {
            return rapport.Messages().Any(m => m.Category == niveau && m.Detail == texte);
        }

        [Fact]
        public void BadArgumentsGiveUsageAndExitCodeTwo()
        {
            // Not an option, an unknown option, a bad boolean, a value missing at the end.
            foreach (string argument in new[] { "x", "/zz", "/" + Messages.HO() + ":peut-etre", "/" + Messages.aIN() })
            {
                ServiceException erreur = Assert.Throws<ServiceException>(() => CommandOptions.Parse(new[] { argument }));
                // CommandRunner.Execute shows the message and returns 2 for any parse error.
                Assert.Equal(2, erreur.HttpStatus());
                Assert.Equal(Messages.HK(), erreur.ErrorCode());
            }
        }

        [Fact]
        public void HelpSwitchesAndIncompleteOptionsAreRecognised()
        {
            Assert.True(CommandOptions.Parse(new[] { "/?" }).Verbose());
            Assert.True(CommandOptions.Parse(new[] { "-H" }).Verbose());
            Assert.True(CommandOptions.Parse(new[] { "/" + Messages.HN().ToUpperInvariant() }).Verbose());
            // Incomplete options give the usage and exit code 2 in CommandRunner.Execute.
            Assert.False(CommandOptions.Parse(new[] { "/" + Messages.jz() + ":" + Dossier }).IsComplete());
            CommandOptions complet = CommandOptions.Parse(new[]
            {
                "/" + Messages.jz() + ":" + Dossier, "/" + Messages.aIN(), "eleves$", "/" + Messages.aIn() + ":" + Modification
            });
            Assert.True(complet.IsComplete());
            Assert.Equal(Dossier, complet.Server());
            Assert.Equal("eleves$", complet.Share());
        }

        [Fact]
        public void TheCommandSwitchIsFoundIgnoringCaseAndAcceptedByTheParser()
        {
            string[] arguments = { "/" + Messages.aIl().ToUpperInvariant() + ":true", "/?" };

            Assert.True(CommandOptions.ContainsSwitch(arguments));
            Assert.False(CommandOptions.ContainsSwitch(new[] { "/?" }));
            Assert.True(CommandOptions.Parse(arguments).Verbose());
        }

        [Fact]
        public void ReportListsEveryOptionError()
        {
            string unc = Messages.PrefixeUnc() + "srv\\partage";
            Poste poste = new Poste();

            ValidationReport rapport = ReportBuilder.BuildReport(new CommandOptions(unc, "a/b"), poste);

            Assert.True(Contient(rapport, Severity.Error, MessageText.NameText(unc)));
            Assert.True(Contient(rapport, Severity.Error, MessageText.EntryNotice("a/b")));
            Assert.True(Contient(rapport, Severity.Error, MessageText.NoteText));
            Assert.Equal(ValidationReport.StatusFailed, rapport.GetStatus());
            Assert.Contains(TypedText.CategoryText(Severity.Error) + " " + MessageText.NameText(unc), rapport.ToText());
            Assert.Empty(poste.Ecritures);

            poste.Systeme = new[] { "D:\\" };
            string nomLong = new string('n', 81);
            rapport = ReportBuilder.BuildReport(new CommandOptions(Dossier, nomLong, Modification), poste);
            Assert.True(Contient(rapport, Severity.Error, MessageText.PairText(Dossier, "D:\\")));
            Assert.True(Contient(rapport, Severity.Error, MessageText.EntryText(nomLong)));
            Assert.Equal(2, rapport.CountMessages(Severity.Error));
        }

        [Fact]
        public void ProtectedReservedOrIdenticalAccountsAreRefused()
        {
            Assert.Equal(MessageText.EntryError("m"), SecurityHelpers.BuildConflictMessage(Messages.SidSysteme(), Lecture, "m", "l"));
            Assert.Equal(MessageText.PathText("m"), SecurityHelpers.BuildConflictMessage(Messages.SidToutLeMonde(), Lecture, "m", "l"));
            Assert.Equal(MessageText.PathNotice("l"), SecurityHelpers.BuildConflictMessage(Modification, Messages.SidAdmins(), "m", "l"));
            Assert.Equal(MessageText.PathWarning("m"), SecurityHelpers.BuildConflictMessage(Modification, Modification, "m", "l"));
            Assert.Null(SecurityHelpers.BuildConflictMessage(Modification, Lecture, "m", "l"));

            Poste poste = new Poste();
            ValidationReport rapport = ReportBuilder.BuildReport(
                new CommandOptions(Dossier, "eleves$", Messages.SidAdmins(), Lecture, recursive: true), poste);

            Assert.True(Contient(rapport, Severity.Error,
                MessageText.EntryError(SecurityHelpers.GetLocalizedAccountName(Messages.SidAdmins()))));
            Assert.Equal(ValidationReport.StatusFailed, rapport.GetStatus());
            Assert.Empty(poste.Ecritures);
        }

        [Fact]
        public void SimulationReportsTheChangesToMakeAndWritesNothing()
        {
            IReadOnlyList<Record> regles = SecurityHelpers.BuildAccessRules(Modification, Lecture);
            Record enTrop = new Record("S-1-5-21-1-2-3-1003", 0x1F01FF, Priority.Normal);
            Poste poste = new Poste
            {
                // Not protected: one expected rule, one explicit extra and one inherited entry.
                Existant = new DescripteurDossier(false, new List<Record>
                {
                    new Record(Modification, regles[2].Id, Priority.Normal),
                    enTrop,
                    new Record(Lecture, 0x1F01FF, Priority.Normal, true, true),
                })
            };

            ValidationReport rapport = ReportBuilder.BuildReport(
                new CommandOptions(Dossier, "eleves$", Modification, Lecture, recursive: true), poste);

            Assert.True(Contient(rapport, Severity.Info, MessageText.CountNotice(1)));
            Assert.True(Contient(rapport, Severity.Trace, MessageText.RecordText(Modification, regles[2])));
            Assert.True(Contient(rapport, Severity.Info, MessageText.RecordText(Lecture, regles[3])));
            Assert.True(Contient(rapport, Severity.Info, MessageText.RecordWarning(enTrop.Name, enTrop)));
            Assert.True(Contient(rapport, Severity.Info, MessageText.LinkText("eleves$", Dossier)));
            Assert.Equal(ValidationReport.StatusWarning, rapport.GetStatus());
            Assert.Equal(SecurityHelpers.BuildUncPath("srv.ecole.local", "eleves$"), rapport.Details);
            Assert.Empty(poste.Ecritures);
        }

        [Fact]
        public void TheCorrectionCommandChecksItsArgumentsThenTheRightsThenTheToolFolder()
        {
            // Not the command, no SID, a SID not in its string form, one argument too many: exit 2,
            // before any Windows call.
            string commande = "/" + Messages.aga();
            foreach (string[] arguments in new[] { new string[0], new[] { "x" }, new[] { commande }, new[] { commande, "S-1-5-x" }, new[] { commande, Modification, "x" } })
                Assert.Equal(CorrectionTool.ExitBadArguments, CorrectionTool.Run(arguments));

            // The Windows checks, as Run hands them to RunCorrection: not elevated, then a folder
            // without the program, then the correction failing or done.
            string[] valides = { "-" + Messages.aga().ToUpperInvariant(), Modification };
            string outil = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "outil-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(outil);
            try
            {
                List<string> corrige = new List<string>();
                Assert.Equal(CorrectionTool.ExitNotElevated, CorrectionTool.RunCorrection(valides, outil, () => false, d => true, (d, sid) => corrige.Add(d)));
                Assert.Equal(CorrectionTool.ExitInvalidTarget, CorrectionTool.RunCorrection(valides, outil, () => true, d => true, (d, sid) => corrige.Add(d)));
                System.IO.File.WriteAllText(System.IO.Path.Combine(outil, Messages.aGu()), "");
                Assert.Equal(CorrectionTool.ExitFailure, CorrectionTool.RunCorrection(valides, outil, () => true, d => true, (d, sid) => throw new System.IO.IOException()));
                Assert.Empty(corrige);
                Assert.Equal(CorrectionTool.ExitSuccess, CorrectionTool.RunCorrection(valides, outil, () => true, d => true, (d, sid) => corrige.Add(d + "|" + sid)));
                Assert.Equal(outil + "|" + Modification, Assert.Single(corrige));
            }
            finally
            {
                System.IO.Directory.Delete(outil, true);
            }
        }
    }
}
