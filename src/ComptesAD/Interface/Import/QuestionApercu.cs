using System;
using System.Collections.Generic;
using Annotations;
using App.Commands;
using ComptesAD.Aide;
using ComptesAD.Interface.Dto;
using ComptesAD.Interface.Formulaires;
using ComptesAD.Interface.MiseAJour;
using Core;

namespace ComptesAD.Interface.Import
{
    /// <summary>La question d’une ligne à trancher dans l’aperçu du rapport.</summary>
    public sealed class QuestionApercu : ObservableObject
    {
        private string _valeurLibre;

        /// <param name="ligne">Ligne à l’origine de la question.</param>
        /// <param name="question">Question du rapport.</param>
        /// <param name="choisie">Réponse déjà gardée par l’opérateur, pour la marquer.</param>
        /// <param name="erreur">Message d’erreur, null quand il n’y en a pas.</param>
        /// <param name="actions">Opérations déclenchées par les boutons.</param>
        public QuestionApercu(LigneApercu ligne, DataBag question, string choisie, string erreur,
            ActionsLigne actions)
        {
            // A missing text or type becomes an empty string, so the comparison with
            // QuestionSetString below never sees null.
            Texte = question.GetString(CleVueImport.Question) ?? string.Empty;
            this.Type = question.GetString(CleVueImport.Type) ?? string.Empty;

            var options = new List<OptionReponse>();
            foreach (object entree in question.GetList(CleVueImport.Options))
            {
                // Entries that are not bags are skipped without error, so a malformed option shows
                // no button.
                if (!(entree is DataBag reponse))
                {
                    continue;
                }

                var valeur = reponse.GetString(CleVueImport.Valeur) ?? string.Empty;
                // The label falls back to the value. Only an option whose value equals the kept
                // answer is marked, and a null answer marks none.
                options.Add(new OptionReponse(
                    ligne.Cle + CleVueImport.IdOption,
                    valeur,
                    reponse.GetString(CleVueImport.Label) ?? valeur,
                    choisie == valeur,
                    valeur2 => actions.Repondre(ligne, valeur2)));
            }
            Options = options;
            SaisieLibre = question.GetBool(CleVueImport.SaisieLibre, false);
            // Only the QuestionSetString type gets the phone help. Every other type, including an
            // empty one, gets the description help.
            LibelleLibre = Type == CleVueImport.QuestionSetString
                ? Localizer.Translate(CleTexte.AideQuestionTelephone)
                : Localizer.Translate(CleTexte.AideQuestionDescription);

            // Reprend en texte libre une réponse déjà choisie qui n’est pas une des options.
            _valeurLibre = choisie != null
                && !System.Linq.Enumerable.Any(options, option => option.Valeur == choisie)
                    ? choisie : string.Empty;

            Valider = new RelayCommand(
                new System.Action(() =>
                {
                    // The input is trimmed, and a blank or whitespace-only entry sends nothing.
                    var valeur = (ValeurLibre ?? string.Empty).Trim();
                    if (valeur.Length > 0)
                    {
                        actions.RepondreLibre(ligne, valeur);
                    }
                }), null);

            Erreur = erreur;
            // Help is built only while no answer is kept, so it stays null once one exists. The
            // first note starting with NoteDescription (case ignored) wins over the generic text.
            if (choisie == null)
            {
                var description = System.Linq.Enumerable.FirstOrDefault(ligne.Notes,
                    note => note.StartsWith(CleVueImport.NoteDescription, StringComparison.OrdinalIgnoreCase));
                AideSansReponse = description ?? Localizer.Translate(CleTexte.AideQuestionSansReponse);
            }

            IdLibre = ligne.Cle + CleVueImport.IdLibre;
            IdValider = ligne.Cle + CleVueImport.IdValider;
        }

        /// <summary>Question du rapport.</summary>
        public string Texte { get; }

        /// <summary>Type de la question au sens du rapport.</summary>
        public string Type { get; }

        /// <summary>Les réponses proposées par le rapport.</summary>
        public System.Collections.Generic.IReadOnlyList<OptionReponse> Options { get; }

        /// <summary>Le rapport accepte une réponse saisie en texte libre.</summary>
        public bool SaisieLibre { get; }

        /// <summary>Libellé du champ de saisie libre.</summary>
        public string LibelleLibre { get; }

        /// <summary>Réponse saisie en texte libre.</summary>
        public string ValeurLibre
        {
            get => _valeurLibre;
            // Null is stored as an empty string, so the trimming in Valider never meets null.
            set => SetProperty(ref _valeurLibre, value ?? string.Empty);
        }

        /// <summary>Valide la réponse saisie en texte libre.</summary>
        public RelayCommand Valider { get; }

        /// <summary>Message d’erreur du choix, null quand il n’y en a pas.</summary>
        public string Erreur { get; }

        /// <summary>La question porte un message d’erreur.</summary>
        public bool EnErreur => Erreur != null;

        /// <summary>Aide de la zone tant qu’aucune réponse n’est choisie, null sinon.</summary>
        public string AideSansReponse { get; }

        /// <summary>Repère de test du champ de texte libre.</summary>
        public string IdLibre { get; }

        /// <summary>Repère de test du bouton du texte libre.</summary>
        public string IdValider { get; }
    }
}
