using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Access;
using App.Commands;
using Core;
using Models;
using Messages = Resources.Messages;

namespace App.Columns
{
    /// <summary>Mise en page des fiches : une fiche par compte, ou une planche d'étiquettes.</summary>
    public enum PrintStyle
    {
        Cards,
        Labels
    }

    public enum PageOrientation
    {
        Auto
    }

    /// <summary>
    /// Planche d'étiquettes sur une page A4 : cases de Width × Height mm, rangées de gauche à
    /// droite puis de haut en bas à partir des marges. Longueurs en millimètres.
    /// </summary>
    public sealed class PaperFormat
    {
        private readonly int columns;
        private readonly int rows;
        private readonly decimal columnPitch;
        private readonly decimal rowPitch;

        public PaperFormat(string code, int columns, int rows, decimal width, decimal height,
            decimal marginLeft, decimal marginTop, decimal columnPitch, decimal rowPitch)
        {
            Code = code;
            this.columns = columns;
            this.rows = rows;
            Width = width;
            Height = height;
            MarginLeft = marginLeft;
            MarginTop = marginTop;
            this.columnPitch = columnPitch;
            this.rowPitch = rowPitch;
        }

        public string Code { get; }

        /// <summary>Number of labels on one sheet.</summary>
        public int Capacity => columns * rows;

        public decimal Width { get; }

        public decimal Height { get; }

        public decimal MarginLeft { get; }

        public decimal MarginTop { get; }

        /// <summary>Left edge of slot i (0-based).</summary>
        public decimal ColumnOffset(int i) => MarginLeft + (i % columns) * columnPitch;

        /// <summary>Top edge of slot i (0-based).</summary>
        public decimal RowOffset(int i) => MarginTop + (i / columns) * rowPitch;

        /// <summary>The sheet as CSS for the label document: A4 page without margins and the slot geometry.</summary>
        public string Describe()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "@page{{size:210mm 297mm;margin:0}}:root{{--colonnes:{0};--largeur:{1}mm;--hauteur:{2}mm;--marge-gauche:{3}mm;--marge-haut:{4}mm;--pas-colonne:{5}mm;--pas-ligne:{6}mm}}",
                columns, Width, Height, MarginLeft, MarginTop, columnPitch, rowPitch);
        }

        /// <summary>The three sheets offered by the print choice, under its ids.</summary>
        public static IReadOnlyList<PaperFormat> Sheets { get; } = new[]
        {
            new PaperFormat(Messages.FirstSheetId(), 2, 7, 99.1m, 38.1m, 4.65m, 15.15m, 101.6m, 38.1m),
            new PaperFormat(Messages.SecondSheetId(), 3, 7, 63.5m, 38.1m, 7.25m, 15.15m, 66m, 38.1m),
            new PaperFormat(Messages.ThirdSheetId(), 2, 8, 99.1m, 33.9m, 4.65m, 12.9m, 101.6m, 33.9m),
        };

        /// <summary>The sheet with this id; the first sheet when none matches.</summary>
        public static PaperFormat FromCode(string code)
        {
            foreach (PaperFormat format in Sheets)
            {
                if (format.Code == code)
                {
                    return format;
                }
            }
            return Sheets[0];
        }
    }

    public sealed class FormatSpec
    {
        public FormatSpec(PrintStyle style, PaperFormat dimensions, PageOrientation orientation)
        {
            Style = style;
            Dimensions = dimensions;
            Orientation = orientation;
        }

        public PrintStyle Style { get; }

        public PaperFormat Dimensions { get; }

        public PageOrientation Orientation { get; }

        /// <summary>Cards, on the first sheet.</summary>
        public static FormatSpec Default { get; } = new FormatSpec(PrintStyle.Cards, PaperFormat.Sheets[0], PageOrientation.Auto);
    }

    /// <summary>
    /// État d'un fichier de fiches après lecture de ses lignes : la dernière fiche de chaque
    /// identifiant, et la classe de chaque fiche complète.
    /// </summary>
    internal sealed class MergeState
    {
        private readonly Dictionary<string, StoredFiche> items = new Dictionary<string, StoredFiche>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> appliedValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Byte offset after the last line read.</summary>
        public long Position { get; set; }

        /// <summary>Whether the file's passwords can be read; decided from its first password.</summary>
        public bool? Enabled { get; set; }

        /// <summary>Identifier (FirstName) to its fiche.</summary>
        public IReadOnlyDictionary<string, StoredFiche> Items => items;

        /// <summary>Identifier to the class (LastName) of each complete fiche.</summary>
        public IReadOnlyDictionary<string, string> AppliedValues => appliedValues;

        /// <summary>
        /// A complete record replaces the identifier's fiche. A later minimal or alternate record
        /// only changes its state, so the printable record stays.
        /// </summary>
        public void Apply(Applicant fiche)
        {
            ApplicantCategory etat = fiche.Category();
            if (etat == ApplicantCategory.Complete)
            {
                items[fiche.FirstName] = new StoredFiche(null, etat, fiche);
                appliedValues[fiche.FirstName] = fiche.LastName;
                return;
            }
            items[fiche.FirstName] = items.TryGetValue(fiche.FirstName, out StoredFiche ancienne)
                ? new StoredFiche(ancienne.Path, etat, ancienne.Record)
                : new StoredFiche(null, etat, fiche);
        }
    }

    /// <summary>Lignes complètes d'un fichier de fiches à partir d'une position.</summary>
    internal sealed class LineIndexReader
    {
        private LineIndexReader(bool reachedEnd, List<Applicant> records, List<string> names, long offset)
        {
            IsReachedEnd = reachedEnd;
            Records = records;
            Names = names;
            Offset = offset;
        }

        /// <summary>The position lies past the end: the file was replaced or shortened.</summary>
        public bool IsReachedEnd { get; }

        /// <summary>One per line; null for a line that does not read as a fiche.</summary>
        public IReadOnlyList<Applicant> Records { get; }

        /// <summary>The stored password of each record (PostalCode), null if none.</summary>
        public IReadOnlyList<string> Names { get; }

        /// <summary>Byte offset after the last complete line.</summary>
        public long Offset { get; }

        /// <summary>Null when the file does not exist. A last line without its end is left for a later read.</summary>
        public static LineIndexReader Open(FileSystem io, string chemin, long position)
        {
            if (!io.FileExists(chemin))
            {
                return null;
            }
            byte[] octets = io.ReadAllBytes(chemin);
            var records = new List<Applicant>();
            var names = new List<string>();
            if (position > octets.Length)
            {
                return new LineIndexReader(true, records, names, position);
            }
            int fin = Array.LastIndexOf(octets, (byte)'\n');
            if (fin < position)
            {
                return new LineIndexReader(false, records, names, position);
            }
            int debut = (int)position;
            if (debut == 0 && octets.Length >= 3 && octets[0] == 0xEF && octets[1] == 0xBB && octets[2] == 0xBF)
            {
                debut = 3;
            }
            foreach (string ligne in Encoding.UTF8.GetString(octets, debut, fin + 1 - debut).Split('\n'))
            {
                if (string.IsNullOrWhiteSpace(ligne))
                {
                    continue;
                }
                Applicant fiche;
                try
                {
                    fiche = Applicant.Parse(ligne);
                }
                catch (ServiceException)
                {
                    fiche = null;
                }
                records.Add(fiche);
                names.Add(fiche?.PostalCode());
            }
            return new LineIndexReader(false, records, names, fin + 1);
        }
    }

    /// <summary>Fiches imprimables d'un dossier, groupées par classe.</summary>
    public sealed class BundleBuilder
    {
        public sealed class EntryGroup
        {
            public string Category { get; set; }

            public CandidateEntry[] Candidates { get; set; }
        }

        public sealed class CandidateEntry
        {
            /// <summary>The account is enabled (or not stated).</summary>
            public bool IsPrimary { get; set; }

            /// <summary>Display name.</summary>
            public string Label { get; set; }

            /// <summary>Login.</summary>
            public string Key { get; set; }

            /// <summary>Position of the stored password in Tags.</summary>
            public int Index { get; set; }

            public string Title { get; set; }

            public string Description { get; set; }
        }

        public List<EntryGroup> Groups { get; } = new List<EntryGroup>();

        /// <summary>The stored passwords, by CandidateEntry.Index.</summary>
        public List<string> Tags { get; } = new List<string>();

        /// <summary>
        /// Fiches holding a password, from the given classes (all when null or empty, compared
        /// ignoring case). Classes are in name order, candidates in name order within their class.
        /// </summary>
        public static BundleBuilder Load(FicheStore store, FileSystem io, string dossierAbsolu, IReadOnlyList<string> classes, FormatSpec format)
        {
            var lot = new BundleBuilder();
            if (!io.DirectoryExists(dossierAbsolu))
            {
                return lot;
            }
            HashSet<string> retenues = null;
            if (classes != null && classes.Count > 0)
            {
                retenues = CollectionHelpers.CreateIgnoreCaseSet();
                retenues.UnionWith(classes);
            }
            var parClasse = new Dictionary<string, List<CandidateEntry>>(StringComparer.OrdinalIgnoreCase);
            var noms = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (StoredFiche fiche in store.GetClasses(dossierAbsolu).Values)
            {
                Applicant record = fiche.Record;
                string classe = fiche.ClassName ?? string.Empty;
                if (string.IsNullOrEmpty(record.PostalCode()) || (retenues != null && !retenues.Contains(classe)))
                {
                    continue;
                }
                if (!parClasse.TryGetValue(classe, out List<CandidateEntry> candidats))
                {
                    candidats = new List<CandidateEntry>();
                    parClasse[classe] = candidats;
                    noms[classe] = classe;
                }
                candidats.Add(new CandidateEntry
                {
                    IsPrimary = record.IsActive() != false,
                    Label = record.Nickname(),
                    Key = record.FirstName,
                    Index = lot.Tags.Count,
                    Title = record.Title(),
                    Description = record.Suffix()
                });
                lot.Tags.Add(record.PostalCode());
            }
            foreach (string classe in CollectionHelpers.SortStrings(noms.Values))
            {
                List<CandidateEntry> candidats = parClasse[classe];
                candidats.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(
                    ClassWriter.CombineClassName(a.Title, a.Description, a.Label),
                    ClassWriter.CombineClassName(b.Title, b.Description, b.Label)));
                lot.Groups.Add(new EntryGroup { Category = classe, Candidates = candidats.ToArray() });
            }
            return lot;
        }

        /// <summary>The password's characters; none for an empty value.</summary>
        public static char[] Decode(IPasswordProtector chiffreur, string secret)
        {
            return string.IsNullOrEmpty(secret) ? new char[0] : chiffreur.Deserialize(secret);
        }
    }

    /// <summary>Envoie les fiches d'un dossier, classe par classe, à une sortie (impression).</summary>
    public sealed class ClassWriter
    {
        private readonly FicheStore store;
        private readonly FileSystem io;
        private readonly IPasswordProtector chiffreur;

        public ClassWriter(FicheStore store, FileSystem io, IPasswordProtector chiffreur)
        {
            this.store = store;
            this.io = io;
            this.chiffreur = chiffreur;
        }

        /// <summary>
        /// One Notify, one NotifyUser per class, one Broadcast per fiche, then Flush. Each
        /// password is cleared once handed over. Returns the number of fiches sent.
        /// </summary>
        public int WriteClasses(string dossier, IReadOnlyList<string> classes, string etablissement, FormatSpec format, INotifier sortie)
        {
            FormatSpec spec = format ?? FormatSpec.Default;
            BundleBuilder lot = BundleBuilder.Load(store, io, store.GetFolderPath(dossier), classes, spec);
            sortie.Notify(spec, etablissement, lot.Groups.Count);
            int envoyees = 0;
            foreach (BundleBuilder.EntryGroup groupe in lot.Groups)
            {
                string classe = FicheExporter.ClassOrDefault(groupe.Category);
                sortie.NotifyUser(classe, groupe.Candidates.Length);
                foreach (BundleBuilder.CandidateEntry candidat in groupe.Candidates)
                {
                    char[] code = BundleBuilder.Decode(chiffreur, lot.Tags[candidat.Index]);
                    try
                    {
                        sortie.Broadcast(new FicheLabels(classe, candidat.Label,
                            CombineClassName(candidat.Title, candidat.Description, candidat.Label), candidat.Key,
                            candidat.IsPrimary ? FicheExporter.DefaultClassName : FicheExporter.FallbackClassName), code);
                        envoyees++;
                    }
                    finally
                    {
                        Array.Clear(code, 0, code.Length);
                    }
                }
            }
            sortie.Flush();
            return envoyees;
        }

        /// <summary>The name and first name, or the display name when both are empty.</summary>
        public static string CombineClassName(string title, string description, string label)
        {
            string nom = (title ?? string.Empty) + (string.IsNullOrEmpty(title) || string.IsNullOrEmpty(description) ? string.Empty : " ") + (description ?? string.Empty);
            return nom.Length > 0 ? nom : label;
        }
    }
}
