/*
 * Supplies twenty-two translated title texts together with four formatting helpers. The title
 * methods forward a Messages value to Localizer.Translate. The helpers instead pass a Messages
 * template and an object array of their string arguments to Localizer.Format, which places the
 * values into the template. No state is shared, so the methods are independent of each other and
 * of call order.
 */
using App.Commands;
using Resources;

namespace Annotations
{
    public static class FormatStrings
    {
        #region String properties

        /// <summary>
        /// Plain title accessors are interleaved with the Format helpers below; their numbering
        /// runs without gaps from 01 to 22, regardless of where the helpers sit.
        /// </summary>
        public static string TitleText01() => Localizer.Translate(Messages.TitleText01());

        public static string TitleText02() => Localizer.Translate(Messages.TitleText02());

        public static string TitleText03() => Localizer.Translate(Messages.TitleText03());

        public static string TitleText04() => Localizer.Translate(Messages.TitleText04());

        public static string TitleText05() => Localizer.Translate(Messages.TitleText05());

        public static string TitleText06() => Localizer.Translate(Messages.TitleText06());

        public static string TitleText07() => Localizer.Translate(Messages.TitleText07());

        public static string TitleText08() => Localizer.Translate(Messages.TitleText08());

        public static string TitleText09() => Localizer.Translate(Messages.TitleText09());

        /// <summary>
        /// The single value becomes argument 0 of the Messages.FormatFirst template, and the array
        /// has no other elements.
        /// </summary>
        public static string FormatFirst(string value) => Localizer.Format(Messages.FormatFirst(), new object[] { value });

        public static string TitleText10() => Localizer.Translate(Messages.TitleText10());

        public static string TitleText11() => Localizer.Translate(Messages.TitleText11());

        public static string TitleText12() => Localizer.Translate(Messages.TitleText12());

        public static string TitleText13() => Localizer.Translate(Messages.TitleText13());

        public static string TitleText14() => Localizer.Translate(Messages.TitleText14());

        public static string TitleText15() => Localizer.Translate(Messages.TitleText15());

        public static string TitleText16() => Localizer.Translate(Messages.TitleText16());

        public static string TitleText17() => Localizer.Translate(Messages.TitleText17());

        /// <summary>
        /// Built the same way as FormatFirst, but against the FormatSecond template, so the text
        /// around the value differs while the value still fills argument 0.
        /// </summary>
        public static string FormatSecond(string value) => Localizer.Format(Messages.FormatSecond(), new object[] { value });

        public static string TitleText18() => Localizer.Translate(Messages.TitleText18());

        public static string TitleText19() => Localizer.Translate(Messages.TitleText19());

        public static string TitleText20() => Localizer.Translate(Messages.TitleText20());

        public static string TitleText21() => Localizer.Translate(Messages.TitleText21());

        /// <summary>
        /// The value fills argument 0 of the FormatThird template.
        /// </summary>
        public static string FormatThird(string value) => Localizer.Format(Messages.FormatThird(), new object[] { value });

        /// <summary>
        /// The array order decides where each value lands: first fills argument 0 and second fills
        /// argument 1 of the FormatPair template.
        /// </summary>
        public static string FormatPair(string first, string second) => Localizer.Format(Messages.FormatPair(), new object[] { first, second });

        public static string TitleText22() => Localizer.Translate(Messages.TitleText22());

        #endregion String properties
    }
}
