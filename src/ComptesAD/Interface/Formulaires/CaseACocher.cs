/*
 * Holds the state of a form checkbox with a disabled flag and a note, and raises change
 * notifications through the base class. A change made through Coche clears the field error and
 * calls the optional callback. ApplyCoche sets the state without either of these.
 */
using System;
using ComptesAD.Aide;

namespace ComptesAD.Interface.Formulaires
{
    /// <summary>Case à cocher d’un formulaire.</summary>
    public sealed class CaseACocher : ChampFormulaire
    {
        private bool _coche;
        private bool _desactive;
        private string _note;
        private readonly Action<bool> _quandChange;

        public CaseACocher(string legende, string libelle, bool atVal, Action<bool> quandChange = null,
            string aide = null)
            : base(legende, libelle, aide)
        {
            _coche = atVal;
            _quandChange = quandChange;
        }

        /// <summary>Etat de la case.</summary>
        public bool Coche
        {
            get => _coche;
            set
            {
                // A disabled box ignores writes. An unchanged value returns before the error is
                // cleared or the callback runs.
                if (_desactive || !SetProperty(ref _coche, value))
                {
                    return;
                }

                Erreur = null;
                _quandChange?.Invoke(value);
            }
        }

        /// <summary>Grisée : la coche ne change plus par <see cref="Coche"/>.</summary>
        public bool Desactive
        {
            get => _desactive;
            set
            {
                if (SetProperty(ref _desactive, value))
                {
                    // Active is computed from _desactive, so its change has to be announced here.
                    OnPropertyChanged(nameof(Active));
                }
            }
        }

        public bool Active => !_desactive;

        /// <summary>Note jointe à la case.</summary>
        public string Note
        {
            get => _note;
            set => SetProperty(ref _note, value);
        }

        /// <summary>Met à jour sans appeler <c>_quandChange</c>.</summary>
        public void ApplyCoche(bool valeur)
        {
            // Skips the disabled check, the error reset and the callback. Coche is announced
            // explicitly because the write happens outside its setter.
            if (SetProperty(ref _coche, valeur))
            {
                OnPropertyChanged(nameof(Coche));
            }
        }
    }
}
