using System;
using System.Collections.Generic;
using System.IO;
using Access;
using Advisor;
using Core;
using Models;
using Xunit;
using M = Resources.Messages;

namespace ComptesAD.Tests
{
    public class DataLayerTests
    {
        private static RootSettings Settings()
        {
            DataBag extra = new DataBag();
            extra["cle"] = "valeur";
            DataBag extras = new DataBag();
            extras["module"] = extra;
            return new RootSettings(1,
                new LabelPair("Collège Test", "0750001A"),
                new FlaggedText("dc1.ecole.test", "ecole.test", true),
                new ScopedEntry("OU=Eleves", ContactVisibility.Internal, "Eleves", "OU=Profs", "GG_Eleves", false),
                new ServiceSetting("code", "titre", true, "https://localhost"),
                new ItemSettings("{P}", LoginFormat.Default, LoginFormat.B, 20, new ScopedValue(NamingMode.Extend, 3), RenamePolicy.Enforce, new[] { "a" }),
                new LabelSettings("nom", true, "pre", "suf"),
                new WrapperSettings(ActivityState.Required),
                new NameSettings(PasswordStrength.Strong, true, false, NamingLevel.Template, "alias"),
                new ExtendedSettings("titre", "description", "propriétaire", "code", true, CopyOptions.Full, HomeFolderPolicy.Keep),
                new LimitSettings(500, true),
                new TimingSettings(1, 2, 3, 4, 5, 6, null),
                extras, new[] { "t1", "t2" }, 4, 50);
        }

        [Fact]
        public void SettingsFileReadsBackAsWritten()
        {
            string dossier = Path.Combine(Path.GetTempPath(), "comptesad-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(dossier);
            try
            {
                FileSystem fichiers = new Reporting2.FileStore();
                string chemin = Path.Combine(dossier, "settings.json");
                string texte = Json.Serialize(Settings(), false);
                fichiers.WriteAllText(chemin, texte, false);

                RootSettings lu = RootSettings.FromBag(Json.ParseObject(fichiers.ReadAllText(chemin)));

                Assert.Equal(texte, Json.Serialize(lu, false));
                Assert.Equal("0750001A", lu.Metadata.Identifier);
                Assert.Equal("ecole.test", lu.Connection.UpnSuffix);
                Assert.Equal(NamingMode.Extend, lu.Items.Scope.Target);
                Assert.Equal(PasswordStrength.Strong, lu.Names.Kind);
                Assert.Equal("valeur", lu.Extras.GetBag("module").GetString("cle"));
            }
            finally
            {
                System.IO.Directory.Delete(dossier, true);
            }
        }

        [Fact]
        public void SettingsReadRefusesAFieldOfTheWrongKindWithItsPath()
        {
            DataBag bag = Json.ParseObject(Json.Serialize(Settings(), false));
            bag.GetBag(M.ItemsKey())[M.LimitKey()] = "vingt";
            ServiceException erreur = Assert.Throws<ServiceException>(() => RootSettings.FromBag(bag));
            Assert.Equal(500, erreur.HttpStatus());
            Assert.Equal(M.RootErrorCode() + M.jW() + M.ItemsKey() + M.jW() + M.LimitKey(), erreur.Details.GetString(M.iJ()));

            bag = Json.ParseObject(Json.Serialize(Settings(), false));
            bag.GetBag(M.ExtrasKey())["module"] = "texte";
            erreur = Assert.Throws<ServiceException>(() => RootSettings.FromBag(bag));
            Assert.EndsWith(M.InvalidExtraMessage() + "module", erreur.Details.GetString(M.iJ()));
        }

        [Fact]
        public void PasswordTemplateParsesTheDefaultPatternAndRendersIt()
        {
            PasswordTemplate modele = PasswordTemplate.Parse(NameSettings.Pattern);
            Assert.Empty(modele.Validate(PasswordPolicy.Default));
            Assert.Equal("Md07032010", new string(modele.Render("Marie", "Dubois", new CalendarDate(2010, 3, 7))));
            Assert.Null(modele.Render("", "Dubois", new CalendarDate(2010, 3, 7)));
            Assert.NotEmpty(PasswordTemplate.Parse("{x}").Validate(PasswordPolicy.Default));
            Assert.NotEmpty(PasswordTemplate.Parse("").Validate(PasswordPolicy.Default));
            Assert.NotEmpty(modele.Validate(new PasswordPolicy(12, true, 0, false)));
        }

        [Fact]
        public void GeneratedPasswordFollowsThePolicyOfTheDomain()
        {
            Document domaine = new Document(InstallMode.CurrentUser, false, "dc1", null, null, null, new List<string>(),
                new PageLayout(8, true, 3, true, null),
                new List<DocumentHeader> { new DocumentHeader("eleves", 1, 12, true, 5, true, null) },
                5, true, false, new ContactInfo("ECOLE\\admin", "S-1-5-21-1", false, true, true, false), "PC1", null, null, null);
            PasswordPolicy politique = PasswordPolicy.FromRequest(domaine);
            Assert.Equal(12, politique.MinimumLength);
            Assert.True(politique.RequireDigits);
            Assert.True(politique.RequireMixedCase);
            Assert.False(politique.RequireSymbols);

            PasswordGenerator generateur = new PasswordGenerator(new Reporting2.SecureRandom(), new CharArrayConverter(), new ListPair(new[] { "soleil" }, new string[0]), InstallMode.CurrentUser);
            PasswordEstimate estimation = PasswordPolicy.Estimate(politique, PasswordStrength.Standard);
            GeneratedPassword mdp = generateur.GeneratePassword(politique, PasswordStrength.Standard, "mdubois", "Marie Dubois");
            string texte = new string(mdp.Chars);
            Assert.Equal(estimation.Symbols, texte.Length);
            Assert.True(texte.Length >= 12);
            Assert.Contains(texte, char.IsDigit);
            Assert.Contains(texte, char.IsUpper);
            Assert.Contains(texte, char.IsLower);
            Assert.False(PasswordGenerator.ContainsAny(mdp.Chars, generateur.Generate("mdubois", "Marie Dubois")));
            Assert.Equal(M.PlainPrefix() + texte, mdp.Text);
            Assert.Equal(texte, new string(generateur.FromInput(mdp.Text).Chars));
        }

        [Fact]
        public void LoginsOfHomonymsGetASuffix()
        {
            Assert.Equal("marie", LoginGenerator.Generate("Marie", NamePart.GivenName, LoginFormat.Default, new StringSet(new string[0])));

            string modele = "{" + M.GivenNameToken() + "}{" + M.FamilyNameToken() + "}{" + M.CounterToken() + "}";
            AccountProfile profil = new AccountProfile(modele, LoginFormat.Default, LoginFormat.Default, 20, NamingMode.A, 2, null, "ecole.test", null, null);
            OrderedDictionary2 plan = DemandPlanner.PlanPages(new[] { new SourceEntry("r1", Eleve("c1")), new SourceEntry("r2", Eleve("c2")) },
                profil, AccountScope.Empty, ReferenceList.Empty, null, 7);

            string premier = plan["r1"].Prefix();
            Assert.StartsWith("mariedubois", premier);
            Assert.Equal(premier + "2", plan["r2"].Prefix());
            Assert.Equal("2", plan["r2"].Suffix());
            Assert.Equal(premier, plan["r2"].Label());
            Assert.Null(plan["r1"].Location());
            Assert.Equal(premier, plan["r2"].Location().Code());
        }

        [Fact]
        public void TheInitialIsTheGivenNamesLetterAndLengthensInExtendMode()
        {
            string modele = "{" + M.FamilyNameToken() + "}{" + M.InitialToken() + "}{" + M.CounterToken() + "}";
            Func<string, Document2> martin = prenom => new Document2(prenom, 0, "", "Martin", "", "", prenom, "", "", "", new string[0], "", new string[0], "",
                null, DepartureStatus.Present, EnrollmentStatus.Valid, new string[0], new string[0], new string[0]);
            SourceEntry[] demandes = { new SourceEntry("r1", martin("Anne")), new SourceEntry("r2", martin("Alice")) };

            OrderedDictionary2 plan = DemandPlanner.PlanPages(demandes, new AccountProfile(modele, LoginFormat.Default, LoginFormat.Default, 20, NamingMode.A, 2, null, "ecole.test", null, null),
                AccountScope.Empty, ReferenceList.Empty, null, 2026);
            Assert.Equal("martina2026", plan["r2"].Prefix());
            Assert.Equal("martina20262", plan["r1"].Prefix());

            plan = DemandPlanner.PlanPages(demandes, new AccountProfile(modele, LoginFormat.Default, LoginFormat.Default, 20, NamingMode.Extend, 2, null, "ecole.test", null, null),
                AccountScope.Empty, ReferenceList.Empty, null, 2026);
            Assert.Equal("martina2026", plan["r2"].Prefix());
            Assert.Equal("martinan2026", plan["r1"].Prefix());
        }

        private static Document2 Eleve(string code) => new Document2(code, 0, "", "Dubois", "", "", "Marie", "", "", "", new string[0], "", new string[0], "",
            null, DepartureStatus.Present, EnrollmentStatus.Valid, new string[0], new string[0], new string[0]);
    }
}
