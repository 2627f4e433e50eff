/*
 * Supplies 44 localized labels, each as a parameterless static method. Every LabelNN method sends
 * one Resources.Messages accessor value through Localizer.Translate and returns what Translate
 * gives back. There are no fields and no shared state, and each call does a fresh lookup, so the
 * order of calls does not matter.
 */
using System;

using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace Annotations
{
    public static class StringLabels
    {
        /// <summary>
        /// Because the lookup runs on every call, the returned text reflects Translate's answer at
        /// the moment of the call rather than at type load.
        /// </summary>
        public static String Label01()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.ah());
        }

        public static String Label02()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.aI());
        }

        public static String Label03()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.ai());
        }

        public static String Label04()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.aJ());
        }

        public static String Label05()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.aj());
        }

        public static String Label06()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.aK());
        }

        public static String Label07()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.ak());
        }

        public static String Label08()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.aL());
        }

        public static String Label09()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.al());
        }

        /// <summary>
        /// Exceptions from the accessor or from Translate are not handled here and pass straight to
        /// the caller.
        /// </summary>
        public static String Label10()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.aM());
        }

        public static String Label11()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.am());
        }

        public static String Label12()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.aN());
        }

        public static String Label13()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.an());
        }

        public static String Label14()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.aO());
        }

        public static String Label15()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.ao());
        }

        public static String Label16()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.aP());
        }

        public static String Label17()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.ap());
        }

        public static String Label18()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.aQ());
        }

        public static String Label19()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.aq());
        }

        public static String Label20()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.aR());
        }

        public static String Label21()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.ar());
        }

        public static String Label22()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.aS());
        }

        /// <summary>
        /// The @ prefix is needed because "as" is a C# keyword. The verbatim identifier lets that
        /// accessor be called by its name.
        /// </summary>
        public static String Label23()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.@as());
        }

        public static String Label24()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.aT());
        }

        public static String Label25()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.at());
        }

        public static String Label26()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.aU());
        }

        public static String Label27()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.au());
        }

        public static String Label28()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.aV());
        }

        public static String Label29()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.av());
        }

        public static String Label30()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.aW());
        }

        public static String Label31()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.aw());
        }

        public static String Label32()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.aX());
        }

        public static String Label33()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.ax());
        }

        public static String Label34()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.aY());
        }

        public static String Label35()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.ay());
        }

        public static String Label36()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.aZ());
        }

        public static String Label37()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.az());
        }

        public static String Label38()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.BA());
        }

        public static String Label39()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.Ba());
        }

        public static String Label40()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.BB());
        }

        public static String Label41()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.Bb());
        }

        public static String Label42()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.BC());
        }

        public static String Label43()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.Bc());
        }

        /// <summary>
        /// Callers bind to LabelNN names only. Pointing a label at another accessor changes its
        /// text everywhere it is used, with no change to callers.
        /// </summary>
        public static String Label44()
        {
            return global::App.Commands.Localizer.Translate(global::Resources.Messages.BD());
        }
    }
}
