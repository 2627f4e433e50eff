/*
 * Offers translated message texts and four formatters that build messages from runtime values
 * through Localizer.Format. The formatters differ in what they hand the template. Strings are
 * passed unchanged, a boolean is mapped to either a translated text or the value of
 * Messages.Empty, and an integer is first turned into text with the invariant culture.
 * System.Globalization is imported only for that integer conversion. No state is kept between
 * calls.
 */
using System.Globalization;
using App.Commands;
using Resources;

namespace Annotations
{
    /// <summary>
    /// Static and stateless; each call translates or formats anew.
    /// </summary>
    public static class MessageStrings
    {
        #region String properties

        /// <summary>
        /// Accessors follow the same pattern as the other string classes: the same-named Messages
        /// value goes through Localizer.Translate.
        /// </summary>
        public static string MessageText01() => Localizer.Translate(Messages.MessageText01());

        public static string MessageText02() => Localizer.Translate(Messages.MessageText02());

        public static string MessageText03() => Localizer.Translate(Messages.MessageText03());

        public static string MessageText04() => Localizer.Translate(Messages.MessageText04());

        public static string MessageText05() => Localizer.Translate(Messages.MessageText05());

        public static string MessageText06() => Localizer.Translate(Messages.MessageText06());

        public static string MessageText07() => Localizer.Translate(Messages.MessageText07());

        public static string MessageText08() => Localizer.Translate(Messages.MessageText08());

        public static string MessageText09() => Localizer.Translate(Messages.MessageText09());

        public static string MessageText10() => Localizer.Translate(Messages.MessageText10());

        public static string MessageText11() => Localizer.Translate(Messages.MessageText11());

        public static string MessageText12() => Localizer.Translate(Messages.MessageText12());

        public static string MessageText13() => Localizer.Translate(Messages.MessageText13());

        public static string MessageText14() => Localizer.Translate(Messages.MessageText14());

        public static string MessageText15() => Localizer.Translate(Messages.MessageText15());

        public static string MessageText16() => Localizer.Translate(Messages.MessageText16());

        public static string MessageText17() => Localizer.Translate(Messages.MessageText17());

        public static string MessageText18() => Localizer.Translate(Messages.MessageText18());

        public static string MessageText19() => Localizer.Translate(Messages.MessageText19());

        public static string MessageText20() => Localizer.Translate(Messages.MessageText20());

        public static string MessageText21() => Localizer.Translate(Messages.MessageText21());

        public static string MessageText22() => Localizer.Translate(Messages.MessageText22());

        public static string MessageText23() => Localizer.Translate(Messages.MessageText23());

        public static string MessageText24() => Localizer.Translate(Messages.MessageText24());

        public static string MessageText25() => Localizer.Translate(Messages.MessageText25());

        public static string MessageText26() => Localizer.Translate(Messages.MessageText26());

        public static string MessageText27() => Localizer.Translate(Messages.MessageText27());

        public static string MessageText28() => Localizer.Translate(Messages.MessageText28());

        public static string MessageText29() => Localizer.Translate(Messages.MessageText29());

        public static string MessageText30() => Localizer.Translate(Messages.MessageText30());

        public static string MessageText31() => Localizer.Translate(Messages.MessageText08());

        public static string MessageText32() => Localizer.Translate(Messages.MessageText32());

        public static string MessageText33() => Localizer.Translate(Messages.MessageText33());

        public static string MessageText34() => Localizer.Translate(Messages.MessageText34());

        public static string MessageText35() => Localizer.Translate(Messages.MessageText35());

        #endregion String properties

        /// <summary>
        /// The value is placed unchanged as argument 0 of the FormatMessage template.
        /// </summary>
        public static string FormatMessage(string value) => Localizer.Format(Messages.FormatMessage(), new object[] { value });

        /// <summary>
        /// Same shape as FormatMessage, with the FormatDetail template.
        /// </summary>
        public static string FormatDetail(string value) => Localizer.Format(Messages.FormatDetail(), new object[] { value });

        /// <summary>
        /// When enabled is true, the translated FormatFlagTrue text fills argument 0. When it is
        /// false, Messages.Empty() is passed as returned, without going through
        /// Localizer.Translate.
        /// </summary>
        public static string FormatFlag(bool enabled) => Localizer.Format(Messages.FormatFlag(), new object[] { enabled ? Localizer.Translate(Messages.FormatFlagTrue()) : Messages.Empty() });

        /// <summary>
        /// The count is converted with the invariant culture, so for example -5 becomes "-5" under
        /// every UI culture instead of following local sign rules. The result fills argument 0 and
        /// name fills argument 1.
        /// </summary>
        public static string FormatCount(int count, string name) => Localizer.Format(Messages.FormatCount(), new object[] { count.ToString(CultureInfo.InvariantCulture), name });
    }
}
