using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Annotations;
using ComptesAD.Interface.Ecrans;
using Core;
using Xunit;
using Messages = Resources.Messages;

namespace ComptesAD.Tests
{
    /// <summary>
    /// The window model driven as FenetrePrincipale drives it: startup, home, inactivity lock and
    /// unlock, quit. The request client answers every route with an empty success, except where a
    /// test gives it other answers; the screens that need the engine are tested with it.
    /// </summary>
    public class EcransTests
    {
        [Fact]
        public async Task StartupThenHomeThenInactivityLockAndUnlock()
        {
            var client = new FakeClient();
            var planificateur = new FakeScheduler();
            var verificateur = new FakeUnlock(UnlockOutcome.Failed, UnlockOutcome.Success);
            var fenetre = new ModeleFenetre(client, new FakeHost(), planificateur, verificateur, 1);

            await fenetre.ShowStartup();
            fenetre.OnEngineMessage(new MessageEcran(NiveauMessageEcran.Information, "demarrage"));
            Assert.Single(Assert.IsType<ModeleDemarrage>(fenetre.EcranAffiche).Messages);

            await fenetre.InitializeAsync();
            var accueil = Assert.IsType<ModeleAccueil>(fenetre.EcranAffiche);
            Assert.True(accueil.Charge);
            Assert.Contains(Messages.ServerEndpoint(), client.Routes);
            string titre = fenetre.TitreFenetre;

            // Activity in an interval keeps the window open; four idle checks of 15 s lock it.
            fenetre.MarkActivity();
            planificateur.RunPending();
            for (int i = 0; i < 4; i++)
            {
                Assert.False(fenetre.Verrouille);
                planificateur.RunPending();
            }
            Assert.True(fenetre.Verrouille);
            Assert.Null(fenetre.EcranAffiche);
            Assert.NotEqual(titre, fenetre.TitreFenetre);

            await fenetre.Deverrouiller.ExecuteAsync();
            Assert.True(fenetre.Verrouille);
            Assert.NotNull(fenetre.MessageVerrou);

            await fenetre.Deverrouiller.ExecuteAsync();
            Assert.False(fenetre.Verrouille);
            Assert.Same(accueil, fenetre.EcranAffiche);
            Assert.Equal(titre, fenetre.TitreFenetre);
            Assert.Null(fenetre.MessageVerrou);
        }

        [Fact]
        public async Task ThreeFailedUnlocksDisableTheCommand()
        {
            var planificateur = new FakeScheduler();
            var fenetre = new ModeleFenetre(new FakeClient(), new FakeHost(), planificateur,
                new FakeUnlock(UnlockOutcome.Failed, UnlockOutcome.Failed, UnlockOutcome.Failed), 1);
            fenetre.Lock();

            for (int i = 0; i < 3; i++)
                await fenetre.Deverrouiller.ExecuteAsync();

            Assert.True(fenetre.Verrouille);
            Assert.False(fenetre.Deverrouiller.CanExecute(null));
        }

        [Fact]
        public async Task QuitAsksThenForcesWhenTheEngineRequiresConfirmation()
        {
            var client = new FakeClient();
            client.Answers.Enqueue(ServiceResponse.Failure(Messages.CodeConfirmationRequise(), "en cours"));
            var hote = new FakeHost();
            var fenetre = new ModeleFenetre(client, hote, new FakeScheduler());

            await fenetre.Quitter.ExecuteAsync();

            Assert.Equal(2, hote.Confirmations);
            Assert.Equal(new[] { false, true }, client.Bodies.ConvertAll(b => b.GetBool(Messages.CleForcer(), false)));
            Assert.True(fenetre.Arrete);
            Assert.Equal(1, hote.Quits);
            Assert.False(fenetre.Quitter.CanExecute(null));
        }

        [Fact]
        public async Task QuitDeclinedSendsNothing()
        {
            var client = new FakeClient();
            var hote = new FakeHost { Accepte = false };
            var fenetre = new ModeleFenetre(client, hote, new FakeScheduler());

            Assert.False(await fenetre.ConfirmQuitAsync());
            Assert.Empty(client.Routes);
            Assert.False(fenetre.Arrete);
        }

        [Fact]
        public async Task StartupImpossibleAndToolFolderAlert()
        {
            var hote = new FakeHost();
            var fenetre = new ModeleFenetre(new FakeClient(), hote, new FakeScheduler());

            fenetre.ShowToolFolderAlert("dossier", "icacls", () => Task.FromResult<string?>(null));
            IReadOnlyList<ActionMessage> actions = fenetre.MessageDossierOutil!.Actions;
            Assert.Equal(2, actions.Count);
            actions[1].Commande.Execute(null);
            Assert.Equal("icacls", hote.Commande);
            await ((AsyncCommands.AsyncRelayCommand)actions[0].Commande).ExecuteAsync();
            Assert.Equal(NiveauMessageEcran.Succes, fenetre.MessageDossierOutil!.Niveau);

            await fenetre.ShowStartupImpossible("impossible", "commande");
            var ecran = Assert.IsType<ModeleDemarrageImpossible>(fenetre.EcranAffiche);
            Assert.True(fenetre.Arrete);
            ecran.Copier.Execute(null);
            ecran.Fermer.Execute(null);
            Assert.Equal("commande", hote.Copie);
            Assert.Equal(1, hote.Quits);
        }

        private sealed class FakeClient : IDialogService
        {
            public readonly List<string> Routes = new List<string>();
            public readonly List<DataBag> Bodies = new List<DataBag>();
            public readonly Queue<ServiceResponse> Answers = new Queue<ServiceResponse>();

            public Task<ServiceResponse> SendRequest(string route, DataBag body)
            {
                Routes.Add(route);
                Bodies.Add(body);
                return Task.FromResult(Answers.Count > 0 ? Answers.Dequeue() : ServiceResponse.Success(new DataBag()));
            }

            public Task<T> RunInBackground<T>(Func<T> work) => Task.Run(work);
        }

        /// <summary>The window's dialogs: confirms with Accepte, opens Ouvrir, saves into Dossier, chooses Option.</summary>
        internal sealed class FakeHost : IAppHost
        {
            public bool Accepte = true;
            public int Confirmations;
            public int Quits;
            public string? Copie;
            public string? Commande;
            public string? Ouvrir;
            public string? Dossier;
            public string? Enregistre;
            public string? Option;

            public Task<bool> ConfirmAsync(string titre, string texte, string libelleOk, bool danger, string? libelleAnnuler)
            {
                Confirmations++;
                return Task.FromResult(Accepte);
            }

            public string? OpenFile(string titre, string filtre) => Ouvrir;

            public string? SaveFile(string titre, string nomFichier, string filtre, string contenu)
            {
                if (Dossier == null)
                    return null;
                Enregistre = System.IO.Path.Combine(Dossier, nomFichier);
                System.IO.File.WriteAllText(Enregistre, contenu);
                return Enregistre;
            }

            public Task<string?> ChooseOptionAsync(string titre, string texte, List<(string, string)> options, string valeurParDefaut, string libelleOk, string note) => Task.FromResult(Option ?? valeurParDefaut);
            public void CopyToClipboard(string texte) => Copie = texte;
            public void Quit() => Quits++;
            public void RunCommand(string commande) => Commande = commande;
            public void OuvrirContribuer() { }
            public string? LangueChoisie => null;
            public string LangueWindows() => global::App.Commands.Localizer.CurrentLanguage();
            public bool ChangerLangue(string? langue) => true;
        }

        internal sealed class FakeScheduler : IScheduler
        {
            private readonly List<Action> pending = new List<Action>();

            public TimeSpan TempsEcoule() => TimeSpan.Zero;

            public IDisposable Schedule(TimeSpan delai, Action action)
            {
                pending.Add(action);
                return new Cancel(() => pending.Remove(action));
            }

            public void RunPending()
            {
                List<Action> due = new List<Action>(pending);
                pending.Clear();
                due.ForEach(a => a());
            }

            private sealed class Cancel : IDisposable
            {
                private readonly Action action;
                public Cancel(Action action) => this.action = action;
                public void Dispose() => action();
            }
        }

        internal sealed class FakeUnlock : IUnlockVerifier
        {
            private readonly Queue<UnlockOutcome> outcomes;
            public FakeUnlock(params UnlockOutcome[] outcomes) => this.outcomes = new Queue<UnlockOutcome>(outcomes);
            public string? GetPrompt() => "DOMAINE\\usager";
            public Task<UnlockOutcome> VerifyAsync() => Task.FromResult(outcomes.Dequeue());
        }
    }
}
