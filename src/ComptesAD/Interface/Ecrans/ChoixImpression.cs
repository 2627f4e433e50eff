/*
 * Holds the print choices shared by the printing screens: a format group, a sheet group, a sort
 * group and an optional calibration command. Changing the format notifies VoirPlanche and VoirTri,
 * so a bound view shows the sheet choice for the sheet format and the sort choice otherwise.
 * ComputeSelection turns the current values into the document, sheet and sort fields of a print
 * request, and all three are null when only defaults apply.
 */
using System;
using System.Threading.Tasks;
using Annotations;
using App.Commands;
using AsyncCommands;

namespace ComptesAD.Interface.Ecrans
{
    /// <summary>
    /// Choix communs aux écrans d'impression : format, planche, tri et
    /// impression du calibrage.
    /// </summary>
    public sealed class ChoixImpression : ObservableObject
    {
        /// <summary>Planches disponibles.</summary>
        public static readonly (string Id, string Titre)[] planchesOptions =
        {
            (Resources.Messages.FirstSheetId(), Localizer.Translate(Resources.Messages.FirstSheetTitle())),
            (Resources.Messages.SecondSheetId(), Localizer.Translate(Resources.Messages.SecondSheetTitle())),
            (Resources.Messages.ThirdSheetId(), Localizer.Translate(Resources.Messages.ThirdSheetTitle())),
        };

        private readonly ComptesAD.Interface.Formulaires.GroupeChoix format;
        private readonly ComptesAD.Interface.Formulaires.GroupeChoix planche;
        private readonly AsyncRelayCommand calibrageCommand;

        public ChoixImpression(Func<Task>? calibrage = null)
        {
            // Without a calibration callback, the command wraps an already completed task and its
            // can-execute test returns false. ImprimerCalibrage is therefore never null but stays
            // disabled.
            calibrageCommand = new AsyncRelayCommand(
                calibrage ?? (() => Task.FromResult(0)),
                () => calibrage is not null);
            // The lambda given to the format group notifies VoirPlanche and VoirTri. Both are
            // computed from Format.Valeur and have no setter of their own that could raise the
            // notification.
            format = new ComptesAD.Interface.Formulaires.GroupeChoix(Resources.Messages.FormatGroupName(), CoreStrings.CoreText19(), Resources.Messages.FormatListValue(), _ =>
                {
                    OnPropertyChanged(Resources.Messages.VoirPlancheProperty());
                    OnPropertyChanged(Resources.Messages.VoirTriProperty());
                })
                .AddOption(Resources.Messages.FormatListValue(), CoreStrings.CoreText20())
                .AddOption(Resources.Messages.FormatSheetValue(), CoreStrings.CoreText21());
            // The sheet group starts on the first entry of planchesOptions and gets one option per
            // entry, in array order.
            planche = new Formulaires.GroupeChoix(Resources.Messages.SheetGroupName(), CoreStrings.CoreText22(), planchesOptions[0].Id, null, CoreStrings.CoreText23());
            foreach (var (id, titre) in planchesOptions)
            {
                planche.AddOption(id, titre);
            }
            Tri = new Formulaires.GroupeChoix(Resources.Messages.SortGroupName(), CoreStrings.CoreText24(), Resources.Messages.SortDefaultValue(), null, null)
                .AddOption(Resources.Messages.SortDefaultValue(), CoreStrings.CoreText25())
                .AddOption(Resources.Messages.SortAlternateValue(), CoreStrings.CoreText26());
        }

        public string Titre => CoreStrings.CoreText18();
        public Formulaires.GroupeChoix Format => format;
        public Formulaires.GroupeChoix Planche => planche;
        public Formulaires.GroupeChoix Tri { get; }
        public bool VoirPlanche => Format.Valeur == Resources.Messages.FormatSheetValue();
        /// <summary>
        /// VoirTri is the exact negation of VoirPlanche, so exactly one of the sheet and sort
        /// choices is visible at a time.
        /// </summary>
        public bool VoirTri => Format.Valeur != Resources.Messages.FormatSheetValue();
        public AsyncRelayCommand ImprimerCalibrage => calibrageCommand;
        public string LibelleCalibrage => CoreStrings.CoreText27();

        /// <summary>
        /// Résout les champs du message d'impression (document de format,
        /// id de planche, tri) selon les choix de l'utilisateur.
        /// </summary>
        public (string? Document, string? Planche, string? Tri) ComputeSelection(bool actif)
        {
            // When actif is false nothing is resolved, and all three fields are null.
            if (!actif)
            {
                return (null, null, null);
            }
            if (Format.Valeur == Resources.Messages.FormatSheetValue())
            {
                string? document = planchesOptions[0].Id;
                // The document starts at the first sheet id and is replaced by the entry equal to
                // Planche.Valeur. A value outside planchesOptions therefore falls back to the
                // first sheet.
                foreach (var f in planchesOptions)
                {
                    if (f.Id == Planche.Valeur)
                    {
                        document = f.Id;
                    }
                }
                return (Resources.Messages.FormatSheetValue(), document, null);
            }
            // In list format only the alternate sort produces fields: it gives (list value, null,
            // alternate sort value). The default sort returns all nulls, the same result as an
            // inactive selection.
            if (Tri.Valeur == Resources.Messages.SortAlternateValue())
            {
                return (Resources.Messages.FormatListValue(), null, Resources.Messages.SortAlternateValue());
            }
            return (null, null, null);
        }
    }
}
