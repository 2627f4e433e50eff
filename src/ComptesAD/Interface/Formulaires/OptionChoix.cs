using System;
using System.Runtime.CompilerServices;
using Annotations;

namespace ComptesAD.Interface.Formulaires;

/// <summary>
/// Une option d’un groupe de choix : sa valeur, son libellé et un détail facultatif.
/// </summary>
public sealed class OptionChoix : ObservableObject
{
    private readonly GroupeChoix _groupe;
    private readonly string _valeur;
    private readonly string _libelle;
    private string? _detail;
    private bool _desactive;

    internal OptionChoix(GroupeChoix groupe, string valeur, string libelle, string? detail, bool desactive)
    {
        _groupe = groupe;
        _valeur = valeur;
        _libelle = libelle;
        _detail = detail;
        _desactive = desactive;
    }

    /// <summary>La valeur de l’option, donnée au groupe quand elle est choisie.</summary>
    public string Valeur => _valeur;

    /// <summary>Le libellé à afficher dans la liste.</summary>
    public string Libelle => _libelle;

    /// <summary>
    /// Une spécificité d’option, libre, laissée au service appelant.
    /// </summary>
    public string? Detail
    {
        get => _detail;
        set => SetProperty(ref _detail, value);
    }

    public bool Desactive
    {
        get => _desactive;
        set
        {
            // Active is derived from the same field, so it is notified only when the value really
            // changed.
            if (SetProperty(ref _desactive, value))
            {
                OnPropertyChanged(nameof(Active));
            }
        }
    }

    public bool Active => !_desactive;

    /// <summary>Le champ du groupe auquel appartient cette option.</summary>
    public string Groupe => _groupe.Champ;

    /// <summary>
    /// Indique si cette option est choisie ; la mettre à vrai la choisit. N’agit pas
    /// tant que l’option est désactivée.
    /// </summary>
    public bool Selectionnee
    {
        // Selection is not stored per option: it is read from the group's value with an ordinal
        // comparison, so options sharing a value are selected together.
        get => string.Equals(_groupe.Valeur, _valeur, System.StringComparison.Ordinal);
        set
        {
            // Setting false does nothing, so an option is deselected only when another one is
            // chosen. A disabled option ignores the request.
            if (value && !_desactive)
            {
                _groupe.Valeur = _valeur;
            }
        }
    }

    /// <summary>
    /// Selectionnee has no field of its own, so a change of the group's value needs this call to
    /// refresh bindings.
    /// </summary>
    internal void RefreshState() => OnPropertyChanged(nameof(Selectionnee));
}
