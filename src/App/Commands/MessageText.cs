/*
 * Builds the user-facing strings. Each property or method either looks up a resource text through
 * Localizer.Translate or fills a resource pattern through Localizer.Format, passing its arguments
 * in a fixed order. Properties are expression-bodied, so they are evaluated on every read and
 * never cached. Count helpers pick a singular or plural pattern with Localizer.IsSingular and
 * print numbers through FormatNombre, and the record helpers label masks and scopes through
 * CodeLabels.
 */
using System.Globalization;
using Messages = Resources.Messages;

namespace App.Commands
{
    /// <summary>Messages localisés affichés à l'utilisateur.</summary>
    public static class MessageText
    {
        public static string HeaderText => Localizer.Translate(Messages.HeaderText);

        /// <summary>
        /// The header is translated first and then inserted as argument 0 of the wrapping pattern.
        /// </summary>
        public static string WrappedHeader => Localizer.Format(Messages.WrappedHeader, new object[] { HeaderText });

        public static string FooterText => Localizer.Translate(Messages.FooterText);

        public static string TitleText => Localizer.Translate(Messages.TitleText);

        public static string SubtitleText => Localizer.Translate(Messages.SubtitleText);

        public static string NoteText => Localizer.Translate(Messages.NoteText);

        public static string WarningText => Localizer.Translate(Messages.WarningText);

        public static string CautionText => Localizer.Translate(Messages.CautionText);

        /// <summary>
        /// The name, item, entry, path, account and group helpers each insert their single argument
        /// as argument 0 of their own pattern.
        /// </summary>
        public static string NameText(string nom)
            => Localizer.Format(Messages.NameText, new object[] { nom });

        public static string NameNotice(string nom)
            => Localizer.Format(Messages.NameNotice, new object[] { nom });

        public static string NameWarning(string nom)
            => Localizer.Format(Messages.NameWarning, new object[] { nom });

        public static string NameError(string nom)
            => Localizer.Format(Messages.NameError, new object[] { nom });

        /// <summary>
        /// The path is passed twice: once as given, and once with every trailing backslash removed,
        /// so C:\Data\ also yields C:\Data. A null path throws NullReferenceException from TrimEnd.
        /// </summary>
        public static string FolderText(string chemin)
            => Localizer.Format(Messages.FolderText, new object[] { chemin, chemin.TrimEnd(new char[] { '\\' }) });

        /// <summary>
        /// Two-value helpers pass their arguments in the order received, the first as argument 0
        /// and the second as argument 1.
        /// </summary>
        public static string PairText(string premier, string second)
            => Localizer.Format(Messages.PairText, new object[] { premier, second });

        public static string ItemText(string nom)
            => Localizer.Format(Messages.ItemText, new object[] { nom });

        public static string ItemNotice(string nom)
            => Localizer.Format(Messages.ItemNotice, new object[] { nom });

        public static string PairNotice(string premier, string second)
            => Localizer.Format(Messages.PairNotice, new object[] { premier, second });

        public static string ItemWarning(string nom)
            => Localizer.Format(Messages.ItemWarning, new object[] { nom });

        public static string ItemError(string nom)
            => Localizer.Format(Messages.ItemError, new object[] { nom });

        public static string EntryText(string nom)
            => Localizer.Format(Messages.EntryText, new object[] { nom });

        public static string EntryNotice(string nom)
            => Localizer.Format(Messages.EntryNotice, new object[] { nom });

        public static string EntryWarning(string nom)
            => Localizer.Format(Messages.EntryWarning, new object[] { nom });

        /// <summary>
        /// The same name fills both argument 0 and argument 1 of the pattern.
        /// </summary>
        public static string RepeatedNameText(string nom)
            => Localizer.Format(Messages.RepeatedNameText, new object[] { nom, nom });

        public static string PairWarning(string premier, string second)
            => Localizer.Format(Messages.PairWarning, new object[] { premier, second });

        public static string EntryError(string nom)
            => Localizer.Format(Messages.EntryError, new object[] { nom });

        public static string PathText(string chemin)
            => Localizer.Format(Messages.PathText, new object[] { chemin });

        public static string PathNotice(string chemin)
            => Localizer.Format(Messages.PathNotice, new object[] { chemin });

        public static string PathWarning(string chemin)
            => Localizer.Format(Messages.PathWarning, new object[] { chemin });

        /// <summary>
        /// Four arguments are passed for three values, because the first value is repeated as
        /// argument 3.
        /// </summary>
        public static string TripleText(string premier, string second, string troisieme)
            => Localizer.Format(Messages.TripleText, new object[] { premier, second, troisieme, premier });

        public static string PathError(string chemin)
            => Localizer.Format(Messages.PathError, new object[] { chemin });

        public static string AccountText(string compte)
            => Localizer.Format(Messages.AccountText, new object[] { compte });

        public static string AccountNotice(string compte)
            => Localizer.Format(Messages.AccountNotice, new object[] { compte });

        public static string AccountWarning(string compte)
            => Localizer.Format(Messages.AccountWarning, new object[] { compte });

        public static string InfoText => Localizer.Translate(Messages.InfoText);

        /// <summary>
        /// A zero or negative count puts Messages.Vide() in place of the count phrase. A positive
        /// count is first formatted with the singular or plural pattern chosen by
        /// Localizer.IsSingular, and that phrase is then inserted into the outer pattern.
        /// </summary>
        public static string CountSummary(int nombre)
            => Localizer.Format(Messages.CountSummary, new object[] { nombre > 0 ? Localizer.Format(Localizer.IsSingular(nombre) ? Messages.CountSummarySingulier : Messages.CountSummaryPluriel, new object[] { FormatNombre(nombre) }) : Messages.Vide() });

        /// <summary>
        /// Same steps as CountSummary, using the notice patterns.
        /// </summary>
        public static string CountNotice(int nombre)
            => Localizer.Format(Messages.CountNotice, new object[] { nombre > 0 ? Localizer.Format(Localizer.IsSingular(nombre) ? Messages.CountNoticeSingulier : Messages.CountNoticePluriel, new object[] { FormatNombre(nombre) }) : Messages.Vide() });

        /// <summary>
        /// Argument 1 is the rights-mask label from CodeLabels.Describe, and argument 2 is the
        /// inheritance-scope label.
        /// </summary>
        public static string RecordText(string nom, Record record)
            => Localizer.Format(Messages.RecordText, new object[] { nom, CodeLabels.Describe(record.Id), CodeLabels.DescribeKind(record.Kind) });

        /// <summary>
        /// Argument 1 is empty for an allow entry and the translated deny word otherwise;
        /// RecordCodec writes Visible as the allow type and its absence as the deny type.
        /// </summary>
        public static string RecordNotice(string nom, Record record)
            => Localizer.Format(Messages.RecordNotice, new object[] { nom, record.Visible ? Messages.Vide() : Localizer.Translate(Messages.Refus), CodeLabels.Describe(record.Id), CodeLabels.DescribeKind(record.Kind) });

        /// <summary>
        /// Same arguments as RecordNotice, in the same order, with the warning pattern.
        /// </summary>
        public static string RecordWarning(string nom, Record record)
            => Localizer.Format(Messages.RecordWarning, new object[] { nom, record.Visible ? Messages.Vide() : Localizer.Translate(Messages.Refus), CodeLabels.Describe(record.Id), CodeLabels.DescribeKind(record.Kind) });

        public static string DetailText => Localizer.Translate(Messages.DetailText);

        public static string AccountError(string compte)
            => Localizer.Format(Messages.AccountError, new object[] { compte });

        public static string PairError(string premier, string second)
            => Localizer.Format(Messages.PairError, new object[] { premier, second });

        public static string LinkText(string premier, string second)
            => Localizer.Format(Messages.LinkText, new object[] { premier, second });

        public static string LinkNotice(string premier, string second)
            => Localizer.Format(Messages.LinkNotice, new object[] { premier, second });

        public static string LinkWarning(string premier, string second)
            => Localizer.Format(Messages.LinkWarning, new object[] { premier, second });

        public static string LinkError(string premier, string second)
            => Localizer.Format(Messages.LinkError, new object[] { premier, second });

        public static string ErrorText => Localizer.Translate(Messages.ErrorText);

        public static string HintText => Localizer.Translate(Messages.HintText);

        public static string LabelText => Localizer.Translate(Messages.LabelText);

        public static string GroupText(string groupe)
            => Localizer.Format(Messages.GroupText, new object[] { groupe });

        public static string ValueText => Localizer.Translate(Messages.ValueText);

        /// <summary>
        /// Unlike CountSummary, zero gets no special case here. Each count picks its own singular
        /// or plural pattern, and both phrases are then passed to the outer pattern.
        /// </summary>
        public static string TwoCountsText(int premier, int second)
            => Localizer.Format(Messages.TwoCountsText, new object[]
            {
                Localizer.Format(Localizer.IsSingular(premier) ? Messages.PremierNombreSingulier : Messages.PremierNombrePluriel, new object[] { FormatNombre(premier) }),
                Localizer.Format(Localizer.IsSingular(second) ? Messages.SecondNombreSingulier : Messages.SecondNombrePluriel, new object[] { FormatNombre(second) })
            });

        /// <summary>
        /// The number goes through FormatNombre before formatting, so the pattern receives a string
        /// rather than an int.
        /// </summary>
        public static string NumberText(int nombre)
            => Localizer.Format(Messages.NumberText, new object[] { FormatNombre(nombre) });

        /// <summary>
        /// The pattern itself is the one chosen by the count, with the number as its only argument.
        /// </summary>
        public static string QuantityText(int nombre)
            => Localizer.Format(Localizer.IsSingular(nombre) ? Messages.QuantitySingulier : Messages.QuantityPluriel, new object[] { FormatNombre(nombre) });

        public static string CountText => Localizer.Translate(Messages.CountText);

        public static string TotalText => Localizer.Translate(Messages.TotalText);

        /// <summary>
        /// Plain concatenation around the separator, with no Localizer call. A null part adds
        /// nothing, since C# string concatenation treats null as empty.
        /// </summary>
        public static string JoinText(string premier, string second)
            => premier + Messages.SeparateurJonction + second;

        /// <summary>
        /// Invariant culture is used, so the digits and any leading minus sign do not depend on the
        /// current culture.
        /// </summary>
        static string FormatNombre(int nombre)
            => nombre.ToString(CultureInfo.InvariantCulture);
    }
}
