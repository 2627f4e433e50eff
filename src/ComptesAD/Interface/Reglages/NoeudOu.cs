using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Annotations;
using App.Commands;

namespace ComptesAD.Interface.Reglages
{
    /// <summary>
    /// Nœud de l'arbre des unités d'organisation.
    /// </summary>
    public sealed class NoeudOu : ObservableObject
    {
        /// <summary>
        /// Owning tree. It is unset for message entries, which is why every action guards on
        /// _estMessage first.
        /// </summary>
        private readonly ArbreOu _arbre;

        private bool _deplie;

        private bool _selectionne;

        /// <summary>
        /// Set by each load. Only Deplie and OpenAsync test it, so expanding a node starts at most
        /// one load. ExpandAsync reloads without checking it.
        /// </summary>
        private bool _chargeEnCours;
        private readonly string _dn;
        private readonly string _nom;

        private bool _aDesEnfants;

        private readonly int _comptes;
        private readonly bool _estRacine;
        private readonly bool _estMessage;

        private readonly ObservableCollection<NoeudOu> _enfants =
            new ObservableCollection<NoeudOu>();

        internal NoeudOu(ArbreOu arbre, string dn, string nom, bool aDesEnfants, int comptes,
            bool pourFermeture)
        {
            _arbre = arbre;
            _dn = dn;
            _nom = nom;
            // The private setter raises no notification, which is fine during construction.
            ADesEnfants = aDesEnfants;
            _comptes = comptes;
            // pourFermeture marks the root, which always gets a loading entry even without known
            // children.
            _estRacine = pourFermeture;

            // Un nœud qui a des enfants — ou la racine — commence par une entrée d'attente :
            // le déroulage peut s'afficher aussitôt, le temps de la requête.
            if (aDesEnfants || pourFermeture)
                Enfants.Add(Simple(ArbreOu.TexteChargement));
        }

        /// <summary>
        /// Message entries have no tree and no DN of their own.
        /// </summary>
        private NoeudOu(string texte)
        {
            _dn = Resources.Messages.Vide();
            _nom = texte;
            _estMessage = true;
        }

        /// <summary>Fabrique une entrée sans action (« Chargement », « Vide », erreur).</summary>
        internal static NoeudOu Simple(string texte) => new NoeudOu(texte);

        /// <summary>DN de l'unité d'organisation.</summary>
        public string Dn => _dn;

        /// <summary>Libellé du nœud.</summary>
        public string Nom => _nom;

        /// <summary>Vrai quand le nœud a, ou peut avoir, des enfants.</summary>
        public bool ADesEnfants
        {
            get => _aDesEnfants;
            private set => _aDesEnfants = value;
        }

        /// <summary>Nombre de comptes directement dans cette unité d'organisation.</summary>
        public int Comptes => _comptes;

        /// <summary>Vrai pour la racine de l'arbre (le domaine).</summary>
        public bool EstRacine => _estRacine;

        /// <summary>Vrai pour les entrées de substitution (« Chargement », « Vide »).</summary>
        public bool EstMessage => _estMessage;

        /// <summary>
        /// Nombre de comptes directs entre parenthèses, au singulier ou au pluriel ; chaîne
        /// vide s'il n'y en a pas.
        /// </summary>
        public string LibelleComptes
        {
            get
            {
                if (_comptes <= 0)
                    return Resources.Messages.Vide();

                return Resources.Messages.ParentheseOuverte
                    + CodeFormatter.FormatNumberWithUnits(_comptes,
                        Localizer.Translate(Resources.Messages.UnitOrganisationCompteSingulier),
                        Localizer.Translate(Resources.Messages.UnitOrganisationComptesPluriel))
                    + Resources.Messages.ParentheseFermee;
            }
        }

        /// <summary>
        /// Texte annoncé pour un nœud : le nom de l'unité d'organisation puis le nombre de comptes
        /// qu'elle contient.
        /// </summary>
        public string NomAccessible => _nom + LibelleComptes;

        /// <summary>Enfants directs (remplis au déroulage).</summary>
        public ObservableCollection<NoeudOu> Enfants => _enfants;

        /// <summary>Vrai quand le nœud est déplié ; le premier déroulage déclenche le chargement.</summary>
        public bool Deplie
        {
            get => _deplie;
            set
            {
                // SetProperty returns false when the value is unchanged. Only a real change from
                // collapsed to expanded can start a load; collapsing never does.
                if (_estMessage || !SetProperty(ref _deplie, value, nameof(Deplie)))
                    return;

                // The load is started without being awaited, so the setter returns while the
                // request runs.
                if (value && !_chargeEnCours)
                    LoadChildrenAsync();
            }
        }

        /// <summary>
        /// Déplie le nœud et attend la fin du chargement de ses enfants s'ils ne sont pas encore chargés.
        /// </summary>
        public Task OpenAsync()
        {
            if (_estMessage)
                return Task.FromResult(0);

            // Sets the field directly rather than through Deplie, so only the load below runs. Its
            // task is returned so callers can wait for the children.
            SetProperty(ref _deplie, true, nameof(Deplie));
            return !_chargeEnCours ? LoadChildrenAsync() : Task.FromResult(0);
        }

        /// <summary>Vrai quand le nœud est sélectionné ; une seule sélection globale.</summary>
        public bool Selectionne
        {
            get => _selectionne;
            set
            {
                if (_estMessage || !SetProperty(ref _selectionne, value, nameof(Selectionne)))
                    return;

                if (value)
                {
                    _arbre.SelectNode(this);
                    // Selecting an expandable node or the root also expands it, which triggers its
                    // first load.
                    if (ADesEnfants || _estRacine)
                    {
                        if (!_deplie)
                            Deplie = true;
                    }
                }
            }
        }

        internal void Deselect()
        {
            // Bypasses the Selectionne setter, so deselecting never calls SelectNode again.
            if (SetProperty(ref _selectionne, false, Resources.Messages.Deselection))
                OnPropertyChanged(nameof(Selectionne));
        }

        /// <summary>Charge les enfants du nœud.</summary>
        public async Task LoadChildrenAsync()
        {
            _chargeEnCours = true;
            // Previous children are replaced by the loading entry before the request.
            Enfants.Clear();
            Enfants.Add(Simple(ArbreOu.TexteChargement));

            await _arbre.LoadNodeChildrenAsync(this).ConfigureAwait(true);
        }

        /// <summary>Déplie le nœud et recharge ses enfants.</summary>
        public async Task ExpandAsync()
        {
            // A unit just created under this node means it now has children. The flag is raised by
            // hand because the setter does not notify.
            ADesEnfants = true;
            OnPropertyChanged(nameof(ADesEnfants));
            // Set directly so the Deplie setter does not start a second load beside the one below.
            SetProperty(ref _deplie, true, nameof(Deplie));

            await LoadChildrenAsync().ConfigureAwait(true);
        }
    }
}
