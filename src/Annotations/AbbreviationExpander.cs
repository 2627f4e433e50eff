/*
 * Maps a fixed set of short strings to message keys and returns localized text for them. Expand
 * looks one string up in the Abbreviations table. On a hit it returns Localizer.Translate of the
 * mapped key, and otherwise it returns the input unchanged. ExpandAll runs Expand over a sequence
 * in order and joins the results with the separator from Messages.c(). The table is filled once
 * when the type is initialized and is only read after that.
 */
using System;
using System.Collections.Generic;

using System.DirectoryServices.Protocols;
using System.Security.Principal;

using System.Collections;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace Annotations
{
    public static class AbbreviationExpander
    {
        /// <summary>
        /// Keys and values both come from Resources.Messages accessors, and lookups compare
        /// ordinally, so any difference in case or culture is a miss. If two entries produced the
        /// same key, the collection initializer would throw during type initialization.
        /// </summary>
        static readonly Dictionary<String, String> Abbreviations = new Dictionary<String, String>(StringComparer.Ordinal)
        {
            { global::Resources.Messages.D(), global::Resources.Messages.d() },
            { global::Resources.Messages.E(), global::Resources.Messages.e() },
            { global::Resources.Messages.F(), global::Resources.Messages.f() },
            { global::Resources.Messages.G(), global::Resources.Messages.g() },
            { global::Resources.Messages.H(), global::Resources.Messages.h() },
            { global::Resources.Messages.I(), global::Resources.Messages.i() },
            { global::Resources.Messages.J(), global::Resources.Messages.j() },
            { global::Resources.Messages.K(), global::Resources.Messages.k() },
            { global::Resources.Messages.L(), global::Resources.Messages.l() }
        };

        public static String Expand(String text)
        {
            String key;
            // TryGetValue throws ArgumentNullException for a null key, so Expand(null) throws
            // rather than returning its input.
            if (!Abbreviations.TryGetValue(text, out key))
            {
                // Text not found in the table is returned as given and never goes through
                // Localizer.
                return text;
            }
            // The mapped value is what gets translated; the abbreviation itself is only the lookup
            // key.
            return global::App.Commands.Localizer.Translate(key);
        }

        public static String ExpandAll(IEnumerable<String> texts)
        {
            List<String> expanded = new List<String>();
            // Output order follows enumeration order, and a null element throws in Expand. An
            // empty sequence gives String.Join over an empty array, which is an empty string.
            foreach (var text in texts)
            {
                expanded.Add(Expand(text));
            }
            return String.Join(global::Resources.Messages.c(), expanded.ToArray());
        }
    }
}
