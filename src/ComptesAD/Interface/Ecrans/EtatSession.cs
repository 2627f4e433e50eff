/*
 * Mutable session state shared by the screen models through ContexteEcrans. LoadConfiguration
 * fills Configuration, Proposition, SuffixesUpn and Politique, and LoadServer fills Serveur. The
 * import-related members hold the progress of one import, and Reset restores them to their
 * defaults. Server data, configuration, Application, Abandon, Reassociation and ClassesConnues
 * persist across imports. Derived properties read retention periods from Configuration, with fixed
 * fallbacks.
 */
using System.Collections.Generic;
using ComptesAD.Interface.Import;
using Annotations;
using Core;

namespace ComptesAD.Interface.Ecrans
{
    /// <summary>
    /// État de la session côté poste de travail, partagé entre les modèles.
    /// </summary>
    public sealed class EtatSession
    {
        private AccountProfile serveur;
        private DataBag configuration;
        private DataBag proposition;
        private DataBag politique;
        private bool reassociation;
        private DataBag analyse;
        private bool saisie;
        private bool sourceAnnuaire;
        /// <summary>
        /// Starts at the default scope, the same value Reset restores.
        /// </summary>
        private string perimetre = Resources.Messages.DefaultScope();
        private DataBag vue;
        private EtatApplication application;
        private int? abandon;
        private DataBag annulationSource;

        #region Proprietes
        public AccountProfile Serveur
        {
            get
            {
                return serveur;
            }
            set
            {
                serveur = value;
            }
        }

        public DataBag Configuration
        {
            get
            {
                return configuration;
            }
            set
            {
                configuration = value;
            }
        }

        public DataBag Proposition
        {
            get
            {
                return proposition;
            }
            set
            {
                proposition = value;
            }
        }

        /// <summary>Suffixes UPN du domaine et de ses relations.</summary>
        public IReadOnlyList<string> SuffixesUpn
        {
            // Starts as an empty array, so it is never null before LoadConfiguration replaces it
            // with a new list.
            get;
            set;
        } = new string[0];


        public DataBag Politique
        {
            get
            {
                return politique;
            }
            set
            {
                politique = value;
            }
        }

        public bool Reassociation
        {
            get
            {
                return reassociation;
            }
            set
            {
                reassociation = value;
            }
        }

        /// <summary>
        /// ContexteEcrans.ShowColumns opens the columns screen only while this is non-null and
        /// falls back to the file screen otherwise. Clearing it in Reset therefore sends the next
        /// import back to file selection.
        /// </summary>
        public DataBag Analyse
        {
            get
            {
                return analyse;
            }
            set
            {
                analyse = value;
            }
        }

        /// <summary>
        /// Starts as the empty text, the same value Reset restores.
        /// </summary>
        public string NomFichier
        {
            get;
            set;
        } = Resources.Messages.EmptyText();


        public bool Saisie
        {
            get
            {
                return saisie;
            }
            set
            {
                saisie = value;
            }
        }

        public bool SourceAnnuaire
        {
            get
            {
                return sourceAnnuaire;
            }
            set
            {
                sourceAnnuaire = value;
            }
        }

        public string Perimetre
        {
            get
            {
                return perimetre;
            }
            set
            {
                perimetre = value;
            }
        }

        public DataBag Vue
        {
            get
            {
                return vue;
            }
            set
            {
                vue = value;
            }
        }

        /// <summary>
        /// Reset assigns a fresh DecisionsApercu rather than clearing this one, so code still
        /// holding the previous instance keeps seeing the old decisions. The same holds for
        /// DifferencesVues.
        /// </summary>
        public DecisionsApercu Decisions
        {
            get;
            set;
        } = new DecisionsApercu();


        public List<string> DifferencesVues
        {
            get;
            set;
        } = new List<string>();


        public EtatApplication Application
        {
            get
            {
                return application;
            }
            set
            {
                application = value;
            }
        }

        public int? Abandon
        {
            get
            {
                return abandon;
            }
            set
            {
                abandon = value;
            }
        }

        public DataBag AnnulationSource
        {
            get
            {
                return annulationSource;
            }
            set
            {
                annulationSource = value;
            }
        }
        #endregion

        /// <summary>Classes d'objets déjà rencontrées.</summary>
        public List<string> ClassesConnues
        {
            // Reset leaves this list alone, so known classes accumulate across imports for the
            // whole session.
            get;
        } = new List<string>();


        /// <summary>Remet l'analyse et les réglages de l'import à leur valeur par défaut.</summary>
        public void Reset()
        {
            // Leaves Serveur, Configuration, Proposition, SuffixesUpn, Politique, Reassociation,
            // Application and Abandon untouched. A new import therefore keeps the server data and
            // the last application state.
            Analyse = null;
            NomFichier = Resources.Messages.EmptyText();
            Saisie = false;
            SourceAnnuaire = false;
            Perimetre = Resources.Messages.DefaultScope();
            Vue = null;
            Decisions = new DecisionsApercu();
            DifferencesVues = new List<string>();
            AnnulationSource = null;
        }

        /// <summary>Mémorise les classes rencontrées dans des objets.</summary>
        public void AddClasses(IEnumerable<string?> liste)
        {
            // Null items are skipped and the rest are trimmed, and empty results and exact
            // duplicates are not added. For example, [" user", "user", null, " "] adds only
            // "user".
            foreach (string? item in liste)
            {
                if (item != null)
                {
                    string text = item.Trim();
                    // List.Contains compares with the default string equality, which is
                    // case-sensitive, so "User" and "user" are both kept.
                    if (text.Length > 0 && !ClassesConnues.Contains(text))
                    {
                        ClassesConnues.Add(text);
                    }
                }
            }
        }

        /// <summary>Lecture seule, d'après l'état du serveur.</summary>
        public bool LectureSeule => Serveur?.IsEnabled ?? false;

        /// <summary>Durée de conservation des synthèses des fiches, en jours.</summary>
        public int FichesConservationJours => Configuration?.GetInt(Resources.Messages.RecordsRetentionDaysKey(), 7) ?? 7;

        /// <summary>Durée de conservation des journaux imprimables, en mois.</summary>
        public int JournauxConservationMois => Configuration?.GetInt(Resources.Messages.JournalsRetentionMonthsKey(), 12) ?? 12;
    }
}
