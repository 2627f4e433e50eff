/*
 * Static helpers for a participant session: typed readers over DataBag that throw
 * ServiceException.CreateForField on missing or mistyped members, school-year and identifier
 * computation, guards that throw domain exceptions carrying a code, a localized message and a
 * status, and builders for reports, summaries and plan warnings. Many helpers read or change the
 * session passed in, such as its submissions, file records, certificate, keystore and criteria
 * entries. Guards like RequireCurrentPeriod and RequireCurrentPlan run first inside builders such
 * as BuildReport and PrepareSync, so a missing snapshot or plan surfaces as the same domain error
 * everywhere.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Access;
using ActiveDirectorySync;
using App.Commands;
using Core;
using Models;

namespace Directory
{
    /// <summary>
    /// Utilitaires partagés par le contrôleur et ses helpers : exceptions de
    /// domaine, accesseurs de sections typées, année scolaire, génération
    /// d'identifiants de plan et construction de l'état.
    /// Les fonctions opèrent sur la session reçue en paramètre.
    /// </summary>
    public static class SyncHelpers
    {
        /// <summary>
        /// Patterns are read from resources once at type initialization and built
        /// culture-invariant; the three expressions are public for other classes.
        /// </summary>
        public static readonly Regex InvalidCharsRegex = new Regex(Resources.Messages.II(), RegexOptions.CultureInvariant);

        public static readonly Regex SuffixRegex = new Regex(Resources.Messages.Ii(), RegexOptions.CultureInvariant);

        public static readonly Regex SeparatorRegex = new Regex(Resources.Messages.IJ(), RegexOptions.CultureInvariant);

        /// <summary>
        /// When any of these codes appears among the validation messages, WithWarnings may report
        /// blocked accounts.
        /// </summary>
        private static readonly string[] WarningCodes = new[]
        {
            Resources.Messages.eR(),
            Resources.Messages.er(),
            Resources.Messages.eS()
        };

        /// <summary>
        /// Eleven reserved names from resources; the first two also serve as keys when
        /// CollectIdentifiers scans opened and closed bags.
        /// </summary>
        public static readonly string[] ReservedNames = new[]
        {
            Resources.Messages.dX(),
            Resources.Messages.dx(),
            Resources.Messages.Ij(),
            Resources.Messages.IK(),
            Resources.Messages.dY(),
            Resources.Messages.fq(),
            Resources.Messages.dZ(),
            Resources.Messages.Ik(),
            Resources.Messages.dy(),
            Resources.Messages.IL(),
            Resources.Messages.Il()
        };

        /// <summary>
        /// Exception de domaine portant un code, un message, le statut HTTP
        /// et le détail structuré éventuel.
        /// </summary>
        public static ServiceException CreateException(string code, string message, int status = 200, DataBag details = null)
        {
            return new ServiceException(code, message, status, details);
        }

        /// <summary>Membre texte obligatoire d'un objet de configuration.</summary>
        public static string GetRequiredString(DataBag bag, string key)
        {
            // An absent key and a present non-string value fail with the same field error.
            string value = bag.Get(key, null) as string;
            if (value == null)
            {
                throw ServiceException.CreateForField(key);
            }
            return value;
        }

        /// <summary>Membre texte optionnel (null si absent ou null).</summary>
        public static string GetOptionalString(DataBag bag, string key)
        {
            object raw = bag.Get(key, null);
            if (raw == null)
            {
                return null;
            }
            // Null and absent are treated alike and give null, but a value of another type is an
            // error, not a fallback.
            string value = raw as string;
            if (value == null)
            {
                throw ServiceException.CreateForField(key);
            }
            return value;
        }

        /// <summary>Membre texte optionnel avec valeur par défaut.</summary>
        public static string GetStringOrDefault(DataBag bag, string key, string defaultValue)
        {
            // Only an absent or null member falls back to the default; a wrong type still throws
            // from GetOptionalString.
            return GetOptionalString(bag, key) ?? defaultValue;
        }

        /// <summary>Membre booléen obligatoire.</summary>
        public static bool GetRequiredBool(DataBag bag, string key)
        {
            object result;
            object raw = bag.Get(key, null);
            // No conversion is attempted: strings and numbers are rejected, not read as booleans.
            if (raw is bool)
            {
                bool flag = (bool)raw;
                result = flag;
            }
            else
            {
                throw ServiceException.CreateForField(key);
            }
            return (bool)result;
        }

        /// <summary>Membre booléen optionnel avec valeur par défaut.</summary>
        public static bool GetBoolOrDefault(DataBag bag, string key, bool defaultValue)
        {
            object raw = bag.Get(key, null);
            // Only absence or null gives the default; any present non-boolean throws.
            if (raw == null)
            {
                return defaultValue;
            }
            object result;
            if (raw is bool)
            {
                bool flag = (bool)raw;
                result = flag;
            }
            else
            {
                throw ServiceException.CreateForField(key);
            }
            return (bool)result;
        }

        /// <summary>Membre entier optionnel (accepte un double de valeur entière).</summary>
        public static int? GetOptionalInt(DataBag bag, string key)
        {
            object raw = bag.Get(key, null);
            if (raw == null)
            {
                return null;
            }
            if (raw is int)
            {
                int intValue = (int)raw;
                return intValue;
            }
            if (raw is long)
            {
                long longValue = (long)raw;
                // A long is accepted only within Int32 range; 3000000000L falls through to the
                // final throw.
                if (longValue >= -2147483648L && longValue <= 2147483647L)
                {
                    return (int)longValue;
                }
            }
            if (raw is double)
            {
                double doubleValue = (double)raw;
                // A double must be whole and in range: 42.0 gives 42, while 42.5 or NaN fails the
                // check and throws.
                if (Math.Floor(doubleValue) == doubleValue && doubleValue >= -2147483648.0 && doubleValue <= 2147483647.0)
                {
                    return (int)doubleValue;
                }
            }
            // Any other type, strings such as "42" included, ends here with a field error.
            throw ServiceException.CreateForField(key);
        }

        /// <summary>Membre entier obligatoire.</summary>
        public static int GetRequiredInt(DataBag bag, string key)
        {
            // Absence and an explicit null both count as missing.
            int? value = GetOptionalInt(bag, key);
            if (!value.HasValue)
            {
                throw ServiceException.CreateForField(key);
            }
            return value.GetValueOrDefault();
        }

        /// <summary>Membre objet obligatoire.</summary>
        public static DataBag GetRequiredSection(DataBag bag, string key)
        {
            // Absent, null and non-bag values all throw the same field error.
            DataBag section = bag.Get(key, null) as DataBag;
            if (section == null)
            {
                throw ServiceException.CreateForField(key);
            }
            return section;
        }

        /// <summary>Membre objet optionnel (null si absent ou null).</summary>
        public static DataBag GetOptionalSection(DataBag bag, string key)
        {
            object raw = bag.Get(key, null);
            if (raw == null)
            {
                return null;
            }
            DataBag section = raw as DataBag;
            if (section == null)
            {
                throw ServiceException.CreateForField(key);
            }
            return section;
        }

        /// <summary>Membre tableau obligatoire.</summary>
        public static IReadOnlyList<object> GetRequiredList(DataBag bag, string key)
        {
            IReadOnlyList<object> list = bag.Get(key, null) as IReadOnlyList<object>;
            if (list == null || bag.Get(key, null) is string)
            {
                throw ServiceException.CreateForField(key);
            }
            return list;
        }

        /// <summary>Membre tableau optionnel (null si absent ou null).</summary>
        public static IReadOnlyList<object> GetOptionalList(DataBag bag, string key)
        {
            object raw = bag.Get(key, null);
            if (raw == null)
            {
                return null;
            }
            IReadOnlyList<object> list = raw as IReadOnlyList<object>;
            if (list == null || raw is string)
            {
                throw ServiceException.CreateForField(key);
            }
            return list;
        }

        /// <summary>
        /// Année de début de l'année scolaire selon l'horloge (bascule en août).
        /// En juin et juillet, l'année suivante est retenue ; une année fournie
        /// n'est reprise que si elle concorde avec l'une de ces deux valeurs.
        /// </summary>
        public static int GetSchoolYear(DateTimeOffset now, string schoolYear)
        {
            int year = now.Year;
            // Before August the school year began in the previous calendar year: 2024-03-15 gives
            // a base year of 2023, and from August on the current year is used.
            if (now.Month < 8)
            {
                year = now.Year - 1;
            }
            // The requested year is the first capture group of a resource pattern; a null input is
            // replaced by the resource default before matching.
            Match match = Regex.Match(schoolYear ?? Resources.Messages.a(), Resources.Messages.hK(), RegexOptions.CultureInvariant);
            if (match.Success)
            {
                // With NumberStyles.None, int.Parse throws on signs, spaces or overflow in the
                // captured text.
                int requested = int.Parse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture);
                // Example: on 2024-06-10 the base year is 2023, so a request for 2023 or 2024 is
                // kept, while 2022 returns 2023.
                if (requested == year || (requested == year + 1 && (now.Month == 6 || now.Month == 7)))
                {
                    return requested;
                }
                return year;
            }
            // Without a matching request, June and July already point to the next year: 2024-07-01
            // gives 2024, 2024-05-31 gives 2023.
            if (now.Month == 6 || now.Month == 7)
            {
                return year + 1;
            }
            return year;
        }

        /// <summary>
        /// Octets tirés du générateur de la session, formatés un à un ;
        /// sert à des identifiants lisibles, pas à des secrets.
        /// </summary>
        public static string GenerateRandomHex(ParticipantSession session, int byteCount)
        {
            // A negative byteCount makes this array allocation throw; a count of 0 gives an empty
            // result.
            byte[] bytes = new byte[byteCount];
            session.GetNotifier().NextBytes(bytes);
            StringBuilder builder = new StringBuilder();
            byte[] source = bytes;
            int index = 0;
            while (index < source.Length)
            {
                byte current = source[index];
                // Each byte is formatted separately with a resource format in invariant culture
                // and appended in order.
                builder.Append(current.ToString(Resources.Messages.hk(), CultureInfo.InvariantCulture));
                index++;
            }
            return builder.ToString();
        }

        /// <summary>Identifiant de plan opaque préfixe-horodatage-hasard.</summary>
        public static string BuildIdentifier(ParticipantSession session)
        {
            // Joins a resource prefix, the clock time in a resource format, a resource separator
            // and three random bytes; two identifiers built within the same time unit differ only
            // through those bytes.
            return Resources.Messages.hL() + session.GetClock().CurrentTime().ToString(Resources.Messages.hl(), CultureInfo.InvariantCulture) + Resources.Messages.hM() + GenerateRandomHex(session, 3);
        }

        /// <summary>
        /// Nom extrait d'un chemin LDAP par expression régulière ; chaîne vide
        /// si le chemin est vide, le chemin inchangé s'il ne correspond pas.
        /// </summary>
        public static string NormalizeName(string dn)
        {
            if (string.IsNullOrEmpty(dn))
            {
                return Resources.Messages.a();
            }
            // The name is the first capture group of a resource pattern, then rewritten by a
            // replacement pattern; a DN that does not match is returned as given.
            Match match = Regex.Match(dn, Resources.Messages.hm(), RegexOptions.CultureInvariant);
            if (!match.Success)
            {
                return dn;
            }
            return Regex.Replace(match.Groups[1].Value, Resources.Messages.aH(), Resources.Messages.M());
        }

        /// <summary>
        /// Correspondance d'un DN complet ou d'un nom seul avec le nom choisi :
        /// égalité ou suffixe après séparateur, insensible à la casse.
        /// </summary>
        public static bool MatchesNameOrSuffix(string value, string name)
        {
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(name))
            {
                return false;
            }
            if (string.Equals(value, name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // The name must follow the resource separator, so a value that only ends with the same
            // letters without that separator does not match.
            return value.EndsWith(Resources.Messages.n() + name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Refus (409) lorsqu'un jeton est en cours et que l'appel l'exige
        /// ou que le jeton est encore actif.
        /// </summary>
        public static void CheckNoPendingChanges(ParticipantSession session, bool force = false)
        {
            // With no token nothing is pending, even when force is true.
            if (session.Token == null)
            {
                return;
            }
            // force makes any existing token block, active or not; otherwise only an active token
            // blocks.
            if (force || session.IsTokenActive())
            {
                throw CreateException(Resources.Messages.hN(), Labels.Title(), 409, null);
            }
        }

        /// <summary>Modèle de nommage obligatoire de la session.</summary>
        public static RootSettings RequireCurrentPlan(ParticipantSession session)
        {
            // Throws a domain error with status 200 instead of returning null, so callers can use
            // the result directly.
            return session.Certificate ?? throw CreateException(Resources.Messages.hn(), Labels.Subtitle(), 200, null);
        }

        /// <summary>Instantané obligatoire de la session.</summary>
        public static Document RequireCurrentPeriod(ParticipantSession session)
        {
            // This error code is the one RefreshEntries lets propagate, and SyncService.Manager
            // uses it too.
            return session.Context ?? throw CreateException(Resources.Messages.gA(), Localizer.Translate(Resources.Messages.hO()), 200, null);
        }

        /// <summary>Annuaire obligatoire de la session.</summary>
        public static ISessionAdapter RequireSession(ParticipantSession session)
        {
            // Uses the same code and message as RequireCurrentPeriod, so the error alone does not
            // tell which part was missing.
            return session.Directory ?? throw CreateException(Resources.Messages.gA(), Localizer.Translate(Resources.Messages.hO()), 200, null);
        }

        /// <summary>Refus (409) en lecture seule.</summary>
        public static void CheckNotRunning(ParticipantSession session)
        {
            // GetBlockingReason reports the same prompt label for the same condition without
            // throwing.
            if (session.IsOpen())
            {
                throw CreateException(Resources.Messages.ho(), Labels.Prompt(), 409, null);
            }
        }

        /// <summary>
        /// État calculé avec les réglages de la session, ou ceux par défaut ;
        /// un état non confirmé compte comme prêt quand la session est
        /// connectée et porte une clé.
        /// </summary>
        public static ProvisionStatus ComputeStatus(ParticipantSession session)
        {
            // Without session settings, defaults are rebuilt from BuildDefaultSettings on every
            // call.
            RootSettings settings = session.Certificate ?? RootSettings.FromBag(BuildDefaultSettings());
            // RequireSession throws before any binding when no directory adapter is attached.
            ProvisionStatus state = RequireSession(session).Bind(settings, session.Keystore);
            // ForeignWithKey becomes Ok only when the session is connected and has a keystore;
            // otherwise it is returned unchanged for RequireReadyStatus to reject.
            if (state == ProvisionStatus.ForeignWithKey && session.IsConnected() && session.Keystore != null)
            {
                return ProvisionStatus.Ok;
            }
            return state;
        }

        /// <summary>
        /// État prêt à écrire : absence de clé, état non défini ou invalide
        /// et état non confirmé sont refusés.
        /// </summary>
        public static ProvisionStatus RequireReadyStatus(ParticipantSession session)
        {
            // The keystore check runs first, so a missing key fails with the same error as Absent
            // or KeyMismatch without touching the directory.
            if (session.Keystore == null)
            {
                throw CreateException(Resources.Messages.hP(), Labels.Heading(), 200, null);
            }
            ProvisionStatus state = ComputeStatus(session);
            if (state == ProvisionStatus.Absent || state == ProvisionStatus.KeyMismatch)
            {
                throw CreateException(Resources.Messages.hP(), Labels.Heading(), 200, null);
            }
            // The keystore is known to be present here, so ForeignWithKey can only mean the
            // session is not connected; it gets its own code.
            if (state == ProvisionStatus.ForeignWithKey)
            {
                throw CreateException(Resources.Messages.hp(), Labels.Caption(), 200, null);
            }
            return state;
        }

        /// <summary>Écrit les réglages en JSON puis les adopte dans la session.</summary>
        public static void SetPlan(ParticipantSession session, RootSettings settings)
        {
            // The file is written before the session field is set, so a failed write leaves the
            // session settings unchanged.
            session.GetStore().WriteAllText(session.GetProfile().LogFile, Json.Serialize(settings, false), false);
            session.Certificate = settings;
        }

        /// <summary>Enregistre la clé, la transmet puis l'adopte dans la session.</summary>
        public static void ApplyRecord(ParticipantSession session, SigningKey key)
        {
            // The key is stored under CacheDirectory, merged into the transport for the
            // environment, and only then becomes the session signer; an exception in an earlier
            // step leaves the old signer in place.
            key.WriteTo(session.GetStore(), session.GetProfile().CacheDirectory, session.GetClock());
            session.GetTransport().Merge(session.GetProfile().CacheDirectory, session.GetEnvironmentName());
            session.ReplaceSigner(key);
        }

        /// <summary>
        /// Déplace le fichier existant vers un nom de sauvegarde unique et
        /// renvoie ce nom ; null si le fichier n'existe pas.
        /// </summary>
        public static string CreateBackupPath(ParticipantSession session)
        {
            // The file moved is the profile's CacheDirectory path, the same path ApplyRecord
            // writes the key to, so the previous file is kept under the backup name.
            string path = session.GetProfile().CacheDirectory;
            if (!session.GetStore().FileExists(path))
            {
                return null;
            }
            string directory = Path.GetDirectoryName(path) ?? Resources.Messages.a();
            string baseName = Resources.Messages.hQ() + session.GetClock().CurrentDate().ToString();
            string backupPath = Path.Combine(directory, baseName + Resources.Messages.hq());
            // If a backup already exists for the date, the current time in a resource format is
            // added to the name.
            if (session.GetStore().FileExists(backupPath))
            {
                backupPath = Path.Combine(directory, baseName + Resources.Messages.hM() + session.GetClock().CurrentTime().ToString(Resources.Messages.hR(), CultureInfo.InvariantCulture) + Resources.Messages.hq());
            }
            session.GetStore().MoveFile(path, backupPath);
            return backupPath;
        }

        /// <summary>
        /// Fichier de session référencé et non expiré ; un fichier expiré est
        /// retiré de la session.
        /// </summary>
        public static Submission RequireFile(ParticipantSession session, string fichierId, bool requireContent = false)
        {
            Submission submission;
            // Missing id, unknown id, expiry and missing recipient all raise the same code and
            // hint.
            if (string.IsNullOrEmpty(fichierId) || !session.GetSubmissions().TryGetValue(fichierId, out submission))
            {
                throw CreateException(Resources.Messages.hr(), Labels.Hint(), 200, null);
            }
            // A submission stays valid up to and including its timestamp and is removed on the
            // first lookup after it.
            if (session.GetClock().CurrentTime() > submission.GetTimestamp())
            {
                session.GetSubmissions().Remove(fichierId);
                throw CreateException(Resources.Messages.hr(), Labels.Hint(), 200, null);
            }
            // The recipient check comes after the expiry check, so an expired file is removed even
            // when content was required.
            if (requireContent && submission.GetRecipient() == null)
            {
                throw CreateException(Resources.Messages.hr(), Labels.Hint(), 200, null);
            }
            return submission;
        }

        /// <summary>Plan de session référencé.</summary>
        public static FileRecord RequirePlan(ParticipantSession session, string planId, string message = null)
        {
            FileRecord record;
            if (string.IsNullOrEmpty(planId) || !session.GetFileRecords().TryGetValue(planId, out record))
            {
                // A caller message replaces the default warning label, but the error code stays
                // the same.
                throw CreateException(Resources.Messages.hS(), message ?? Labels.Warning(), 200, null);
            }
            return record;
        }

        /// <summary>
        /// Nombre de comptes d'un instantané à l'état et à la portée par défaut
        /// dont le type est connu.
        /// </summary>
        public static int CountActive(Dossier dossier)
        {
            int count = 0;
            foreach (DirectoryAccount account in dossier.Headers())
            {
                // default is the zero value of each enum: only accounts with zero status and scope
                // and a Root or Named type are counted.
                if (account.GetStatus() == default && account.GetScope() == default
                    && (account.GetAccountType() == AccountIdKind.Root || account.GetAccountType() == AccountIdKind.Named))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Identifiants (au moins deux caractères) référencés par les fichiers
        /// et les plans de la session.
        /// </summary>
        public static string[] CollectIdentifiers(ParticipantSession session)
        {
            // Case-insensitive set: "Abc" and "ABC" give one identifier, the first one added.
            HashSet<string> identifiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            void Add(string value)
            {
                // The length test also drops empty strings.
                if (value != null && value.Length >= 2)
                {
                    identifiers.Add(value);
                }
            }

            foreach (Submission submission in session.GetSubmissions().Values)
            {
                if (submission.GetSchedule() != null)
                {
                    foreach (Document2 document in submission.GetSchedule().Items())
                    {
                        Add(document.GetFooter());
                        Add(document.GetDescription());
                        Add(document.GetCreator());
                        Add(document.GetOwner());
                    }
                }
            }
            foreach (FileRecord record in session.GetFileRecords().Values)
            {
                foreach (App.Accounts.Dossier entry in record.GetPublisher().Links())
                {
                    if (entry.Holder() != null)
                    {
                        Add(entry.Holder().SecondValue);
                        Add(entry.Holder().ThirdValue);
                    }
                    if (entry.Beneficiary() != null)
                    {
                        Add(entry.Beneficiary().Name());
                        Add(entry.Beneficiary().Category());
                    }
                    // Opened and closed bags are scanned with the same six keys; a missing bag is
                    // skipped.
                    DataBag[] bags = new DataBag[2] { entry.OpenedOn(), entry.ClosedOn() };
                    foreach (DataBag bag in bags)
                    {
                        if (bag == null)
                        {
                            continue;
                        }
                        foreach (string key in new[]
                        {
                            Resources.Messages.dX(),
                            Resources.Messages.dx(),
                            Resources.Messages.hs(),
                            Resources.Messages.dW(),
                            Resources.Messages.hT(),
                            Resources.Messages.ht()
                        })
                        {
                            Add(bag.GetString(key));
                        }
                    }
                }
            }
            // The order follows HashSet enumeration, which is not guaranteed to be insertion
            // order.
            string[] result = new string[identifiers.Count];
            identifiers.CopyTo(result);
            return result;
        }

        /// <summary>Réglages par défaut, avec leurs libellés traduits.</summary>
        public static DataBag BuildDefaultSettings()
        {
            // A resource JSON is parsed on every call, so each caller gets a new bag it can
            // change.
            DataBag settings = Json.ParseObject(Resources.Messages.hU());
            DataBag firstSection = settings.GetBag(Resources.Messages.eW());
            DataBag secondSection = settings.GetBag(Resources.Messages.ey());
            // Label members of both sections are overwritten with localized texts, so the defaults
            // follow the current localizer.
            firstSection[Resources.Messages.hu()] = Localizer.Translate(Resources.Messages.gL());
            firstSection[Resources.Messages.hV()] = Localizer.Translate(Resources.Messages.gK());
            firstSection[Resources.Messages.hv()] = Localizer.Translate(Resources.Messages.hW());
            secondSection[Resources.Messages.hw()] = Localizer.Translate(Resources.Messages.hX());
            secondSection[Resources.Messages.hx()] = Localizer.Translate(Resources.Messages.hY());
            return settings;
        }

        /// <summary>
        /// Liste lue depuis le fichier configuré : vide si le fichier manque,
        /// erreur 500 s'il est illisible.
        /// </summary>
        public static ReferenceList LoadState(ParticipantSession session)
        {
            // The path comes from the profile's TempDirectory; a null, empty or missing path gives
            // the shared empty list instead of an error.
            string path = session.GetProfile().TempDirectory;
            if (string.IsNullOrEmpty(path) || !session.GetStore().FileExists(path))
            {
                return ReferenceList.Empty;
            }
            try
            {
                return ReferenceList.Load(Json.ParseObject(session.GetStore().ReadAllText(path)));
            }
            catch (Exception ex) when (ex is ServiceException || ex is FormatException)
            {
                session.GetPolicy().WriteEntry(Resources.Messages.hy(), ex);
                throw CreateException(Resources.Messages.hZ(), Localizer.Format(Resources.Messages.hz(), new object[] { path }), 500, null);
            }
        }

        /// <summary>Relevé daté de la session courante.</summary>
        public static DocumentRecord BuildReport(ParticipantSession session, int index, bool complete, App.Accounts.Ticket ticket, string note, string schoolYear)
        {
            // The clock is read once, so the report date and the school year come from the same
            // instant.
            DateTimeOffset now = session.GetClock().CurrentTime();
            Document period = RequireCurrentPeriod(session);
            // RequireCurrentPeriod throws before any identifier is built, and LoadState may throw
            // a 500 while the record is assembled.
            return new DocumentRecord(BuildIdentifier(session), index, session.GetHost(), period.Contact().Name, period.Reference(), period.Title, CalendarDate.FromDateTimeOffset(now), GetSchoolYear(now, schoolYear), session.IsConnected(), complete, LoadState(session), ticket, note, null, null);
        }

        /// <summary>
        /// Empreinte des valeurs du fichier, mémorisée au premier appel :
        /// valeurs des règles requises, sinon toutes les valeurs ; null sans valeurs.
        /// </summary>
        public static string BuildDisplayName(Submission submission)
        {
            // A cached label is returned as is; later changes to the origin do not recompute it.
            if (submission.GetLabel() != null)
            {
                return submission.GetLabel();
            }
            if (submission.GetOrigin() == null)
            {
                return null;
            }
            List<string> values = new List<string>();
            foreach (RuleSummary rule in submission.Association.GetItems())
            {
                // Only required rules whose names are present in the origin add values, in rule
                // order; a present key with a null value adds the resource default.
                if (rule.IsRequired && submission.GetOrigin().Contains(rule.Name))
                {
                    values.Add(submission.GetOrigin().GetString(rule.Name) ?? Resources.Messages.a());
                }
            }
            if (values.Count == 0)
            {
                // The fallback takes every origin value in enumeration order, with non-strings
                // replaced by the resource default.
                foreach (KeyValuePair<string, object> pair in submission.GetOrigin())
                {
                    values.Add(pair.Value as string ?? Resources.Messages.a());
                }
            }
            // Values are joined with a resource separator, UTF-8 encoded and hashed; an origin
            // with no members still gives a hash, so null comes only from a null origin.
            submission.SetLabel(Hashes.HashBytes(Encoding.UTF8.GetBytes(string.Join(Resources.Messages.IA(), values.ToArray()))));
            return submission.GetLabel();
        }

        /// <summary>Synthèse du fichier, construite et mémorisée au premier appel.</summary>
        public static App.Accounts.Ticket BuildSummary(Submission submission)
        {
            if (submission.GetPayload() != null)
            {
                return submission.GetPayload();
            }
            App.Accounts.Document document = submission.GetRecipient();
            App.Accounts.AccountGroup group = submission.GetSchedule();
            // Without a recipient the codec label and footer fields are null, and without a
            // schedule both counts are 0; the result is cached on the submission.
            submission.SetPayload(new App.Accounts.Ticket(submission.GetIdentifier(), document == null ? null : EnumLabels.GetLabel(document.Codec()), document?.EncodingName, document?.Footer().Secondary(), document?.Footer().Tertiary(), document?.Footer().Quaternary(), group?.Items().Count ?? 0, group?.Policy().Value1 ?? 0, null));
            return submission.GetPayload();
        }

        /// <summary>Réglages de la session complétés par l'instantané et les entrées disponibles.</summary>
        public static UserAccount BuildOptions(ParticipantSession session)
        {
            UserAccount environment = session.GetEnvironment();
            // Copies the environment's fields but takes the draft flag from the snapshot and the
            // entries from the current criteria; RequireCurrentPeriod throws without a snapshot.
            return new UserAccount(environment.Access(), environment.Group(), environment.Enabled(), environment.Level(), environment.Locked(), environment.Hidden(), environment.OptionalFlag(), new bool?(RequireCurrentPeriod(session).IsDraft()), session.GetCriteria().Entries, true, environment.Secret);
        }

        /// <summary>
        /// Recharge les entrées disponibles ; un échec autre que l'absence
        /// d'instantané est journalisé et vide la liste.
        /// </summary>
        public static void RefreshEntries(ParticipantSession session)
        {
            try
            {
                // Both snapshot and plan are required; a missing snapshot propagates, while any
                // other domain error, including a missing plan, clears the entries and is logged.
                session.GetCriteria().Entries = session.GetProviders().Resolver().GetSections(RequireCurrentPeriod(session), RequireCurrentPlan(session));
            }
            catch (ServiceException ex)
            {
                if (!string.Equals(ex.ErrorCode(), Resources.Messages.gA(), StringComparison.Ordinal))
                {
                    session.GetCriteria().Entries = null;
                    session.GetPolicy().WriteEntry(Resources.Messages.Ia() + ex.ErrorCode() + Resources.Messages.Eb(), ex);
                    return;
                }
                // Errors with the code RequireCurrentPeriod uses are rethrown with their original
                // stack; exceptions other than ServiceException are not caught.
                throw;
            }
        }

        /// <summary>
        /// Ajoute au plan les messages de validation et les avertissements
        /// qui en découlent, sauf pour un plan refusé.
        /// </summary>
        public static App.Accounts.Submission WithWarnings(App.Accounts.Submission plan, IReadOnlyList<ValidationMessage> messages)
        {
            // Codes are collected once, so each WarningCodes entry is a set lookup.
            HashSet<string> codes = new HashSet<string>(StringComparer.Ordinal);
            foreach (ValidationMessage message in messages)
            {
                codes.Add(message.Code);
            }
            int blockedCount = 0;
            int rejectedCount = 0;
            foreach (App.Accounts.Dossier entry in plan.Links())
            {
                // Only priority entries count: Disable adds to the blocked count, Expire to the
                // rejected count.
                if (entry.IsPriority())
                {
                    if (entry.Owner() == JobType.Disable)
                    {
                        blockedCount++;
                    }
                    else if (entry.Owner() == JobType.Expire)
                    {
                        rejectedCount++;
                    }
                }
            }
            // A Linked plan gets only the messages, with both warning texts null even when counts
            // are above zero.
            if (plan.Status() == ItemType.Linked)
            {
                return plan.WithAttachments(messages, null, null);
            }
            List<string> list = new List<string>();
            bool isEleve = false;
            foreach (string code in WarningCodes)
            {
                if (codes.Contains(code))
                {
                    isEleve = true;
                }
            }
            // Example: two priority Disable entries plus a message with one of the WarningCodes
            // add a blocked warning formatted with "2"; without such a code the count is not
            // reported.
            if (blockedCount > 0 && isEleve)
            {
                list.Add(Localizer.Format(Resources.Messages.IB(), new object[] { blockedCount.ToString(CultureInfo.InvariantCulture) }));
            }
            foreach (ValidationMessage message in messages)
            {
                // Each message with one of these two codes adds a line with the count from its
                // details, or 0 when the details or the member are missing.
                if (string.Equals(message.Code, Resources.Messages.es(), StringComparison.Ordinal))
                {
                    int count = message.Details?.GetInt(Resources.Messages.IC(), 0) ?? 0;
                    list.Add(Localizer.Format(Resources.Messages.Ib(), new object[] { count.ToString(CultureInfo.InvariantCulture) }));
                }
                else if (string.Equals(message.Code, Resources.Messages.eT(), StringComparison.Ordinal))
                {
                    int count = message.Details?.GetInt(Resources.Messages.ID(), 0) ?? 0;
                    list.Add(Localizer.Format(Resources.Messages.Ic(), new object[] { count.ToString(CultureInfo.InvariantCulture) }));
                }
            }
            // Lines are joined with a localized separator; with no lines the text is null rather
            // than empty.
            string reserveComptes = list.Count > 0 ? string.Join(Localizer.Translate(Resources.Messages.Id()), list.ToArray()) : null;
            string invalidGroupName = rejectedCount > 0 ? Localizer.Format(Resources.Messages.IE(), new object[] { rejectedCount.ToString(CultureInfo.InvariantCulture) }) : null;
            return plan.WithAttachments(messages, reserveComptes, invalidGroupName);
        }

        /// <summary>
        /// Messages de validation du plan d'après l'instantané reçu, complétés
        /// par les contrôles de mots de passe, puis fusionnés au plan.
        /// </summary>
        public static App.Accounts.Submission PrepareSync(ParticipantSession session, App.Accounts.Submission plan, Dossier instantane)
        {
            RootSettings settings = RequireCurrentPlan(session);
            // RequireCurrentPlan has already run; BuildOptions throws here when the session has no
            // snapshot.
            IReadOnlyList<ValidationMessage> messages = session.GetProviders().Mapper().ListEntries(plan, instantane, plan.Parent(), settings, BuildOptions(session));
            IReadOnlyList<ValidationMessage> passwordMessages = PasswordChecks.BuildValidationMessages(plan, settings.Names, GetSnapshot(session));
            // Password messages come after the mapper's; the mapper's list is copied, not changed.
            if (passwordMessages.Count > 0)
            {
                List<ValidationMessage> combined = new List<ValidationMessage>(messages);
                combined.AddRange(passwordMessages);
                messages = combined;
            }
            return WithWarnings(plan, messages);
        }

        /// <summary>Politique de mots de passe tirée de l'instantané ; null sans instantané.</summary>
        public static PasswordPolicy GetSnapshot(ParticipantSession session)
        {
            // Reads Context directly, so unlike RequireCurrentPeriod it returns null instead of
            // throwing.
            if (session.Context != null)
            {
                return PasswordPolicy.FromRequest(session.Context);
            }
            return null;
        }

        /// <summary>
        /// Applique les recommandations de mots de passe au plan quand le mode
        /// configuré le demande ; le plan est renvoyé inchangé sinon.
        /// </summary>
        public static App.Accounts.Submission ApplyRules(ParticipantSession session, App.Accounts.Submission plan, IReadOnlyList<Document2> documents)
        {
            RootSettings settings = RequireCurrentPlan(session);
            // Any naming level other than Template returns the plan before the transport is
            // consulted.
            if (settings.Names.Level != NamingLevel.Template)
            {
                return plan;
            }
            IPasswordProtector engine = session.GetTransport().Mode;
            // A default host is accepted only with the protector whose name equals the resource
            // value; otherwise a 500 is raised before any recommendation is applied.
            if (session.GetHost() == default && !string.Equals(engine.Name, Resources.Messages.Ie(), StringComparison.Ordinal))
            {
                throw CreateException(Resources.Messages.IF(), Localizer.Translate(Resources.Messages.If()), 500, null);
            }
            return PasswordChecks.ApplyRecommendations(plan, documents, settings.Names, GetSnapshot(session), engine);
        }

        /// <summary>
        /// Raison qui empêche l'écriture du plan, ou null : lecture seule,
        /// premier message d'erreur, ou plan sans référence.
        /// </summary>
        public static string GetBlockingReason(ParticipantSession session, App.Accounts.Submission plan)
        {
            // Checks run in order: read-only session, then the first error-severity attachment,
            // then a plan without references.
            if (session.IsOpen())
            {
                return Labels.Prompt();
            }
            foreach (ValidationMessage message in plan.Attachments())
            {
                if (message.Severity == MessageSeverity.Error)
                {
                    return message.Text;
                }
            }
            // With no references, an attachment with the specific code gives the text, otherwise
            // the generic help label.
            if (plan.References().Count == 0)
            {
                foreach (ValidationMessage message in plan.Attachments())
                {
                    if (string.Equals(message.Code, Resources.Messages.IG(), StringComparison.Ordinal))
                    {
                        return message.Text;
                    }
                }
                return Labels.HelpText();
            }
            return null;
        }

        /// <summary>
        /// État du plan en JSON : champs du plan, entrées, intervalle,
        /// écarts et raison de blocage éventuelle.
        /// </summary>
        public static string RenderReport(ParticipantSession session, App.Accounts.Submission plan, long start, long end, IReadOnlyList<AdjustmentEntry> differences)
        {
            StringBuilder output = new StringBuilder();
            JsonWriter writer = new JsonWriter(output, false);
            // Members are written in a fixed order: plan fields, links, time range, differences
            // (an empty array when null), the ready flag and the blocking reason.
            writer.BeginObject();
            plan.SerializeFields(writer);
            writer.WriteName(Resources.Messages.Ex()).Write<App.Accounts.Dossier>(plan.Links());
            writer.WriteName(Resources.Messages.Ig()).Write(new TimeRange(start, end));
            writer.WriteName(Resources.Messages.EX()).Write<AdjustmentEntry>(differences ?? new AdjustmentEntry[0]);
            string blockingReason = GetBlockingReason(session, plan);
            // The flag is true exactly when the reason is null, so the two members always agree;
            // the reason member is written even when null.
            writer.WriteName(Resources.Messages.IH()).Write(blockingReason == null);
            writer.WriteName(Resources.Messages.Ih()).WriteString(blockingReason);
            writer.EndContainer();
            return output.ToString();
        }

        /// <summary>Enregistre ou remplace un plan dans la session.</summary>
        public static void RegisterPlan(ParticipantSession session, FileRecord record)
        {
            // Keyed by the publisher's reference, so a record with the same reference replaces the
            // earlier one; RequirePlan reads from this same dictionary.
            session.GetFileRecords()[record.GetPublisher().Reference()] = record;
        }

        /// <summary>
        /// Holds a single string that cannot be changed after construction; the constructor accepts
        /// null.
        /// </summary>
        public sealed class LookupKey
        {
            private readonly string key;

            public string Key
            {
                get
                {
                    return key;
                }
            }

            public LookupKey(string key)
            {
                this.key = key;
            }
        }
    }
}
