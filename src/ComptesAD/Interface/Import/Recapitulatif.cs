/*
 * Reads an import report held as DataBag values and builds what the preview needs: category chips,
 * line keys, filtered and sorted alerts, a blocking verdict, per-category counts and a
 * Recapitulatif summary. Every reader takes lines through EnumerateLignes, which keeps only the
 * DataBag entries of the Lignes list. BuildLineKey gives each line a key. ApplyDecisions uses
 * those keys to turn preview decisions back into line labels and returns them in a new bag. The
 * counting methods share EstRenseigne as their test of whether a value is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Commands;
using ComptesAD.Aide;
using ComptesAD.Interface.Dto;
using ComptesAD.Interface.MiseAJour;
using Core;

namespace ComptesAD.Interface.Import
{
    /// <summary>Lecture des lignes d’un rapport d’import pour l’aperçu.</summary>
    public static class RegleImport
    {
        /// <summary>Catégories d’affichage, pastilles de l’aperçu dans l’ordre voulu.</summary>
        public static readonly IReadOnlyList<CategorieApercu> Categories = new[]
        {
            new CategorieApercu(CleImport.Nomlibre, Localizer.Translate(CleTexte.TitreRemplacementCompte), true, false),
            new CategorieApercu(CleImport.Creation, Localizer.Translate(CleTexte.TitreCreations), false, false),
            new CategorieApercu(CleImport.ChangementClasse, Localizer.Translate(CleTexte.TitreDeplacementAvant), false, false),
            new CategorieApercu(CleImport.Renomme, Localizer.Translate(CleTexte.TitreCompteRenomme), false, true),
            new CategorieApercu(CleImport.Retour, Localizer.Translate(CleTexte.TitreRetourAttenteClasse), false, false),
            new CategorieApercu(CleImport.Adoption, Localizer.Translate(CleTexte.TitreAdoptionOutil), false, false),
            new CategorieApercu(CleImport.Reparation, Localizer.Translate(CleTexte.TitreReparationsImport), false, true),
            new CategorieApercu(CleImport.Sansclasse, Localizer.Translate(CleTexte.TitreSansClasse), false, false),
            new CategorieApercu(CleImport.Depart, Localizer.Translate(CleTexte.TitreDepart), false, false),
            new CategorieApercu(CleImport.Suppression, Localizer.Translate(CleTexte.TitreSuppressionsPrevues), false, false),
            new CategorieApercu(CleImport.Refus, Localizer.Translate(CleTexte.TitreEchouesImport), false, true),
            new CategorieApercu(CleImport.Doublon, Localizer.Translate(CleTexte.TitreSignalementsDeja), false, false),
            new CategorieApercu(CleImport.Avenir, Localizer.Translate(CleTexte.TitreChangementsAvenir), false, false)
        };

        /// <summary>Actions d’alerte qui ne bloquent pas l’import.</summary>
        private static readonly HashSet<string> _actionsEmbarquees = new HashSet<string>(StringComparer.Ordinal)
        {
            "ACTION_SETPROP",
            "ACTION_SETDESCR",
            "ACTION_SETFIRE",
            "ACTION_SETTEL",
            "ACTION_CHANGE_PERIMETRE_RACINE",
            "ACTION_CHANGE_PRIVATE"
        };

        /// <summary>Libellé de la ligne dans le rapport.</summary>
        public static string GetLabel(DataBag ligne)
        {
            // A line with no RegleImport string falls back to CleVueImport.Inconnue. Several such
            // lines then share one label and collide in the label-keyed bags and dictionaries
            // below.
            return ligne.GetString(CleVueImport.RegleImport) ?? CleVueImport.Inconnue;
        }

        /// <summary>Clé qui distingue une ligne de l’aperçu : par l’enfant, sinon par le parent, sinon par le libellé.</summary>
        public static string BuildLineKey(DataBag ligne)
        {
            // A null line gets a fixed key instead of throwing.
            if (ligne == null)
            {
                return CleVueImport.CleSansLigne;
            }

            // The child identifier wins. For example, a line with child identifier X that also has
            // a parent still gives PrefixeChang + X. Each source has its own prefix, so the same
            // identifier coming from a child and from a parent gives two distinct keys.
            string identifiant = ligne.GetBag(CleVueImport.Enfant)?.GetString(CleVueImport.Identifiant);
            if (!string.IsNullOrEmpty(identifiant))
            {
                return CleVueImport.PrefixeChang + identifiant;
            }

            // Reached only when the child bag is missing or has an empty identifier.
            string identifiantParent = ligne.GetBag(CleVueImport.Parent)?.GetString(CleVueImport.IdentifiantParent);
            if (!string.IsNullOrEmpty(identifiantParent))
            {
                return CleVueImport.PrefixeChangPar + identifiantParent;
            }

            // Last resort, the label. Two lines with the same label and no identifiers get the
            // same key.
            return CleVueImport.PrefixeChangMan + GetLabel(ligne);
        }

        /// <summary>Compose, à partir du rapport, les décisions prises dans l’aperçu.</summary>
        public static DataBag ApplyDecisions(DataBag rapport, DecisionsApercu decisions, string perimetre = null,
            bool confirme = false)
        {
            var lignesParCle = new Dictionary<string, DataBag>(StringComparer.Ordinal);
            foreach (var ligne in EnumerateLignes(rapport))
            {
                // A later line with the same key overwrites the earlier one, so a duplicate key
                // resolves to the last line in the report.
                lignesParCle[BuildLineKey(ligne)] = ligne;
            }

            var decochees = new List<object>();
            var cochees = new List<object>();
            foreach (var coche in decisions.Coches)
            {
                // A decision whose key matches no line is dropped. Ticks only count for lines
                // whose Cochable value is set, and each such line is filed by its label in either
                // the ticked or the unticked list.
                if (lignesParCle.TryGetValue(coche.Key, out DataBag ligne) && EstRenseigne(ligne, CleVueImport.Cochable))
                {
                    (coche.Value ? cochees : decochees).Add(GetLabel(ligne));
                }
            }

            // Identifiants and Reponses are re-keyed from line key to label. Two keys that resolve
            // to the same label leave only the last decision.
            var identifiants = new DataBag();
            foreach (var identifiant in decisions.Identifiants)
            {
                if (lignesParCle.TryGetValue(identifiant.Key, out DataBag ligne))
                {
                    identifiants[GetLabel(ligne)] = identifiant.Value;
                }
            }

            var reponses = new DataBag();
            foreach (var reponse in decisions.Reponses)
            {
                if (lignesParCle.TryGetValue(reponse.Key, out DataBag ligne))
                {
                    reponses[GetLabel(ligne)] = reponse.Value;
                }
            }

            // EffacerEmployeeId and NouvelIdentifiant contribute only the labels of their matched
            // keys; their values are not read here.
            var effacerEmployeeId = new List<object>();
            foreach (var effacer in decisions.EffacerEmployeeId)
            {
                if (lignesParCle.TryGetValue(effacer.Key, out DataBag ligne))
                {
                    effacerEmployeeId.Add(GetLabel(ligne));
                }
            }

            var nouvelIdentifiant = new List<object>();
            foreach (var nouvel in decisions.NouvelIdentifiant)
            {
                if (lignesParCle.TryGetValue(nouvel.Key, out DataBag ligne))
                {
                    nouvelIdentifiant.Add(GetLabel(ligne));
                }
            }

            var options = new DataBag();
            options[CleVueImport.SectionSuppressions] = decisions.SectionSuppressions;
            options[CleVueImport.EffacerEmployeeId] = effacerEmployeeId;
            options[CleVueImport.NouvelIdentifiant] = nouvelIdentifiant;
            // Written only when set, so an unset decision leaves the key absent rather than
            // writing false.
            if (decisions.RetirerProtection.HasValue)
            {
                options[CleVueImport.RetirerProtection] = decisions.RetirerProtection.Value;
            }

            var resultat = new DataBag();
            // Domaine and Serveur are copied unchanged from the report.
            resultat[CleVueImport.Domaine] = rapport[CleVueImport.Domaine];
            resultat[CleVueImport.Serveur] = rapport[CleVueImport.Serveur];
            resultat[CleVueImport.Decochees] = decochees;
            resultat[CleVueImport.Cochees] = cochees;
            resultat[CleVueImport.Identifiants] = identifiants;
            resultat[CleVueImport.Choix] = reponses;
            // The explicit argument wins, then the report's Perimetre, then PerimetreParDefaut.
            // For example, a null argument with an empty report value gives the default.
            string perimetreRetenu = !string.IsNullOrEmpty(perimetre) ? perimetre : rapport.GetString(CleVueImport.Perimetre);
            resultat[CleVueImport.Perimetre] = string.IsNullOrEmpty(perimetreRetenu)
                ? CleVueImport.PerimetreParDefaut
                : perimetreRetenu;
            resultat[CleVueImport.Options] = options;
            resultat[CleVueImport.Confirme] = confirme;
            return resultat;
        }

        /// <summary>
        /// Libellés cités par les actions du rapport dont la ligne existe et n’a pas été touchée.
        /// </summary>
        public static List<string> NettoyerActionsNonLieesRapport(DataBag rapport,
            ICollection<string> clesTouchees = null)
        {
            var descriptifsParLibelle = new Dictionary<string, DataBag>(StringComparer.Ordinal);
            foreach (var descriptif in EnumerateLignes(rapport))
            {
                // Indexes lines by label. A later line with the same label replaces the earlier
                // one.
                descriptifsParLibelle[GetLabel(descriptif)] = descriptif;
            }

            var absents = new List<string>();
            foreach (object entree in rapport.GetList(CleVueImport.ActionRapport))
            {
                if (!(entree is DataBag ligne))
                {
                    continue;
                }

                // Each action names a line label under the Lignes key. The name is kept only if a
                // line with that label exists, that line's key is not in clesTouchees (null means
                // no key is touched), and the name is not already in the list.
                string nom = ligne.GetString(CleVueImport.Lignes) ?? CleVueImport.Inconnue;
                if (descriptifsParLibelle.TryGetValue(nom, out DataBag descriptif)
                    && (clesTouchees == null || !clesTouchees.Contains(BuildLineKey(descriptif)))
                    && !absents.Contains(nom))
                {
                    absents.Add(nom);
                }
            }

            // Names come out in the order of the report's actions, each at most once.
            return absents;
        }

        /// <summary>Trie les alertes par rang de niveau, l’ordre d’origine départageant les égalités.</summary>
        public static List<DataBag> SortAlertes(IEnumerable<object> alertes)
        {
            // A null input gives an empty list. Entries that are not DataBag are dropped.
            var descriptifs = new List<DataBag>();
            if (alertes != null)
            {
                foreach (object entree in alertes)
                {
                    if (entree is DataBag descriptif)
                    {
                        descriptifs.Add(descriptif);
                    }
                }
            }

            // Each alert is paired with its position so ThenBy keeps input order among equal
            // ranks. For example, levels [rapport, erreur, rapport] give [erreur, rapport #0,
            // rapport #2].
            return descriptifs
                .Select((x, i) => (x, i))
                .OrderBy(p => RangNaturel(p.x.GetString(CleVueImport.MethodeCalcul)))
                .ThenBy(p => p.i)
                .Select(p => p.x)
                .ToList();
        }

        /// <summary>Alertes du rapport retenues pour l’aperçu, triées par <see cref="SortAlertes"/>.</summary>
        public static List<DataBag> GetFilteredAlertes(DataBag rapport)
        {
            IReadOnlyList<object> alertes = rapport.GetList(CleAlerte.Groups);
            // If any group has identifier ACTION_SETPROP, groups whose identifier equals
            // CleAlerte.ActionExclue are removed by the filter below.
            bool exclureAction = alertes.OfType<DataBag>()
                .Any(x => x.GetString(CleAlerte.Identifiant) == "ACTION_SETPROP");
            return SortAlertes(alertes)
                .Where(x =>
                {
                    string niveau = x.GetString(CleVueImport.MethodeCalcul);
                    // Only the erreur, rapport and RAPPORTFILS levels pass. rapportdpts and
                    // unknown levels are sorted by SortAlertes but then dropped here.
                    return (niveau == "RAPPORTFILS" || niveau == "rapport" || niveau == "erreur")
                        && (!exclureAction || x.GetString(CleAlerte.Identifiant) != CleAlerte.ActionExclue);
                })
                .ToList();
        }

        /// <summary>Nombre d’alertes retenues qui ne sont pas des erreurs.</summary>
        public static int CountAlertes(DataBag rapport)
        {
            // What remains after filtering are the rapport and RAPPORTFILS alerts.
            return GetFilteredAlertes(rapport).Count(x => x.GetString(CleVueImport.MethodeCalcul) != "erreur");
        }

        /// <summary>Le rapport porte des alertes qui empêchent l’import.</summary>
        public static bool IsBlocked(DataBag rapport)
        {
            // With no non-error alert, nothing blocks, whatever the report type. Alerts at the
            // erreur level alone never block here.
            if (CountAlertes(rapport) == 0)
            {
                return false;
            }

            // For a report of type CleAlerte.Manual, any counted alert blocks.
            if (rapport.GetString(CleVueImport.Type) == CleAlerte.Manual)
            {
                return true;
            }

            // Otherwise the import is blocked only when a rapport-level group has an identifier
            // outside _actionsEmbarquees. A missing identifier maps to the empty string and so
            // blocks. This scan reads the unfiltered groups, so the ActionExclue removal does not
            // apply to it.
            return rapport.GetList(CleAlerte.Groups).OfType<DataBag>().Any(x =>
                x.GetString(CleVueImport.MethodeCalcul) == "rapport"
                && !_actionsEmbarquees.Contains(x.GetString(CleAlerte.Identifiant) ?? string.Empty));
        }

        /// <summary>Résumé du brouillon préparé depuis le rapport, pour le relire avant envoi.</summary>
        public static Recapitulatif Summarize(DataBag brouillon)
        {
            var recapitulatif = new Recapitulatif();
            foreach (var rapport in EnumerateLignes(brouillon))
            {
                // Unanswered questions are counted for every line before the actionable check, so
                // inactive lines count too.
                var etat = rapport.GetBag(CleVueImport.QuestionMaitrePb);
                if (etat != null && etat[CleVueImport.Reponse] == null)
                {
                    recapitulatif.QuestionsSansReponse += 1;
                }

                // Only active lines that have at least one action feed the counters below.
                if (!EstActionnable(rapport))
                {
                    continue;
                }

                // Types with no case here, such as Nomlibre, Refus, Doublon or Avenir, add nothing
                // to the summary.
                switch (rapport.GetString(CleVueImport.TypeListe))
                {
                    case CleImport.Creation:
                        recapitulatif.Creations++;
                        break;
                    case CleImport.Sansclasse:
                        // Sansclasse lines add to Creations, and also to CreationsSansClasse, only
                        // when they have no parent. For example, two such lines, one of them with
                        // a parent, give Creations 1 and CreationsSansClasse 1.
                        if (!EstRenseigne(rapport, CleVueImport.Parent))
                        {
                            recapitulatif.Creations++;
                            recapitulatif.CreationsSansClasse++;
                        }
                        break;
                    case CleImport.ChangementClasse:
                        recapitulatif.ChangementsClasse++;
                        break;
                    case CleImport.Retour:
                        recapitulatif.Retours++;
                        break;
                    case CleImport.Renomme:
                        recapitulatif.Renommages++;
                        break;
                    case CleImport.Adoption:
                        // Adoptions without a child are skipped here. CountCategories counts the
                        // same lines as GroupesRepris.
                        if (EstRenseigne(rapport, CleVueImport.Enfant))
                        {
                            recapitulatif.Adoptions++;
                        }
                        break;
                    case CleImport.Reparation:
                        recapitulatif.Reparations++;
                        break;
                    case CleImport.Depart:
                        recapitulatif.Departs++;
                        break;
                    case CleImport.Suppression:
                        recapitulatif.Suppressions++;
                        break;
                }
            }
            return recapitulatif;
        }

        /// <summary>Rang d’un niveau d’alerte pour le tri, 9 pour un niveau inconnu.</summary>
        private static int RangNaturel(string texte)
        {
            // A lower rank sorts first: erreur 0, rapport 1, RAPPORTFILS 2, rapportdpts 3, and 9
            // for anything else including null. The comparison is case-sensitive.
            if (texte == "erreur")
            {
                return 0;
            }

            if (texte == "rapport")
            {
                return 1;
            }

            if (texte == "RAPPORTFILS")
            {
                return 2;
            }

            if (texte == "rapportdpts")
            {
                return 3;
            }

            return 9;
        }

        /// <summary>Comptes des lignes et des décochées par pastille.</summary>
        public static ComptesCategories CountCategories(DataBag brouillon)
        {
            var comptes = new ComptesCategories();

            // Every chip starts at zero, so a category with no lines still shows up with counts.
            foreach (var categorie in Categories)
            {
                comptes.Lignes[categorie.Code] = 0;
                comptes.Decoches[categorie.Code] = 0;
            }

            foreach (var rapport in EnumerateLignes(brouillon))
            {
                string code = rapport.GetString(CleVueImport.TypeListe) ?? CleVueImport.Inconnue;
                // An unknown type code gets its own zeroed entries, so the increments below never
                // hit a missing key.
                if (!comptes.Lignes.ContainsKey(code))
                {
                    comptes.Lignes[code] = 0;
                    comptes.Decoches[code] = 0;
                }

                // Adoption lines without a child are counted as GroupesRepris and left out of both
                // Lignes and Decoches.
                if (code == CleImport.Adoption && !EstRenseigne(rapport, CleVueImport.Enfant))
                {
                    comptes.GroupesRepris++;
                    continue;
                }

                comptes.Lignes[code] += 1;
                // A line counts as unticked when it is tickable and its Actif value is not set.
                if (EstRenseigne(rapport, CleVueImport.Cochable) && !EstRenseigne(rapport, CleVueImport.Actif))
                {
                    comptes.Decoches[code] += 1;
                }
            }

            return comptes;
        }

        /// <summary>La ligne est active et porte au moins une action.</summary>
        private static bool EstActionnable(DataBag rapport)
        {
            if (EstRenseigne(rapport, CleVueImport.Actif))
            {
                // Actions must be an IReadOnlyList<object> with at least one entry. Any other type
                // counts as no action.
                if (rapport[CleVueImport.Actions] is IReadOnlyList<object> actions)
                {
                    return actions.Count > 0;
                }
            }

            return false;
        }

        /// <summary>La valeur de la clé est renseignée : vrai, non vide ou non nulle.</summary>
        private static bool EstRenseigne(DataBag ligne, string cle)
        {
            // Setness by runtime type. null, false, an empty string, a zero int or long, and a
            // zero or NaN double count as unset. Any other object falls to the default and counts
            // as set, for example an empty list or a zero float.
            switch (ligne[cle])
            {
                case null:
                    return false;
                case bool booleen:
                    return booleen;
                case string texte:
                    return texte.Length > 0;
                case int entier:
                    return entier != 0;
                case long entierLong:
                    return entierLong != 0L;
                case double reel:
                    return reel != 0d && !double.IsNaN(reel);
                default:
                    return true;
            }
        }

        /// <summary>Lignes du rapport, sans rien quand il n’y a pas de rapport.</summary>
        public static IEnumerable<DataBag> EnumerateLignes(DataBag vue)
        {
            // As an iterator, this body runs only when enumerated, and again on each new
            // enumeration. A null view yields nothing.
            if (vue == null)
            {
                yield break;
            }

            foreach (object entree in vue.GetList(CleVueImport.Lignes))
            {
                // Entries that are not DataBag are skipped silently.
                if (!(entree is DataBag point))
                {
                    continue;
                }

                yield return point;
            }
        }
    }

    /// <summary>Résumé d’un brouillon d’import : quoi créer, quoi rapatrier, quoi déplacer.</summary>
    public sealed class Recapitulatif
    {
        /// <summary>Comptes à créer, avec ou sans classe.</summary>
        public int Creations { get; set; }

        /// <summary>Comptes créés sans classe.</summary>
        public int CreationsSansClasse { get; set; }

        /// <summary>Comptes à déplacer dans une autre classe.</summary>
        public int ChangementsClasse { get; set; }

        /// <summary>Comptes à rapatrier de leur classe d’attente.</summary>
        public int Retours { get; set; }

        /// <summary>Comptes à renommer.</summary>
        public int Renommages { get; set; }

        /// <summary>Comptes gérés à adopter.</summary>
        public int Adoptions { get; set; }

        /// <summary>Comptes à réparer.</summary>
        public int Reparations { get; set; }

        /// <summary>Comptes absents du rapport, à placer en classe de départ.</summary>
        public int Departs { get; set; }

        /// <summary>Comptes gérés à supprimer.</summary>
        public int Suppressions { get; set; }

        /// <summary>Questions du rapport encore sans réponse.</summary>
        public int QuestionsSansReponse { get; set; }
    }
}
