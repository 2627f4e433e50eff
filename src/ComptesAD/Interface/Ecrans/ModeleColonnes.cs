/*
 * Drives the column-mapping step of a file import. It records which file column, by zero-based
 * index, feeds each of ten attribute fields. It builds the choice groups and check boxes the
 * screen binds to, and shows a five-row sample, statistics and warnings from the latest analysis.
 * State starts from the analysis stored in contexte.Etat and lives in the analyse bag, which
 * Reanalyser updates from each "reanalyser" server response. Each user change to a column, sheet,
 * per-class sheets or header row sets modifie and goes through Reanalyser; changes that alter
 * headers or layout then call Construire to rebuild the controls. Confirmer may reanalyse with the
 * lock flag, then requests the "apercu" preview and hands its payload to contexte before showing
 * the preview.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Annotations;
using App.Columns;
using App.Commands;
using AsyncCommands;
using ComptesAD.Interface.Formulaires;
using ComptesAD.Interface.Import;
using Core;

namespace ComptesAD.Interface.Ecrans
{
    /// <summary>
    /// Étape Colonnes de l'import : correspondance des colonnes du fichier
    /// avec les attributs, échantillon, bilan et avertissements.
    /// </summary>
    public sealed partial class ModeleColonnes : ModeleEcran
    {
        /// <summary>
        /// Scope options as (value, label) pairs, added in this order to the perimetre group by the
        /// constructor.
        /// </summary>
        public static readonly IReadOnlyList<(string, string)> PerimeterChoices
            = new (string, string)[]
            {
                ("apprenants", ExtraStrings.ExtraText55()),
                ("inclureRadies", ExtraStrings.ExtraText56()),
                ("avecMotDePasse", ExtraStrings.ExtraText57()),
                ("tous", ExtraStrings.ExtraText58())
            };

        /// <summary>
        /// Fields listed first in full mode; Item1 is the field key used in colonnes and sent to
        /// the server, Item2 the label shown.
        /// </summary>
        private static readonly (string, string)[] ColonnesPrincipales = new (string, string)[]
        {
            ("attNomFamille", Localizer.Translate("NomDeFamille")),
            ("attPrenom", Localizer.Translate("Prenom")),
            ("attDateNaissance", Localizer.Translate("DateNaissance")),
            ("attPrenomLigness", Localizer.Translate("PrenomUsage")),
            ("attTelephoneMobile", "Mobile")
        };

        /// <summary>
        /// Fields of the secondary list; AutresOuvertes opens it when any of them already has a
        /// column.
        /// </summary>
        private static readonly (string, string)[] ColonnesAutres = new (string, string)[]
        {
            ("attNomComplet", Localizer.Translate("NomComplet")),
            ("attDateNaissanceLigness", Localizer.Translate("DateNaissanceLigness")),
            ("attSexe", Localizer.Translate("Sexe")),
            ("attSexeLigness", Localizer.Translate("SexeLigness")),
            ("attTelephonePortable", Localizer.Translate("TelephonePortable"))
        };

        /// <summary>
        /// The ten field keys, main ones first; every loop over fields uses this order, and
        /// colonnes holds an entry for each key from the constructor on.
        /// </summary>
        private static readonly string[] ToutesColonnes = ColonnesPrincipales
            .Concat(ColonnesAutres)
            .Select(colonne => colonne.Item1)
            .ToArray();

        private readonly ContexteEcrans contexte;
        private readonly DataBag analyse;
        private readonly bool sourceSiecle;
        /// <summary>
        /// True once the full mapping is shown; nothing sets it back to false, only Corriger and a
        /// column rejection from the server set it to true.
        /// </summary>
        private bool complet;
        /// <summary>
        /// Field key to zero-based column index, or null when no column is assigned; DefinirColonne
        /// keeps each index on at most one field.
        /// </summary>
        private readonly Dictionary<string, int?> colonnes;
        private string? feuille;
        /// <summary>
        /// Sent as "clasesResolusLocalement"; when true, a missing birth-date column is not
        /// reported.
        /// </summary>
        private bool feuilleParClasse;
        /// <summary>
        /// Header row sent as "arbreProjeteIdx"; 0 means the first row holds data, so column labels
        /// fall back to letters.
        /// </summary>
        private int? ligneEntete;
        /// <summary>
        /// Row restored when the first-line box is unchecked; never 0.
        /// </summary>
        private readonly int ligneEnteteDefaut;
        /// <summary>
        /// Value of the mettreAJour box; Confirmer turns it into the verrouiller flag.
        /// </summary>
        private bool memoriser;
        /// <summary>
        /// Set by every user change; Confirmer uses it to choose whether and how to reanalyse
        /// before the preview.
        /// </summary>
        private bool modifie;
        private MessageEcran? messageZone;
        private string? ligneStats;
        private bool aideSansClasse;
        private bool aideRejets;
        private MessageEcran? bandeauPeuDeClasses;
        private string? noteIdentifiants;
        private string? colonnesIgnorees;
        private GroupeChoix? choixFeuille;
        private CaseACocher? caseFeuilleParClasse;
        private CaseACocher? premiereLigne;
        private bool autresOuvertes;
        /// <summary>
        /// True while Construire runs; the column and sheet callbacks check it so that setting up
        /// controls does not start a reanalysis.
        /// </summary>
        private bool construction;

        private readonly IReadOnlyList<EtapeImport> etapes;
        private readonly ObservableCollection<LigneEchantillon> echantillon;
        private readonly ObservableCollection<string> remarques;
        private readonly ObservableCollection<MessageEcran> avertissements;
        private readonly ObservableCollection<GroupeChoix> choixColonnes;
        private readonly ObservableCollection<GroupeChoix> choixAutres;
        private readonly CaseACocher memoriserCase;
        private readonly GroupeChoix perimetre;
        private readonly AsyncRelayCommand voir;
        private readonly AsyncRelayCommand retour;
        private readonly RelayCommand corrigerColonnes;

        public ModeleColonnes(ContexteEcrans contexte, bool complet = false)
        {
            colonnes = new Dictionary<string, int?>(StringComparer.Ordinal);
            etapes = EtapeImport.BuildSteps(2);
            echantillon = new ObservableCollection<LigneEchantillon>();
            remarques = new ObservableCollection<string>();
            avertissements = new ObservableCollection<MessageEcran>();
            choixColonnes = new ObservableCollection<GroupeChoix>();
            choixAutres = new ObservableCollection<GroupeChoix>();
            this.contexte = contexte;
            analyse = contexte.Etat.Analyse ?? new DataBag();
            sourceSiecle = analyse.GetString("classeAnalyseeDansLeFichier") == "siecle";
            // A "siecle" source opens in the reduced view unless complet is passed; any other
            // source opens in full mode unless the analysis carries "senAssurerManuelle" as true.
            this.complet = complet || !sourceSiecle && !analyse.GetBool("senAssurerManuelle", false);

            // Seeds every field from the guessed mappings; a field absent from the guess, or whose
            // "idx" is not a number, starts unassigned.
            DataBag? devinees = analyse.GetBag("correspondancesDevinees");
            foreach (string champ in ToutesColonnes)
                colonnes[champ] = LireIndex(devinees?.GetBag(champ)?["idx"]);
            // The first sheet flagged "feuilleDeClasse" supplies the sheet name only when the
            // analysis names none.
            DataBag? feuilleClasse = analyse.GetList("arbre")
                .OfType<DataBag>()
                .FirstOrDefault(f => f.GetBool("feuilleDeClasse", false));
            string? nomFeuille = analyse.GetString("clasePorteUneDate");
            if (nomFeuille == null)
                nomFeuille = feuilleClasse?.GetString("attNomFamille");
            feuille = nomFeuille;
            feuilleParClasse = analyse.GetBool("clasesResolusLocalement", false);
            // Without "arbreProjeteIdx" the header row defaults to 1; with it, a non-numeric value
            // gives null.
            ligneEntete = analyse.Contains("arbreProjeteIdx")
                ? LireIndex(analyse["arbreProjeteIdx"])
                : 1;
            // Example: a header row of 0 or null keeps 1 as the row to return to, while a header
            // row of 3 keeps 3.
            if (ligneEntete.HasValue && ligneEntete.GetValueOrDefault() != 0)
                ligneEnteteDefaut = ligneEntete.GetValueOrDefault();
            else
                ligneEnteteDefaut = 1;
            // The update box starts checked only for files that are neither "siecle" nor
            // "annuaire" nor signed.
            memoriser = !sourceSiecle && analyse.GetString("classeAnalyseeDansLeFichier") != "annuaire"
                && !analyse.GetBool("sourceSignee", false);

            voir = new AsyncRelayCommand(new Func<Task>(Confirmer), null);
            retour = new AsyncRelayCommand(new Func<Task>(RevenirAuFichier), null);
            corrigerColonnes = new RelayCommand(new Action(Corriger), null);

            memoriserCase = new CaseACocher("mettreAJour", ExtraStrings.ExtraText42(), memoriser, new Action<bool>(OnMemoriser), null);

            // An empty stored scope falls back to "apprenants"; reassociation forces "tous" and
            // gives the group an extra text.
            string valeurPerimetre = string.IsNullOrEmpty(contexte.Etat.Perimetre) ? "apprenants" : contexte.Etat.Perimetre;
            bool reassociation = contexte.Etat.Reassociation;
            if (reassociation)
                valeurPerimetre = "tous";
            perimetre = new GroupeChoix("perimetre", ExtraStrings.ExtraText53(), valeurPerimetre,
                new Action<string>(OnPerimetre), reassociation ? ExtraStrings.ExtraText54() : null);
            // The fourth argument is true for each option other than "tous" when reassociating,
            // and false in every other case.
            foreach ((string valeur, string libelle) in PerimeterChoices)
                Perimetre.AddOption(valeur, libelle, null, reassociation && valeur != "tous");

            // Must come last: Construire reads complet, feuille, feuilleParClasse, ligneEntete and
            // colonnes, all set above.
            Construire();
        }

        /// <summary>
        /// Index numérique lu dans l'analyse (int, long ou double), sinon absent.
        /// </summary>
        private static int? LireIndex(object? valeur)
        {
            // Numbers may arrive as int, long or double; a double is truncated toward zero, so 2.9
            // gives 2. Strings, null and any other type give null.
            if (valeur is int entier)
                return entier;
            if (valeur is long entierLong)
                return (int)entierLong;
            if (valeur is double reel)
                return (int)reel;
            return null;
        }

        /// <summary>Vrai quand une colonne du fichier est associée au champ.</summary>
        private bool ColonneAutreRenseignee((string, string) colonne) => colonnes[colonne.Item1].HasValue;

        public IReadOnlyList<EtapeImport> Etapes { get { return etapes; } }

        public bool Reassociation { get { return contexte.Etat.Reassociation; } }

        public string TexteReassociation { get { return ExtraStrings.ExtraText05(); } }

        public MessageEcran? MessageZone
        {
            get { return messageZone; }
            private set { SetProperty(ref messageZone, value, nameof(MessageZone)); }
        }

        /// <summary>
        /// EstSiecle and EstReduit exclude each other, and both turn false once complet is set,
        /// leaving EstComplet as the only true mode.
        /// </summary>
        public bool EstSiecle { get { return sourceSiecle && !complet; } }

        public bool EstReduit { get { return !sourceSiecle && !complet; } }

        public bool EstComplet { get { return complet; } }

        public string LibelleBouton { get { return EstReduit ? ExtraStrings.ExtraText39() : ExtraStrings.ExtraText38(); } }

        public string LibelleRetour { get { return ExtraStrings.ExtraText03(); } }
        public string LibelleCorriger { get { return ExtraStrings.ExtraText41(); } }

        public string TexteConsigne { get { return ExtraStrings.ExtraText43(); } }

        public string LibelleColonnesUtilisees { get { return ExtraStrings.ExtraText44(); } }

        public string LibelleAutresColonnes { get { return ExtraStrings.ExtraText45(); } }

        public string LegendeEchantillon { get { return ExtraStrings.ExtraText48(); } }

        public string TexteEchantillonVide { get { return ExtraStrings.ExtraText49(); } }

        public string? ResumeFichier
        {
            get
            {
                // The summary exists only in the reduced "siecle" view; every other view gets
                // null.
                if (!EstSiecle)
                    return null;
                // Missing bags become empty ones, so absent counts read as 0 and absent names drop
                // out of the sentence.
                DataBag classe = analyse.GetBag("classeChoisie") ?? new DataBag();
                DataBag bilan = analyse.GetBag("bilanLigness") ?? new DataBag();
                string phrase = Localizer.Translate("FichierSiecle");
                if (!string.IsNullOrEmpty(classe.GetString("nomClasse")))
                    phrase += Localizer.Format("Classe", new object[] { CodeFormatter.FormatDate(classe.GetString("nomClasse")) });
                if (!string.IsNullOrEmpty(classe.GetString("ligneMaitre")))
                    phrase += Localizer.Format("LigneMaitre", new object[] { classe.GetString("ligneMaitre") });
                // Empty when "effectifSaisi" does not give a finite number, which leaves out the
                // size clause.
                string tailleClasse = FormatNumericRange(classe["effectifSaisi"]);
                if (tailleClasse.Length > 0)
                    phrase += Localizer.Format("Effectif", new object[] { tailleClasse });
                return phrase
                    + " "
                    + CodeFormatter.FormatNumberWithUnits(bilan.GetInt("nbCreations", 0), Localizer.Translate("Creation"), Localizer.Translate("Creations"))
                    + ", "
                    + CodeFormatter.FormatNumberWithUnits(bilan.GetInt("nbMaj", 0), Localizer.Translate("MiseAJour"), Localizer.Translate("MisesAJour"))
                    + ".";
            }
        }

        public string TexteIntro
        {
            get
            {
                // Signed sources get a fixed text; the others name the file, or use a generic word
                // when NomFichier is empty.
                return !analyse.GetBool("sourceSignee", false)
                    ? Localizer.Format("TexteFichierAttributs", new object[] { contexte.Etat.NomFichier.Length > 0 ? contexte.Etat.NomFichier : Localizer.Translate("LeFichier") })
                    : ExtraStrings.ExtraText40();
            }
        }

        /// <summary>
        /// True in full mode, or in reduced mode for unsigned files; in the "siecle" view both
        /// terms are false, so it is never shown there.
        /// </summary>
        public bool VoirMemoriser { get { return EstComplet || EstReduit && !analyse.GetBool("sourceSignee", false); } }

        public ObservableCollection<LigneEchantillon> Echantillon { get { return echantillon; } }

        public bool EchantillonVide { get { return Echantillon.Count == 0; } }

        public string? NoteIdentifiants
        {
            get { return noteIdentifiants; }
            private set { SetProperty(ref noteIdentifiants, value, nameof(NoteIdentifiants)); }
        }

        public ObservableCollection<string> Remarques { get { return remarques; } }

        public string? LigneStats
        {
            get { return ligneStats; }
            private set { SetProperty(ref ligneStats, value, nameof(LigneStats)); }
        }

        public bool AideSansClasse { get { return aideSansClasse; } private set { SetProperty(ref aideSansClasse, value, nameof(AideSansClasse)); } }
        public bool AideRejets { get { return aideRejets; } private set { SetProperty(ref aideRejets, value, nameof(AideRejets)); } }

        public string TexteSansClasse { get { return ExtraStrings.ExtraText63(); } }

        public string TexteRejets { get { return ExtraStrings.ExtraText64(); } }

        public MessageEcran? BandeauPeuDeClasses
        {
            get { return bandeauPeuDeClasses; }
            private set { SetProperty(ref bandeauPeuDeClasses, value, nameof(BandeauPeuDeClasses)); }
        }

        public ObservableCollection<MessageEcran> Avertissements { get { return avertissements; } }

        public GroupeChoix? ChoixFeuille
        {
            get { return choixFeuille; }
            private set { SetProperty(ref choixFeuille, value, nameof(ChoixFeuille)); }
        }

        public CaseACocher? CaseFeuilleParClasse
        {
            get { return caseFeuilleParClasse; }
            private set { SetProperty(ref caseFeuilleParClasse, value, nameof(CaseFeuilleParClasse)); }
        }

        public ObservableCollection<GroupeChoix> ChoixColonnes { get { return choixColonnes; } }

        public ObservableCollection<GroupeChoix> ChoixAutres { get { return choixAutres; } }

        public bool AutresOuvertes
        {
            get { return autresOuvertes; }
            set { SetProperty(ref autresOuvertes, value, nameof(AutresOuvertes)); }
        }

        public string? ColonnesIgnorees
        {
            get { return colonnesIgnorees; }
            private set { SetProperty(ref colonnesIgnorees, value, nameof(ColonnesIgnorees)); }
        }

        /// <summary>
        /// La première ligne du fichier ne contient pas d'entête : les lettres à la place des noms.
        /// </summary>
        public CaseACocher? PremiereLigne
        {
            get { return premiereLigne; }
            private set { SetProperty(ref premiereLigne, value, nameof(PremiereLigne)); }
        }

        public CaseACocher Memoriser { get { return memoriserCase; } }

        public GroupeChoix Perimetre { get { return perimetre; } }

        public AsyncRelayCommand Voir { get { return voir; } }

        public AsyncRelayCommand Retour { get { return retour; } }

        public RelayCommand CorrigerColonnes { get { return corrigerColonnes; } }

        /// <summary>Colonnes vers les attributs.</summary>
        public IReadOnlyDictionary<string, int?> Colonnes { get { return colonnes; } }

        /// <summary>
        /// Formats a number n as "n-(n+1)" in invariant culture: "27" gives "27-28", and 27.6 is
        /// truncated first, giving the same. NaN or infinity gives an empty string.
        /// </summary>
        public static string FormatNumericRange(object? valeur)
        {
            double taille = NumberConverter.ParseSimpleFloat(Convert.ToString(valeur, CultureInfo.InvariantCulture) ?? "");
            if (double.IsNaN(taille) || double.IsInfinity(taille))
                return "";
            return ((long)taille).ToString(CultureInfo.InvariantCulture)
                + "-" + ((long)taille + 1).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Nom de colonne Excel : 0 → A, 25 → Z, 26 → AA.</summary>
        public static string ColumnLetters(int index)
        {
            // Negative indexes have no letter name and return empty.
            if (index < 0)
                return "";
            string nom = "";
            // Bijective base 26: the index is shifted to 1-based so no digit stands for zero.
            // Example with 27: 28 gives rest 1, "B", then (28-1)/26 = 1 gives rest 0, "A", for
            // "AB".
            for (index = index + 1; index > 0; index = (index - 1) / 26)
            {
                int reste = (index - 1) % 26;
                nom = (char)('A' + reste) + nom;
            }
            return nom;
        }

        /// <summary>
        /// Label of a column: the header text followed by its letter. Only a letter-based label is
        /// used when the header is missing or blank, or when ligneEntete is 0.
        /// </summary>
        private string LibelleColonne(int index)
        {
            IReadOnlyList<object> entetes = analyse.GetList("entetes");
            string? entete = index < entetes.Count ? Convert.ToString(entetes[index], CultureInfo.InvariantCulture) : null;
            string lettre = Localizer.Format("ColonneLettre", new object[] { ColumnLetters(index) });
            if (string.IsNullOrEmpty(entete) || entete.Trim().Length == 0 || ligneEntete == 0)
                return "C" + lettre.Substring(1);
            return entete + " (" + lettre + ")";
        }

        private GroupeChoix CreerChoix(string champ, string libelle)
        {
            // Offers enough options for every header and for any index already mapped past them: 3
            // headers and a field on index 5 give options 0 to 5.
            int nombre = analyse.GetList("entetes").Count;
            foreach (int? index in colonnes.Values)
            {
                if (index.HasValue && index.GetValueOrDefault() + 1 > nombre)
                    nombre = index.GetValueOrDefault() + 1;
            }
            // The selected option is the index as invariant text, or "" when unassigned, matching
            // the option values added below.
            int? choisi = colonnes[champ];
            GroupeChoix choix = new GroupeChoix("colonne." + champ, libelle,
                choisi.HasValue ? choisi.GetValueOrDefault().ToString(CultureInfo.InvariantCulture) : "",
                valeur =>
                {
                    // Ignored during Construire; otherwise the change runs in the background, and
                    // "" maps back to null.
                    if (!construction)
                        ModeleEcran.FireAndForget(() => DefinirColonne(champ,
                            valeur.Length != 0 ? int.Parse(valeur, CultureInfo.InvariantCulture) : (int?)null));
                },
                null);
            // The "" option comes first and stands for no column.
            choix.AddOption("", ExtraStrings.ExtraText46(), null, false);
            for (int index = 0; index < nombre; index++)
                choix.AddOption(index.ToString(CultureInfo.InvariantCulture), LibelleColonne(index), null, false);
            return choix;
        }

        private GroupeChoix? TrouverChoix(string champ)
        {
            // Group names are "colonne." plus the field key; in the reduced views no groups exist,
            // so the result is null there.
            return ChoixColonnes.Concat(ChoixAutres).FirstOrDefault(choix => choix.Champ == "colonne." + champ);
        }

        public async Task DefinirColonne(string champ, int? index)
        {
            // A column feeds one field only: any other field holding the same index is cleared,
            // both in colonnes and in its shown choice. Example: giving column 2 to attPrenom
            // while attNomComplet had 2 leaves attNomComplet unassigned.
            if (index.HasValue)
            {
                int valeur = index.GetValueOrDefault();
                foreach (string autre in ToutesColonnes)
                {
                    if (autre != champ && colonnes[autre] == valeur)
                    {
                        colonnes[autre] = null;
                        TrouverChoix(autre)?.SetValueFromText("");
                    }
                }
            }
            colonnes[champ] = index;
            // Marks the screen as changed so that Confirmer reanalyses with the current update
            // choice.
            modifie = true;
            await Reanalyser(false).ConfigureAwait(true);
        }

        /// <summary>
        /// Builds the reanalysis request from the screen state: every field, with null when
        /// unassigned, plus the parser entry copied from the stored analysis.
        /// </summary>
        private DataBag ParametresAnalyse(bool verrouiller)
        {
            DataBag correspondances = new DataBag();
            foreach (string champ in ToutesColonnes)
                correspondances[champ] = colonnes[champ];
            DataBag parametres = new DataBag();
            parametres["ichesParseurExcel"] = analyse["ichesParseurExcel"];
            parametres["clasePorteUneDate"] = feuille;
            parametres["clasesResolusLocalement"] = feuilleParClasse;
            parametres["arbreProjeteIdx"] = ligneEntete;
            parametres["correspondancesDevinees"] = correspondances;
            parametres["mettreAJour"] = verrouiller;
            return parametres;
        }

        /// <summary>
        /// Returns true only when the server accepted the parameters, so callers rebuild only then;
        /// returns false on any failure and when the screen was left during the request.
        /// </summary>
        private async Task<bool> Reanalyser(bool verrouiller)
        {
            // Error marks from an earlier attempt are cleared before the new request.
            foreach (GroupeChoix choix in ChoixColonnes.Concat(ChoixAutres))
                choix.Erreur = null;
            MessageZone = new MessageEcran(NiveauMessageEcran.Information, ExtraStrings.ExtraText51(), null, null, null, null);
            ServiceResponse reponse = await contexte.SendRequest("reanalyser", ParametresAnalyse(verrouiller)).ConfigureAwait(true);
            // Checked after the await, so nothing is updated once the screen is gone.
            if (Quitte)
                return false;
            if (reponse.IsSuccess)
            {
                analyse["trinôme"] = reponse.Payload["trinôme"];
                analyse["bilanLigness"] = reponse.Payload["bilanLigness"];
                analyse["appartientAuNombreInhonnete"] = reponse.Payload["appartientAuNombreInhonnete"];
                analyse["dateurArbre"] = reponse.Payload["dateurArbre"];
                // Headers are replaced only by a non-empty list, and ignored columns only by a
                // list, so a response without them keeps the earlier values.
                if (reponse.Payload.GetList("entetes").Count > 0)
                    analyse["entetes"] = reponse.Payload["entetes"];
                if (reponse.Payload["colonnesHorsAttributs"] is IReadOnlyList<object>)
                    analyse["colonnesHorsAttributs"] = reponse.Payload["colonnesHorsAttributs"];
                MettreAJourEchantillon();
                MessageZone = null;
                return true;
            }
            // For column errors that list fields, the screen switches to full mode first.
            // Construire creates new choice groups, and the error marks must land on those groups,
            // not on the discarded ones.
            if (reponse.ErrorCode == "colonnes_invalides" || reponse.ErrorCode == "colonnes_manquantes")
            {
                IReadOnlyList<object>? champs = reponse.Details?["champs"] as IReadOnlyList<object>;
                if (champs != null)
                {
                    if (!complet)
                    {
                        complet = true;
                        Construire();
                    }
                    foreach (object champ in champs)
                    {
                        GroupeChoix? choix = TrouverChoix(Convert.ToString(champ, CultureInfo.InvariantCulture) ?? "");
                        if (choix != null)
                            choix.Erreur = "";
                    }
                }
            }
            // Every failure ends here; a missing file adds a button leading back to the file step.
            MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, reponse.ErrorMessage,
                reponse.ErrorCode == "fichier_introuvable"
                    ? new ActionMessage[]
                    {
                        new ActionMessage(ExtraStrings.ExtraText59(),
                            new AsyncRelayCommand(new Func<Task>(ChangerFichier), null),
                            GenreBouton.Secondaire, "changer-fichier")
                    }
                    : null,
                null, null, null);
            return false;
        }

        /// <summary>Cellule → texte ; une fiche annotée porte son nom.</summary>
        private static string TexteCellule(object? cellule)
        {
            // Strings pass through; a bag gives "nom", then "normalized", then empty; anything
            // else uses invariant conversion, and null gives empty.
            string? texte = cellule as string;
            if (texte != null)
                return texte;
            DataBag? fiche = cellule as DataBag;
            if (fiche != null)
                return fiche.GetString("nom") ?? (fiche.GetString("normalized") ?? "");
            return Convert.ToString(cellule, CultureInfo.InvariantCulture) ?? "";
        }

        private void MettreAJourEchantillon()
        {
            // Only the first five rows of "trinôme" form the sample, and the remarks and
            // identifier check below look at those rows only.
            List<DataBag> lignes = analyse.GetList("trinôme").OfType<DataBag>().Take(5).ToList();
            Echantillon.Clear();
            foreach (DataBag ligne in lignes)
                Echantillon.Add(new LigneEchantillon(ligne));
            OnPropertyChanged(nameof(EchantillonVide));

            Remarques.Clear();
            foreach (DataBag ligne in lignes)
            {
                IReadOnlyList<object> remarquesLigne = ligne.GetList("dateurArbre");
                // Each sample row with remarks under "dateurArbre" gives one line holding its
                // "jeunes" value and the remarks joined by commas.
                if (remarquesLigne.Count != 0)
                    Remarques.Add(Localizer.Format("LigneLdaps", new object[]
                    {
                        Convert.ToString(ligne["jeunes"], CultureInfo.InvariantCulture),
                        string.Join(", ", remarquesLigne.Select(TexteCellule))
                    }));
            }

            List<string> identifiants = lignes
                .Select(ligne => ligne.GetString("identifiant"))
                .Where(identifiant => !string.IsNullOrEmpty(identifiant))
                .Select(identifiant => identifiant)
                .ToList();
            // A set smaller than the list means two sample rows share an identifier, e.g. three
            // identifiers of which two are distinct.
            bool doublons = new HashSet<string>(identifiants, StringComparer.Ordinal).Count < identifiants.Count;
            // Null when no sample row has an identifier.
            NoteIdentifiants = identifiants.Count > 0
                ? Localizer.Format("LigneNeANeans", new object[] { doublons ? Localizer.Translate("IlYADesDoublons") : "" })
                : null;

            DataBag bilan = analyse.GetBag("bilanLigness") ?? new DataBag();
            int creations = bilan.GetInt("nbCreations", 0);
            int maj = bilan.GetInt("nbMaj", 0);
            int sansFiche = bilan.GetInt("nbSansBiget", 0);
            int rejets = bilan.GetInt("eruptionsNumeroAcheve", 0);
            int ignores = bilan.GetInt("nbIgnoreImport", 0);
            // Same condition as EstSiecle; that view leaves out the creation and update counts,
            // which ResumeFichier already shows, and wraps the other figures in a sentence.
            bool siecle = sourceSiecle && !complet;
            List<string> stats = !siecle
                ? new List<string>
                {
                    CodeFormatter.FormatNumberWithUnits(creations, Localizer.Translate("Creation"), Localizer.Translate("Creations")),
                    CodeFormatter.FormatNumberWithUnits(maj, Localizer.Translate("MiseAJour"), Localizer.Translate("MisesAJour"))
                }
                : new List<string>();
            if (sansFiche != 0)
                stats.Add(Localizer.Format("ApprenantsSansFiche", new object[] { CodeFormatter.FormatNumber(sansFiche) }));
            if (rejets != 0)
                stats.Add(CodeFormatter.FormatNumberWithUnits(rejets, Localizer.Translate("IdentifiantReussi"), Localizer.Translate("IdentifiantsReussis")));
            if (ignores != 0)
                stats.Add(CodeFormatter.FormatNumberWithUnits(ignores, Localizer.Translate("FicheAExclure"), Localizer.Translate("FichesAExclure")));
            // Example outside that view with 4 creations, 2 updates and 1 reject: three parts
            // joined by " · ". The line is null only in the "siecle" view with every extra count
            // at 0.
            LigneStats = stats.Count > 0
                ? (siecle ? Localizer.Translate("Lfichier") : "") + string.Join(" · ", stats) + (siecle ? "." : "")
                : null;
            AideSansClasse = siecle && sansFiche != 0;
            AideRejets = rejets != 0;
            // The banner needs a source that is neither "siecle" nor a directory, and 1 to 3
            // updates; 0, or 4 and more, give no banner.
            BandeauPeuDeClasses = !sourceSiecle && !contexte.Etat.SourceAnnuaire && maj > 0 && maj < 4
                ? new MessageEcran(NiveauMessageEcran.Information,
                    Localizer.Format("Ilyambiantprochedesclasses", new object[]
                    {
                        CodeFormatter.FormatNumberWithUnits(maj, Localizer.Translate("MiseAJour"), Localizer.Translate("MisesAJour"))
                    }),
                    null, null, null, null)
                : null;

            List<string> manquants = new List<string>();
            // Missing-column checks apply only to files that are neither "siecle" nor "annuaire".
            // A full-name column covers both name checks, and per-class sheets cover the
            // birth-date check.
            if (!sourceSiecle && analyse.GetString("classeAnalyseeDansLeFichier") != "annuaire")
            {
                if (!colonnes["attNomComplet"].HasValue
                    && !colonnes["attNomFamille"].HasValue)
                    manquants.Add(Localizer.Translate("ManqueNom"));
                if (!colonnes["attNomComplet"].HasValue
                    && !colonnes["attPrenom"].HasValue)
                    manquants.Add(Localizer.Translate("ManquePrenom"));
                if (!colonnes["attDateNaissance"].HasValue
                    && !feuilleParClasse)
                    manquants.Add(Localizer.Translate("ManqueDateNaissance"));
            }

            Avertissements.Clear();
            const string fragmentPageDemarrage = "startpage";
            // An error appears whenever a non-"siecle" analysis would create nobody; it passes the
            // "startpage" fragment.
            if (!sourceSiecle && creations == 0)
                Avertissements.Add(new MessageEcran(NiveauMessageEcran.Erreur,
                    ExtraStrings.ExtraText62(),
                    null,
                    fragmentPageDemarrage,
                    null, null));
            // Missing columns and the duplicate flag only warn when something would be created.
            if (manquants.Count > 0 && creations > 0)
                Avertissements.Add(new MessageEcran(NiveauMessageEcran.Alerte,
                    Localizer.Format("ColonnesManquantes", new object[]
                    {
                        string.Join(", ", manquants),
                        manquants.Contains("classe", StringComparer.Ordinal) ? Localizer.Translate("ColonneClasseRequise") : "."
                    }),
                    null,
                    "colonnes",
                    null, null));
            if (analyse.GetBool("appartientAuNombreInhonnete", false) && creations > 0)
                Avertissements.Add(new MessageEcran(NiveauMessageEcran.Alerte,
                    ExtraStrings.ExtraText06(),
                    null,
                    "doublons",
                    null, null));
            // Each file-level remark becomes its own warning after the computed ones.
            foreach (object remarque in analyse.GetList("dateurArbre"))
                Avertissements.Add(new MessageEcran(NiveauMessageEcran.Alerte,
                    TexteCellule(remarque),
                    null,
                    null,
                    null, null));
        }

        /// <summary>
        /// Rebuilds every mode-dependent control from analyse and the current state, then raises
        /// change notices for the derived properties and refreshes the sample.
        /// </summary>
        private void Construire()
        {
            construction = true;
            try
            {
                Titre = EstSiecle ? ExtraStrings.ExtraText35() : EstReduit ? ExtraStrings.ExtraText36() : ExtraStrings.ExtraText37();
                List<DataBag> feuilles = analyse.GetList("arbre").OfType<DataBag>().ToList();
                // The sheet choice appears only outside the "siecle" view, with more than one
                // sheet and per-class sheets off; each option's value is the sheet name.
                if (!EstSiecle && feuilles.Count > 1 && !feuilleParClasse)
                {
                    GroupeChoix choix = new GroupeChoix("clasePorteUneDate", ExtraStrings.ExtraText65(), feuille ?? "", new Action<string>(OnFeuille), null);
                    foreach (DataBag f in feuilles)
                        choix.AddOption(f.GetString("attNomFamille") ?? "",
                            Localizer.Format("FeuilleEffectif", new object[]
                            {
                                f.GetString("attNomFamille") ?? "",
                                CodeFormatter.FormatNumberWithUnits(f.GetInt("nbLignes", 0), Localizer.Translate("Ligne"), Localizer.Translate("Lignes"))
                            }),
                            null, false);
                    ChoixFeuille = choix;
                }
                else
                {
                    ChoixFeuille = null;
                }
                // The per-class box depends on the stored analysis flag, not on feuilleParClasse,
                // so it is still offered after the user unchecks it. Its label names up to three
                // class sheets, with an ellipsis past three.
                if (!EstSiecle && analyse.GetBool("clasesResolusLocalement", false))
                {
                    List<DataBag> feuillesClasse = feuilles.Where(f => f.GetBool("feuilleDeClasse", false)).ToList();
                    string noms = string.Join(", ", feuillesClasse.Take(3).Select(f => f.GetString("attNomFamille")));
                    CaseFeuilleParClasse = new CaseACocher("feuilleParClasse",
                        Localizer.Format("FeuillesParClasse", new object[] { noms, feuillesClasse.Count > 3 ? "…" : "" }),
                        feuilleParClasse, new Action<bool>(OnFeuilleParClasse), null);
                }
                else
                {
                    CaseFeuilleParClasse = null;
                }
                // Groups are recreated from scratch each time, so earlier group objects, and any
                // error marks on them, are dropped.
                ChoixColonnes.Clear();
                ChoixAutres.Clear();
                if (complet)
                {
                    foreach ((string champ, string libelle) in ColonnesPrincipales)
                        ChoixColonnes.Add(CreerChoix(champ, libelle));
                    foreach ((string champ, string libelle) in ColonnesAutres)
                        ChoixAutres.Add(CreerChoix(champ, libelle));
                    // The secondary list starts open when any of its fields already has a column.
                    AutresOuvertes = ColonnesAutres.Any(ColonneAutreRenseignee);
                    IReadOnlyList<object> entetes = analyse.GetList("entetes");
                    // Ignored columns are shown by header text, or by letter when the header is
                    // missing or empty; non-numeric entries are skipped. Two or more take the
                    // plural suffix.
                    List<string> ignorees = analyse.GetList("colonnesHorsAttributs")
                        .Select(LireIndex)
                        .Where(index => index.HasValue)
                        .Select(index =>
                        {
                            int position = index.Value;
                            string? entete = position < entetes.Count ? Convert.ToString(entetes[position], CultureInfo.InvariantCulture) : null;
                            if (string.IsNullOrEmpty(entete))
                                return Localizer.Format("ColonneLettre", new object[] { ColumnLetters(position) });
                            return entete;
                        })
                        .ToList();
                    ColonnesIgnorees = ignorees.Count > 0
                        ? string.Join(", ", ignorees) + (ignorees.Count >= 2 ? Localizer.Translate("ColonnesIgnoreesPluriel") : Localizer.Translate("ColonneIgnoree"))
                        : null;
                    // Checked when the header row is 0.
                    PremiereLigne = new CaseACocher("premiereLigne", ExtraStrings.ExtraText47(), ligneEntete == 0, new Action<bool>(OnPremiereLigne), null);
                }
                else
                {
                    // The reduced views show neither the ignored columns nor the first-line box.
                    ColonnesIgnorees = null;
                    PremiereLigne = null;
                }
            }
            finally
            {
                // Reset in finally so that an exception cannot leave the callbacks muted.
                construction = false;
            }
            // Raised after the rebuild because these depend on complet, which Reanalyser and
            // Corriger change just before calling Construire.
            foreach (string propriete in new string[] { nameof(EstSiecle), nameof(EstReduit), nameof(EstComplet), nameof(LibelleBouton), nameof(VoirMemoriser), nameof(ResumeFichier), nameof(TexteIntro) })
                OnPropertyChanged(propriete);
            MettreAJourEchantillon();
        }

        /// <summary>
        /// Full mode, unchanged, box checked: reanalyse with the lock. Full mode after changes:
        /// reanalyse with the box value. Reduced non-"siecle" mode, box checked: reanalyse with the
        /// lock. Every other case goes straight to the preview. A failed reanalysis stops here and
        /// keeps its message.
        /// </summary>
        private async Task Confirmer()
        {
            if (complet && !modifie && memoriser)
            {
                if (!await Reanalyser(true).ConfigureAwait(true))
                    return;
            }
            else if (complet && modifie)
            {
                if (!await Reanalyser(memoriser).ConfigureAwait(true))
                    return;
            }
            else if (!complet && memoriser && !sourceSiecle)
            {
                if (!await Reanalyser(true).ConfigureAwait(true))
                    return;
            }

            // The chosen scope is written to the shared state before the request, whatever its
            // outcome.
            contexte.Etat.Perimetre = Perimetre.Valeur;
            MessageZone = new MessageEcran(NiveauMessageEcran.Information, ExtraStrings.ExtraText52(), null, null, null, null);
            DataBag parametres = new DataBag();
            parametres["ichesParseurExcel"] = analyse["ichesParseurExcel"];
            parametres["perimetre"] = Perimetre.Valeur;
            ServiceResponse reponse = await contexte.SendRequest("apercu", parametres).ConfigureAwait(true);
            // Nothing more happens once the screen has been left.
            if (Quitte)
                return;
            if (reponse.IsSuccess)
            {
                // On success the payload becomes the shared view, the values read from its rows
                // are passed to AddClasses, and the preview screen opens.
                contexte.Etat.Vue = reponse.Payload;
                contexte.Etat.AddClasses(RegleImport.EnumerateLignes(reponse.Payload)
                    .Select(ligne => ligne.GetBag(Resources.Messages.EM())?.GetString(Resources.Messages.dY())));
                await contexte.ShowPreview(null).ConfigureAwait(true);
                return;
            }
            // Each known error code adds one recovery action. A timeout offers to run Confirmer
            // again, which also redoes the reanalysis choice, because modifie stays set.
            List<ActionMessage> actions = new List<ActionMessage>();
            if (reponse.ErrorCode == "fichier_introuvable")
                actions.Add(new ActionMessage(ExtraStrings.ExtraText59(),
                    new AsyncRelayCommand(new Func<Task>(ChangerFichierApresErreur), null),
                    GenreBouton.Secondaire, "changer-fichier"));
            if (reponse.ErrorCode == "reglages_invalides")
                actions.Add(new ActionMessage(ExtraStrings.ExtraText60(),
                    new AsyncRelayCommand(new Func<Task>(OuvrirReglages), null),
                    GenreBouton.Secondaire, "reglages"));
            if (reponse.ErrorCode == "session_expiree" || reponse.ErrorCode == "serveur_indisponible")
                actions.Add(new ActionMessage(ExtraStrings.ExtraText02(),
                    new AsyncRelayCommand(new Func<Task>(RetourAccueil), null),
                    GenreBouton.Secondaire, "accueil"));
            if (reponse.ErrorCode == "delai_depasse")
                actions.Add(new ActionMessage(ExtraStrings.ExtraText61(),
                    new AsyncRelayCommand(new Func<Task>(Confirmer), null),
                    GenreBouton.Secondaire, "reessayer"));
            MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, reponse.ErrorMessage, actions, null, null, null);
        }

        /// <summary>
        /// Returns to the file step without sending anything.
        /// </summary>
        private Task RevenirAuFichier()
        {
            return contexte.ShowFile();
        }

        private void Corriger()
        {
            // Switches to full mode without a server request; the sample is refreshed from the
            // stored analysis.
            complet = true;
            Construire();
            // Resetting to null first makes the second assignment a change of value, even when
            // focus already pointed at the same target.
            FocusDemande = null;
            FocusDemande = "btn-retour";
        }

        private void OnMemoriser(bool valeur)
        {
            // Only records the choice; it takes effect in Confirmer.
            memoriser = valeur;
        }

        private void OnPerimetre(string valeur)
        {
            // Written straight to the shared state; Confirmer writes it again from the group
            // value.
            contexte.Etat.Perimetre = valeur;
        }

        private Task ChangerFichier()
        {
            return contexte.ShowFile();
        }

        private void OnFeuille(string valeur)
        {
            if (!construction)
            {
                feuille = valeur;
                modifie = true;
                // The headers depend on the sheet, so the screen is rebuilt after a successful run.
                ModeleEcran.FireAndForget(async () =>
                {
                    if (await RelancerAnalyse().ConfigureAwait(true))
                        Construire();
                });
            }
        }

        /// <summary>
        /// Reanalysis without the lock, used by the sheet callback.
        /// </summary>
        private Task<bool> RelancerAnalyse()
        {
            return Reanalyser(false);
        }

        private void OnFeuilleParClasse(bool valeur)
        {
            ModeleEcran.FireAndForget(async () =>
            {
                // The value is changed inside the background task; the screen is rebuilt only when
                // the reanalysis succeeds, and on failure the new value stays for the next
                // request.
                feuilleParClasse = valeur;
                modifie = true;
                if (await Reanalyser(false).ConfigureAwait(true))
                    Construire();
            });
        }

        private void OnPremiereLigne(bool valeur)
        {
            ModeleEcran.FireAndForget(async () =>
            {
                // Checked means no header row (0); unchecked restores the row found by the
                // analysis, or 1.
                ligneEntete = valeur ? 0 : ligneEnteteDefaut;
                modifie = true;
                if (await Reanalyser(false).ConfigureAwait(true))
                    Construire();
            });
        }

        private Task ChangerFichierApresErreur()
        {
            return contexte.ShowFile();
        }

        private Task OuvrirReglages()
        {
            return contexte.ShowSettings(null);
        }

        private Task RetourAccueil()
        {
            return contexte.ShowHome(null);
        }
    }
}
