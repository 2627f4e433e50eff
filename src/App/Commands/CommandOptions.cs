/*
 * Turns command-line arguments into one immutable set of options. Parse walks the array once, from
 * left to right. It matches each switch key against localized resource keys and fills local
 * variables, then passes them to the constructor. The constructor trims each text value and turns
 * blank ones into null. ContainsSwitch is a separate scan that looks for a single key and never
 * throws, and WithRecursive copies the options with one flag changed.
 */
using System;
using Core;

namespace App.Commands
{
    // Options de ligne de commande.
    //
    // Grammaire : /Clé[:Valeur] ou -Clé[:Valeur] — la comparaison de clé est
    // insensible à la casse. Sans Valeur, l'argument suivant est utilisé (une option
    // booléenne vaut alors true). Toute clé inconnue ou valeur invalide lève une
    // exception : le programme ne s'exécute jamais avec une syntaxe inattendue.
    public sealed class CommandOptions
    {
        public const string HiddenShareName = "PreparerPartage";
        public const string StudentsShareName = "eleves$";

        /// <summary>
        /// Each text field holds either null or a trimmed, non-blank string, because the
        /// constructor passes every text value through NormalizeValue.
        /// </summary>
        private readonly string server;
        private readonly string share;
        private readonly string path;
        private readonly string domain;
        private readonly bool recursive;
        private readonly bool verbose;

        public string Server() => this.server;
        public string Share() => this.share;
        public string Path() => this.path;
        public string Domain() => this.domain;
        public bool Recursive() => this.recursive;
        public bool Verbose() => this.verbose;

        /// <summary>
        /// Every parameter is optional, so partial options can be built; IsComplete then tells
        /// whether server, share and path all survived normalization.
        /// </summary>
        public CommandOptions(string server = null, string share = null, string path = null, string domain = null, bool recursive = false, bool verbose = false)
        {
            this.server = NormalizeValue(server);
            this.share = NormalizeValue(share);
            this.path = NormalizeValue(path);
            this.domain = NormalizeValue(domain);
            this.recursive = recursive;
            this.verbose = verbose;
        }

        /// <returns>les trois éléments d'identifiant requis sont fournis</returns>
        public bool IsComplete() => this.Server() != null && this.Share() != null && this.Path() != null;

        /// <summary>
        /// Returns a new instance because every field is readonly. The text values are already
        /// normalized, so passing them through the constructor again leaves them unchanged.
        /// </summary>
        public CommandOptions WithRecursive(bool recursive) => new CommandOptions(this.Server(), this.Share(), this.Path(), this.Domain(), recursive, this.Verbose());

        /// <summary>
        /// Built anew on each access from five translated resource fragments, so it follows the
        /// language Localizer uses at that moment. The parse errors embed it so usage is shown next
        /// to the failure.
        /// </summary>
        public static string HelpText => Localizer.Translate(Resources.Messages.aIJ()) + Localizer.Translate(Resources.Messages.aIj()) + Localizer.Translate(Resources.Messages.aIK()) + Localizer.Translate(Resources.Messages.aIk()) + Localizer.Translate(Resources.Messages.aIL());

        /// <summary>
        /// Example: "  srv1 " becomes "srv1", while "   " and null both become null.
        /// </summary>
        private static string NormalizeValue(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>
        /// Every parse error uses the same resource key and the same numeric argument 2; only the
        /// message text differs.
        /// </summary>
        private static ServiceException CreateError(string message) => new ServiceException(Resources.Messages.HK(), message, 2, null);

        /// <summary>
        /// Looks for one particular switch without validating the other arguments. Unlike Parse it
        /// neither throws on unknown keys nor consumes values. It returns false for a null array or
        /// when no argument matches.
        /// </summary>
        public static bool ContainsSwitch(string[] args)
        {
            if (args == null)
            {
                return false;
            }
            foreach (string argument in args)
            {
                // Uses the same prefix rule as Parse: at least two characters starting with '-' or
                // '/'. Shorter or null entries are skipped here rather than rejected.
                if (argument != null && argument.Length >= 2 && (argument[0] == '-' || argument[0] == '/'))
                {
                    string key = argument.Substring(1);
                    int separator = key.IndexOf(':');
                    // A colon splits off a value only when it is past the first character. For
                    // "-:x" the separator is at 0, so ":x" stays whole as the key.
                    if (separator > 0)
                    {
                        key = key.Substring(0, separator);
                    }
                    if (string.Equals(key, Resources.Messages.aIl(), StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Each pass of the loop consumes one switch and, through ReadValue, possibly the argument
        /// after it. A later occurrence of the same key overwrites the earlier value.
        /// </summary>
        public static CommandOptions Parse(string[] args)
        {
            string server = null;
            string share = null;
            string path = null;
            string domain = null;
            bool recursive = false;
            bool verbose = false;
            int index = 0;
            while (index < args.Length)
            {
                // A null element is replaced by a resource string, so the checks below and the
                // error message always work on a non-null value.
                string text = args[index] ?? Resources.Messages.a();
                // Anything that is not a switch is rejected with the help text, including a bare
                // value that no preceding switch consumed.
                if (text.Length < 2 || (text[0] != '-' && text[0] != '/'))
                {
                    throw CreateError(Localizer.Format(Resources.Messages.aIM(), new object[] { text, HelpText }));
                }

                string name = text.Substring(1);
                string value = null;
                int separator = name.IndexOf(':');
                // Example: "/Server:srv1" gives name "Server" and value "srv1", while "/Server"
                // keeps value null so that ReadValue takes the next argument. Only the first colon
                // splits, so a value may itself contain colons.
                if (separator > 0)
                {
                    value = name.Substring(separator + 1);
                    name = name.Substring(0, separator);
                }
                // The index is advanced before the key is handled, so it already points at the
                // argument ReadValue may consume.
                index++;

                // The key is lower-cased with the invariant culture and then compared exactly
                // against each resource key.
                string key = name.ToLowerInvariant();
                if (key == Resources.Messages.jz())
                {
                    server = ReadValue();
                }
                else if (key == Resources.Messages.aIN())
                {
                    share = ReadValue();
                }
                else if (key == Resources.Messages.aIn())
                {
                    path = ReadValue();
                }
                else if (key == Resources.Messages.aIO())
                {
                    domain = ReadValue();
                }
                else if (key == Resources.Messages.HO())
                {
                    recursive = ReadBool();
                }
                else if (key == Resources.Messages.aIm())
                {
                    ReadBool();
                }
                else if (key == "?" || key == "h" || key == Resources.Messages.HN() || key == Resources.Messages.Hn())
                {
                    verbose = true;
                }
                else if (key == Resources.Messages.HT())
                {
                    string language = ReadValue();
                    // An unsupported language stops parsing with an error that names the language.
                    if (!Localizer.IsSupportedLanguage(language))
                    {
                        throw CreateError(Localizer.Format(Resources.Messages.Hv(), new object[] { language }));
                    }
                }
                else
                {
                    throw CreateError(Localizer.Format(Resources.Messages.aIo(), new object[] { text, HelpText }));
                }

                // This local function captures value, name, index and args. An inline value wins.
                // Otherwise it consumes the next argument whatever it looks like, so "/Server
                // /Share" makes "/Share" the server value.
                string ReadValue()
                {
                    if (value != null)
                    {
                        return value;
                    }
                    // A switch at the end of the line with no inline value has nothing to take, so
                    // the error names that switch.
                    if (index >= args.Length)
                    {
                        throw CreateError(Localizer.Format(Resources.Messages.aIP(), new object[] { name, HelpText }));
                    }
                    return args[index++] ?? Resources.Messages.a();
                }

                // A bare switch means true. An inline value must match one of two true words or
                // two false words, ignoring case, or parsing fails. Unlike ReadValue, it never
                // consumes the next argument.
                bool ReadBool()
                {
                    if (value == null)
                    {
                        return true;
                    }
                    if (string.Equals(value, Resources.Messages.Hy(), StringComparison.OrdinalIgnoreCase) || string.Equals(value, Resources.Messages.HZ(), StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    if (string.Equals(value, Resources.Messages.Hz(), StringComparison.OrdinalIgnoreCase) || string.Equals(value, Resources.Messages.hA(), StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    throw CreateError(Localizer.Format(Resources.Messages.aIp(), new object[] { name, value, HelpText }));
                }
            }
            return new CommandOptions(server, share, path, domain, recursive, verbose);
        }
    }
}
