/*
 * Provides 36 localized headings through parameterless static methods. Each HeadingNN reads one
 * Resources.Messages accessor, passes the value to Localizer.Translate and returns the result
 * unchanged. The class holds no fields, so nothing carries over between calls and any call order
 * gives the same results for the same Translate behaviour.
 */
using System;

using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Security;
using System.Windows;

namespace Annotations
{
    public static class TitleLabels
    {
        /// <summary>
        /// The lookup is repeated on every call instead of being stored. A heading fetched after a
        /// change in what Translate returns shows the new text.
        /// </summary>
        public static String Heading01()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.Bd());
        }

        public static String Heading02()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.BE());
        }

        public static String Heading03()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.Be());
        }

        public static String Heading04()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.BF());
        }

        public static String Heading05()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.Bf());
        }

        public static String Heading06()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.BG());
        }

        public static String Heading07()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.Bg());
        }

        public static String Heading08()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.BH());
        }

        public static String Heading09()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.Bh());
        }

        public static String Heading10()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.BI());
        }

        public static String Heading11()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.Bi());
        }

        public static String Heading12()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.BJ());
        }

        public static String Heading13()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.Bj());
        }

        public static String Heading14()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.BK());
        }

        /// <summary>
        /// The number in a heading's name and the accessor it reads are independent; the accessor
        /// alone fixes the text.
        /// </summary>
        public static String Heading15()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.Bk());
        }

        public static String Heading16()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.BL());
        }

        public static String Heading17()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.Bl());
        }

        public static String Heading18()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.BM());
        }

        public static String Heading19()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.Bm());
        }

        public static String Heading20()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.BN());
        }

        public static String Heading21()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.Bn());
        }

        public static String Heading22()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.BO());
        }

        public static String Heading23()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.Bo());
        }

        public static String Heading24()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.BP());
        }

        public static String Heading25()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.Bp());
        }

        public static String Heading26()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.BQ());
        }

        public static String Heading27()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.Bq());
        }

        /// <summary>
        /// Failures in the accessor or in Translate are not caught and surface at the call site.
        /// </summary>
        public static String Heading28()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.BR());
        }

        public static String Heading29()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.Br());
        }

        public static String Heading30()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.BS());
        }

        public static String Heading31()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.Bs());
        }

        public static String Heading32()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.BT());
        }

        public static String Heading33()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.Bt());
        }

        public static String Heading34()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.BU());
        }

        public static String Heading35()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.Bu());
        }

        /// <summary>
        /// Adding a heading needs only another method of this shape; no list or table here has to
        /// be kept in step.
        /// </summary>
        public static String Heading36()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.BV());
        }
    }
}
