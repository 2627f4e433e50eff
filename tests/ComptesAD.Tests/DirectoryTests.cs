using System;
using System.Collections.Generic;
using System.IO;
using ActiveDirectorySync;
using Core;
using Directory;
using Reporting;
using Xunit;
using M = Resources.Messages;
using static ComptesAD.Tests.EcoleSimulee;

namespace ComptesAD.Tests
{
    /// <summary>
    /// The simulated directory, opened from its state file as ConnectionHandle opens it, and used
    /// only through IDirectoryClient.
    /// </summary>
    public sealed class DirectoryTests : IDisposable
    {
        private const string ReadOnlyHost = "dc2.ecole.lan";

        private readonly string path = Path.Combine(Path.GetTempPath(), "annuaire-" + Guid.NewGuid().ToString("N") + ".json");
        private readonly string eleves;
        private readonly string profs;
        private readonly string chloe;
        private readonly string groupe;
        private readonly ConnectionHandle handle;
        private readonly IDirectoryClient client;

        public DirectoryTests()
        {
            eleves = Rdn(M.asN(), "Eleves") + M.n() + Domaine;
            profs = Rdn(M.asN(), "Profs") + M.n() + Domaine;
            chloe = Rdn(M.asm(), "Chloe") + M.n() + eleves;
            groupe = Rdn(M.asm(), "Groupe") + M.n() + eleves;
            // Every key of the state file is a Messages member. Two hosts, the second read-only;
            // RID 512 holds every right. Logins avoid the characters of M.asT(), which
            // DirectoryConnection refuses in account names.
            DataBag state = Bag(
                M.eU(), 1,
                M.fs(), Bag(M.Im(), Domaine, M.Nu(), M.lX() + "1-5-21-1-2-3", M.NV(), "dc1", M.nA(), 1100),
                M.NY(), Bag(M.Nv(), List("ecole.lan")),
                M.Ny(), List(Bag(M.nB(), Hote), Bag(M.nB(), ReadOnlyHost, M.fS(), true)),
                M.ix(), Bag(M.OW(), 8, M.OX(), true),
                M.fU(), Bag(M.mV(), List(512)),
                M.na(), List(
                    Bag(M.EO(), Guid.NewGuid().ToString(), M.dY(), M.Me(), M.Im(), Domaine),
                    Bag(M.EO(), Guid.NewGuid().ToString(), M.dY(), M.MH(), M.Im(), eleves),
                    Bag(M.EO(), Guid.NewGuid().ToString(), M.dY(), M.MH(), M.Im(), profs),
                    Bag(M.EO(), Guid.NewGuid().ToString(), M.dY(), M.MK(), M.Im(), chloe, M.nC(), 1001,
                        M.nD(), Bag(M.Mc(), "chloe", M.mi(), 0x202)),
                    Bag(M.EO(), Guid.NewGuid().ToString(), M.dY(), M.MJ(), M.Im(), groupe, M.nC(), 1002,
                        M.nD(), Bag(M.Mc(), "groupe"), M.nd(), List())));
            File.WriteAllText(path, Json.Serialize(state));
            handle = new ConnectionHandle(path, new Reporting2.FileStore(), new Reporting2.SystemClock());
            client = ((IDirectoryClientFactory)handle).Search(Hote, false);
        }

        public void Dispose()
        {
            File.Delete(path);
        }

        [Fact]
        public void OpenSessionReportsTheDomain()
        {
            Assert.Equal(Domaine, client.OpenSession().DefaultNamingContext());
        }

        [Fact]
        public void SearchCoversTheBaseOneLevelOrSubtree()
        {
            Assert.Equal(1, Count(eleves, ResultCode.Success, Presence()));
            Assert.Equal(2, Count(eleves, ResultCode.Warning, Presence()));
            Assert.Equal(3, Count(eleves, ResultCode.Failure, Presence()));
        }

        [Fact]
        public void SearchAppliesTheFilter()
        {
            string isUser = Filter(M.mQ(), M.MK());
            string isChloe = Filter(M.Mc(), "chloe");
            Assert.Equal(1, Count(Domaine, ResultCode.Failure, isChloe));
            Assert.Equal(1, Count(Domaine, ResultCode.Failure, "(&" + isUser + isChloe + ")"));
            Assert.Equal(2, Count(Domaine, ResultCode.Failure, "(|" + isChloe + Filter(M.Mc(), "groupe") + ")"));
            Assert.Equal(1, Count(eleves, ResultCode.Warning, "(!" + isUser + ")"));
            Assert.Equal(1, Count(Domaine, ResultCode.Failure, Filter(M.Mc(), "chl*")));
            Assert.Equal(1, Count(Domaine, ResultCode.Failure, M.Mc() + M.Ef() + "chloe"));
        }

        [Fact]
        public void SearchReturnsEveryPageAtOnce()
        {
            Assert.Equal(5, client.SearchEntries(new ChannelRequest(Domaine, ResultCode.Failure, Presence(), Array.Empty<string>(), 1, SecurityDescriptorMode.None)).Count);
        }

        [Fact]
        public void SearchUnderAMissingBaseIsRefused()
        {
            AssertRefused(32, () => Count(Rdn(M.asN(), "Absente") + M.n() + Domaine, ResultCode.Failure, Presence()));
        }

        [Fact]
        public void AddEntryCreatesAUser()
        {
            string bob = AddUser("Bob", "bob");

            Assert.Equal(Rdn(M.asm(), "Bob") + M.n() + eleves, bob);
            Assert.Equal("bob", client.FindByDn(bob, M.Mc()).GetFirstString(M.Mc()));
        }

        [Fact]
        public void AddEntryCreatesAnOrdinaryAccountName()
        {
            string anne = AddUser("Martin Anne", "anne.martin");

            Assert.Equal("anne.martin", client.FindByDn(anne, M.Mc()).GetFirstString(M.Mc()));
        }

        [Fact]
        public void AddEntryRefusesAnAccountNameWithARefusedCharacter()
        {
            Assert.Equal(1315, AssertRefused(19, () => AddUser("Pierre Luc", "luc@pierre")).ResultCode());
        }

        [Fact]
        public void AddEntryRefusesADuplicateAccountName()
        {
            DirectoryException error = AssertRefused(68, () => AddUser("Chloe Bis", "chloe"));
            Assert.Equal(1316, error.ResultCode());
        }

        [Fact]
        public void AddEntryRefusesADuplicateNameAMissingParentOrAMember()
        {
            Assert.Equal(8305, AssertRefused(68, () => AddUser("Chloe", "chloe2")).ResultCode());
            AssertRefused(32, () => client.AddEntry(Rdn(M.asm(), "Bob") + M.n() + Rdn(M.asN(), "Absente") + M.n() + Domaine, UserAttributes("bob")));
            List<FormattedMessage> withMember = new List<FormattedMessage> { new FormattedMessage(M.mQ(), M.MJ()), new FormattedMessage(M.Mc(), "club"), new FormattedMessage(M.mU(), chloe) };
            AssertRefused(53, () => client.AddEntry(Rdn(M.asm(), "Club") + M.n() + eleves, withMember));
        }

        [Fact]
        public void ModifyEntryEnablesAnAccountOnlyOnceItHasAPassword()
        {
            Assert.Equal(1325, AssertRefused(53, () => client.ModifyEntry(chloe, new[] { DiagnosticMessage.Create(M.mi(), "512") })).ResultCode());

            client.SetPassword(chloe, "Ecole2024!".ToCharArray());
            client.ModifyEntry(chloe, new[] { DiagnosticMessage.Create(M.mi(), "512") });

            Assert.Equal("512", client.FindByDn(chloe, M.mi()).GetFirstString(M.mi()));
        }

        [Fact]
        public void ModifyEntryAddsDeletesAndClearsMembers()
        {
            string bob = AddUser("Bob", "bob");

            client.ModifyEntry(groupe, new[] { DiagnosticMessage.Create(M.mU(), new object[] { chloe, bob }) });
            Assert.Equal(new[] { chloe, bob }, Members());
            client.ModifyEntry(groupe, new[] { DiagnosticMessage.CreateDeferred(M.mU(), new object[] { chloe }) });
            Assert.Equal(new[] { bob }, Members());
            client.ModifyEntry(groupe, new[] { DiagnosticMessage.CreateEmpty(M.mU()) });
            Assert.Empty(Members());
        }

        [Fact]
        public void ModifyEntryRefusesToDeleteAMissingValueUnlessPermissive()
        {
            DiagnosticMessage[] removeMissing = { DiagnosticMessage.CreateDeferred(M.MD(), new object[] { "chloe@ecole.lan" }) };

            Assert.Equal(8325, AssertRefused(16, () => client.ModifyEntry(chloe, removeMissing)).ResultCode());
            client.ModifyEntry(chloe, removeMissing, true);
        }

        [Fact]
        public void SetPasswordStampsTheAccountButRefusesAWeakPassword()
        {
            Assert.Null(client.FindByDn(chloe, M.pt()).GetFirstString(M.pt()));

            client.SetPassword(chloe, "Ecole2024!".ToCharArray());

            Assert.NotNull(client.FindByDn(chloe, M.pt()).GetFirstString(M.pt()));
            Assert.Equal(1325, AssertRefused(53, () => client.SetPassword(chloe, "abc".ToCharArray())).ResultCode());
        }

        [Fact]
        public void RenameEntryChangesTheNameInItsParent()
        {
            string renamed = client.RenameEntry(chloe, Rdn(M.asm(), "Cloe"));

            Assert.Equal(Rdn(M.asm(), "Cloe") + M.n() + eleves, renamed);
            Assert.Null(client.FindByDn(chloe));
            Assert.Equal(64, AssertRefused(64, () => client.RenameEntry(renamed, Rdn(M.asN(), "Chloe"))).SubCode());
        }

        [Fact]
        public void MoveEntryChangesTheParentAndOptionallyTheName()
        {
            string moved = client.MoveEntry(chloe, profs, null);
            Assert.Equal(Rdn(M.asm(), "Chloe") + M.n() + profs, moved);

            string renamed = client.MoveEntry(moved, eleves, Rdn(M.asm(), "Cloe"));
            Assert.Equal(Rdn(M.asm(), "Cloe") + M.n() + eleves, renamed);
        }

        [Fact]
        public void MoveEntryRefusesAParentUnderTheEntry()
        {
            string classe = AddOu("Classe", eleves);

            Assert.Equal(8357, AssertRefused(53, () => client.MoveEntry(eleves, classe, null)).ResultCode());
        }

        [Fact]
        public void DeleteEntryRemovesALeafButNotAParentUnlessTreeDelete()
        {
            client.DeleteEntry(chloe);
            Assert.Null(client.FindByDn(chloe));

            Assert.Equal(8332, AssertRefused(66, () => client.DeleteEntry(eleves)).ResultCode());
            client.DeleteEntry(eleves, true);
            Assert.Null(client.FindByDn(eleves));
            Assert.Null(client.FindByDn(groupe));
        }

        [Fact]
        public void ProtectedEntryCanBeNeitherMovedNorDeleted()
        {
            Guid id = client.FindByDn(chloe, M.lw()).ObjectGuid();

            client.SetDaclProtected(id, true);

            Assert.True(client.IsDaclProtected(id));
            Assert.Equal(8344, AssertRefused(50, () => client.MoveEntry(chloe, profs, null)).ResultCode());
            AssertRefused(50, () => client.DeleteEntry(chloe));
            client.SetDaclProtected(id, false);
            client.DeleteEntry(chloe);
        }

        [Fact]
        public void AddEntryCanCreateAProtectedEntry()
        {
            string ou = client.AddEntry(Rdn(M.asN(), "Archives") + M.n() + Domaine, new List<FormattedMessage>
            {
                new FormattedMessage(M.mQ(), M.MH()),
                new FormattedMessage(M.pA(), ValueCodec.BuildDeletionProtection(true)),
            });

            SearchEntry entry = client.FindByDn(ou, M.pA(), M.lw());
            Assert.True(ValueCodec.IsProtectedFromDeletion(entry.GetBytes(M.pA())));
            Assert.True(client.IsDaclProtected(entry.ObjectGuid()));
        }

        [Fact]
        public void WritesAreRefusedOnTheGlobalCatalogAndOnAReadOnlyHost()
        {
            Assert.Throws<NotSupportedException>(() => handle.SearchScoped(Hote, false).DeleteEntry(chloe));
            Assert.Equal(10, Assert.Throws<DirectoryException>(() => handle.Search(ReadOnlyHost, false).DeleteEntry(chloe)).SubCode());
            Assert.NotNull(handle.SearchScoped(Hote, false).FindByDn(chloe));
        }

        [Fact]
        public void WritesAreSavedAndReadBackAfterReopening()
        {
            string bob = AddUser("Bob", "bob");
            client.ModifyEntry(groupe, new[] { DiagnosticMessage.Create(M.mU(), (object)bob) });
            Guid id = client.FindByDn(chloe, M.lw()).ObjectGuid();
            client.SetDaclProtected(id, true);

            handle.Reconnect();
            Assert.Equal(new[] { bob }, Members());

            IDirectoryClient reopened = new ConnectionHandle(path, new Reporting2.FileStore(), new Reporting2.SystemClock()).Search(Hote, false);
            Assert.Equal("bob", reopened.FindByDn(bob, M.Mc()).GetFirstString(M.Mc()));
            Assert.True(reopened.IsDaclProtected(id));
            Assert.Equal(6, reopened.SearchEntries(new ChannelRequest(Domaine, ResultCode.Failure, Presence(), Array.Empty<string>(), 500, SecurityDescriptorMode.None)).Count);
        }

        private static string Filter(string attribute, string value) => M.nj() + attribute + M.Ef() + value + M.Eb();

        private static string Presence() => Filter(M.mQ(), M.JV());

        private static List<FormattedMessage> UserAttributes(string login) => new List<FormattedMessage> { new FormattedMessage(M.mQ(), M.MK()), new FormattedMessage(M.Mc(), login) };

        private string AddUser(string name, string login) => client.AddEntry(Rdn(M.asm(), name) + M.n() + eleves, UserAttributes(login));

        private string AddOu(string name, string parent) => client.AddEntry(Rdn(M.asN(), name) + M.n() + parent, new List<FormattedMessage> { new FormattedMessage(M.mQ(), M.MH()) });

        private int Count(string baseDn, ResultCode scope, string filter) => client.SearchEntries(new ChannelRequest(baseDn, scope, filter, Array.Empty<string>(), 500, SecurityDescriptorMode.None)).Count;

        private IEnumerable<string> Members()
        {
            List<string> members = new List<string>();
            foreach (object value in client.FindByDn(groupe, M.mU()).GetValues(M.mU()))
            {
                members.Add((string)value);
            }

            return members;
        }

        private static DirectoryException AssertRefused(int subCode, Action action)
        {
            DirectoryException error = Assert.Throws<DirectoryException>(action);
            Assert.Equal(subCode, error.SubCode());
            return error;
        }

        private static DirectoryException AssertRefused(int subCode, Func<object> action) => AssertRefused(subCode, () => { action(); });
    }
}
