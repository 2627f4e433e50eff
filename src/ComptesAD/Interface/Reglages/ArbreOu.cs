using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Annotations;
using App.Commands;
using ComptesAD.Interface.Ecrans;
using Core;

namespace ComptesAD.Interface.Reglages
{
    /// <summary>
    /// Arbre des unités d'organisation dans la section « Emplacements ».
    /// </summary>
    /// <remarks>
    /// Les enfants d'un nœud ne sont chargés qu'au premier déroulage.
    /// </remarks>
    public sealed class ArbreOu : ObservableObject
    {
        /// <summary>
        /// Screen context used to send requests for child units.
        /// </summary>
        private readonly ContexteEcrans _contexte;

        private NoeudOu _selection;

        private readonly string _dnRacine;

        private readonly NoeudOu _racine;

        /// <summary>
        /// Keys are DNs compared without regard to case. A reload stores the new node under the
        /// same DN, so Recharger always finds the node currently shown.
        /// </summary>
        private readonly Dictionary<string, NoeudOu> _parDn =
            new Dictionary<string, NoeudOu>(StringComparer.OrdinalIgnoreCase);

        private readonly ObservableCollection<NoeudOu> _noeuds =
            new ObservableCollection<NoeudOu>();

        private EventHandler _selectionChangee;

        /// <summary>Texte tant qu'un nœud charge ses enfants.</summary>
        public static string TexteChargement => Localizer.Translate(Resources.Messages.ArborescenceEnCours);

        /// <summary>Texte quand un nœud est affiché mais ne contient rien.</summary>
        public static string TexteVide => Localizer.Translate(Resources.Messages.ListeLieeVide);

        /// <summary>Crée l'arbre et sa racine (le domaine).</summary>
        /// <param name="contexte">Contexte des écrans.</param>
        public ArbreOu(ContexteEcrans contexte)
        {
            _contexte = contexte;

            var serveur = contexte.Etat.Serveur?.Locale ?? Resources.Messages.Vide();
            // The root DN comes from the server name through PrefixLabels. The root label shows
            // the server name as it is.
            _dnRacine = global::Annotations.TextNormalizer.PrefixLabels(serveur);

            // The root has no account count and starts with a loading entry, so it can be expanded
            // before any request.
            _racine = new NoeudOu(this, _dnRacine,
                Localizer.Format(Resources.Messages.DomaineLibelle, new object[] { serveur }),
                aDesEnfants: true, comptes: 0, pourFermeture: true);
            _parDn[_dnRacine] = _racine;
            _noeuds.Add(_racine);
        }

        /// <summary>DN de la racine de l'annuaire.</summary>
        public string DnRacine => _dnRacine;

        /// <summary>Racine de l'arbre.</summary>
        public NoeudOu Racine => _racine;

        /// <summary>Nœuds de premier niveau affichés par l'arborescence.</summary>
        public ObservableCollection<NoeudOu> Noeuds => _noeuds;

        /// <summary>Libellé accessible de l'arborescence.</summary>
        public string LibelleAccessible => Localizer.Translate(Resources.Messages.OrganisationArborescenceAccessible);

        /// <summary>DN de l'unité d'organisation sélectionnée.</summary>
        public string Selection
        {
            get => _selection?.Dn;
        }

        /// <summary>
        /// Levé à chaque changement de sélection.
        /// </summary>
        public event EventHandler SelectionChanged
        {
            // Delegates are immutable, so Combine builds a new list. The swap is retried until no
            // other thread has replaced the handler between the read and the write.
            add
            {
                EventHandler originale, precedente;
                do
                {
                    originale = _selectionChangee;
                    precedente = (EventHandler)Delegate.Combine(originale, value);
                }
                while ((object)Interlocked.CompareExchange(ref _selectionChangee, precedente, originale) != (object)originale);
            }
            // Same retry loop as add, so a concurrent subscription is never lost.
            remove
            {
                EventHandler originale, precedente;
                do
                {
                    originale = _selectionChangee;
                    precedente = (EventHandler)Delegate.Remove(originale, value);
                }
                while ((object)Interlocked.CompareExchange(ref _selectionChangee, precedente, originale) != (object)originale);
            }
        }

        /// <summary>Retient le nœud sélectionné et désélectionne le précédent.</summary>
        internal void SelectNode(NoeudOu noeud)
        {
            // Selecting the same node again does not clear its own flag.
            if (_selection != null && !ReferenceEquals(_selection, noeud))
                _selection.Deselect();

            _selection = noeud;
            // Both notifications run after _selection is assigned, so handlers reading Selection
            // see the new node.
            OnPropertyChanged(nameof(Selection));
            _selectionChangee?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Charge les enfants directs d'un nœud.</summary>
        internal async Task LoadNodeChildrenAsync(NoeudOu noeud)
        {
            // The root sends no location, so the server lists top-level units. Other nodes send
            // their own DN.
            var parametres = new DataBag { [Resources.Messages.Emplacement] = noeud.EstRacine ? null : noeud.Dn };
            // The continuation stays on the UI thread because Enfants is bound to the tree view.
            var reponse = await _contexte.SendRequest(Resources.Messages.UrlOus, parametres).ConfigureAwait(true);

            // Children are cleared only once the response arrives, so the loading entry stays
            // visible during the request. On failure the branch holds a single error entry.
            noeud.Enfants.Clear();
            if (!reponse.IsSuccess)
            {
                noeud.Enfants.Add(NoeudOu.Simple(reponse.ErrorMessage));
            }
            else
            {
                foreach (var element in reponse.Payload.GetList(Resources.Messages.ListePrincipale))
                {
                    // Entries that are not DataBag records are skipped.
                    if (!(element is DataBag fiche))
                        continue;

                    var enfant = new NoeudOu(this, fiche.GetString(Resources.Messages.Dn) ?? Resources.Messages.Vide(),
                        fiche.GetString(Resources.Messages.Libelle) ?? Resources.Messages.Vide(),
                        aDesEnfants: fiche.GetBool(Resources.Messages.ADesEnfants, false),
                        comptes: fiche.GetInt(Resources.Messages.Comptes, 0),
                        pourFermeture: false);
                    _parDn[enfant.Dn] = enfant;
                    noeud.Enfants.Add(enfant);
                }

                // Une branche n'est jamais laissée sans rien.
                if (noeud.Enfants.Count == 0)
                    noeud.Enfants.Add(NoeudOu.Simple(TexteVide));
            }
        }

        /// <summary>Déplie la racine et charge ses enfants.</summary>
        public Task ExpandRootAsync() => _racine.OpenAsync();

        /// <summary>Déplie et recharge le nœud dont le DN est indiqué, s'il figure dans l'arbre.</summary>
        /// <param name="dn">Distinguished Name du nœud.</param>
        public Task Recharger(string dn)
        {
            // An unknown DN reloads nothing and returns a completed task.
            if (!_parDn.TryGetValue(dn, out var noeud))
                return Task.FromResult(0);
            return noeud.ExpandAsync();
        }
    }
}
