using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Annotations;
using Core;

namespace ComptesAD.Interface.Ecrans
{
    /// <summary>
    /// Contexte partagé par tous les modèles d'écran : l'état de session,
    /// le client API, les services, le planificateur et la navigation.
    /// </summary>
    public sealed class ContexteEcrans
    {
        private readonly EtatSession etat;
        private readonly IDialogService client;
        private readonly IAppHost services;
        private readonly IScheduler planificateur;
        private readonly Navigation navigation;

        /// <summary>Signalé quand l'état du serveur a été rechargé.</summary>
        public event EventHandler? ImpressionChanged;

        public ContexteEcrans(EtatSession etat, IDialogService client, IAppHost services, IScheduler planificateur,
            Navigation navigation)
        {
            this.etat = etat;
            this.client = client;
            this.services = services;
            this.planificateur = planificateur;
            this.navigation = navigation;
        }

        public EtatSession Etat => etat;
        public IDialogService Client => client;
        public IAppHost Services => services;
        public IScheduler Planificateur => planificateur;
        public Navigation Navigation => navigation;

        /// <summary>Impression en cours.</summary>
        public PrintJob? Impression { set; get; }

        /// <summary>Envoie une requête à l'API.</summary>
        public Task<ServiceResponse> SendRequest(string requete, DataBag? corps = null)
        {
            // A missing body becomes an empty DataBag, so the client never receives null.
            return Client.SendRequest(requete, corps ?? new DataBag());
        }

        /// <summary>Charge la configuration, la proposition, les suffixes UPN et la politique.</summary>
        public async Task<ServiceResponse> LoadConfiguration()
        {
            // Resumes on the captured context, so Etat is written on the caller's context, which
            // is the UI thread when a screen calls this.
            ServiceResponse reponse = await this.SendRequest(Resources.Messages.ConfigurationEndpoint()).ConfigureAwait(continueOnCapturedContext: true);
            // On failure Etat keeps its previous values. The response is returned so the caller
            // can handle the error.
            if (reponse.IsSuccess)
            {
                Etat.Configuration = reponse.Payload.GetBag(Resources.Messages.ConfigurationKey());
                Etat.Proposition = reponse.Payload.GetBag(Resources.Messages.PropositionKey());
                // Copied into a new list, so Etat does not hold on to the sequence returned by the
                // payload.
                Etat.SuffixesUpn = new List<string>(reponse.Payload.GetStrings(Resources.Messages.UpnSuffixesKey()));
                Etat.Politique = reponse.Payload.GetBag(Resources.Messages.PolicyKey());
            }
            return reponse;
        }

        /// <summary>Recharge l'état du serveur et le signale.</summary>
        public async Task<ServiceResponse> LoadServer()
        {
            ServiceResponse reponse = await this.SendRequest(Resources.Messages.ServerEndpoint()).ConfigureAwait(continueOnCapturedContext: true);
            if (reponse.IsSuccess)
            {
                Etat.Serveur = AccountProfile.Read(reponse.Payload);
                // Raised only on success and only after Etat.Serveur is replaced, so handlers read
                // the new profile.
                ImpressionChanged?.Invoke(this, EventArgs.Empty);
            }
            return reponse;
        }

        /// <summary>Ramène à l'accueil, avec une annonce éventuelle.</summary>
        public Task ShowHome(MessageEcran? annonce = null)
        {
            // Every Show method builds a new screen model on each call. Anything that must outlive
            // a screen belongs in Etat.
            return Navigation.NavigateAsync(new ModeleAccueil(this, annonce));
        }

        /// <summary>Ouvre les réglages.</summary>
        public Task ShowSettings(ParametresReglages? parametres = null)
        {
            return Navigation.NavigateAsync(new ModeleReglages(this, parametres ?? new ParametresReglages()));
        }

        /// <summary>Ouvre l'écran du secret.</summary>
        public Task ShowSecret()
        {
            return Navigation.NavigateAsync(new ModeleSecret(this));
        }

        /// <summary>Ouvre la fenêtre Importer un fichier.</summary>
        public Task ShowFile()
        {
            return Navigation.NavigateAsync(new ModeleFichier(this));
        }

        /// <summary>Ouvre la suite de l'importation : les colonnes, ou le
        /// fichier pour en choisir un autre.</summary>
        public Task ShowColumns(bool indicateur = false)
        {
            // The column screen needs an analysed file. Without Etat.Analyse the user is sent back
            // to file choice.
            return Navigation.NavigateAsync(Etat.Analyse != null ? new ModeleColonnes(this, indicateur) : new ModeleFichier(this));
        }

        /// <summary>Ouvre l'aperçu des fiches.</summary>
        public Task ShowPreview(ParametresApercu? parametres = null)
        {
            return Navigation.NavigateAsync(new ModeleApercu(this, parametres));
        }

        /// <summary>Ouvre la confirmation.</summary>
        public Task ShowConfirmation()
        {
            return Navigation.NavigateAsync(new ModeleConfirmation(this));
        }

        /// <summary>Ouvre l'écran d'application.</summary>
        public Task ShowApplication(ParametresApplication? parametres = null)
        {
            return Navigation.NavigateAsync(new ModeleApplication(this, parametres));
        }

        /// <summary>Ouvre l'écran de fin d'application.</summary>
        public Task ShowEnd(bool indicateur = false)
        {
            return Navigation.NavigateAsync(new ModeleFin(this, indicateur));
        }

        /// <summary>Ouvre l'ajout d'une fiche.</summary>
        public Task ShowAdd()
        {
            return Navigation.NavigateAsync(new ModeleAjout(this));
        }

        /// <summary>Ouvre l'écran des fiches.</summary>
        public Task ShowFiches()
        {
            return Navigation.NavigateAsync(new ModeleFiches(this));
        }

        /// <summary>Ouvre l'écran des journaux.</summary>
        public Task ShowJournals()
        {
            return Navigation.NavigateAsync(new ModeleJournaux(this));
        }

        /// <summary>Ouvre l'écran de licence.</summary>
        public Task ShowLicence()
        {
            return Navigation.NavigateAsync(new ModeleLicence(this));
        }
    }
}
