/*
 * Translates six error texts through Localizer.Translate and builds one two-part error string with
 * Localizer.Format, keeping no state between calls.
 */
using App.Commands;
using Resources;

namespace Annotations
{
    public static class ErrorStrings
    {
        #region String properties
        public static string ErrorText01() => Localizer.Translate(Messages.ErrorText01());
        public static string ErrorText02() => Localizer.Translate(Messages.ErrorText02());
        public static string ErrorText03() => Localizer.Translate(Messages.ErrorText03());
        public static string ErrorText04() => Localizer.Translate(Messages.ErrorText04());
        public static string ErrorText05() => Localizer.Translate(Messages.ErrorText05());
        public static string ErrorText06() => Localizer.Translate(Messages.ErrorText06());
        #endregion String properties

        /// <summary>
        /// The two strings go into the object array in the order first, second. The
        /// Messages.FormatError template therefore gets first as argument 0 and second as argument
        /// 1, and swapping the parameters swaps their places in the output.
        /// </summary>
        public static string FormatError(string first, string second) => Localizer.Format(Messages.FormatError(), new object[] { first, second });
    }
}
