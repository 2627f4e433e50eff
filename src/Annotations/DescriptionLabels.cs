/*
 * Exposes localized description notes as parameterless static methods. Each NoteNN passes the
 * value of one Resources.Messages accessor to Localizer.Translate and returns the result. Nothing
 * is cached, so every call runs the translation again. SeeText is the only member that returns a
 * fixed literal without going through Localizer. The methods share no state and can be called in
 * any order.
 */
using System;

using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;


namespace Annotations
{
    public static class DescriptionLabels
    {
        /// <summary>
        /// Because this is a const, its value is copied into calling assemblies when they are
        /// compiled. Those callers must be rebuilt to see a changed value.
        /// </summary>
        public const String SeeText = "(voir)";

        /// <summary>
        /// The message accessor passed to Translate alone decides the text. Callers depend only on
        /// the method name, so the accessor can be swapped without changing any call site.
        /// </summary>
        public static String Note01()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.Bv());
        }

        public static String Note02()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.BW());
        }

        public static String Note03()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.Bw());
        }

        public static String Note04()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.BX());
        }

        public static String Note05()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.BX());
        }

        public static String Note06()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.Bx());
        }

        public static String Note07()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.BY());
        }

        public static String Note08()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.By());
        }

        public static String Note09()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.BZ());
        }

        public static String Note10()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.Bz());
        }

        /// <summary>
        /// Nothing here catches exceptions, so a failure in the Messages accessor or in Translate
        /// reaches the code that asked for the note.
        /// </summary>
        public static String Note11()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bA());
        }

        public static String Note12()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.ba());
        }

        public static String Note13()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bB());
        }

        public static String Note14()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bb());
        }

        public static String Note15()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bC());
        }

        public static String Note16()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bc());
        }

        public static String Note17()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bD());
        }

        public static String Note18()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bd());
        }

        public static String Note19()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bE());
        }

        public static String Note20()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.be());
        }

        public static String Note21()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bF());
        }

        /// <summary>
        /// A method is used instead of a static readonly field so that the lookup happens at call
        /// time, not once when the type loads.
        /// </summary>
        public static String Note22()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bf());
        }

        public static String Note23()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bG());
        }

        public static String Note24()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bg());
        }

        public static String Note25()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bH());
        }

        public static String Note26()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bh());
        }

        public static String Note27()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bI());
        }

        public static String Note28()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bi());
        }

        public static String Note29()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bJ());
        }

        public static String Note30()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bj());
        }

        public static String Note31()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bK());
        }

        public static String Note32()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bk());
        }

        public static String Note33()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bL());
        }

        public static String Note34()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bl());
        }

        public static String Note35()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bM());
        }

        public static String Note36()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bm());
        }

        public static String Note37()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bN());
        }

        public static String Note38()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bn());
        }

        public static String Note39()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bO());
        }

        public static String Note40()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bo());
        }

        public static String Note41()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bP());
        }

        public static String Note42()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bp());
        }

        public static String Note43()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bQ());
        }

        public static String Note44()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bq());
        }

        public static String Note45()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bR());
        }

        public static String Note46()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.br());
        }

        public static String Note47()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bS());
        }

        public static String Note48()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bs());
        }

        public static String Note49()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bT());
        }

        public static String Note50()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bt());
        }

        public static String Note51()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bU());
        }

        public static String Note52()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bu());
        }

        /// <summary>
        /// A new note follows the same shape: one method, one accessor, one Translate call, with no
        /// shared table to update.
        /// </summary>
        public static String Note53()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.bV());
        }
    }
}
