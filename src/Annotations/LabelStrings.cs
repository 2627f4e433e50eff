/*
 * Provides six translated label texts plus three formatters. FormatIndex first turns a count into
 * a text through CodeFormatter, then places that text into a localized template. FormatLabel and
 * FormatTitle each insert one string into their own template.
 */
using App.Commands;
using Resources;

namespace Annotations
{
    public static class LabelStrings
    {
        #region String properties

        public static string LabelText01() => Localizer.Translate(Messages.LabelText01());

        public static string LabelText02() => Localizer.Translate(Messages.LabelText02());

        public static string LabelText03() => Localizer.Translate(Messages.LabelText03());

        public static string LabelText04() => Localizer.Translate(Messages.LabelText04());

        public static string LabelText05() => Localizer.Translate(Messages.LabelText05());

        public static string LabelText06() => Localizer.Translate(Messages.LabelText06());

        #endregion String properties

        /// <summary>
        /// Both unit texts are translated before CodeFormatter.FormatNumberWithUnits sees them, so
        /// the unit wording follows the current language. CodeFormatter's output is then the only
        /// argument, argument 0, of the FormatIndex template; the raw count is never passed to
        /// Localizer.Format directly.
        /// </summary>
        public static string FormatIndex(int count) => Localizer.Format(Messages.FormatIndex(), new object[] { CodeFormatter.FormatNumberWithUnits(count, Localizer.Translate(Messages.FormatIndexUnit()), Localizer.Translate(Messages.FormatIndexUnits())) });

        /// <summary>
        /// The value is inserted untranslated as argument 0, so callers must pass text that is
        /// already localized if it should be.
        /// </summary>
        public static string FormatLabel(string value) => Localizer.Format(Messages.FormatLabel(), new object[] { value });

        /// <summary>
        /// Works like FormatLabel, but with the FormatTitle template.
        /// </summary>
        public static string FormatTitle(string value) => Localizer.Format(Messages.FormatTitle(), new object[] { value });
    }
}
