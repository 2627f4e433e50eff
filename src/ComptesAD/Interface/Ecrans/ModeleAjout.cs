/*
 * Builds the screen for entering pupils by hand, one row per pupil. The constructor resets the
 * shared state, sorts the known classes and opens a first empty row. Rows are added and removed
 * through commands, and renumbered after each change. The check command validates the filled rows,
 * then turns them into a payload with BuildPayload. It sends a control request and then a preview
 * request in order, storing each result in the shared state before moving to the preview screen.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Annotations;
using App.Commands;
using AsyncCommands;
using Core;
using ComptesAD.Interface.Import;
using Messages = Resources.Messages;

namespace ComptesAD.Interface.Ecrans
{
    /// <summary>
    /// Saisie manuelle d'élèves. Nom et Prénom sont obligatoires dans
    /// toute ligne remplie. Les classes connues sont triées en ordre
    /// naturel. La comparaison des segments numériques et textuels est
    /// écrite à la main.
    /// </summary>
    public sealed class ModeleAjout : ModeleEcran
    {
        /// <summary>
        /// Built once and shared by every sort. SortClasses treats a match whose first character is
        /// a digit as a numeric segment, and any other match as text.
        /// </summary>
        private static readonly Regex Segments =
            new Regex(Messages.MotifSegments, RegexOptions.CultureInvariant);

        private readonly ContexteEcrans contexte;

        private readonly ObservableCollection<LigneSaisie> lignes =
            new ObservableCollection<LigneSaisie>();
        public ObservableCollection<LigneSaisie> Lignes => lignes;

        /// <summary>
        /// Les classes connues du site, triées en ordre naturel.
        /// </summary>
        public IReadOnlyList<string> ClassesConnues { get; }

        public string SousTitre => ExtraStrings.ExtraText67();

        private MessageEcran messageZone;
        public MessageEcran MessageZone
        {
            get => messageZone;
            private set => SetProperty(ref messageZone, value, nameof(MessageZone));
        }

        public RelayCommand AutreLigne { get; }
        public AsyncRelayCommand VoirCompte { get; }
        public AsyncRelayCommand RetourAccueil { get; }

        public string LibelleAutreLigne => ExtraStrings.ExtraText68();
        public string LibelleVoir => ExtraStrings.ExtraText70();
        public string LibelleRetour => ExtraStrings.ExtraText02();

        public ModeleAjout(ContexteEcrans contexte)
        {
            this.contexte = contexte;
            Titre = ExtraStrings.ExtraText66();
            // The shared state is reset before the known classes are read from it on the next
            // line.
            contexte.Etat.Reset();
            ClassesConnues = SortClasses(contexte.Etat.ClassesConnues);

            AutreLigne = new RelayCommand(AjouterLigneEtFocus, null);
            VoirCompte = new AsyncRelayCommand(ContrôlerAsync, null);
            RetourAccueil = new AsyncRelayCommand(() => contexte.ShowHome(null), null);

            AjouterLigne();
        }

        /// <summary>
        /// Ordre naturel des classes : « 6e1 » avant « 6e10 ». Sensibilité
        /// à la casse écartée, elle mettait le majuscules devant.
        /// </summary>
        public static IReadOnlyList<string> SortClasses(
            IEnumerable<string> classes)
        {
            CompareInfo culture = Localizer.CurrentCulture().CompareInfo;
            List<string> triees = classes.ToList();
            // Each side is split into segments, which are compared pairwise from the left, and the
            // first difference decides.
            triees.Sort((a, b) =>
            {
                List<string> mA = Segments.Matches(a)
                    .Cast<Match>().Select(m => m.Value).ToList();
                List<string> mB = Segments.Matches(b)
                    .Cast<Match>().Select(m => m.Value).ToList();

                for (int k = 0; k < Math.Min(mA.Count, mB.Count); k++)
                {
                    bool nA = char.IsDigit(mA[k][0]);
                    bool nB = char.IsDigit(mB[k][0]);
                    int cmp;
                    if (nA && nB)
                    {
                        // Les zéros de tête ne changent pas la valeur.
                        string cA = mA[k].TrimStart('0');
                        string cB = mB[k].TrimStart('0');
                        // After trimming, a longer digit run is a larger number. For example "1"
                        // against "10" gives lengths 1 and 2, so "1" comes first. "007" against
                        // "7" both trim to "7" and tie, so the next segment decides. Only runs of
                        // equal length fall back to an ordinal comparison.
                        cmp = cA.Length != cB.Length
                            ? cA.Length.CompareTo(cB.Length)
                            : string.CompareOrdinal(cA, cB);
                    }
                    else
                    {
                        cmp = culture.Compare(mA[k], mB[k],
                            CompareOptions.IgnoreCase);
                    }
                    if (cmp != 0) return cmp;
                }
                // When every shared segment ties, the side with fewer segments sorts first.
                return mA.Count.CompareTo(mB.Count);
            });
            return triees;
        }

        private LigneSaisie AjouterLigne()
        {
            // The new row gets the next number. Its hint text depends on whether any class is
            // known. Retirer is passed in so the row can ask to be removed.
            LigneSaisie ligne = new LigneSaisie(
                Lignes.Count + 1,
                ClassesConnues.Count > 0
                    ? ExtraStrings.ExtraText77()
                    : ExtraStrings.ExtraText78(),
                Retirer);
            lignes.Add(ligne);
            // Renumbering also updates PeutRetirer on every row. Adding a second row therefore
            // enables removal on the first.
            Renuméroter();
            return ligne;
        }

        private void AjouterLigneEtFocus()
        {
            LigneSaisie ligne = AjouterLigne();
            // Clearing the request first means the next line always assigns it a change from null.
            FocusDemande = null;
            FocusDemande = ligne.Nom.Champ;
        }

        private void Retirer(LigneSaisie ligne)
        {
            // The removal is ignored when only one row is left. Otherwise Renuméroter renumbers
            // the remaining rows, and removal is disabled if only one row remains.
            if (Lignes.Count < 2) return;    // toujours une ligne vacante
            lignes.Remove(ligne);
            Renuméroter();
        }

        private void Renuméroter()
        {
            for (int k = 0; k < Lignes.Count; k++)
            {
                Lignes[k].Numero = k + 1;
                Lignes[k].PeutRetirer = Lignes.Count >= 2;
            }
        }

        public DataBag BuildPayload()
        {
            List<object> compteAD = new List<object>();
            // Every value except the birth date is trimmed. A field holding only spaces therefore
            // counts as empty in the test below.
            foreach (LigneSaisie ligne in Lignes)
            {
                DataBag enregistrement =
                    new DataBag
                    {
                        [Messages.sEleveNom]
                            = ligne.Nom.Valeur.Trim(),
                        [Messages.sElevePrenom]
                            = ligne.Prenom.Valeur.Trim(),
                        [Messages.sEleveClasse]
                            = ligne.Classe.Valeur.Trim(),
                        [Messages.sEleveIne]
                            = ligne.Ine.Valeur.Trim(),
                        [Messages.sEleveNaissance] = ligne.DateNaissance
                    };
                // Une ligne vide n'est jamais écrite.
                if (new[] {
                        Messages.sEleveNom, Messages.sElevePrenom,
                        Messages.sEleveClasse, Messages.sEleveIne,
                        Messages.sEleveNaissance}
                    .Any(cle => ((string)enregistrement[cle]).Length > 0))
                {
                    // Only rows with at least one non-empty field reach the payload. Because of
                    // this, the list can be empty even when rows exist on the screen.
                    compteAD.Add(enregistrement);
                }
            }

            DataBag donnees = new DataBag();
            donnees[Messages.eMethode] = Messages.sMethodeAjouter;
            donnees[Messages.eComptesAD] = compteAD;
            return donnees;
        }

        private async Task ContrôlerAsync()
        {
            bool champManquant = false;
            foreach (LigneSaisie ligne in Lignes)
            {
                // Errors are cleared on every row, including unfilled ones, so that marks left by
                // an earlier check disappear.
                ligne.Nom.Erreur = null;
                ligne.Prenom.Erreur = null;
                if (!ligne.Remplie) continue;
                if (ligne.Nom.Valeur.Trim().Length == 0)
                {
                    ligne.Nom.Erreur = ExtraStrings.ExtraText71();
                    champManquant = true;
                }
                if (ligne.Prenom.Valeur.Trim().Length == 0)
                {
                    ligne.Prenom.Erreur = ExtraStrings.ExtraText72();
                    champManquant = true;
                }
            }
            // The payload is built before either early return. The empty-list test below relies on
            // it.
            DataBag donnees = BuildPayload();
            if (champManquant)
            {
                MessageZone = new MessageEcran(NiveauMessageEcran.Erreur,
                    ExtraStrings.ExtraText73());
                return;
            }
            // No missing name was found, but every row turned out blank, so there is nothing to
            // send.
            if (donnees.GetList(Messages.eComptesAD).Count == 0)
            {
                MessageZone = new MessageEcran(NiveauMessageEcran.Erreur,
                    ExtraStrings.ExtraText74());
                return;
            }

            MessageZone = new MessageEcran(NiveauMessageEcran.Information,
                ExtraStrings.ExtraText75());
            ServiceResponse controle =
                await contexte.SendRequest(Messages.ContrôleAjout, donnees);
            // If the screen has been left while the request was pending, the method stops without
            // touching the shared state or the message.
            if (Quitte) return;
            if (!controle.IsSuccess)
            {
                MessageZone = new MessageEcran(NiveauMessageEcran.Erreur,
                    controle.ErrorMessage);
                return;
            }

            // The control result is stored with flags marking the data as manual entry, not a file
            // import.
            contexte.Etat.Analyse = controle.Payload;
            contexte.Etat.Saisie = true;
            contexte.Etat.NomFichier = Messages.sNomSaisieManuelle;
            contexte.Etat.Perimetre = Messages.TexteAjout;
            // The classes typed in the sent rows are added to the known classes in the shared
            // state.
            contexte.Etat.AddClasses(donnees.GetList(Messages.eComptesAD)
                .OfType<DataBag>()
                .Select(l => l.GetString(Messages.sEleveClasse)));

            MessageZone = new MessageEcran(NiveauMessageEcran.Information,
                ExtraStrings.ExtraText76());
            DataBag donneesVue = new DataBag();
            // The preview request reuses the name returned by the control response, so it must run
            // after a successful control.
            donneesVue[Messages.rName] = controle.Payload[Messages.rName];
            donneesVue[Messages.eFichierOu] = Messages.TexteAjout;
            ServiceResponse apercu =
                await contexte.SendRequest(Messages.ApercuAjout, donneesVue);
            // The same check as after the control request: a screen left during the wait must not
            // be updated.
            if (Quitte) return;
            if (!apercu.IsSuccess)
            {
                MessageZone = new MessageEcran(NiveauMessageEcran.Erreur,
                    apercu.ErrorMessage);
                return;
            }

            // The preview is stored in the shared state before the preview screen is shown.
            contexte.Etat.Vue = apercu.Payload;
            await contexte.ShowPreview(null);
        }
    }
}
