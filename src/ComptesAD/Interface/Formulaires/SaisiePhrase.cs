using System;
using Annotations;
using App.Commands;
using ComptesAD.Interface.Termes;

namespace ComptesAD.Interface.Formulaires;

/// <summary>
/// Une saisie contrôlée par phrase : l’usager tape une phrase affichée à côté du
/// champ ; la saisie n’est valide que lorsqu’elle correspond à la phrase attendue.
/// </summary>
public sealed class SaisiePhrase : ObservableObject
{
    private string _valeur = T.Common.Vide;
    private string? _erreur;

    public string Champ { get; }
    public string Attendue { get; }

    public static string Correcte => Localizer.Translate(T.Validation.TexteConfirmeCorrect);
    public static string PasEncore => Localizer.Translate(T.Validation.TexteConfirmePasEncore);
    private readonly Action _quandChange;

    public SaisiePhrase(string champ, string attendue, Action? quandChange = null)
    {
        Champ = champ;
        Attendue = attendue;
        // A no-op default lets the setter call _quandChange without a null check.
        _quandChange = quandChange ?? (() => { });
    }

    public string Consigne => Localizer.Translate(T.Validation.TexteConfirmeSaisirTexteSuivant);

    public string Valeur
    {
        get => _valeur;
        set
        {
            // Null is stored as empty text. An unchanged value returns early, so a service error
            // stays shown and the caller is not told again.
            if (!SetProperty(ref _valeur, value ?? T.Common.Vide))
            {
                return;
            }

            // La frappe efface une erreur du service, met à jour la validité et le
            // retour, puis prévient l’appelant.
            Erreur = null;
            OnPropertyChanged(nameof(Valide));
            OnPropertyChanged(nameof(Retour));
            _quandChange();
        }
    }

    /// <summary>
    /// The match goes through TextNormalizer rather than a plain comparison, so Valide may accept
    /// text that is not character-for-character equal.
    /// </summary>
    public bool Valide => global::Annotations.TextNormalizer.Matches(_valeur, Attendue);

    /// <summary>Le retour affiché pendant la saisie : phrase correcte ou pas encore.</summary>
    public string Retour =>
        _valeur.Length == 0 ? T.Common.Vide : Valide ? Correcte : PasEncore;

    public string? Erreur
    {
        get => _erreur;
        set => SetProperty(ref _erreur, value);
    }
}
