/*
 * Splits an HTML page template into six sections, fills placeholders in them, and escapes text for
 * HTML output. PageTemplate.Parse normalizes line endings, removes the strip pattern's matches,
 * and cuts the text at four markers that must appear in order. It then divides the body part again
 * at a split marker into Body and Footer. Fill replaces each delimited key with its value passed
 * through HtmlEscaper.Escape. Escape turns markup characters into entities and writes characters
 * 160 to 255 and surrogate pairs as decimal numeric entities.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using App.Commands;
using Core;
using Messages = Resources.Messages;

namespace App.Columns
{

    internal sealed class PageTemplate
    {
        private static readonly Regex RegexBalises = new Regex(Messages.TemplateStripPattern(), RegexOptions.CultureInvariant);

        private readonly string _head;
        private readonly string _title;
        private readonly string _body;
        private readonly string _footer;
        private readonly string _script;
        private readonly string _style;

        public string Head => _head;
        public string Title => _title;
        public string Body => _body;
        public string Footer => _footer;
        public string Script => _script;
        public string Style => _style;

        private PageTemplate(string head, string title, string body, string footer, string script, string style)
        {
            _head = head;
            _title = title;
            _body = body;
            _footer = footer;
            _script = script;
            _style = style;
        }

        /// <summary>
        /// Throws ServiceException if the title marker is missing or the markers are out of order;
        /// a missing later marker gives -1, which fails the ordering check. Head is everything
        /// before the title marker. Each other section starts a fixed number of characters after
        /// its marker and runs up to the next marker, and Style runs to the end.
        /// </summary>
        public static PageTemplate Parse(string gabarit)
        {
            string texte = (gabarit ?? string.Empty).Replace("\r\n", "\n");
            texte = RegexBalises.Replace(texte, string.Empty);

            int debutTitre = texte.IndexOf(Messages.TitleMarker(), StringComparison.Ordinal);
            int debutCorps = texte.IndexOf(Messages.BodyMarker(), StringComparison.Ordinal);
            int debutScript = texte.IndexOf(Messages.ScriptMarker(), StringComparison.Ordinal);
            int debutStyle = texte.IndexOf(Messages.StyleMarker(), StringComparison.Ordinal);

            if (debutTitre < 0 || debutCorps < debutTitre || debutScript < debutCorps || debutStyle < debutScript)
                throw new ServiceException(Messages.TemplateErrorCode(), Localizer.Translate("Export.GabaritInvalide"), 500, null);
            // The body part must also contain the split marker: the text before it becomes Body
            // and the text after it becomes Footer.
            string corps = texte.Substring(debutCorps + 13, debutScript - debutCorps - 13);
            int separation = corps.IndexOf(Messages.SplitMarker(), StringComparison.Ordinal);
            if (separation < 0)
                throw new ServiceException(Messages.TemplateErrorCode(), Localizer.Translate("Export.GabaritInvalide"), 500, null);

            return new PageTemplate(
                texte.Substring(0, debutTitre),
                texte.Substring(debutTitre + 11, debutCorps - debutTitre - 11),
                corps.Substring(0, separation),
                corps.Substring(separation + 14),
                texte.Substring(debutScript + 14, debutStyle - debutScript - 14),
                texte.Substring(debutStyle + 12)
            );
        }

        /// <summary>
        /// Each pair is applied in turn to the previous result. A null value inserts an empty
        /// string, because Escape maps null to empty.
        /// </summary>
        public static string Fill(string texte, params (string cle, string valeur)[] valeurs)
        {
            string resultat = texte;
            foreach (var (cle, valeur) in valeurs)
            {
                resultat = resultat.Replace(Messages.PlaceholderOpen() + cle + Messages.PlaceholderClose(), HtmlEscaper.Escape(valeur));
            }
            return resultat;
        }
    }


    public static class HtmlEscaper
    {
        /// <summary>
        /// Null or empty input gives an empty string, and text with nothing to escape is returned
        /// as the same instance without building a new one.
        /// </summary>
        public static string Escape(string texte)
        {
            if (string.IsNullOrEmpty(texte))
                return string.Empty;

            // On peut être susceptible d'avoir besoin d'entités XML pour la sérialisation
            string texteSecurise = texte;

            // 1. Scan rapide pour éviter de construire un StringBuilder si non nécessaire
            int premierCaractereASecuriser = -1;
            for (int i = 0; i < texteSecurise.Length; i++)
            {
                if (NeedsEscaping(texteSecurise[i]))
                {
                    premierCaractereASecuriser = i;
                    break;
                }
            }

            if (premierCaractereASecuriser < 0)
                return texteSecurise;

            var builder = new StringBuilder(texteSecurise.Length + 16);

            // On copie d'un coup le bloc sécurisé au début de chaîne
            builder.Append(texteSecurise, 0, premierCaractereASecuriser);

            // 2. On parcourt depuis le premier caractère à échapper pour le reste
            for (int i = premierCaractereASecuriser; i < texteSecurise.Length; i++)
            {
                char c = texteSecurise[i];

                switch (c)
                {
                    case '<':
                        builder.Append(Messages.LessThanEntity());
                        break;
                    case '>':
                        builder.Append(Messages.GreaterThanEntity());
                        break;
                    case '"':
                        builder.Append(Messages.QuoteEntity());
                        break;
                    case '\'':
                        builder.Append(Messages.ApostropheEntity());
                        break;
                    case '&':
                        builder.Append(Messages.AmpersandEntity());
                        break;
                    default:
                        // Characters 160 to 255 become decimal entities, so 'é' (233) is written
                        // as &#233;.
                        if (c >= 160 && c < 256)
                        {
                            builder.Append("&#").Append(((int)c).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(';');
                        }
                        else if (char.IsSurrogate(c))
                        {
                            // Si c'est un High Surrogate ET qu'il y a un Low Surrogate juste après
                            if (char.IsHighSurrogate(c) && i + 1 < texteSecurise.Length && char.IsLowSurrogate(texteSecurise[i + 1]))
                            {
                                int codePoint = char.ConvertToUtf32(c, texteSecurise[i + 1]);
                                builder.Append("&#").Append(codePoint.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(';');
                                i++; // IMPORTANT: on saute le caractère suivant (le low surrogate)
                            }
                            else
                            {
                                // Sinon c'est un surrogate orphelin, on le remplace par le caractère de remplacement
                                builder.Append('\uFFFD');
                            }
                        }
                        else
                        {
                            builder.Append(c);
                        }
                        break;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Must cover every case Escape's loop changes, since the fast path returns the text
        /// unchanged when this finds nothing.
        /// </summary>
        private static bool NeedsEscaping(char c)
        {
            switch (c)
            {
                case '&':
                case '<':
                case '>':
                case '"':
                case '\'':
                    return true;
                default:
                    return (c >= 160 && c < 256) || char.IsSurrogate(c);
            }
        }
    }
}
