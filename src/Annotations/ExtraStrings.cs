/*
 * Holds seventy-eight further localized text accessors. Each one forwards the value of the
 * same-named Messages member to Localizer.Translate and returns the result. The class has no
 * fields, so calls do not depend on one another or on their order. Every call translates again
 * instead of reusing an earlier string, so callers that need a stable value within one operation
 * must keep the returned string themselves. Adding or removing an accessor here has to be matched
 * by the same change in Messages, because each method names its Messages counterpart directly and
 * the code would not compile otherwise.
 */
using App.Commands;
using Resources;

namespace Annotations
{
    /// <summary>
    /// All members are static methods that return a newly translated string; none of them take
    /// parameters or format values into the text.
    /// </summary>
    public static class ExtraStrings
    {
        #region String properties

        /// <summary>
        /// Accessors are numbered from 01 upward, and each number matches exactly one Messages
        /// member with the same suffix. Keep that pairing when inserting a new text so the names
        /// stay traceable.
        /// </summary>
        public static string ExtraText01() => Localizer.Translate(Messages.ExtraText01());

        public static string ExtraText02() => Localizer.Translate(Messages.ExtraText02());

        public static string ExtraText03() => Localizer.Translate(Messages.ExtraText03());

        public static string ExtraText04() => Localizer.Translate(Messages.ExtraText04());

        public static string ExtraText05() => Localizer.Translate(Messages.ExtraText05());

        public static string ExtraText06() => Localizer.Translate(Messages.ExtraText06());

        public static string ExtraText07() => Localizer.Translate(Messages.ExtraText07());

        public static string ExtraText08() => Localizer.Translate(Messages.ExtraText08());

        public static string ExtraText09() => Localizer.Translate(Messages.ExtraText09());

        public static string ExtraText10() => Localizer.Translate(Messages.ExtraText10());

        public static string ExtraText11() => Localizer.Translate(Messages.ExtraText11());

        public static string ExtraText12() => Localizer.Translate(Messages.ExtraText12());

        public static string ExtraText13() => Localizer.Translate(Messages.ExtraText13());

        public static string ExtraText14() => Localizer.Translate(Messages.ExtraText14());

        public static string ExtraText15() => Localizer.Translate(Messages.ExtraText15());

        public static string ExtraText16() => Localizer.Translate(Messages.ExtraText16());

        public static string ExtraText17() => Localizer.Translate(Messages.ExtraText17());

        public static string ExtraText18() => Localizer.Translate(Messages.ExtraText18());

        public static string ExtraText19() => Localizer.Translate(Messages.ExtraText19());

        /// <summary>
        /// Like every other accessor, this runs Localizer.Translate at call time. Calling it in a
        /// loop repeats the translation on each pass, so hoist the result if the string is needed
        /// many times.
        /// </summary>
        public static string ExtraText20() => Localizer.Translate(Messages.ExtraText20());

        public static string ExtraText21() => Localizer.Translate(Messages.ExtraText21());

        public static string ExtraText22() => Localizer.Translate(Messages.ExtraText22());

        public static string ExtraText23() => Localizer.Translate(Messages.ExtraText23());

        public static string ExtraText24() => Localizer.Translate(Messages.ExtraText24());

        public static string ExtraText25() => Localizer.Translate(Messages.ExtraText25());

        public static string ExtraText26() => Localizer.Translate(Messages.ExtraText26());

        public static string ExtraText27() => Localizer.Translate(Messages.ExtraText27());

        public static string ExtraText28() => Localizer.Translate(Messages.ExtraText28());

        public static string ExtraText29() => Localizer.Translate(Messages.ExtraText29());

        public static string ExtraText30() => Localizer.Translate(Messages.ExtraText30());

        public static string ExtraText31() => Localizer.Translate(Messages.ExtraText31());

        public static string ExtraText32() => Localizer.Translate(Messages.ExtraText32());

        public static string ExtraText33() => Localizer.Translate(Messages.ExtraText33());

        public static string ExtraText34() => Localizer.Translate(Messages.ExtraText34());

        public static string ExtraText35() => Localizer.Translate(Messages.ExtraText35());

        public static string ExtraText36() => Localizer.Translate(Messages.ExtraText36());

        public static string ExtraText37() => Localizer.Translate(Messages.ExtraText37());

        public static string ExtraText38() => Localizer.Translate(Messages.ExtraText38());

        public static string ExtraText39() => Localizer.Translate(Messages.ExtraText39());

        public static string ExtraText40() => Localizer.Translate(Messages.ExtraText40());

        public static string ExtraText41() => Localizer.Translate(Messages.ExtraText41());

        public static string ExtraText42() => Localizer.Translate(Messages.ExtraText42());

        public static string ExtraText43() => Localizer.Translate(Messages.ExtraText43());

        public static string ExtraText44() => Localizer.Translate(Messages.ExtraText44());

        public static string ExtraText45() => Localizer.Translate(Messages.ExtraText45());

        public static string ExtraText46() => Localizer.Translate(Messages.ExtraText46());

        public static string ExtraText47() => Localizer.Translate(Messages.ExtraText47());

        public static string ExtraText48() => Localizer.Translate(Messages.ExtraText48());

        public static string ExtraText49() => Localizer.Translate(Messages.ExtraText49());

        public static string ExtraText50() => Localizer.Translate(Messages.ExtraText50());

        public static string ExtraText51() => Localizer.Translate(Messages.ExtraText51());

        public static string ExtraText52() => Localizer.Translate(Messages.ExtraText52());

        public static string ExtraText53() => Localizer.Translate(Messages.ExtraText53());

        public static string ExtraText54() => Localizer.Translate(Messages.ExtraText54());

        public static string ExtraText55() => Localizer.Translate(Messages.ExtraText55());

        public static string ExtraText56() => Localizer.Translate(Messages.ExtraText56());

        public static string ExtraText57() => Localizer.Translate(Messages.ExtraText57());

        public static string ExtraText58() => Localizer.Translate(Messages.ExtraText58());

        public static string ExtraText59() => Localizer.Translate(Messages.ExtraText59());

        public static string ExtraText60() => Localizer.Translate(Messages.ExtraText60());

        public static string ExtraText61() => Localizer.Translate(Messages.ExtraText61());

        public static string ExtraText62() => Localizer.Translate(Messages.ExtraText62());

        public static string ExtraText63() => Localizer.Translate(Messages.ExtraText63());

        public static string ExtraText64() => Localizer.Translate(Messages.ExtraText64());

        public static string ExtraText65() => Localizer.Translate(Messages.ExtraText65());

        public static string ExtraText66() => Localizer.Translate(Messages.ExtraText66());

        public static string ExtraText67() => Localizer.Translate(Messages.ExtraText67());

        public static string ExtraText68() => Localizer.Translate(Messages.ExtraText68());

        public static string ExtraText69() => Localizer.Translate(Messages.ExtraText69());

        public static string ExtraText70() => Localizer.Translate(Messages.ExtraText70());

        public static string ExtraText71() => Localizer.Translate(Messages.ExtraText71());

        public static string ExtraText72() => Localizer.Translate(Messages.ExtraText72());

        public static string ExtraText73() => Localizer.Translate(Messages.ExtraText73());

        public static string ExtraText74() => Localizer.Translate(Messages.ExtraText74());

        public static string ExtraText75() => Localizer.Translate(Messages.ExtraText75());

        public static string ExtraText76() => Localizer.Translate(Messages.ExtraText76());

        public static string ExtraText77() => Localizer.Translate(Messages.ExtraText77());

        /// <summary>
        /// This is the last of the seventy-eight accessors, and the class ends here with no
        /// formatting helpers.
        /// </summary>
        public static string ExtraText78() => Localizer.Translate(Messages.ExtraText78());

        #endregion String properties
    }
}
