/*
 * Manages the location for one role against the shared ArbreOu, whose current selection (a DN)
 * feeds two actions. Utiliser copies the selected DN into the text field and hands it to the
 * parent section. Creer asks the server to create an organisational unit under the selection,
 * records the returned DN the same way, then reloads the parent node in the tree. A
 * SelectionChanged subscription re-evaluates Utiliser and refreshes the Destination text whenever
 * the tree selection moves.
 */
using System.Threading.Tasks;
using Annotations;
using App.Commands;
using AsyncCommands;
using ComptesAD.Interface.Ecrans;
using Core;

namespace ComptesAD.Interface.Reglages
{
    /// <summary>
    /// Emplacement associé à un rôle dans la section « Emplacements ».
    /// </summary>
    public sealed class RoleOu : ObservableObject
    {
        private string _chemin;

        private readonly SectionEmplacements _parent;
        private readonly ArbreOu _arbre;

        private bool _estPropose;

        private string _nomNouveau;

        private string _destination;

        private MessageEcran _messageLocal;

        private readonly string _role;
        private readonly string _libelle;
        private readonly Formulaires.ChampTexte _nomNouveauVerrouille;
        private readonly RelayCommand _utiliser;
        private readonly AsyncRelayCommand _creer;

        internal RoleOu(SectionEmplacements parent, ArbreOu arbre, string role, string libelle,
            string nomNouveauInitial, string cheminInitial, bool proposee,
            System.Action<RoleOu, string> requeter)
        {
            _chemin = Resources.Messages.Vide();
            _destination = Resources.Messages.Vide();

            _parent = parent;
            _arbre = arbre;
            _role = role;
            _libelle = libelle;
            _nomNouveau = nomNouveauInitial;
            // Counts as proposed only when the caller says so and there is an initial path;
            // cheminInitial must not be null, since its Length is read here and again in Definir.
            _estPropose = proposee && cheminInitial.Length > 0;

            // The field's change callback passes this role and the trimmed input to requeter. Its
            // identifier is a fixed prefix plus the role name.
            _nomNouveauVerrouille = new Formulaires.ChampTexte(Resources.Messages.PortailChampPrefixePrefere + role,
                libelle, cheminInitial,
                valeur => requeter(this, valeur.Trim()), null, null, Formulaires.LargeurChamp.Large, false);

            // Utiliser can run only while the tree has a selection. Creer is disabled while the
            // parent section is read-only.
            _utiliser = new RelayCommand(EnregistrerSelection, () => _arbre.Selection != null);
            _creer = new AsyncRelayCommand(CreerOrganisation, () => !_parent.LectureSeule);

            // Chemin and Destination are filled before the subscription below, so both already
            // have display text when the first selection event arrives.
            Definir(cheminInitial);
            ActualiserDestination();
            _arbre.SelectionChanged += (_, __) =>
            {
                // Needed because the CanExecute predicate reads the tree's selection. Without this
                // call the button's enabled state would not follow a selection change.
                _utiliser.RaiseCanExecuteChanged();
                ActualiserDestination();
            };
        }

        /// <summary>Rôle envoyé au serveur.</summary>
        public string Role => _role;

        /// <summary>Libellé visible du rôle.</summary>
        public string Libelle => _libelle;

        /// <summary>Champ du chemin de l'emplacement pour ce rôle.</summary>
        public Formulaires.ChampTexte Champ => _nomNouveauVerrouille;

        /// <summary>Commande qui retient l'unité d'organisation sélectionnée comme emplacement.</summary>
        public RelayCommand Utiliser => _utiliser;

        /// <summary>Commande qui crée une nouvelle unité d'organisation.</summary>
        public AsyncRelayCommand Creer => _creer;

        /// <summary>Libellé textuel du bouton de création de nouvelle unité d'organisation.</summary>
        public string LibelleNouveau => Localizer.Translate(Resources.Messages.ListeLieeNouveau);

        /// <summary>
        /// Nom accessible de l'action de création de nouvelle unité d'organisation.
        /// </summary>
        public string NomNouveauAccessible =>
            Localizer.Format(Resources.Messages.ListeLieeNouveauFormater, new object[] { Libelle.ToLowerInvariant() });

        /// <summary>Texte associé à un emplacement proposé.</summary>
        public string TexteProposee => Localizer.Translate(Resources.Messages.ArborescenceMessageVide);

        /// <summary>Chemin de l'emplacement choisi.</summary>
        public string Chemin
        {
            get => _chemin;
            private set => SetProperty(ref _chemin, value, nameof(Chemin));
        }

        /// <summary>Vrai quand l'emplacement est proposé.</summary>
        public bool Proposee
        {
            get => _estPropose;
            private set => SetProperty(ref _estPropose, value, nameof(Proposee));
        }

        /// <summary>Nom de l'unité d'organisation à créer.</summary>
        public string NomNouveau
        {
            get => _nomNouveau;
            // A null assignment is stored as the empty string, so the Trim calls in
            // CreerOrganisation never see null.
            set => SetProperty(ref _nomNouveau, value ?? Resources.Messages.Vide(), nameof(NomNouveau));
        }

        /// <summary>Destination de création choisie dans l'arbre.</summary>
        public string Destination
        {
            get => _destination;
            private set => SetProperty(ref _destination, value, nameof(Destination));
        }

        /// <summary>
        /// Message d'état propre au rôle.
        /// </summary>
        public MessageEcran MessageLocal
        {
            get => _messageLocal;
            private set => SetProperty(ref _messageLocal, value, nameof(MessageLocal));
        }

        /// <summary>
        /// A non-empty DN is shown through ReverseLabels. An empty one shows the localised text for
        /// an undefined location.
        /// </summary>
        internal void Definir(string chemin) =>
            Chemin = chemin.Length > 0
                ? global::Annotations.TextNormalizer.ReverseLabels(chemin)
                : Localizer.Translate(Resources.Messages.EmplacementNonDefini);

        /// <summary>
        /// L'emplacement n'est plus proposé.
        /// </summary>
        internal void ClearProposed()
        {
            Proposee = false;
        }

        private void ActualiserDestination()
        {
            var selection = _arbre.Selection;
            // If ReverseLabels turns the selected DN into an empty string, the raw DN is shown
            // instead, so the destination text always names the selection.
            Destination = selection != null ? Localizer.Format(Resources.Messages.ParcourirDestinationSelectionnee,
                new object[]
                {
                    global::Annotations.TextNormalizer.ReverseLabels(selection).Length > 0
                        ? global::Annotations.TextNormalizer.ReverseLabels(selection)
                        : selection
                }) : Localizer.Translate(Resources.Messages.ParcourirDestinationNonSelectionnee);
        }

        /// <summary>
        /// Updates the visible field first, then lets the parent store the value for this role.
        /// Both actions depend on this order, because EnregistrerSelection reads the parent's error
        /// right after this call.
        /// </summary>
        private void Emettre(string valeur)
        {
            Champ.Pousser(valeur);
            _parent.SaveRoleValue(this, valeur);
        }

        /// <summary>Mémorise l'unité d'organisation sélectionnée comme nouvel emplacement.</summary>
        private void EnregistrerSelection()
        {
            var selection = _arbre.Selection;
            if (selection == null)
                return;

            Emettre(selection);

            // Any validation error the parent now holds for this role replaces the success
            // message. That message joins the label, a separator, the readable path (or the raw DN
            // if that is empty) and a closing mark.
            var erreur = _parent.Erreur(Role);
            MessageLocal = erreur != null
                ? new MessageEcran(NiveauMessageEcran.Erreur, erreur, null, null, null, null)
                : new MessageEcran(NiveauMessageEcran.Succes,
                    Libelle + Resources.Messages.SeparateurLibelle +
                    (global::Annotations.TextNormalizer.ReverseLabels(selection).Length > 0
                        ? global::Annotations.TextNormalizer.ReverseLabels(selection)
                        : selection) + Resources.Messages.FinMessage, null, null, null, null);
        }

        private async Task CreerOrganisation()
        {
            var selection = _arbre.Selection;
            // Without a destination no request is sent. The user gets an information message
            // naming the unit they wanted to create.
            if (selection == null)
            {
                MessageLocal = new MessageEcran(NiveauMessageEcran.Information,
                    Localizer.Format(Resources.Messages.ORGManqueDestinationCreation, new object[] { NomNouveau }),
                    null, null, null, null);
                return;
            }

            // The selected DN is sent as the parent location and the trimmed name as the new
            // label.
            var parametres = new DataBag
            {
                [Resources.Messages.Emplacement] = selection,
                [Resources.Messages.Libelle] = NomNouveau.Trim()
            };
            var reponse = await _parent.SendRequest(Resources.Messages.UrlOuExiste, parametres).ConfigureAwait(true);
            // On failure the server's error text is shown, and neither the field nor the parent is
            // updated.
            if (!reponse.IsSuccess)
            {
                MessageLocal = new MessageEcran(NiveauMessageEcran.Erreur, reponse.ErrorMessage, null, null, null, null);
                return;
            }

            // A response without a DN records an empty string, which Definir would then display as
            // an undefined location.
            var dn = reponse.Payload.GetString(Resources.Messages.Dn) ?? Resources.Messages.Vide();
            Emettre(dn);
            // The success message repeats the trimmed name and the readable form of the new DN.
            // After it, only the selected node is reloaded, because it is the only one whose
            // children changed.
            MessageLocal = new MessageEcran(NiveauMessageEcran.Succes,
                Localizer.Format(Resources.Messages.ORGCreation,
                    new object[] { NomNouveau.Trim(), global::Annotations.TextNormalizer.ReverseLabels(dn) }),
                null, null, null, null);

            // Recharge le seul nœud dont les enfants ont changé.
            await _arbre.Recharger(selection).ConfigureAwait(true);
        }
    }
}
