/*
 * Finds and reads a licence file, and returns an immutable result holding the chosen path, the
 * decoded text or a localized error, and every path that was tried. Locate builds the candidate
 * list: either the explicit path alone, or the licence file name under up to two folders, in that
 * order. It hands the first candidate that exists to the private Load, which reads the bytes,
 * skips a UTF-8 byte order mark and decodes strictly. Read and decode failures become an Error
 * value rather than an exception, so callers check IsMissing and HasError instead of catching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using App.Commands;
using Core;
using Resources;
using Messages = Resources.Messages;


namespace Annotations
{
    public sealed class LicenceFile
    {
        public const string DefaultFileName = "licence.json";

        #region Constructeurs

        #region Propriétés

        public string Path { get; }

        public string Content { get; }

        public string Error { get; }

        public IReadOnlyList<string> SearchedPaths { get; }
        #endregion

        private LicenceFile(string chemin, string contenu, string erreur, IReadOnlyList<string> cherches)
        {
            Path = chemin;
            Content = contenu;
            Error = erreur;
            SearchedPaths = cherches;
        }

        /// <summary>
        /// True only for results built by NotFound, including FromContent with null content; a
        /// failed read keeps its Path, so it reports HasError instead.
        /// </summary>
        public bool IsMissing => Path is null && Content is null;
        public bool HasError => Error is not null;

        public static LicenceFile NotFound(IReadOnlyList<string> cherches = null) => new LicenceFile(null, null, null, cherches ?? Array.Empty<string>());

        /// <summary>
        /// The searched list holds just the given path, or is empty when none is given; null
        /// content yields a NotFound result with an empty list.
        /// </summary>
        public static LicenceFile FromContent(string contenu, string chemin = null) => contenu is not null ? new LicenceFile(chemin, contenu, null, chemin is null ? Array.Empty<string>() : new[] { chemin }) : NotFound(null);

        public static LicenceFile Locate(FileSystem fichiers, string cheminExplicite, string premierDossier, string secondDossier)
        {
            var cherches = new List<string>();
            // An explicit path replaces the folder search entirely, even when no file exists
            // there; a null or whitespace-only value counts as not given.
            if (!string.IsNullOrWhiteSpace(cheminExplicite))
            {
                cherches.Add(cheminExplicite);
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(premierDossier))
                {
                    cherches.Add(System.IO.Path.Combine(premierDossier, Messages.LicenceFileName));
                }

                if (!string.IsNullOrWhiteSpace(secondDossier))
                {
                    cherches.Add(System.IO.Path.Combine(secondDossier, Messages.LicenceFileName));
                }
            }
            // The first existing candidate wins and later ones are never checked, so a file that
            // exists but fails to read still ends the search with an error result.
            foreach (var candidat in cherches)
            {
                if (fichiers.FileExists(candidat))
                {
                    return Load(fichiers, candidat, cherches);
                }
            }
            return NotFound(cherches);
        }

        /// <summary>
        /// Callers loading one known path get a result whose searched list names only that path.
        /// </summary>
        public static LicenceFile Load(FileSystem fichiers, string candidat) => Load(fichiers, candidat, new[] { candidat });

        private static LicenceFile Load(FileSystem fichiers, string candidat, IReadOnlyList<string> cherches)
        {
            byte[] data;
            try
            {
                data = fichiers.ReadAllBytes(candidat);
            }
            catch (IOException lu)
            {
                return new LicenceFile(candidat, null, Localizer.Format(Messages.ReadErrorFormat, new object[] { lu.Message }), cherches);
            }
            catch (UnauthorizedAccessException acces)
            {
                return new LicenceFile(candidat, null, Localizer.Format(Messages.AccessDeniedFormat, new object[] { acces.Message }), cherches);
            }
            // A 10-byte file that begins with the mark is decoded from offset 3 for 7 bytes; any
            // other file, including an empty one, is decoded whole.
            var decalage = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0; // BOM UTF-8 = EF BB BF
            try
            {
                // A zero-length file decodes to an empty, non-null string, so it counts as found
                // rather than missing.
                return new LicenceFile(candidat, Encodings.Utf8Strict.GetString(data, decalage, data.Length - decalage), null, cherches);
            }
            catch (System.Text.DecoderFallbackException)
            {
                return new LicenceFile(candidat, null, Localizer.Translate(Messages.InvalidEncoding), cherches);
            }
        }
        #endregion
    }
}
