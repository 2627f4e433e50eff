/*
 * Exposes thirty-seven localized text accessors. Each one takes a value from the Messages method
 * of the same name, passes it to Localizer.Translate and returns the translated string. Nothing is
 * cached, so every call runs the lookup and the translation again, and the result always reflects
 * whatever Localizer uses at that moment. The class keeps no state, so its methods can be called
 * in any order once Localizer and Messages are usable.
 */
using App.Commands;
using Resources;

namespace Annotations
{
    /// <summary>
    /// Static and stateless. Every member is an expression-bodied method rather than a property, so
    /// callers must invoke it with parentheses and get a fresh translation on each call.
    /// </summary>
    public static class CoreStrings
    {
        #region String properties

        /// <summary>
        /// This is the pattern for all members below: the matching Messages member supplies the
        /// value that Localizer.Translate turns into the displayed string. Adding a text therefore
        /// needs the matching Messages member to exist first.
        /// </summary>
        public static string CoreText01() => Localizer.Translate(Messages.CoreText01());
        public static string CoreText02() => Localizer.Translate(Messages.CoreText02());
        public static string CoreText03() => Localizer.Translate(Messages.CoreText03());
        public static string CoreText04() => Localizer.Translate(Messages.CoreText04());
        public static string CoreText05() => Localizer.Translate(Messages.CoreText05());
        public static string CoreText06() => Localizer.Translate(Messages.CoreText06());
        public static string CoreText07() => Localizer.Translate(Messages.CoreText07());
        public static string CoreText08() => Localizer.Translate(Messages.CoreText08());
        public static string CoreText09() => Localizer.Translate(Messages.CoreText09());
        public static string CoreText10() => Localizer.Translate(Messages.CoreText10());
        public static string CoreText11() => Localizer.Translate(Messages.CoreText11());
        public static string CoreText12() => Localizer.Translate(Messages.CoreText12());
        public static string CoreText13() => Localizer.Translate(Messages.CoreText13());
        public static string CoreText14() => Localizer.Translate(Messages.CoreText14());
        public static string CoreText15() => Localizer.Translate(Messages.CoreText15());
        public static string CoreText16() => Localizer.Translate(Messages.CoreText16());
        public static string CoreText17() => Localizer.Translate(Messages.CoreText17());
        public static string CoreText18() => Localizer.Translate(Messages.CoreText18());
        public static string CoreText19() => Localizer.Translate(Messages.CoreText19());
        public static string CoreText20() => Localizer.Translate(Messages.CoreText20());
        public static string CoreText21() => Localizer.Translate(Messages.CoreText21());
        public static string CoreText22() => Localizer.Translate(Messages.CoreText22());
        public static string CoreText23() => Localizer.Translate(Messages.CoreText23());
        public static string CoreText24() => Localizer.Translate(Messages.CoreText24());
        public static string CoreText25() => Localizer.Translate(Messages.CoreText25());
        public static string CoreText26() => Localizer.Translate(Messages.CoreText26());
        public static string CoreText27() => Localizer.Translate(Messages.CoreText27());
        public static string CoreText28() => Localizer.Translate(Messages.CoreText28());
        public static string CoreText29() => Localizer.Translate(Messages.CoreText29());
        public static string CoreText30() => Localizer.Translate(Messages.CoreText30());
        public static string CoreText31() => Localizer.Translate(Messages.CoreText31());
        public static string CoreText32() => Localizer.Translate(Messages.CoreText32());
        public static string CoreText33() => Localizer.Translate(Messages.CoreText33());
        public static string CoreText34() => Localizer.Translate(Messages.CoreText34());
        public static string CoreText35() => Localizer.Translate(Messages.CoreText35());
        public static string CoreText36() => Localizer.Translate(Messages.CoreText36());
        /// <summary>
        /// This is the last accessor. Each method is tied to the Messages member with the same name
        /// and suffix, so renaming only one side stops the code from compiling.
        /// </summary>
        public static string CoreText37() => Localizer.Translate(Messages.CoreText37());

        #endregion String properties
    }
}
