/*
 * Records the outcome of a licence check as an immutable value: kind, holder name, first name, end
 * date, day count, edition and a localized message. Static factories build one value per outcome:
 * expiry countdown, missing or unreadable file, not yet started, expired, field mismatch and
 * invalid content. Empty() marks a value with nothing to report, and IsEmpty then suppresses its
 * status message, its contact notice and its JSON object. Derived members turn a value into a
 * status text and ValidationMessage, into a contact after Apply has filled the help-panel fields,
 * or into JSON through Write. KindLabel and ParseKind map kinds to localized labels and back.
 */
using System.Collections.Generic;
using System.Globalization;
using Access;
using Annotations;
using App.Accounts;
using App.Commands;
using Core;
using Models;
using Resources;
using Messages = Resources.Messages;

namespace AsyncCommands
{
    public sealed class LicenceError : Serializable2
    {
        #region Champs et propriétés publics

        public const string SupportEmail = "support@vendor.example";

        /// <summary>
        /// The boundary is inclusive: 30 days left counts as expiring soon and selects the
        /// countdown messages in ForExpiry, while 31 selects the later-expiry message.
        /// </summary>
        public const int ExpiryWarningDays = 30;


        #region Propriétés automatiques

        public LicenceErrorKind Kind { get; }

        public string Source { get; }

        public string Detail { get; }

        public CalendarDate? Expiry { get; }

        /// <summary>
        /// Days from the check date to the end date; the missing, unreadable, mismatch and invalid
        /// factories leave it null.
        /// </summary>
        public int? DaysLeft { get; }


        public string Owner { get; }

        public string ErrorMessage { get; }

        /// <summary>
        /// Only Empty() sets this, through the private constructor; the public constructor always
        /// passes false.
        /// </summary>
        public bool IsEmpty { get; }
        #endregion

        public static string ContactNotice
        {
            get => Localizer.Format(Messages.ContactNoticeFormat, new object[] { Messages.SupportAddress });
        }

        /// <summary>
        /// Appended to every factory-built message, unlike the public ContactNotice.
        /// </summary>
        private static string SupportNotice
        {
            get => Localizer.Format(Messages.SupportNoticeFormat, new object[] { Messages.SupportAddress });
        }
        #endregion

        public LicenceError(LicenceErrorKind type, string id, string nom, CalendarDate? date, int? anciennete, string programme, string message)
            : this(type, id, nom, date, anciennete, programme, message, false)
        {
        }

        private LicenceError(LicenceErrorKind type, string id, string nom, CalendarDate? date, int? anciennete, string programme, string message, bool erreurDeChargement)
        {
            Kind = type;
            Source = id;
            Detail = nom;
            Expiry = date;
            DaysLeft = anciennete;
            Owner = programme;
            ErrorMessage = message;
            IsEmpty = erreurDeChargement;
        }

        #region Panneau d'aide

        public bool Flagged { get; private set; }

        public string Recipient { get; private set; }

        public string Subject { get; private set; }

        #endregion

        /// <summary>
        /// Mutates this instance and returns it for chaining; ToNotice reads Recipient, so Apply
        /// must run first or the placeholder text is used.
        /// </summary>
        public LicenceError Apply(LicenseData licence)
        {
            Flagged = licence.IsMainSite();
            Recipient = licence.SiteCode;
            Subject = licence.ContactEmail;
            return this;
        }

        public App.Accounts.Contact ToNotice()
        {
            // The null-forgiving Owner is justified by the IsNullOrEmpty test; a missing Recipient
            // or Source is replaced by the placeholder text.
            return !IsEmpty && Kind == LicenceErrorKind.Valid && !string.IsNullOrEmpty(Owner) // si aucun problème détecté à la vérification
                         ? new App.Accounts.Contact(Recipient ?? Messages.EmptyText(), Source ?? Messages.EmptyText(), Owner!)
                         : null;
        }

        /// <summary>
        /// Its kind is Valid, but with IsEmpty set HasProblem is false and KindMessage is null, so
        /// ToDiagnostic returns null.
        /// </summary>
        public static LicenceError Empty() => new LicenceError(LicenceErrorKind.Valid, null, null, null, null, null, Messages.EmptyText(), true);

        #region Message de statut

        public bool HasProblem => !IsEmpty && Kind != LicenceErrorKind.Valid;

        /// <summary>
        /// For example, Valid with 5 days gives true, Valid with a null count gives false, and
        /// Expired with any count gives false because only Valid is considered.
        /// </summary>
        public bool IsExpiringSoon
        {
            get
            {
                if (!IsEmpty && Kind == LicenceErrorKind.Valid)
                {
                    if (DaysLeft is int anciennete)
                    {
                        return anciennete <= ExpiryWarningDays;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// A valid licence far from expiry gives null, so no diagnostic is produced; any kind value
        /// outside the listed ones falls back to the invalid message.
        /// </summary>
        public string KindMessage => IsEmpty
           ? null
           : Kind switch
           {
               LicenceErrorKind.Valid => IsExpiringSoon ? Messages.ExpiringSoonMessage : null,
               LicenceErrorKind.Missing => Messages.MissingMessage,
               LicenceErrorKind.Unreadable => Messages.UnreadableMessage,
               LicenceErrorKind.NotYetValid => Messages.NotYetValidMessage,
               LicenceErrorKind.Expired => Messages.ExpiredMessage,
               LicenceErrorKind.Mismatch => Messages.MismatchMessage,
               _ => Messages.InvalidMessage
           };

        public ValidationMessage ToDiagnostic()
        {
            // Non-valid kinds become warnings, while the only valid case that reaches here,
            // expiring soon, becomes info; ErrorMessage is attached as the detail text.
            return KindMessage is string message ? new ValidationMessage(message, HasProblem ? MessageSeverity.Warning : MessageSeverity.Info, ErrorMessage, null) : null;
        }

        public static string KindLabel(LicenceErrorKind type)
           => type switch
           {
               LicenceErrorKind.Valid => Messages.KindValid,
               LicenceErrorKind.Missing => Messages.KindMissing,
               LicenceErrorKind.Unreadable => Messages.KindUnreadable,
               LicenceErrorKind.NotYetValid => Messages.KindNotYetValid,
               LicenceErrorKind.Expired => Messages.KindExpired,
               LicenceErrorKind.Mismatch => Messages.KindMismatch,
               _ => Messages.KindInvalid,
           };

        /// <summary>
        /// Inverse of KindLabel by exact string equality, checked in order; text matching no label
        /// yields null rather than a default kind.
        /// </summary>
        public static LicenceErrorKind? ParseKind(string texte)
           => texte switch
           {
               var valeur when valeur == Messages.KindValid => LicenceErrorKind.Valid,
               var valeur when valeur == Messages.KindMissing => LicenceErrorKind.Missing,
               var valeur when valeur == Messages.KindUnreadable => LicenceErrorKind.Unreadable,
               var valeur when valeur == Messages.KindNotYetValid => LicenceErrorKind.NotYetValid,
               var valeur when valeur == Messages.KindExpired => LicenceErrorKind.Expired,
               var valeur when valeur == Messages.KindMismatch => LicenceErrorKind.Mismatch,
               var valeur when valeur == Messages.KindInvalid => LicenceErrorKind.Invalid,
               _ => null
           };

        #endregion

        #region Détails pour archivage

        /// <summary>
        /// An empty value is written as a JSON null instead of an object, so readers must accept
        /// both; otherwise five keys are written in a fixed order.
        /// </summary>
        public void Write(JsonWriter writer, bool omitSensitive)
        {
            if (IsEmpty)
            {
                writer.WriteNull();
                return;
            }
            writer.BeginObject();

            writer.WriteName(Messages.KeyKind).WriteString(KindLabel(Kind));

            writer.WriteName(Messages.KeySource).WriteString(Source);

            writer.WriteName(Messages.KeyDetail).WriteString(Detail);

            writer.WriteName(Messages.KeyExpiry).Write(Expiry);

            writer.WriteName(Messages.KeyDaysLeft).Write(DaysLeft);

            writer.EndContainer();
        }

        /// <summary>
        /// Example: 1 yields the invariant digits, then the separator, then the singular word; the
        /// Localizer decides singular or plural, not a test for equality with 1.
        /// </summary>
        private static string FormatDays(int errorNumber)
            => $"{errorNumber.ToString(CultureInfo.InvariantCulture)}{Messages.DaySeparator}{(Localizer.IsSingular((long)errorNumber) ? Localizer.Translate(Messages.DaySingular) : Localizer.Translate(Messages.DayPlural))}";
        #endregion

        #region Fabrique

        #region Auxiliaires de messages complémentaires

        /// <summary>
        /// Edition and holder name are passed in that order to the description format.
        /// </summary>
        private static string DescribeLicence(LicenseData v) => Localizer.Format(Messages.LicenceDescriptionFormat, new object[] { v.GetEdition(), v.GetHolderName() });

        /// <summary>
        /// An empty first name becomes null, so Detail stays null and ForExpiry picks the format
        /// variants without a first name.
        /// </summary>
        private static string FirstNameOrNull(LicenseData v) => v.GetHolderFirstName().Length != 0 ? v.GetHolderFirstName() : null;

        #endregion

        /// <summary>
        /// One of six formats is chosen: above 30 days the later-expiry text, otherwise singular or
        /// plural by the Localizer, each with or without a first name. For example, 45 days with a
        /// first name gives ExpiryLaterFormat. The same six arguments are always passed, so the
        /// formats depend on their positions.
        /// </summary>
        public static LicenceError ForExpiry(LicenseData v, int anciennete)
        {
            bool siID = FirstNameOrNull(v) is null;
            return new LicenceError(
                LicenceErrorKind.Valid,
                v.GetHolderName(), FirstNameOrNull(v), v.GetEndDate(), anciennete, v.GetEdition(),
                Localizer.Format(anciennete > ExpiryWarningDays
                   ? siID ? Messages.ExpiryLaterNoFirstNameFormat : Messages.ExpiryLaterFormat
                   : Localizer.IsSingular((long)anciennete) ? siID ? Messages.ExpirySingularNoFirstNameFormat : Messages.ExpirySingularFormat
                   : siID ? Messages.ExpiryPluralNoFirstNameFormat : Messages.ExpiryPluralFormat,
                   new object[] { v.GetEdition(), v.GetHolderName(), v.GetHolderFirstName(), DisplayFormat.FormatDateValue(v.GetEndDate()), FormatDays(anciennete), Messages.SupportAddress }
               ));
        }

        public static LicenceError ForMissingFile(IReadOnlyList<string> cheminsCherches = null)
        {
            // A null or empty list gives the placeholder text; otherwise the paths are joined with
            // the localized separator inside the searched-paths format.
            var cheminsFormat = cheminsCherches == null || cheminsCherches.Count == 0 ? Messages.EmptyText() : Localizer.Format(Messages.SearchedPathsFormat, new object[] { string.Join(Messages.ListSeparator(), cheminsCherches) });
            return new LicenceError(LicenceErrorKind.Missing, null, null, null, null, null,
                Localizer.Format(Messages.MissingFileFormat, new object[] { cheminsFormat, SupportNotice }));
        }

        public static LicenceError ForFile(string chemin, string probleme)
        {
            // A null path is shown as the unknown-path text instead of an empty path.
            var cheminFormat = chemin == null ? Localizer.Translate(Messages.UnknownPath) : Localizer.Format(Messages.PathFormat, new object[] { chemin });
            return new LicenceError(LicenceErrorKind.Unreadable, null, null, null, null, null,
                Localizer.Format(Messages.UnreadableFileFormat, new object[] { cheminFormat, probleme, SupportNotice }));
        }

        public static LicenceError ForBeforeStart(LicenseData v, CalendarDate date)
        {
            // The stored day count runs to the end date, while the message counts the days until
            // the start date.
            var inFuture = date.DaysUntil(v.GetEndDate());
            var beforeDelay = date.DaysUntil(v.GetStartDate());
            return new LicenceError(
                LicenceErrorKind.NotYetValid,
                v.GetHolderName(), FirstNameOrNull(v), v.GetEndDate(), inFuture, v.GetEdition(),
                Localizer.Format(Messages.NotYetValidFormat, new object[] { DescribeLicence(v), DisplayFormat.FormatDateValue(v.GetStartDate()), FormatDays(beforeDelay), SupportNotice })
                );
        }

        public static LicenceError ForAfterEnd(LicenseData v, CalendarDate date)
        {
            // The count is negated for the message, so a value of -4 is shown as 4 days.
            var leftDays = date.DaysUntil(v.GetEndDate());
            var d = new LicenceError(
                LicenceErrorKind.Expired,
                v.GetHolderName(), FirstNameOrNull(v), v.GetEndDate(), leftDays, v.GetEdition(),
                Localizer.Format(Messages.ExpiredFormat, new object[] { DescribeLicence(v), DisplayFormat.FormatDateValue(v.GetEndDate()), FormatDays(-leftDays), SupportNotice })
           );
            return d;
        }

        /// <summary>
        /// Unlike the other factories, the first name is kept as is, even when empty, and no day
        /// count is stored; champ names the field placed in the message.
        /// </summary>
        public static LicenceError ForMismatch(LicenseData v, string champ)
            => new LicenceError(
                LicenceErrorKind.Mismatch,
                v.GetHolderName(), v.GetHolderFirstName(), v.GetEndDate(), null, v.GetEdition(),
                Localizer.Format(Messages.MismatchFormat, new object[] { v.GetEdition(), v.GetHolderFirstName(), v.GetHolderName(), champ, SupportNotice })
           );

        /// <summary>
        /// The licence modules are listed in the message, joined with the localized separator.
        /// </summary>
        public static LicenceError ForInvalidContent(LicenseData v, string probleme)
            => new LicenceError(
                LicenceErrorKind.Invalid,
                v.GetHolderName(), FirstNameOrNull(v), v.GetEndDate(), null, v.GetEdition(),
                Localizer.Format(Messages.InvalidContentFormat, new object[] { DescribeLicence(v), probleme, string.Join(Messages.ListSeparator(), v.GetModules()), SupportNotice })
           );
        #endregion
    }

    /// <summary>Kind of a licence check result; Valid (0) means no error.</summary>
    public enum LicenceErrorKind
    {
        /// <summary>
        /// Valid marks a check with no problem and is also the kind that Empty() uses.
        /// </summary>
        Valid,
        Missing,
        Unreadable,
        NotYetValid,
        Expired,
        Mismatch,
        Invalid
    }
}
