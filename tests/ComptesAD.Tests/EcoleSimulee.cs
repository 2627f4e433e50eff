using System;
using System.Collections.Generic;
using Access;
using ActiveDirectorySync;
using Core;
using Models;
using Reporting;
using M = Resources.Messages;
using Document = Models.Document;

namespace ComptesAD.Tests
{
    /// <summary>
    /// A school on the simulated directory, shared by the run and engine tests: the directory's
    /// state file (Reporting.Client's reader), the school's settings, and the session's Document
    /// as ConnectionResolver gives it for the all-users mode.
    /// </summary>
    internal static class EcoleSimulee
    {
        public const string Hote = "dc1.ecole.lan";
        public const string Suffixe = "ecole.lan";

        public static string Rdn(string type, string value) => type.ToUpperInvariant() + M.Ef() + value;

        public static string Domaine => Rdn(M.asU(), "ecole") + M.n() + Rdn(M.asU(), "lan");

        public static string Dn(string ou) => Rdn(M.asN(), ou) + M.n() + Domaine;

        public static string Eleves => Dn("Eleves");

        /// <summary>The departures' container, under the pupils' one: a departed account stays in the
        /// plan's reach (CatalogBuilder classes an account under both as the pupils'), so that it is
        /// deleted after the delay.</summary>
        public static string Anciens => Rdn(M.asN(), "Anciens") + M.n() + Eleves;

        public static string Groupes => Dn("Groupes");

        /// <summary>The simulated directory's state file: every key is a Messages member; RID 512
        /// holds every right.</summary>
        public static string Etat() => Json.Serialize(Bag(
            M.eU(), 1,
            M.fs(), Bag(M.Im(), Domaine, M.Nu(), M.lX() + "1-5-21-1-2-3", M.NV(), "ECOLE", M.nA(), 1100),
            M.NY(), Bag(M.Nv(), List(Suffixe)),
            M.Ny(), List(Bag(M.nB(), Hote)),
            M.ix(), Bag(M.OW(), 8, M.OX(), true),
            M.fU(), Bag(M.mV(), List(512)),
            M.na(), List(
                Bag(M.EO(), Guid.NewGuid().ToString(), M.dY(), M.Me(), M.Im(), Domaine),
                Ou(Eleves), Ou(Anciens), Ou(Groupes))));

        public static RootSettings Reglages() => new RootSettings(1,
            new LabelPair("Collège", "0750001A"),
            new FlaggedText(Hote, Suffixe),
            new ScopedEntry(Eleves, ContactVisibility.A, M.gl(), Anciens, Groupes, true),
            new ServiceSetting("G-" + M.gl(), "", false, "N-" + M.Ld()),
            new ItemSettings("{" + M.GivenNameToken() + "}{" + M.FamilyNameToken() + "}{" + M.CounterToken() + "}", LoginFormat.Default, LoginFormat.Default, 20, new ScopedValue(NamingMode.A, 2), RenamePolicy.Enforce, new string[0]),
            new LabelSettings(M.gl(), true, "", M.FirstPlaceholder() + " " + M.SecondPlaceholder()),
            new WrapperSettings(ActivityState.Required),
            new NameSettings(PasswordStrength.Auto, true, false),
            new ExtendedSettings("", "", "", "", false, CopyOptions.Full, HomeFolderPolicy.Keep),
            new LimitSettings(30, false),
            new TimingSettings(10, 50, 25, 60, 5, 30, 20),
            new DataBag(), new string[0], 4, 50);

        /// <summary>
        /// The session's Document for the all-users mode, as SetupRunner.CreateSetupContext gets it:
        /// ConnectionResolver reads the simulated directory through the factory (the school's
        /// server named in its settings), the user is the one SessionContext.Simulate gives.
        /// </summary>
        public static Document Document(IDirectoryClientFactory annuaire, ConnectionHandle handle, ProgressReporter horloge) =>
            new ConnectionResolver(annuaire, handle.CreateLookup("poste"), horloge, () => ResultMapper.ToResult(handle.GetActiveConnection()), "poste")
                .Resolve(InstallMode.AllUsers, Reglages(), null, false);

        private static DataBag Ou(string dn) => Bag(M.EO(), Guid.NewGuid().ToString(), M.dY(), M.MH(), M.Im(), dn);

        public static DataBag Bag(params object[] pairs)
        {
            DataBag bag = new DataBag();
            for (int i = 0; i < pairs.Length; i += 2)
                bag[(string)pairs[i]] = pairs[i + 1];
            return bag;
        }

        private static List<object> List(params object[] items) => new List<object>(items);
    }
}
