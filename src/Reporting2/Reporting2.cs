/*
 * Provides a clock that moves forward from a parsed start instant, a text-file error log, and a
 * JSON layer. The error log tags each entry with a random id and removes entries older than a
 * retention window. FileLogger gets its timestamps from any ProgressReporter, such as
 * ElapsedClock, and formats them with the same DateTimeFormatting.Format call that JsonWriter uses
 * for timestamps. Json.Serialize drives a JsonWriter, which can drop sensitive properties with
 * their whole values, then calls EnsureComplete so that unclosed containers fail.
 * Json.DeserializeAny runs a strict JsonParser that builds DataBag objects, lists and boxed
 * scalars, and turns its FormatExceptions into ServiceExceptions with status 400. Both the writer
 * and the parser stop at 100 levels of nesting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Texts = Resources.Messages;

namespace Reporting2
{
    /// <summary>
    /// Horloge introduisant du temps écoulé depuis un instant initial.
    /// </summary>
    public sealed class ElapsedClock : global::Core.ProgressReporter
    {
        /// <summary>
        /// The instant this clock reports at the moment it is built. CurrentTime adds the
        /// stopwatch's elapsed time to it.
        /// </summary>
        private readonly System.DateTimeOffset start;
        /// <summary>
        /// Starts when the instance is created, so elapsed time is counted from construction.
        /// Passing a start instant in the past does not move the stopwatch.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();

        /// <summary>
        /// Initialise l'horloge.
        /// </summary>
        public ElapsedClock(System.DateTimeOffset debut)
        {
            this.start = debut;
        }

        /// <summary>
        /// Crée une horloge à partir d'une date ou d'un horodatage, en heure locale.
        /// </summary>
        public static ElapsedClock Parse(string texte)
        {
            // Uses the machine's local zone and the current instant. The date-or-timestamp logic
            // lives in ParseInZone.
            return ElapsedClock.ParseInZone(texte, System.DateTimeOffset.Now, System.TimeZoneInfo.Local);
        }

        /// <summary>
        /// Crée une horloge à partir d'une date complétée par l'heure courante du fuseau donné, ou d'un horodatage.
        /// </summary>
        public static ElapsedClock ParseInZone(string texte, System.DateTimeOffset maintenant, System.TimeZoneInfo zone)
        {
            // The zone is checked before any parsing, so a null zone fails even when the text is a
            // full timestamp.
            if (zone == null)
            {
                throw new System.ArgumentNullException(Texts.aNM());
            }
            // Date-only text is tried first. Anything that is not a bare calendar date falls
            // through to ParseAbsolute below.
            System.Nullable<global::Core.CalendarDate> date = global::Core.CalendarDate.TryParse(texte);
            if (date.HasValue)
            {
                System.DateTime moment;
                global::Core.CalendarDate calendarDate = date.Value;
                System.DateTime day = calendarDate.ToDateTime();
                // The time of day comes from maintenant after conversion into zone. For example,
                // with maintenant at 09:15 UTC and a zone at UTC+2, the clock starts at 11:15 on
                // the parsed day.
                moment = day.Add(System.TimeZoneInfo.ConvertTime(maintenant, zone).TimeOfDay);
                // The offset is computed for the combined moment, so the zone's rule for the
                // parsed day applies, not the offset that maintenant carries.
                return new ElapsedClock(new System.DateTimeOffset(moment, zone.GetUtcOffset(moment)));
            }
            return ElapsedClock.ParseAbsolute(texte);
        }

        /// <summary>
        /// Crée une horloge à partir d'une date ou d'un horodatage, en temps universel.
        /// </summary>
        public static ElapsedClock ParseUtc(string texte)
        {
            // Uses the current UTC instant. A bare date gets the current UTC time of day.
            return ElapsedClock.ParseRelativeTo(texte, System.DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Crée une horloge à partir d'une date complétée par l'heure universelle de l'instant donné, ou d'un horodatage.
        /// </summary>
        public static ElapsedClock ParseRelativeTo(string texte, System.DateTimeOffset maintenant)
        {
            System.Nullable<global::Core.CalendarDate> date = global::Core.CalendarDate.TryParse(texte);
            if (date.HasValue)
            {
                global::Core.CalendarDate calendarDate = date.Value;
                System.DateTime day = calendarDate.ToDateTime();
                // The result always carries a zero offset. For example, with maintenant at
                // 22:40+03:00 its UtcDateTime is 19:40, so the clock starts at 19:40 UTC on the
                // parsed day.
                return new ElapsedClock(new System.DateTimeOffset(day.Add(maintenant.UtcDateTime.TimeOfDay), System.TimeSpan.Zero));
            }
            return ElapsedClock.ParseAbsolute(texte);
        }

        /// <summary>
        /// Shared fallback for text that is not a bare date. It tries the project's own timestamp
        /// format first and the framework parser second.
        /// </summary>
        private static ElapsedClock ParseAbsolute(string texte)
        {
            System.Nullable<System.DateTimeOffset> parsed = global::Core.DateTimeFormatting.TryParseDateTimeOffset(texte);
            if (parsed.HasValue)
            {
                return new ElapsedClock(parsed.Value);
            }
            System.DateTimeOffset value;
            // Uses the invariant culture. AssumeLocal gives text without an explicit offset the
            // machine's local offset.
            if (System.DateTimeOffset.TryParse(texte, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out value))
            {
                return new ElapsedClock(value);
            }
            // The message is a fixed prefix followed by the rejected text.
            throw new System.FormatException(Texts.aNm() + texte);
        }

        public System.DateTimeOffset CurrentTime()
        {
            // Adds elapsed time to the start instant and keeps its offset. For example, a start of
            // 10:00:00+01:00 with 90 seconds elapsed gives 10:01:30+01:00.
            return this.start.Add(this.stopwatch.Elapsed);
        }

        public global::Core.CalendarDate CurrentDate()
        {
            // Derived from CurrentTime, so the date follows the start instant's offset, not the
            // machine's zone.
            return global::Core.CalendarDate.FromDateTimeOffset(this.CurrentTime());
        }
    }
}

namespace Core
{
    /// <summary>
    /// Journal des erreurs fonctionnelles écrit dans un fichier texte.
    /// </summary>
    public sealed class FileLogger
    {
        /// <summary>
        /// Every read and write of the log goes through this abstraction. FileLogger never touches
        /// the disk directly.
        /// </summary>
        private readonly FileSystem fileSystem;
        /// <summary>
        /// A null or empty value turns logging off. WriteEntry still returns an id in that case.
        /// </summary>
        private readonly string path;
        /// <summary>
        /// The single source of "now" for entry timestamps and for the pruning cutoff.
        /// </summary>
        private readonly ProgressReporter clock;
        /// <summary>
        /// Supplies the randomness behind entry ids.
        /// </summary>
        private readonly ConfigStore random;

        /// <summary>
        /// Initialise l'écriture du journal.
        /// </summary>
        public FileLogger(FileSystem systemeFichiers, string chemin, ProgressReporter horloge, ConfigStore aleatoire = null)
        {
            this.fileSystem = systemeFichiers;
            this.path = chemin;
            this.clock = horloge;
            // When none is given, each logger creates its own SecureRandom.
            this.random = aleatoire ?? new global::Reporting2.SecureRandom();
        }

        /// <summary>
        /// Chemin du journal, ou null lorsque l'écriture est désactivée.
        /// </summary>
        public string Path
        {
            get
            {
                return this.path;
            }
        }

        /// <summary>
        /// Enregistre une erreur fonctionnelle et retourne l'identifiant à afficher.
        /// </summary>
        public string WriteEntry(string message, System.Exception erreur)
        {
            // The id is produced before the path check, so callers get an id to show even when
            // logging is off.
            string id = Hashes.RandomString(8, this.random);
            if (string.IsNullOrEmpty(this.path))
            {
                return id;
            }
            // Placeholders used when erreur is null. In that case both the type name and the trace
            // fall back to this value.
            string typeName = Texts.a();
            string trace = Texts.a();
            if (erreur != null)
            {
                // FullName can be null for some types. StackTrace is null for an exception that
                // was never thrown. Both fall back to the placeholder.
                typeName = erreur.GetType().FullName ?? Texts.a();
                trace = erreur.StackTrace ?? Texts.a();
            }
            // A single reading of the clock serves both the entry's timestamp and the retention
            // cutoff, so the two agree.
            System.DateTimeOffset now = this.clock.CurrentTime();
            // The entry is built as id, separator, timestamp, separator, type name, then the
            // message and the trace, each preceded by Texts.aFk(). The message and the trace each
            // go through Replace calls on the Texts.aEa() and Texts.HL() markers. Prune later
            // joins the lines it keeps with Texts.HL().
            string line = id + Texts.EF() + DateTimeFormatting.Format(now, true) + Texts.EF() + typeName + Texts.aFk() + (message ?? Texts.a()).Replace(Texts.aEa(), Texts.EF()).Replace(Texts.HL(), Texts.EF()) + Texts.aFk() + trace.Replace(Texts.aEa(), Texts.a()).Replace(Texts.HL(), Texts.aFL());
            // Old entries are pruned before the new line is appended. Any failure in pruning or
            // appending is swallowed, so logging never throws into the caller and the id is
            // returned anyway.
            try
            {
                this.Prune(30, now);
                this.fileSystem.AppendText(this.path, line, false);
            }
            catch (System.Exception)
            {
            }
            return id;
        }

        /// <summary>
        /// Supprime les erreurs antérieures à la période de conservation.
        /// </summary>
        public void Prune(int jours = 30)
        {
            // The public overload reads the clock itself. The private one takes "now" from
            // WriteEntry.
            this.Prune(jours, this.clock.CurrentTime());
        }

        private void Prune(int days, System.DateTimeOffset now)
        {
            // With no path or no file there is nothing to prune, and no file is created.
            if (string.IsNullOrEmpty(this.path) || !this.fileSystem.FileExists(this.path))
            {
                return;
            }
            // The cutoff is the clock time minus the given number of days, formatted without the
            // time part. For example, with 30 days the cutoff is the formatted day 30 days before
            // now.
            string limit = DateTimeFormatting.Format(now.AddDays((double)(-days)), false);
            // The file is split on '\n' only. A trailing separator leaves an empty last element,
            // which the length check below drops.
            string[] lines = this.fileSystem.ReadAllText(this.path).Split(new char[] { '\n' });
            // WriteEntry only appends, with the current time, so the first line is the oldest
            // entry. If it is not older than the cutoff, the file is left untouched. The date key
            // is the ten characters at index 9, which lines up with the timestamp only when the id
            // and the separator after it span nine characters.
            if (lines.Length == 0 || lines[0].Length < 19 || string.CompareOrdinal(lines[0].Substring(9, 10), limit) >= 0)
            {
                return;
            }
            List<string> kept = new List<string>();
            for (int index = 0; index < lines.Length; index++)
            {
                string line = lines[index];
                // Lines shorter than 19 characters, such as empty ones, are dropped. The
                // comparison is ordinal, so the order is that of the formatted text's character
                // codes.
                if (line.Length >= 19 && string.CompareOrdinal(line.Substring(9, 10), limit) >= 0)
                {
                    kept.Add(line);
                }
            }
            string content;
            // Each kept line is followed by the separator, including the last one. When nothing is
            // kept the file is emptied, not deleted.
            if (kept.Count > 0)
            {
                content = string.Join(Texts.HL(), kept.ToArray()) + Texts.HL();
            }
            else
            {
                content = Texts.a();
            }
            // The whole file is rewritten. Pruning therefore costs a full read and write each time
            // it runs past the early exit.
            this.fileSystem.WriteAllText(this.path, content, false);
        }

        /// <summary>
        /// Both patterns are built once, from resource texts, and are applied after the caller's
        /// explicit values.
        /// </summary>
        private static readonly Regex FirstPattern = new Regex(Texts.aFN(), RegexOptions.CultureInvariant);
        private static readonly Regex SecondPattern = new Regex(Texts.aFn(), RegexOptions.CultureInvariant);

        /// <summary>
        /// Remplace les valeurs sensibles données, puis les motifs reconnus, par un masque.
        /// </summary>
        public static string Redact(string texte, IEnumerable<string> valeurs)
        {
            // Null or empty input returns the placeholder text at once, and the patterns are not
            // run.
            if (string.IsNullOrEmpty(texte))
            {
                return Texts.a();
            }
            string result = texte;
            if (valeurs != null)
            {
                List<string> kept = new List<string>();
                foreach (string candidate in valeurs)
                {
                    // Values are trimmed. Nulls and values shorter than two characters after
                    // trimming are ignored, so single characters are never masked.
                    if (candidate != null && candidate.Trim().Length >= 2)
                    {
                        kept.Add(candidate.Trim());
                    }
                }
                string[] sortKeys = new string[kept.Count];
                for (int index = 0; index < kept.Count; index++)
                {
                    // A longer value gets a smaller rank. For example, a 12-character value gets
                    // 99988 and a 4-character value 99996. Formatting with Texts.sy() gives
                    // SortByKeys comparable keys, so the order depends on value length.
                    int rank = 100000 - kept[index].Length;
                    sortKeys[index] = rank.ToString(Texts.sy(), CultureInfo.InvariantCulture);
                }
                foreach (string sensitive in global::App.Commands.CollectionHelpers.SortByKeys<string>(kept, sortKeys))
                {
                    // Regex.Escape makes each value match literally, and the match ignores case.
                    // Each replacement runs on the result of the one before, so the sort order
                    // decides which of two overlapping values is masked first.
                    result = Regex.Replace(result, Regex.Escape(sensitive), Texts.aFl(), RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                }
            }
            // The pattern masks run last, over text that may already contain masks from the
            // explicit values.
            result = FirstPattern.Replace(result, Texts.aFM());
            result = SecondPattern.Replace(result, Texts.aFm());
            return result;
        }
    }
}

namespace Core
{
    /// <summary>
    /// Point d'entrée pour sérialiser et analyser du JSON.
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// Sérialise une valeur en texte JSON.
        /// </summary>
        public static string Serialize(object valeur, bool omitSensitive = false)
        {
            // The writer appends into a builder local to this call. EnsureComplete makes a value
            // that left containers open fail instead of returning partial JSON.
            StringBuilder builder = new StringBuilder();
            JsonWriter writer = new JsonWriter(builder, omitSensitive);
            writer.Write(valeur);
            writer.EnsureComplete();
            return builder.ToString();
        }

        /// <summary>
        /// Sérialise une valeur vers un flux texte.
        /// </summary>
        public static void Serialize(TextWriter output, object valeur, bool omitSensitive = false)
        {
            // The whole text is built in memory and then written in one call. If serialization
            // throws, nothing reaches output.
            output.Write(Json.Serialize(valeur, omitSensitive));
        }

        /// <summary>
        /// Analyse un texte JSON quelconque.
        /// </summary>
        public static object DeserializeAny(string texte)
        {
            // Each call uses a new parser, so parser state is never shared between texts.
            return new JsonParser(texte).Parse();
        }

        /// <summary>
        /// Analyse un texte JSON qui doit contenir un objet.
        /// </summary>
        public static DataBag ParseObject(string json)
        {
            // Any top-level value other than an object fails here, including arrays, scalars and
            // the null literal.
            DataBag bag = Json.DeserializeAny(json) as DataBag;
            if (bag != null)
            {
                return bag;
            }
            throw ServiceException.CreateForField(null);
        }

        /// <summary>
        /// Analyse un fichier JSON encodé en UTF-8 qui doit contenir un objet.
        /// </summary>
        public static DataBag ParseFile(string chemin)
        {
            // Reads the whole file as UTF-8 before parsing. Read errors come from File and are not
            // wrapped.
            return Json.ParseObject(File.ReadAllText(chemin, System.Text.Encoding.UTF8));
        }

        /// <summary>
        /// Analyse un objet JSON puis le convertit.
        /// </summary>
        public static T ParseWith<T>(string json, Func<DataBag, T> conversion)
        {
            // The conversion runs only after the text has parsed into an object.
            return conversion.Invoke(Json.ParseObject(json));
        }
    }
}

namespace Core
{
    /// <summary>
    /// Écriture JSON incrémentale, avec omission possible des champs sensibles.
    /// </summary>
    public sealed class JsonWriter
    {
        private readonly StringBuilder builder;
        private readonly bool omitSensitive;
        /// <summary>
        /// Set by WriteName for a sensitive property. The next value, scalar or container, is
        /// suppressed and then the flag is cleared.
        /// </summary>
        private bool skipNext;
        /// <summary>
        /// One entry per open container: true for an object, false for an array. Hidden containers
        /// are pushed too, so the depth stays exact.
        /// </summary>
        private readonly Stack<bool> containers = new Stack<bool>();
        /// <summary>
        /// Runs in step with containers and records whether the current container has written
        /// anything yet. The comma logic uses it.
        /// </summary>
        private readonly Stack<bool> firstItem = new Stack<bool>();
        /// <summary>
        /// -1 when nothing is hidden. Otherwise it holds the container count from just before the
        /// hidden container was pushed, and everything written inside is dropped until EndContainer
        /// brings the count back to it.
        /// </summary>
        private int skipDepth = -1;
        /// <summary>
        /// True between a property name and its value. It catches a missing value, or a value
        /// without a name, inside an object.
        /// </summary>
        private bool afterName;
        /// <summary>
        /// Matching ignores case, so any casing of these names is treated as sensitive.
        /// </summary>
        private static readonly HashSet<string> SensitiveNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Texts.aFu(),
            Texts.KI(),
            Texts.aFV(),
            Texts.fW()
        };

        /// <summary>
        /// Initialise le writer.
        /// </summary>
        public JsonWriter(StringBuilder sortie, bool omettreSensibles)
        {
            this.builder = sortie;
            this.omitSensitive = omettreSensibles;
        }

        /// <summary>
        /// Indique si les champs sensibles sont omis.
        /// </summary>
        public bool OmitSensitive()
        {
            return this.omitSensitive;
        }

        private bool IsSkipping()
        {
            return this.skipDepth >= 0;
        }

        /// <summary>
        /// Called before every value. Inside an array it writes the separating comma. Inside an
        /// object it requires a preceding name. At the top level no check is made, so a lone scalar
        /// is a valid document.
        /// </summary>
        private void BeforeValue()
        {
            if (this.skipNext || this.IsSkipping())
            {
                this.afterName = false;
                return;
            }
            // Array items: the first item only clears the firstItem flag, and each later item is
            // preceded by a comma.
            if (this.containers.Count > 0 && !this.containers.Peek())
            {
                if (this.firstItem.Peek())
                {
                    this.firstItem.Pop();
                    this.firstItem.Push(false);
                }
                else
                {
                    this.builder.Append(',');
                }
            }
            else if (this.containers.Count > 0 && !this.afterName)
            {
                // A value written directly inside an object without WriteName is refused.
                throw new InvalidOperationException(Texts.aFO());
            }
            this.afterName = false;
        }

        /// <summary>
        /// Reports whether the value must be suppressed. A pending skipNext covers exactly one
        /// scalar and is cleared here. An open hidden container keeps suppressing.
        /// </summary>
        private bool ConsumeSkip()
        {
            if (this.skipNext)
            {
                this.skipNext = false;
                this.afterName = false;
                return true;
            }
            return this.IsSkipping();
        }

        /// <summary>
        /// Ouvre un objet.
        /// </summary>
        public JsonWriter BeginObject()
        {
            // Counts every open container, hidden or not. The 101st nested container throws a
            // ServiceException with status 500.
            if (this.containers.Count >= 100)
            {
                throw new ServiceException(Texts.aFo(), Texts.aFP(), 500, null);
            }
            // Captured before BeforeValue, because the opening brace must be hidden when this
            // container is the value being skipped or sits inside a skipped one.
            bool hidden = this.skipNext || this.IsSkipping();
            this.BeforeValue();
            // The hidden region starts here. For example, inside one open object a sensitive name
            // followed by BeginObject sets skipDepth to 1 and pushes to 2; the matching
            // EndContainer pops back to 1 and ends the skip.
            if (this.skipNext)
            {
                this.skipNext = false;
                this.skipDepth = this.containers.Count;
                this.afterName = false;
            }
            this.containers.Push(true);
            this.firstItem.Push(true);
            if (!hidden)
            {
                this.builder.Append('{');
            }
            return this;
        }

        /// <summary>
        /// Ouvre un tableau.
        /// </summary>
        public JsonWriter BeginArray()
        {
            if (this.containers.Count >= 100)
            {
                throw new ServiceException(Texts.aFo(), Texts.aFP(), 500, null);
            }
            bool hidden = this.skipNext || this.IsSkipping();
            this.BeforeValue();
            if (this.skipNext)
            {
                this.skipNext = false;
                this.skipDepth = this.containers.Count;
                this.afterName = false;
            }
            this.containers.Push(false);
            this.firstItem.Push(true);
            if (!hidden)
            {
                this.builder.Append('[');
            }
            return this;
        }

        /// <summary>
        /// Ferme l'objet ou le tableau courant.
        /// </summary>
        public JsonWriter EndContainer()
        {
            // Closing with nothing open is a usage error, not a JSON error.
            if (this.containers.Count == 0)
            {
                throw new InvalidOperationException(Texts.aFp());
            }
            if (this.afterName)
            {
                // Closing an object right after a name would leave that name without a value.
                throw new InvalidOperationException(Texts.aFQ());
            }
            bool isObject = this.containers.Pop();
            this.firstItem.Pop();
            // While hidden, no bracket is written. Skipping ends only when the pop brings the
            // count back to the depth where it began.
            if (this.IsSkipping())
            {
                if (this.skipDepth == this.containers.Count)
                {
                    this.skipDepth = -1;
                }
                return this;
            }
            this.builder.Append(isObject ? '}' : ']');
            return this;
        }

        /// <summary>
        /// Écrit le nom d'une propriété de l'objet courant.
        /// </summary>
        public JsonWriter WriteName(string nom)
        {
            // Names are allowed only directly inside an object. Names at the top level or inside
            // an array throw.
            if (this.containers.Count == 0 || !this.containers.Peek())
            {
                throw new InvalidOperationException(Texts.aFq());
            }
            // Two names in a row, with no value between them, are refused.
            if (this.afterName)
            {
                throw new InvalidOperationException(Texts.aFR());
            }
            // Inside a hidden container only afterName is tracked, so the checks on name and value
            // order still apply.
            if (this.IsSkipping())
            {
                this.afterName = true;
                return this;
            }
            // For a sensitive name nothing is written, not even a comma, and firstItem is left
            // alone. The next visible property then decides correctly whether it needs a comma.
            if (this.omitSensitive && JsonWriter.SensitiveNames.Contains(nom))
            {
                this.skipNext = true;
                this.afterName = true;
                return this;
            }
            if (this.firstItem.Peek())
            {
                this.firstItem.Pop();
                this.firstItem.Push(false);
            }
            else
            {
                this.builder.Append(',');
            }
            this.WriteQuoted(nom);
            this.builder.Append(':');
            this.afterName = true;
            return this;
        }

        /// <summary>
        /// Écrit la valeur null.
        /// </summary>
        public JsonWriter WriteNull()
        {
            // Each scalar writer follows the same pattern: BeforeValue for commas and order
            // checks, then ConsumeSkip to decide whether to emit anything.
            this.BeforeValue();
            if (!this.ConsumeSkip())
            {
                this.builder.Append(Texts.aFD());
            }
            return this;
        }

        /// <summary>
        /// Écrit une chaîne, ou null.
        /// </summary>
        public JsonWriter WriteString(string v)
        {
            // Null strings become the JSON null literal, which goes through the same skip
            // handling.
            if (v == null)
            {
                return this.WriteNull();
            }
            this.BeforeValue();
            if (!this.ConsumeSkip())
            {
                this.WriteQuoted(v);
            }
            return this;
        }

        /// <summary>
        /// Écrit un booléen.
        /// </summary>
        public JsonWriter Write(bool valeur)
        {
            this.BeforeValue();
            if (!this.ConsumeSkip())
            {
                this.builder.Append(valeur ? Texts.HZ() : Texts.hA());
            }
            return this;
        }

        /// <summary>
        /// Écrit un booléen, ou null.
        /// </summary>
        public JsonWriter Write(bool? valeur)
        {
            if (!valeur.HasValue)
            {
                return this.WriteNull();
            }
            return this.Write(valeur.Value);
        }

        /// <summary>
        /// Écrit un entier.
        /// </summary>
        public JsonWriter Write(int valeur)
        {
            this.BeforeValue();
            if (!this.ConsumeSkip())
            {
                this.builder.Append(valeur.ToString(CultureInfo.InvariantCulture));
            }
            return this;
        }

        /// <summary>
        /// Écrit un entier, ou null.
        /// </summary>
        public JsonWriter Write(int? valeur)
        {
            if (!valeur.HasValue)
            {
                return this.WriteNull();
            }
            return this.Write(valeur.Value);
        }

        /// <summary>
        /// Écrit un entier long.
        /// </summary>
        public JsonWriter Write(long valeur)
        {
            this.BeforeValue();
            if (!this.ConsumeSkip())
            {
                this.builder.Append(valeur.ToString(CultureInfo.InvariantCulture));
            }
            return this;
        }

        /// <summary>
        /// Écrit un nombre à virgule ; les valeurs non finies sont refusées.
        /// </summary>
        public JsonWriter Write(double valeur)
        {
            // Non-finite values are refused before BeforeValue, so nothing is written and the
            // writer state is unchanged when this throws.
            if (double.IsNaN(valeur) || double.IsInfinity(valeur))
            {
                throw new ServiceException(Texts.aFr(), Texts.aFS(), 500, null);
            }
            this.BeforeValue();
            if (!this.ConsumeSkip())
            {
                // Formatted with a fixed format string under the invariant culture, so the decimal
                // mark does not depend on the machine's culture.
                this.builder.Append(valeur.ToString(Texts.mZ(), CultureInfo.InvariantCulture));
            }
            return this;
        }

        /// <summary>
        /// Écrit un décimal.
        /// </summary>
        public JsonWriter Write(decimal valeur)
        {
            this.BeforeValue();
            if (!this.ConsumeSkip())
            {
                this.builder.Append(valeur.ToString(CultureInfo.InvariantCulture));
            }
            return this;
        }

        /// <summary>
        /// Écrit un identifiant unique.
        /// </summary>
        public JsonWriter Write(Guid valeur)
        {
            // Written as a JSON string, not a number, using a fixed Guid format.
            return this.WriteString(valeur.ToString(Texts.aa(), CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Écrit un identifiant unique, ou null.
        /// </summary>
        public JsonWriter Write(Guid? valeur)
        {
            if (!valeur.HasValue)
            {
                return this.WriteNull();
            }
            return this.Write(valeur.Value);
        }

        /// <summary>
        /// Écrit une date de calendrier.
        /// </summary>
        public JsonWriter Write(CalendarDate valeur)
        {
            return this.WriteString(valeur.ToString());
        }

        /// <summary>
        /// Écrit une date de calendrier, ou null.
        /// </summary>
        public JsonWriter Write(CalendarDate? valeur)
        {
            if (!valeur.HasValue)
            {
                return this.WriteNull();
            }
            return this.Write(valeur.Value);
        }

        /// <summary>
        /// Écrit un horodatage.
        /// </summary>
        public JsonWriter Write(DateTimeOffset valeur)
        {
            // Uses the same formatting call as FileLogger, so log lines and JSON show timestamps
            // in the same form.
            return this.WriteString(DateTimeFormatting.Format(valeur, true));
        }

        /// <summary>
        /// Écrit un horodatage, ou null.
        /// </summary>
        public JsonWriter Write(DateTimeOffset? valeur)
        {
            if (!valeur.HasValue)
            {
                return this.WriteNull();
            }
            return this.Write(valeur.Value);
        }

        /// <summary>
        /// Écrit un tableau de chaînes, ou null.
        /// </summary>
        public JsonWriter Write(IEnumerable<string> v)
        {
            if (v == null)
            {
                return this.WriteNull();
            }
            // Null items inside the sequence are written as null. Only a null sequence becomes
            // null in place of the array.
            this.BeginArray();
            foreach (string item in v)
            {
                this.WriteString(item);
            }
            return this.EndContainer();
        }

        /// <summary>
        /// Écrit un tableau d'identifiants uniques, ou null.
        /// </summary>
        public JsonWriter Write(IEnumerable<Guid> v)
        {
            if (v == null)
            {
                return this.WriteNull();
            }
            this.BeginArray();
            foreach (Guid item in v)
            {
                this.Write(item);
            }
            return this.EndContainer();
        }

        /// <summary>
        /// Écrit un tableau d'éléments sérialisables, ou null.
        /// </summary>
        public JsonWriter Write<T>(IEnumerable<T> v) where T : Serializable2
        {
            if (v == null)
            {
                return this.WriteNull();
            }
            this.BeginArray();
            foreach (T item in v)
            {
                // Overload resolution sends each item to Write(Serializable2), so null items
                // become null.
                this.Write(item);
            }
            return this.EndContainer();
        }

        /// <summary>
        /// Écrit un élément sérialisable, ou null.
        /// </summary>
        public JsonWriter Write(Serializable2 v)
        {
            if (v == null)
            {
                return this.WriteNull();
            }
            // Checked before delegating, because the item writes its own containers through this
            // writer.
            if (this.containers.Count >= 100)
            {
                throw new ServiceException(Texts.aFo(), Texts.aFP(), 500, null);
            }
            // The item receives the same writer and omit flag. Its property names pass through
            // WriteName, where sensitive names are skipped.
            v.Write(this, this.omitSensitive);
            return this;
        }

        /// <summary>
        /// Écrit une valeur quelconque selon son type.
        /// </summary>
        public JsonWriter Write(object v)
        {
            if (v == null)
            {
                return this.WriteNull();
            }
            // Strings are tested first because a string is also an IEnumerable and would otherwise
            // be written as an array of characters.
            string text = v as string;
            if (text != null)
            {
                return this.WriteString(text);
            }
            if (v is bool)
            {
                return this.Write((bool)v);
            }
            if (v is int)
            {
                return this.Write((int)v);
            }
            if (v is long)
            {
                return this.Write((long)v);
            }
            if (v is double)
            {
                return this.Write((double)v);
            }
            if (v is float)
            {
                // A float is widened to double and then goes through the same finiteness check and
                // format as a double.
                return this.Write((double)(float)v);
            }
            if (v is decimal)
            {
                return this.Write((decimal)v);
            }
            if (v is short)
            {
                // The small integer types are widened to int. uint goes to long because its values
                // can exceed int.
                return this.Write((int)(short)v);
            }
            if (v is byte)
            {
                return this.Write((int)(byte)v);
            }
            if (v is sbyte)
            {
                return this.Write((int)(sbyte)v);
            }
            if (v is ushort)
            {
                return this.Write((int)(ushort)v);
            }
            if (v is uint)
            {
                return this.Write((long)(uint)v);
            }
            // Only a ulong up to long.MaxValue is accepted. A larger ulong matches no later branch
            // and reaches the exception below.
            if (v is ulong && (ulong)v <= 9223372036854775807UL)
            {
                return this.Write((long)(ulong)v);
            }
            if (v is Guid)
            {
                return this.Write((Guid)v);
            }
            if (v is CalendarDate)
            {
                return this.Write((CalendarDate)v);
            }
            if (v is DateTimeOffset)
            {
                return this.Write((DateTimeOffset)v);
            }
            // Serializable2 and DataBag are tested before IDictionary and IEnumerable so that
            // their own writing rules apply.
            Serializable2 serializable = v as Serializable2;
            if (serializable != null)
            {
                return this.Write(serializable);
            }
            DataBag bag = v as DataBag;
            if (bag != null)
            {
                return this.Write(bag);
            }
            // char[] and byte[] are never written as JSON arrays. They reach the unsupported-type
            // exception.
            if (!(v is char[]) && !(v is byte[]))
            {
                IDictionary dictionary = v as IDictionary;
                if (dictionary != null)
                {
                    return this.Write(dictionary);
                }
                IEnumerable sequence = v as IEnumerable;
                if (sequence != null)
                {
                    return this.Write(sequence);
                }
            }
            throw new ServiceException(Texts.aFr(), Texts.aFs() + v.GetType().FullName, 500, null);
        }

        /// <summary>
        /// Sensitive keys are filtered here, so neither the name nor the value is emitted.
        /// Properties appear in the DataBag's enumeration order.
        /// </summary>
        private JsonWriter Write(DataBag bag)
        {
            this.BeginObject();
            foreach (KeyValuePair<string, object> entry in bag)
            {
                if (!this.omitSensitive || !JsonWriter.SensitiveNames.Contains(entry.Key))
                {
                    this.WriteName(entry.Key);
                    this.Write(entry.Value);
                }
            }
            return this.EndContainer();
        }

        /// <summary>
        /// Keys become text with the invariant culture; for example, the double key 1.5 becomes
        /// "1.5". Non-ordered dictionaries are sorted ordinally so their output does not depend on
        /// hash order.
        /// </summary>
        private JsonWriter Write(IDictionary dictionary)
        {
            List<string> names = new List<string>(dictionary.Count);
            Dictionary<string, object> keysByName = new Dictionary<string, object>();
            foreach (object key in dictionary.Keys)
            {
                List<string> target = names;
                string name;
                if (key is string)
                {
                    name = key as string;
                }
                else
                {
                    name = Convert.ToString(key, CultureInfo.InvariantCulture) ?? Texts.a();
                }
                target.Add(name);
                // Maps each name back to the original key object, so the value lookup below uses
                // the dictionary's own key.
                keysByName[name] = key;
            }
            if (!(dictionary is System.Collections.Specialized.IOrderedDictionary))
            {
                names.Sort(StringComparer.Ordinal);
            }
            this.BeginObject();
            foreach (string name in names)
            {
                if (!this.omitSensitive || !JsonWriter.SensitiveNames.Contains(name))
                {
                    this.WriteName(name);
                    this.Write(dictionary[keysByName[name]]);
                }
            }
            return this.EndContainer();
        }

        private JsonWriter Write(IEnumerable sequence)
        {
            this.BeginArray();
            foreach (object item in sequence)
            {
                this.Write(item);
            }
            return this.EndContainer();
        }

        /// <summary>
        /// Called by Json.Serialize after the top-level value. It throws if any container is still
        /// open.
        /// </summary>
        internal void EnsureComplete()
        {
            if (this.containers.Count != 0)
            {
                throw new InvalidOperationException(Texts.aFT());
            }
        }

        /// <summary>
        /// Copies runs of plain characters in chunks and escapes the rest. For example, for a&lt;b
        /// it appends "a", then the escape for '&lt;', then "b", all inside quotes.
        /// </summary>
        private void WriteQuoted(string text)
        {
            this.builder.Append('"');
            int start = 0;
            for (int index = 0; index < text.Length; index++)
            {
                char current = text[index];
                if (current < ' ' || current == '"' || current == '\\' || current == '<' || current == '>' || current == '&')
                {
                    if (index > start)
                    {
                        this.builder.Append(text, start, index - start);
                    }
                    start = index + 1;
                    if (current == '"')
                    {
                        this.builder.Append(Texts.gO());
                    }
                    else if (current == '\\')
                    {
                        this.builder.Append(Texts.gN());
                    }
                    else
                    {
                        // Control characters and <, > and & are written as the Texts.aFt() prefix
                        // followed by the character code in the Texts.aFU() format. This keeps
                        // those characters out of the raw text.
                        this.builder.Append(Texts.aFt()).Append(((int)current).ToString(Texts.aFU(), CultureInfo.InvariantCulture));
                    }
                }
            }
            if (start < text.Length)
            {
                this.builder.Append(text, start, text.Length - start);
            }
            this.builder.Append('"');
        }
    }
}

namespace Core
{
    /// <summary>
    /// Analyseur JSON strict produisant des DataBag, des listes et des valeurs simples.
    /// </summary>
    public sealed class JsonParser
    {
        private readonly string text;
        private int position;
        /// <summary>
        /// Counts open objects and arrays together. ParseObject and ParseArray raise it on entry
        /// and lower it on exit.
        /// </summary>
        private int depth;

        /// <summary>
        /// Initialise l'analyseur sur un texte.
        /// </summary>
        public JsonParser(string texte)
        {
            this.text = texte ?? Texts.a();
        }

        /// <summary>
        /// Analyse le texte entier comme une seule valeur JSON.
        /// </summary>
        public object Parse()
        {
            if (string.IsNullOrWhiteSpace(this.text))
            {
                // Whitespace-only input is rejected up front with a 400 ServiceException whose
                // details carry a null field.
                throw new ServiceException(Texts.kf(), Texts.aFv(), 400, JsonParser.FieldDetails(null));
            }
            try
            {
                // The position is reset, so each Parse call reads from the start of the text.
                this.position = 0;
                this.SkipWhitespace();
                object value = this.ParseValue();
                this.SkipWhitespace();
                // Anything but whitespace after the first value is refused; for example, "{} x"
                // fails here.
                if (this.position != this.text.Length)
                {
                    throw new FormatException(Texts.aFW());
                }
                return value;
            }
            catch (FormatException)
            {
                // Only FormatException is mapped, to a 400 ServiceException. Any other exception
                // from parsing passes through unchanged.
                throw new ServiceException(Texts.kf(), Texts.aFw(), 400, JsonParser.FieldDetails(null));
            }
        }

        private static DataBag FieldDetails(string champ)
        {
            DataBag details = new DataBag();
            details[Texts.iJ()] = champ;
            return details;
        }

        /// <summary>
        /// Only space, tab, LF and CR count as whitespace. Other Unicode spaces are syntax errors.
        /// </summary>
        private void SkipWhitespace()
        {
            while (this.position < this.text.Length)
            {
                char current = this.text[this.position];
                if (current != ' ' && current != '\t' && current != '\n' && current != '\r')
                {
                    break;
                }
                this.position++;
            }
        }

        private char Current()
        {
            if (this.position >= this.text.Length)
            {
                // Running out of text anywhere surfaces as a FormatException, so truncated input
                // reaches Parse's 400 mapping.
                throw new FormatException(Texts.nM());
            }
            return this.text[this.position];
        }

        private object ParseValue()
        {
            char current = this.Current();
            switch (current)
            {
                case '{':
                    return this.ParseObject();
                case '[':
                    return this.ParseArray();
                case '"':
                    return this.ParseString();
                case 't':
                    this.Expect(Texts.HZ());
                    return true;
                case 'f':
                    this.Expect(Texts.hA());
                    return false;
                case 'n':
                    this.Expect(Texts.aFD());
                    return null;
                default:
                    // A number must start with '-' or a digit. A leading '+' or '.' is refused.
                    if (current == '-' || current >= '0' && current <= '9')
                    {
                        return this.ParseNumber();
                    }
                    throw new FormatException(Texts.aFX());
            }
        }

        private void Expect(string literal)
        {
            // Compares only as much text as remains, so a truncated literal such as "tru" at the
            // end differs and throws.
            if (string.CompareOrdinal(this.text, this.position, literal, 0, literal.Length) != 0)
            {
                throw new FormatException(Texts.aFx());
            }
            this.position += literal.Length;
        }

        private DataBag ParseObject()
        {
            this.depth++;
            // The 101st nested object or array throws. The count covers both kinds together.
            if (this.depth > 100)
            {
                throw new FormatException(Texts.aFY());
            }
            // Steps over the opening brace that ParseValue has already seen.
            this.position++;
            DataBag result = new DataBag();
            this.SkipWhitespace();
            if (this.Current() == '}')
            {
                this.position++;
                this.depth--;
                return result;
            }
            while (true)
            {
                this.SkipWhitespace();
                // Keys must be quoted strings. Because this check also runs after each comma, a
                // trailing comma such as {"a":1,} fails here.
                if (this.Current() != '"')
                {
                    throw new FormatException(Texts.aFy());
                }
                string name = this.ParseString();
                this.SkipWhitespace();
                if (this.Current() != ':')
                {
                    throw new FormatException(Texts.aFZ());
                }
                this.position++;
                this.SkipWhitespace();
                // The value is stored through the DataBag indexer under its key.
                result[name] = this.ParseValue();
                this.SkipWhitespace();
                char separator = this.Current();
                if (separator != ',')
                {
                    if (separator == '}')
                    {
                        this.position++;
                    }
                    else
                    {
                        throw new FormatException(Texts.aFz());
                    }
                    break;
                }
                else
                {
                    this.position++;
                }
            }
            this.depth--;
            return result;
        }

        private List<object> ParseArray()
        {
            this.depth++;
            if (this.depth > 100)
            {
                throw new FormatException(Texts.aFY());
            }
            this.position++;
            List<object> result = new List<object>();
            this.SkipWhitespace();
            // An empty array is handled here. After a comma the loop calls ParseValue, so a
            // trailing comma such as [1,] fails on ']'.
            if (this.Current() == ']')
            {
                this.position++;
                this.depth--;
                return result;
            }
            while (true)
            {
                this.SkipWhitespace();
                result.Add(this.ParseValue());
                this.SkipWhitespace();
                char separator = this.Current();
                if (separator != ',')
                {
                    if (separator == ']')
                    {
                        this.position++;
                    }
                    else
                    {
                        throw new FormatException(Texts.afA());
                    }
                    break;
                }
                else
                {
                    this.position++;
                }
            }
            this.depth--;
            return result;
        }

        private string ParseString()
        {
            // Steps over the opening quote. The loop ends only at an unescaped closing quote or at
            // the end of the text.
            this.position++;
            StringBuilder result = new StringBuilder();
            while (true)
            {
                char current = this.Current();
                if (current == '"')
                {
                    this.position++;
                    return result.ToString();
                }
                if (current == '\\')
                {
                    // The backslash and the character after it are both consumed before the
                    // switch.
                    this.position++;
                    char escape = this.Current();
                    this.position++;
                    switch (escape)
                    {
                        case '"':
                            result.Append('"');
                            continue;
                        case '\\':
                            result.Append('\\');
                            continue;
                        case '/':
                            result.Append('/');
                            continue;
                        case 'b':
                            result.Append('\b');
                            continue;
                        case 'f':
                            result.Append('\f');
                            continue;
                        case 'n':
                            result.Append('\n');
                            continue;
                        case 'r':
                            result.Append('\r');
                            continue;
                        case 't':
                            result.Append('\t');
                            continue;
                        case 'u':
                            result.Append((char)this.ParseHex4());
                            continue;
                        default:
                            throw new FormatException(Texts.afa());
                    }
                }
                // Raw control characters below space must be escaped. Unescaped, they are refused.
                if (current < ' ')
                {
                    throw new FormatException(Texts.afB());
                }
                result.Append(current);
                this.position++;
            }
        }

        private int ParseHex4()
        {
            // Exactly four hex digits must remain in the text.
            if (this.position + 4 > this.text.Length)
            {
                throw new FormatException(Texts.afb());
            }
            int value = 0;
            for (int index = 0; index < 4; index++)
            {
                char current = this.text[this.position + index];
                int digit;
                if (current >= '0' && current <= '9')
                {
                    digit = current - '0';
                }
                else if (current >= 'a' && current <= 'f')
                {
                    digit = current - 'a' + 10;
                }
                else if (current >= 'A' && current <= 'F')
                {
                    digit = current - 'A' + 10;
                }
                else
                {
                    throw new FormatException(Texts.afC());
                }
                // Builds the value in base 16. For example, 00e9 gives 0, 0, then 14 and 9, so
                // 14*16+9 = 233.
                value = value * 16 + digit;
            }
            this.position += 4;
            return value;
        }

        private object ParseNumber()
        {
            int start = this.position;
            bool isReal = false;
            if (this.Current() == '-')
            {
                this.position++;
            }
            if (this.position >= this.text.Length)
            {
                throw new FormatException(Texts.afc());
            }
            // A leading zero is consumed on its own. In "012" the number read is "0", and the '1'
            // that follows fails in the caller.
            if (this.text[this.position] == '0')
            {
                this.position++;
            }
            else if (this.text[this.position] >= '1' && this.text[this.position] <= '9')
            {
                while (this.position < this.text.Length && this.text[this.position] >= '0' && this.text[this.position] <= '9')
                {
                    this.position++;
                }
            }
            else
            {
                throw new FormatException(Texts.afD());
            }
            // A fraction needs at least one digit, so "1." fails.
            if (this.position < this.text.Length && this.text[this.position] == '.')
            {
                isReal = true;
                this.position++;
                if (!(this.position < this.text.Length && this.text[this.position] >= '0' && this.text[this.position] <= '9'))
                {
                    throw new FormatException(Texts.afd());
                }
                while (this.position < this.text.Length && this.text[this.position] >= '0' && this.text[this.position] <= '9')
                {
                    this.position++;
                }
            }
            // An exponent allows an optional sign and needs at least one digit, so "1e" and "1e+"
            // fail.
            if (this.position < this.text.Length && (this.text[this.position] == 'e' || this.text[this.position] == 'E'))
            {
                isReal = true;
                this.position++;
                if (this.position < this.text.Length && (this.text[this.position] == '+' || this.text[this.position] == '-'))
                {
                    this.position++;
                }
                if (!(this.position < this.text.Length && this.text[this.position] >= '0' && this.text[this.position] <= '9'))
                {
                    throw new FormatException(Texts.afE());
                }
                while (this.position < this.text.Length && this.text[this.position] >= '0' && this.text[this.position] <= '9')
                {
                    this.position++;
                }
            }
            string number = this.text.Substring(start, this.position - start);
            if (!isReal)
            {
                long integer;
                // Integers are boxed as int when they fit and as long otherwise. For example, 12
                // gives int and 2147483648 gives long.
                if (long.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out integer))
                {
                    if (integer >= -2147483648L && integer <= 2147483647L)
                    {
                        return (int)integer;
                    }
                    return integer;
                }
            }
            double real;
            // Reals, and integers that overflow long such as 9223372036854775808, are parsed as
            // double with the invariant culture.
            if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out real))
            {
                throw new FormatException(Texts.afe());
            }
            return real;
        }
    }
}
