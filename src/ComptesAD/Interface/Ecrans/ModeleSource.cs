using System;
using System.Linq;
using System.Threading.Tasks;
using Annotations;
using AsyncCommands;
using Core;
using Messages = global::Resources.Messages;

namespace ComptesAD.Interface.Ecrans
{
    /// <summary>
    /// Modèle de l'écran de saisie de la source de comptes.
    /// </summary>
    public sealed class ModeleSource : ModeleEcran
    {
        private readonly ContexteEcrans contexte;
        /// <summary>
        /// Static, so the last successful server, base and account prefill every new instance of
        /// this screen; they are only updated after a successful read.
        /// </summary>
        private static string dernierServeur = Messages.a();
        private static string derniereBase = Messages.a();
        private static string dernierCompte = Messages.a();
        private bool ldaps;
        private string serveur = dernierServeur;
        private string baseRecherche = derniereBase;
        private string compte = dernierCompte;
        /// <summary>
        /// The password is never remembered and starts empty on each instance.
        /// </summary>
        private string motDePasse = Messages.a();
        private bool groupeService;
        private bool desactives;
        private bool occupe;

        private MessageEcran message;

        private readonly AsyncRelayCommand lire;
        private readonly AsyncRelayCommand retour;

        /// <param name="contexte">
        /// Contexte de la session et relais de navigation.
        /// </param>
        public ModeleSource(ContexteEcrans contexte)
        {
            this.contexte = contexte;
            Titre = ErrorStrings.ErrorText01();
            lire = new AsyncRelayCommand(LireAsync, PeutLire);
            retour = new AsyncRelayCommand(RetourAsync, null);
            FocusDemande = Messages.asD();
        }

        /// <summary>
        /// Texte d'introduction.
        /// </summary>
        public string Intro
        {
            get { return ErrorStrings.ErrorText02(); }
        }

        /// <summary>
        /// Aide sur les paramètres de la source de comptes.
        /// </summary>
        public string Limites
        {
            get { return ErrorStrings.ErrorText03(); }
        }

        /// <summary>
        /// Serveur de l'annuaire.
        /// </summary>
        public string Serveur
        {
            get { return serveur; }
            set
            {
                // Null becomes empty so Trim in PeutLire and Quit never meets null; only a real
                // change re-evaluates Lire.
                if (SetProperty(ref serveur, value ?? Messages.a(), Messages.asd()))
                {
                    Lire.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Base de recherche de l'annuaire.
        /// </summary>
        public string Base
        {
            get { return baseRecherche; }
            set { SetProperty(ref baseRecherche, value ?? Messages.a(), Messages.asE()); }
        }

        /// <summary>
        /// Compte de liaison de l'annuaire.
        /// </summary>
        public string Compte
        {
            get { return compte; }
            set { SetProperty(ref compte, value ?? Messages.a(), Messages.ase()); }
        }

        /// <summary>
        /// Mot de passe du compte de liaison.
        /// </summary>
        public string MotDePasse
        {
            get { return motDePasse; }
            // No change notification and no null normalisation here; Quit copies the value as it
            // is.
            set { motDePasse = value; }
        }

        /// <summary>
        /// Communication sécurisée SSL.
        /// </summary>
        public bool Ldaps
        {
            get { return ldaps; }
            set { SetProperty(ref ldaps, value, Messages.asF()); }
        }

        /// <summary>
        /// Regroupement des comptes par service.
        /// </summary>
        public bool GroupeService
        {
            get { return groupeService; }
            set { SetProperty(ref groupeService, value, Messages.asf()); }
        }

        /// <summary>
        /// Regroupement des comptes par unité organisationnelle.
        /// </summary>
        public bool GroupeOu
        {
            // Derived only from groupeService, so the two options always stay exclusive.
            get { return !groupeService; }
            set { GroupeService = !value; }
        }

        /// <summary>
        /// Les comptes désactivés sont aussi renvoyés.
        /// </summary>
        public bool Desactives
        {
            get { return desactives; }
            set { SetProperty(ref desactives, value, Messages.asG()); }
        }

        /// <summary>
        /// Indique qu'un chargement ou une lecture est en cours.
        /// </summary>
        public bool Occupe
        {
            get { return occupe; }
            private set
            {
                if (SetProperty(ref occupe, value, Messages.arz()))
                {
                    Lire.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Message d'avancement ou de résultat.
        /// </summary>
        public MessageEcran MessageZone
        {
            get { return message; }
            private set { SetProperty(ref message, value, Messages.aPZ()); }
        }

        public AsyncRelayCommand Lire
        {
            get { return lire; }
        }

        public AsyncRelayCommand Retour
        {
            get { return retour; }
        }

        /// <summary>
        /// Paramètres saisis pour la recherche et la configuration.
        /// </summary>
        public new DataBag Quit()
        {
            DataBag parametres = new DataBag();
            parametres[Messages.ft()] = serveur.Trim();
            parametres[Messages.Kg()] = baseRecherche.Trim();
            parametres[Messages.En()] = compte.Trim();
            parametres[Messages.KI()] = motDePasse;
            parametres[Messages.KJ()] = ldaps;
            parametres[Messages.Ki()] = groupeService ? Messages.Gu() : Messages.mP();
            parametres[Messages.Kj()] = desactives;
            return parametres;
        }

        /// <summary>
        /// Charge l'annuaire avec les paramètres saisis puis passe à l'écran des colonnes.
        /// </summary>
        private async Task LireAsync()
        {
            // Guards against reentry; occupe also disables Lire through PeutLire.
            if (occupe) return;
            // Parameters are taken before the field is cleared, so the password survives only in
            // this bag for the request.
            DataBag parametres = Quit();
            motDePasse = Messages.a();
            Occupe = true;
            MessageZone = new MessageEcran(NiveauMessageEcran.Information, ErrorStrings.ErrorText04());

            try
            {
                ServiceResponse reponse = await contexte.SendRequest(Messages.kE(), parametres).ConfigureAwait(true);
                // The copy in the bag is blanked as soon as the request returns, before the Quitte
                // check, so an abandoned screen does not keep it.
                parametres[Messages.KI()] = Messages.a();
                if (Quitte) return;

                if (!reponse.IsSuccess)
                {
                    MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, reponse.ErrorMessage);
                    return;
                }
                // Remembered only after success, trimmed as they were sent.
                dernierServeur = serveur.Trim();
                derniereBase = baseRecherche.Trim();
                dernierCompte = compte.Trim();
                contexte.Etat.Reset();
                contexte.Etat.Analyse = reponse.Payload;
                contexte.Etat.SourceAnnuaire = true;
                contexte.Etat.Perimetre = Messages.vL();
                // Falls back to the search base when the payload has no value under that key.
                contexte.Etat.NomFichier = ErrorStrings.FormatError(dernierServeur, reponse.Payload.GetString(Messages.Km()) ?? derniereBase);
                // Entries in the list that are not DataBag are skipped by OfType.
                contexte.Etat.AddClasses(reponse.Payload.GetList(Messages.jQ()).OfType<DataBag>().Select(om => om.GetString(Messages.dY())).ToList());
                await contexte.ShowColumns(false).ConfigureAwait(true);
            }
            finally
            {
                // Runs on error, on early return and after navigation, so Lire is always
                // re-enabled.
                Occupe = false;
            }
        }

        /// <summary>
        /// Le chargement est refusé pendant une lecture en cours.
        /// </summary>
        private bool PeutLire()
        {
            // A server made only of whitespace keeps the command disabled.
            return !occupe && serveur.Trim().Length > 0;
        }

        /// <summary>
        /// Retourne à l'écran du fichier.
        /// </summary>
        private Task RetourAsync()
        {
            return contexte.ShowFile();
        }
    }
}
