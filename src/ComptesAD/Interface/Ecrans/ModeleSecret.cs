using System;
using System.Threading.Tasks;
using Annotations;
using AsyncCommands;
using Core;
using ComptesAD.Interface.Formulaires;
using Messages = global::Resources.Messages;

namespace ComptesAD.Interface.Ecrans
{
    /// <summary>
    /// Modèle de l'écran de remplacement de la phrase secrète.
    /// </summary>
    public sealed class ModeleSecret : ModeleEcran
    {
        private readonly ContexteEcrans contexte;

        private MessageEcran message;

        private readonly bool lectureSeule;
        private readonly SaisiePhrase phrase;
        private readonly AsyncRelayCommand remplacer;
        private readonly AsyncRelayCommand retourAccueil;

        /// <param name="contexte">
        /// Contexte de la session et relais de navigation.
        /// </param>
        public ModeleSecret(ContexteEcrans contexte)
        {
            this.contexte = contexte;
            Titre = ExtraStrings.ExtraText07();
            lectureSeule = contexte.Etat.LectureSeule;
            phrase = new SaisiePhrase(Messages.asc(), ExtraStrings.ExtraText11(), ActualiserRemplacer);
            remplacer = new AsyncRelayCommand(RemplacerAsync, PeutRemplacer);
            retourAccueil = new AsyncRelayCommand(RetourAccueilAsync, null);
        }

        /// <summary>
        /// Indique que la session est en lecture seule.
        /// </summary>
        public bool LectureSeule
        {
            get { return lectureSeule; }
        }

        /// <summary>
        /// Nouvelle phrase à saisir et à confirmer.
        /// </summary>
        public SaisiePhrase Phrase
        {
            get { return phrase; }
        }

        public AsyncRelayCommand Remplacer
        {
            get { return remplacer; }
        }

        public AsyncRelayCommand RetourAccueil
        {
            get { return retourAccueil; }
        }

        /// <summary>
        /// Message d'avancement ou de résultat.
        /// </summary>
        public MessageEcran MessageZone
        {
            get { return message; }
            private set { SetProperty(ref message, value, Messages.aPZ()); }
        }

        public string Texte1
        {
            get { return ExtraStrings.ExtraText04(); }
        }

        public string Texte2
        {
            get { return ExtraStrings.ExtraText09(); }
        }

        public string TexteLectureSeule
        {
            get { return ExtraStrings.ExtraText10(); }
        }

        public string LibelleRemplacer
        {
            get
            {
                return ExtraStrings.ExtraText12();
            }
        }

        public string LibelleRetour
        {
            get
            {
                return ExtraStrings.ExtraText02();
            }
        }

        /// <summary>
        /// Envoie la phrase saisie puis recharge le serveur avant de changer d'écran.
        /// </summary>
        private async Task RemplacerAsync()
        {
            // Repeats the PeutRemplacer rule so that a direct call cannot send an invalid phrase
            // or write during a read-only session.
            if (!Phrase.Valide || LectureSeule) return;
            MessageZone = new MessageEcran(NiveauMessageEcran.Information, ExtraStrings.ExtraText13());

            DataBag parametres = new DataBag();
            parametres[Messages.ef()] = Phrase.Valeur;
            ServiceResponse reponse = await contexte.SendRequest(Messages.KP(), parametres).ConfigureAwait(true);
            // Checked after every await: once the screen has been quit, nothing further may change
            // its state or navigate.
            if (Quitte) return;

            if (!reponse.IsSuccess)
            {
                MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, reponse.ErrorMessage);
                return;
            }
            // These state changes come before LoadServer, and the reload is awaited before the
            // next screen is chosen from its result.
            contexte.Etat.Reassociation = true;
            contexte.Etat.Reset();
            await contexte.LoadServer().ConfigureAwait(true);
            if (Quitte) return;

            // A null server after the reload also leads to the settings screen, with Apres set so
            // the settings screen knows where it came from.
            if (contexte.Etat.Serveur != null && contexte.Etat.Serveur.IsVerified)
            {
                await contexte.ShowFile().ConfigureAwait(true);
            }
            else
            {
                await contexte.ShowSettings(new ParametresReglages { Apres = Messages.fe() }).ConfigureAwait(true);
            }
        }

        private void ActualiserRemplacer()
        {
            // Null-conditional because the SaisiePhrase callback is wired before remplacer is
            // assigned in the constructor, so a call during construction finds Remplacer still
            // null.
            Remplacer?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Le remplacement demande une phrase valide hors lecture seule.
        /// </summary>
        private bool PeutRemplacer()
        {
            return Phrase.Valide && !LectureSeule;
        }

        /// <summary>
        /// Aucune modification, un retour s'applique même en lecture seule.
        /// </summary>
        private Task RetourAccueilAsync()
        {
            // Only navigates with no parameters, so it is allowed in read-only mode too.
            return contexte.ShowHome(null);
        }
    }
}
