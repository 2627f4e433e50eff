/*
 * Turns stored applicant records into printable HTML sheets and manages the folders that hold
 * them. FicheStore keeps one JSON-lines file per report folder, either under the reports directory
 * or at a rooted path given by the caller. It reads each file incrementally into a per-path cache,
 * which the delete methods evict. FicheExporter asks BundleBuilder to group a folder's entries by
 * class, then writes one file per class and, when there are several classes, one combined file.
 * Each file uses either the parsed page template or a label layout sized by the paper format.
 * Secrets are decoded into char arrays only while being written and are cleared, together with the
 * in-memory output buffer, after the file is saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Access;
using App.Commands;
using Core;
using Models;
using Reporting2;
using Messages = Resources.Messages;


namespace App.Columns
{

    public sealed class FicheExporter
    {
        /// <summary>
        /// Built once from a resource pattern. Every match in a normalized class name is replaced
        /// by the hyphen string when forming a file slug.
        /// </summary>
        private static readonly Regex ClassSlugInvalidChars = new Regex(Messages.ClassSlugPattern(), RegexOptions.CultureInvariant);

        private readonly FicheStore _store;
        private readonly FileSystem _io;
        private readonly IPasswordProtector _chiffreur;
        private readonly string _gabarit;
        /// <summary>
        /// Parsed form of _gabarit, set on first use by GetTemplate and then reused for every later
        /// export from this instance.
        /// </summary>
        private PageTemplate _gabaritAnalyse;

        public static string DefaultClassName => Localizer.Translate(Messages.DefaultClassNameKey());

        public static string FallbackClassName => Localizer.Translate(Messages.FallbackClassNameKey());

        public static string DefaultEtablissement => Localizer.Translate(Messages.DefaultEtablissementKey());

        /// <summary>
        /// Each argument must be non-null, otherwise ArgumentNullException is thrown.
        /// </summary>
        public FicheExporter(FicheStore store, AppPaths paths, FileSystem io, IPasswordProtector chiffreur, string gabarit)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            if (paths is null)
                throw new ArgumentNullException(nameof(paths));
            _io = io ?? throw new ArgumentNullException(nameof(io));
            _chiffreur = chiffreur ?? throw new ArgumentNullException(nameof(chiffreur));
            _gabarit = gabarit ?? throw new ArgumentNullException(nameof(gabarit));
        }

        private PageTemplate GetTemplate()
        {
            // Parses lazily, so an invalid template only throws when the first export reaches
            // GetTemplate. A failed parse leaves the field null, so the next call parses again.
            return _gabaritAnalyse ?? (_gabaritAnalyse = PageTemplate.Parse(_gabarit));
        }

        /// <summary>
        /// Null and empty class names both map to the translated empty-class text, which is then
        /// used in titles and placeholders.
        /// </summary>
        public static string ClassOrDefault(string classe)
        {
            if (!string.IsNullOrEmpty(classe))
                return classe;
            return Localizer.Translate(Messages.EmptyClassKey());
        }

        /// <summary>
        /// Builds a file name that is unique within nomsUtilises and adds it there, so callers must
        /// share one set across a whole export. For a nonempty name, each pattern match in the
        /// normalized text becomes the hyphen string, and leading or trailing '-' characters are
        /// trimmed.
        /// </summary>
        public static string UniqueClassName(string classe, HashSet<string> nomsUtilises)
        {
            string slug = Messages.DefaultClassSlug();
            if (!string.IsNullOrEmpty(classe))
            {
                slug = ClassSlugInvalidChars.Replace(TextNormalizer.Normalize2(classe), Messages.Hyphen()).Trim('-');
                // A slug that ends up empty, or equals the reserved or default slug ignoring case,
                // gets the prefix, so class files cannot take those names.
                if (slug.Length == 0
                    || string.Equals(slug, Messages.ReservedClassSlug(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(slug, Messages.DefaultClassSlug(), StringComparison.OrdinalIgnoreCase))
                {
                    slug = Messages.ClassSlugPrefix() + slug;
                }
            }

            string candidat = slug;
            int suffixe = 2;
            // Add returns false for a name already taken, so suffixes count up from 2. If the slug
            // is used, the slug joined by the hyphen string to 2 is tried, then 3, until Add
            // succeeds. Names are lower-cased before adding, so the check ignores case even with a
            // case-sensitive set.
            while (!nomsUtilises.Add(candidat.ToLowerInvariant()))
            {
                candidat = slug + Messages.Hyphen() + suffixe.ToString(CultureInfo.InvariantCulture);
                suffixe++;
            }
            return Messages.ClassFilePrefix() + candidat + Messages.ClassFileExtension();
        }

        /// <summary>
        /// Exports with FormatSpec.Default; BuildFichesWithOptions does all the work.
        /// </summary>
        public IReadOnlyList<string> BuildFiches(string dossier, IReadOnlyList<string> classes, string etablissement)
        {
            return BuildFichesWithOptions(dossier, classes, etablissement, FormatSpec.Default);
        }

        /// <summary>
        /// Returns the full paths of the files written, in write order, or an empty list when
        /// BundleBuilder finds no groups. A null options value falls back to FormatSpec.Default.
        /// </summary>
        public IReadOnlyList<string> BuildFichesWithOptions(string dossier, IReadOnlyList<string> classes, string etablissement, FormatSpec options)
        {
            FormatSpec format = options ?? FormatSpec.Default;
            string dossierAbsolu = _store.GetFolderPath(dossier);
            var fichiers = new List<string>();
            string nomEtablissement = etablissement ?? string.Empty;

            // BundleBuilder loads the folder's entries for the given classes. Its Tags list holds
            // the stored secrets, which candidates reference by their Index.
            BundleBuilder lot = BundleBuilder.Load(_store, _io, dossierAbsolu, classes, format);
            if (lot.Groups.Count == 0)
                return fichiers;

            // The template is parsed for label exports too, so invalid template text makes every
            // export that has at least one group throw.
            PageTemplate gabarit = GetTemplate();
            List<string> mdps = lot.Tags;
            List<BundleBuilder.EntryGroup> groupes = lot.Groups;
            var sorties = new List<(string NomFichier, BundleBuilder.EntryGroup[] Groupes, string Titre)>();
            // One set for the whole export keeps the class file names distinct, ignoring case.
            HashSet<string> nomsUtilises = CollectionHelpers.CreateIgnoreCaseSet();
            bool etiquettes = format.Style == PrintStyle.Labels;
            string formatTitre = etiquettes ? Messages.LabelsGroupTitleFormat() : Messages.TemplateGroupTitleFormat();

            // One output per group, named from its category and titled with the format string
            // chosen for the print style.
            foreach (BundleBuilder.EntryGroup groupe in groupes)
            {
                sorties.Add((
                    UniqueClassName(groupe.Category, nomsUtilises),
                    new[] { groupe },
                    Localizer.Format(formatTitre, new object[] { ClassOrDefault(groupe.Category) })));
            }
            // The combined file is added only when there are at least two groups.
            if (groupes.Count > 1)
            {
                sorties.Add((
                    Messages.AllClassesFileName(),
                    groupes.ToArray(),
                    Localizer.Translate(etiquettes ? Messages.LabelsAllTitleKey() : Messages.TemplateAllTitleKey())));
            }

            var ecrits = new List<string>();
            try
            {
                foreach (var (nomFichier, contenu, titre) in sorties)
                {
                    string chemin = Path.Combine(dossierAbsolu, nomFichier);
                    // The path is recorded before writing, so a file left half-written by a
                    // failure is removed as well.
                    ecrits.Add(chemin);
                    if (etiquettes)
                        WriteLabelDocument(chemin, format.Dimensions, contenu, titre, nomEtablissement, mdps);
                    else
                        WriteTemplateDocument(chemin, gabarit, contenu, titre, nomEtablissement, mdps);
                    fichiers.Add(chemin);
                }
            }
            catch
            {
                // Any failure deletes every file of this export, including those already finished,
                // then rethrows. An IOException from a delete is ignored so the remaining deletes
                // still run and the original exception is the one that surfaces.
                foreach (string chemin in ecrits)
                {
                    try
                    {
                        _io.DeleteFile(chemin);
                    }
                    catch (IOException)
                    {
                    }
                }
                throw;
            }
            return fichiers;
        }

        /// <summary>
        /// Writes Head once with the combined title. Then, for each group, it writes the Title
        /// section, one Body, secret and Footer block per candidate, and the Script section. It
        /// ends with the Style text, which is not filled. Output goes to a memory stream first and
        /// reaches the file in a single WriteStream call.
        /// </summary>
        private void WriteTemplateDocument(string chemin, PageTemplate gabarit, BundleBuilder.EntryGroup[] groupes, string titre, string etablissement, List<string> mdps)
        {
            using (var flux = new MemoryStream())
            {
                // leaveOpen is true, so disposing the writer leaves flux usable for the copy and
                // the buffer wipe below.
                using (var writer = new StreamWriter(flux, Encodings.Utf8, 4096, true))
                {
                    writer.Write(PageTemplate.Fill(gabarit.Head, (Messages.TitlePlaceholder(), titre + Messages.TitleSeparator() + etablissement)));
                    foreach (BundleBuilder.EntryGroup groupe in groupes)
                    {
                        string classe = ClassOrDefault(groupe.Category);
                        writer.Write(PageTemplate.Fill(gabarit.Title,
                            (Messages.EtablissementPlaceholder(), etablissement),
                            (Messages.ClassPlaceholder(), classe)));
                        foreach (BundleBuilder.CandidateEntry candidat in groupe.Candidates)
                        {
                            // Primary candidates show the default class-name text; all others show
                            // the fallback text.
                            string nature = candidat.IsPrimary ? DefaultClassName : FallbackClassName;
                            var valeurs = new (string, string)[]
                            {
                                (Messages.EtablissementPlaceholder(), etablissement),
                                (Messages.ClassPlaceholder(), classe),
                                (Messages.LabelPlaceholder(), candidat.Label),
                                (Messages.KeyPlaceholder(), candidat.Key),
                                (Messages.KindPlaceholder(), nature)
                            };
                            writer.Write(PageTemplate.Fill(gabarit.Body, valeurs));
                            // The secret goes between Body and Footer as escaped characters rather
                            // than through Fill, so it never becomes a string. A null tag is
                            // treated as empty.
                            WriteSecret(writer, mdps[candidat.Index] ?? string.Empty);
                            writer.Write(PageTemplate.Fill(gabarit.Footer, valeurs));
                        }
                        writer.Write(PageTemplate.Fill(gabarit.Script,
                            (Messages.EtablissementPlaceholder(), etablissement),
                            (Messages.ClassPlaceholder(), classe)));
                    }
                    writer.Write(gabarit.Style);
                    writer.Flush();
                }
                try
                {
                    // Rewinds after writing so the copy to the file starts at the first byte.
                    flux.Position = 0L;
                    _io.WriteStream(chemin, flux);
                }
                finally
                {
                    // GetBuffer returns the whole underlying array, including unused capacity.
                    // Clearing it wipes the decoded secrets that were written into it, even when
                    // the file write fails.
                    byte[] tampon = flux.GetBuffer();
                    Array.Clear(tampon, 0, tampon.Length);
                }
            }
        }

        /// <summary>
        /// Builds the opening of a label document from the escaped title, the paper format's
        /// Describe text and the escaped default establishment. A null format throws
        /// ArgumentNullException.
        /// </summary>
        public static string BuildHeader(PaperFormat format, string titre)
        {
            if (format == null)
                throw new ArgumentNullException(nameof(format));
            return Messages.HeaderStart() + HtmlEscaper.Escape(titre)
                + Messages.HeaderStyleStart() + format.Describe()
                + Messages.HeaderTitleStart() + HtmlEscaper.Escape(DefaultEtablissement)
                + Messages.ElementEnd();
        }

        /// <summary>
        /// Writes the header, then splits each group's candidates into pages of format.Capacity
        /// labels. For example, Capacity 10 with 23 candidates gives pages 1, 2 and 3 holding 10,
        /// 10 and 3 labels. Page numbers restart for each group, and label numbers restart at 1 on
        /// each page. Buffering and wiping work as in WriteTemplateDocument.
        /// </summary>
        private void WriteLabelDocument(string chemin, PaperFormat format, BundleBuilder.EntryGroup[] groupes, string titre, string etablissement, List<string> mdps)
        {
            using (var flux = new MemoryStream())
            {
                using (var writer = new StreamWriter(flux, Encodings.Utf8, 4096, true))
                {
                    writer.Write(BuildHeader(format, titre + Messages.TitleSeparator() + etablissement));
                    foreach (BundleBuilder.EntryGroup groupe in groupes)
                    {
                        string classe = ClassOrDefault(groupe.Category);
                        int page = 0;
                        for (int debut = 0; debut < groupe.Candidates.Length; debut += format.Capacity)
                        {
                            page++;
                            writer.Write(Messages.PageStart()
                                + HtmlEscaper.Escape(Localizer.Format(Messages.PageTitleFormat(), new object[] { classe, page.ToString(CultureInfo.InvariantCulture) }))
                                + Messages.TagEnd());
                            // Min keeps the last, shorter page from reading past the end of the
                            // candidate array.
                            int fin = Math.Min(groupe.Candidates.Length, debut + format.Capacity);
                            for (int i = debut; i < fin; i++)
                            {
                                BundleBuilder.CandidateEntry candidat = groupe.Candidates[i];
                                // The visible name is built by ClassWriter from the candidate's
                                // title, description and label.
                                string nom = ClassWriter.CombineClassName(candidat.Title, candidat.Description, candidat.Label);
                                writer.Write(Messages.LabelStart() + (i - debut + 1).ToString(CultureInfo.InvariantCulture) + Messages.TagEnd());
                                writer.Write(Messages.NameCellStart() + HtmlEscaper.Escape(nom) + Messages.ElementEnd());
                                writer.Write(Messages.ClassCellStart() + HtmlEscaper.Escape(classe) + Messages.ElementEnd());
                                writer.Write(Messages.KeyCellStart() + HtmlEscaper.Escape(candidat.Key) + Messages.ElementEnd());
                                WriteSecretCell(writer, mdps[candidat.Index] ?? string.Empty);
                                writer.Write(Messages.LabelEnd());
                            }
                            writer.Write(Messages.PageEnd());
                        }
                    }
                    writer.Write(Messages.DocumentEnd());
                    writer.Flush();
                }
                try
                {
                    flux.Position = 0L;
                    _io.WriteStream(chemin, flux);
                }
                finally
                {
                    byte[] tampon = flux.GetBuffer();
                    Array.Clear(tampon, 0, tampon.Length);
                }
            }
        }

        /// <summary>
        /// Picks the cell variant from the decoded length: more than 20 characters gives the small
        /// cell, 15 to 20 the medium one, and 14 or fewer the large one. For example, a
        /// 16-character secret gets the medium cell. The plaintext array is cleared even when
        /// writing throws.
        /// </summary>
        private void WriteSecretCell(StreamWriter writer, string secret)
        {
            char[] clair = null;
            try
            {
                clair = DecodeSecret(secret);
                writer.Write(clair.Length > 20
                    ? Messages.SecretCellSmall()
                    : clair.Length > 14 ? Messages.SecretCellMedium() : Messages.SecretCellLarge());
                WriteEscaped(writer, clair);
                writer.Write(Messages.ElementEnd());
            }
            finally
            {
                if (clair != null)
                    Array.Clear(clair, 0, clair.Length);
            }
        }

        private char[] DecodeSecret(string secret)
        {
            // Decoding goes through BundleBuilder with this exporter's protector. Both callers
            // clear the returned array when they are done.
            return BundleBuilder.Decode(_chiffreur, secret);
        }

        private void WriteSecret(StreamWriter writer, string secret)
        {
            char[] clair = null;
            try
            {
                clair = DecodeSecret(secret);
                WriteEscaped(writer, clair);
            }
            finally
            {
                if (clair != null)
                    Array.Clear(clair, 0, clair.Length);
            }
        }

        /// <summary>
        /// Escapes only the five markup characters and writes all others as they are, one char at a
        /// time, so the secret is never turned into a string. Unlike HtmlEscaper.Escape, it leaves
        /// characters 160 to 255 and surrogates as they are.
        /// </summary>
        private static void WriteEscaped(StreamWriter writer, char[] caracteres)
        {
            foreach (char c in caracteres)
            {
                switch (c)
                {
                    case '<':
                        writer.Write(Messages.LessThanEntity());
                        continue;
                    case '>':
                        writer.Write(Messages.GreaterThanEntity());
                        continue;
                    case '&':
                        writer.Write(Messages.AmpersandEntity());
                        continue;
                    case '"':
                        writer.Write(Messages.QuoteEntity());
                        continue;
                    case '\'':
                        writer.Write(Messages.ApostropheEntity());
                        continue;
                }
                writer.Write(c);
            }
        }
    }


    /// <summary>
    /// Holds one applicant record with the path and category it was stored under. ClassName reads
    /// the record's LastName.
    /// </summary>
    public sealed class StoredFiche
    {
        private readonly string _path;
        private readonly ApplicantCategory _source;
        private readonly Applicant _record;

        public string Path => _path;

        public ApplicantCategory Source => _source;

        public string ClassName => Record.LastName;

        public Applicant Record => _record;

        public StoredFiche(string path, ApplicantCategory source, Applicant record)
        {
            _path = path;
            _source = source;
            _record = record;
        }
    }


    /// <summary>
    /// Holds five label strings as read-only properties; nothing here checks or interprets them.
    /// </summary>
    public sealed class FicheLabels
    {
        private readonly string _label1;
        private readonly string _label2;
        private readonly string _label3;
        private readonly string _label4;
        private readonly string _label5;

        public string Label1 => _label1;

        public string Label2 => _label2;

        public string Label3 => _label3;

        public string Label4 => _label4;

        public string Label5 => _label5;

        public FicheLabels(string label1, string label2, string label3, string label4, string label5)
        {
            _label1 = label1;
            _label2 = label2;
            _label3 = label3;
            _label4 = label4;
            _label5 = label5;
        }
    }


    /// <summary>
    /// Stores applicant records one JSON line each in a fixed file inside each report folder. For
    /// each file it caches a MergeState, which is extended as new lines are read. Folders whose
    /// names match FolderPattern count as report folders, and the pattern's first group is read as
    /// the folder date.
    /// </summary>
    public sealed class FicheStore
    {
        public const string FileName = "fiches.jsonl";

        public static readonly Regex FolderPattern = new Regex(Messages.FicheFolderPattern(), RegexOptions.CultureInvariant);

        private readonly AppPaths _paths;
        private readonly FileSystem _io;
        private readonly IPasswordProtector _chiffreur;
        private readonly ProgressReporter _horloge;
        private readonly bool _estexerciceChiffre;
        private readonly Action<string> _protegerDossier;

        internal static string DefaultStoreFolder => Localizer.Translate("Index.Enregistrer.DossierInvalide");

        /// <summary>
        /// Keyed by the full path of each folder's fiche file. The comparison is ordinal, so two
        /// spellings of the same path get separate entries.
        /// </summary>
        private readonly Dictionary<string, MergeState> _index = new Dictionary<string, MergeState>(StringComparer.Ordinal);

        /// <summary>
        /// The optional protegerDossier callback receives each folder that Save creates.
        /// </summary>
        public FicheStore(AppPaths paths, FileSystem io, IPasswordProtector chiffreur, ProgressReporter horloge, bool estexerciceChiffre, Action<string> protegerDossier = null)
        {
            _paths = paths ?? throw new ArgumentNullException(nameof(paths));
            _io = io ?? throw new ArgumentNullException(nameof(io));
            _chiffreur = chiffreur ?? throw new ArgumentNullException(nameof(chiffreur));
            _horloge = horloge ?? throw new ArgumentNullException(nameof(horloge));
            _estexerciceChiffre = estexerciceChiffre;
            _protegerDossier = protegerDossier;
        }

        public bool ProtectDossiers => _estexerciceChiffre;

        public IPasswordProtector Encoder => _chiffreur;

        public FileSystem FileStorage => _io;

        public AppPaths Settings => _paths;

        /// <summary>
        /// Rooted paths are returned unchanged, and relative names are placed under
        /// ReportsDirectory. A null or empty name throws ServiceException.
        /// </summary>
        public string GetFolderPath(string dossier)
        {
            if (string.IsNullOrEmpty(dossier))
                throw new ServiceException("Travail.Produire.NomDossierVide", Localizer.Translate("Travail.Produire.NomDossierVide"), 200, null);

            return Path.IsPathRooted(dossier)
                ? dossier
                : Path.Combine(_paths.ReportsDirectory, dossier);
        }

        public string GetFilePath(string dossier)
        {
            return Path.Combine(GetFolderPath(dossier), FileName);
        }

        /// <summary>
        /// Validates the record, then appends it as one line. Records of the Complete category need
        /// a postal code starting with the encrypted or the plain prefix. The plain prefix is
        /// refused when the store runs in encrypted mode.
        /// </summary>
        public void Save(string dossier, Applicant fiche)
        {
            if (fiche == null)
                throw new ArgumentNullException(nameof(fiche));
            if (string.IsNullOrEmpty(fiche.FirstName))
                throw new ServiceException("Index.Enregistrer.IdentifiantVide", Localizer.Translate("Index.Enregistrer.IdentifiantVide"), 500, null);
            if (fiche.Category() == ApplicantCategory.Complete)
            {
                var motif = fiche.PostalCode() ?? string.Empty;
                var isExercice = motif.StartsWith(Messages.EncryptedPrefix(), StringComparison.Ordinal);
                var isBarreDupliquee = motif.StartsWith(Messages.PlainPrefix(), StringComparison.Ordinal);
                if (!isExercice && !isBarreDupliquee)
                    throw new ServiceException("Index.Enregistrer.IdentifiantVide", Localizer.Translate("Index.Enregistrer.IdentifiantVide"), 500, null);
                if (isBarreDupliquee && _estexerciceChiffre)
                    throw new ServiceException("Index.ImpossibleExerciceChiffre", Localizer.Translate("Index.ImpossibleExerciceChiffre"), 500, null);
            }

            string dossierAbsolu = GetFolderPath(dossier);
            // The callback runs only for folders created here, never for folders that already
            // exist.
            if (!_io.DirectoryExists(dossierAbsolu))
            {
                _io.CreateDirectory(dossierAbsolu);
                _protegerDossier?.Invoke(dossierAbsolu);
            }

            // Sérialisation JSON de la fiche (une ligne)
            string ligne = Json.Serialize(fiche, false);
            string chemin = Path.Combine(dossierAbsolu, FileName);
            _io.AppendText(chemin, ligne, false);
        }

        /// <summary>
        /// Reads only the part of the file after the cached Position and applies those records to
        /// the cached state, so repeated calls process only newly appended lines.
        /// </summary>
        private MergeState LoadState(string dossier)
        {
            string absolu = GetFolderPath(dossier);
            string chemin = Path.Combine(absolu, FileName);

            MergeState entry;
            if (!_index.TryGetValue(chemin, out entry))
            {
                entry = new MergeState();
                _index[chemin] = entry;
            }

            LineIndexReader charge = LineIndexReader.Open(_io, chemin, entry.Position);

            // When no reader is returned, the cached state is replaced by an empty one.
            if (charge == null)
            {
                entry = new MergeState();
                _index[chemin] = entry;
                return entry;
            }

            // When the reader reports IsReachedEnd, the cached state is dropped and the file is
            // read again from offset 0 into a new state.
            if (charge.IsReachedEnd)
            {
                entry = new MergeState();
                _index[chemin] = entry;
                charge = LineIndexReader.Open(_io, chemin, 0L);
                if (charge == null) return entry;
            }

            if (charge.Records.Count == 0) return entry;

            // Valeur par défaut de la politique de chiffrement tirée de la première entrée
            if (!entry.Enabled.HasValue)
            {
                // Enabled is decided once per cached state: the first non-null name read sets it
                // through IsProtectedPath.
                for (int i = 0; i < charge.Names.Count; i++)
                {
                    if (charge.Names[i] != null)
                    {
                        entry.Enabled = IsProtectedPath(charge.Names[i]);
                        break;
                    }
                }
            }

            foreach (var f in charge.Records)
            {
                if (f != null) entry.Apply(f);
            }
            // Keeps the reader's offset so the next call continues after the lines just applied.
            entry.Position = charge.Offset;

            return entry;
        }

        /// <summary>
        /// Plain-prefixed identifiers count as protected only when the store is not in encrypted
        /// mode. Encrypted-prefixed ones need encrypted mode, the expected key id on the protector
        /// and a successful Deserialize. The four listed exception types give false; any other
        /// exception propagates. Null and every other identifier give false.
        /// </summary>
        public bool IsProtectedPath(string validIdentifier)
        {
            if (validIdentifier == null)
                return false;
            if (validIdentifier.StartsWith(Messages.PlainPrefix(), StringComparison.Ordinal))
                return !_estexerciceChiffre;
            if (!validIdentifier.StartsWith(Messages.EncryptedPrefix(), StringComparison.Ordinal) || !_estexerciceChiffre)
                return false;
            if (!string.Equals(_chiffreur.Name, Messages.ExpectedKeyId(), StringComparison.Ordinal))
                return false;
            char[] chars = null;
            try
            {
                // Only whether deserialization succeeds matters here; the decoded chars are
                // cleared in finally.
                chars = _chiffreur.Deserialize(validIdentifier);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is System.Security.Cryptography.CryptographicException || e is ArgumentException || e is InvalidOperationException)
            {
                return false;
            }
            finally
            {
                if (chars != null)
                    Array.Clear(chars, 0, chars.Length);
            }
        }

        public IReadOnlyDictionary<string, StoredFiche> GetClasses(string dossier)
        {
            return LoadState(dossier).Items;
        }

        /// <summary>
        /// Returns null for an empty identifier or for one that is not among the loaded items.
        /// </summary>
        public StoredFiche GetFiche(string dossier, string identifiant)
        {
            if (string.IsNullOrEmpty(identifiant)) return null;
            var fiches = LoadState(dossier).Items;
            StoredFiche entry;
            if (!fiches.TryGetValue(identifiant, out entry)) return null;
            return entry;
        }

        /// <summary>
        /// Uses the date from the folder name's first capture group. If the name does not match or
        /// the date does not parse, the fiche file's last write time is used instead.
        /// </summary>
        private CalendarDate ResolveDate(string dossierName, string fichierAbsolu)
        {
            Match match = FolderPattern.Match(dossierName);
            if (match.Success)
            {
                CalendarDate? resolved = CalendarDate.TryParse(match.Groups[1].Value);
                if (resolved.HasValue) return resolved.Value;
            }
            return CalendarDate.FromDateTimeOffset(_io.GetLastWriteTime(fichierAbsolu));
        }

        /// <summary>
        /// Lists the subdirectories of ReportsDirectory whose names match FolderPattern, sorted by
        /// folder name. The list is empty when the directory is unset or missing.
        /// </summary>
        private List<string> GetValidFolders()
        {
            var dossiersValides = new List<string>();
            if (string.IsNullOrEmpty(_paths.ReportsDirectory) || !_io.DirectoryExists(_paths.ReportsDirectory))
                return dossiersValides;

            var nomDossier = new List<string>();

            foreach (var directory in _io.GetDirectories(_paths.ReportsDirectory))
            {
                var folderName = Path.GetFileName(directory);
                if (FolderPattern.IsMatch(folderName))
                {
                    dossiersValides.Add(directory);
                    nomDossier.Add(folderName);
                }
            }

            return new List<string>(CollectionHelpers.SortByKeys<string>(dossiersValides, nomDossier));
        }

        /// <summary>
        /// Walks the sorted folders from last to first and builds one summary for each folder that
        /// has a fiche file. Class names are deduplicated ignoring case, keeping the first spelling
        /// met, and are then sorted.
        /// </summary>
        public IReadOnlyList<ReportSection> ListSummaries()
        {
            var indexList = new List<ReportSection>();
            var dossiersValides = GetValidFolders();
            CalendarDate aujourdhui = _horloge.CurrentDate();

            for (int i = dossiersValides.Count - 1; i >= 0; i--)
            {
                string absoluFolderDossier = dossiersValides[i];
                var dossierNom = Path.GetFileName(absoluFolderDossier);
                string fichierAbsolu = Path.Combine(absoluFolderDossier, FileName);

                if (_io.FileExists(fichierAbsolu))
                {
                    MergeState entry = LoadState(absoluFolderDossier);
                    CalendarDate resolvedDate = ResolveDate(dossierNom, fichierAbsolu);

                    // Unify unique classes
                    var uniqueClasses = CollectionHelpers.CreateIgnoreCaseSet();
                    var classesList = new List<string>();
                    foreach (var sigma in entry.AppliedValues.Values)
                    {
                        if (uniqueClasses.Add(sigma))
                        classesList.Add(sigma);
                    }

                    // Days from the folder date to today, floored at 0, so a future date gives 0.
                    int expirationJours = Math.Max(0, resolvedDate.DaysUntil(aujourdhui));
                    // A state whose Enabled was never decided is reported as false.
                    indexList.Add(new ReportSection(
                        dossierNom,
                        resolvedDate,
                        entry.AppliedValues.Count,
                        CollectionHelpers.SortStrings(classesList),
                        expirationJours,
                        entry.Enabled ?? false
                    ));
                }
            }
            return indexList;
        }

        /// <summary>
        /// Deletes the files in the folder that match the all-files pattern but keeps the folder
        /// itself. It also drops the folder's cached state and returns how many files were removed.
        /// Empty names and missing folders return 0.
        /// </summary>
        public int DeleteFiches(string dossier)
        {
            int aa = 0;
            if (string.IsNullOrEmpty(dossier)) return aa;
            string abs = GetFolderPath(dossier);
            if (!_io.DirectoryExists(abs)) return aa;

            _index.Remove(Path.Combine(abs, FileName));
            foreach (var file in new List<string>(_io.GetFiles(abs, Messages.AllFilesPattern())))
            {
                _io.DeleteFile(file);
                aa++;
            }
            return aa;
        }

        /// <summary>
        /// Deletes one whole report folder. The folder name must match FolderPattern, otherwise
        /// ServiceException is thrown; a missing folder returns 0.
        /// </summary>
        public int DeleteFiche(string dossier)
        {

            // Trailing separators are trimmed so GetFileName returns the folder name rather than
            // an empty string.
            string validPath = GetFolderPath(dossier).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            if (!FolderPattern.IsMatch(Path.GetFileName(validPath)))
                throw new ServiceException("Travail.Produire.NomDossierVide", Localizer.Translate("Travail.Produire.NomDossierVide"), 200, null);
            if (!_io.DirectoryExists(validPath))
                return 0;
            DeleteFolder(validPath);
            return 1;
        }

        /// <summary>
        /// Deletes the folders whose date is more than jours days before today and returns how many
        /// were deleted. With jours set to 30, a 31-day-old folder is deleted and a 30-day-old one
        /// stays.
        /// </summary>
        public int DeleteOlderThan(int jours)
        {
            int bb = 0;
            CalendarDate aujourdhui = _horloge.CurrentDate();
            var dossiersValides = GetValidFolders();
            for (int i = 0; i < dossiersValides.Count; i++)
            {
                string absoluDossier = dossiersValides[i];
                var dossierNom = Path.GetFileName(absoluDossier);
                string fichierAbsolu = Path.Combine(absoluDossier, FileName);
                CalendarDate date = ResolveDate(dossierNom, fichierAbsolu);
                if (date.DaysUntil(aujourdhui) > jours)
                {
                    DeleteFolder(absoluDossier);
                    bb++;
                }
            }
            return bb;
        }

        /// <summary>
        /// Deletes every report folder that matches the pattern and returns the count.
        /// </summary>
        public int DeleteAll()
        {
            int count = 0;
            var dossiersValides = GetValidFolders();
            for (int i = 0; i < dossiersValides.Count; i++)
            {
                string absoluDossier = dossiersValides[i];
                DeleteFolder(absoluDossier);
                count++;
            }
            return count;
        }

        /// <summary>
        /// Also evicts the cached state, so a folder later recreated at the same path is read from
        /// offset 0.
        /// </summary>
        private void DeleteFolder(string absoluPath)
        {
            _io.DeleteDirectory(absoluPath);
            _index.Remove(Path.Combine(absoluPath, FileName));
        }
    }
}
