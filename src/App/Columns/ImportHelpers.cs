/*
 * Shared limits, error factories, text and date normalizers, byte-signature checks and value
 * converters used by the import readers. Byte checks such as LooksLikeHtml run on raw file
 * contents before parsing, and the normalizers clean single cell strings. NormalizeDateTime hands
 * its date part to NormalizeDate, so both share one set of calendar checks. Every regex pattern
 * comes from a resource string and shares the one match timeout, and the class keeps no state
 * besides static read-only fields.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using App.Accounts;
using App.Commands;
using Core;

namespace App.Columns;

/// <summary>Constantes et helpers partagés par les lecteurs de fichiers importés : bornes de lecture, détection du balisage, parsing des dates</summary>
internal static class ImportHelpers
{
  /// <summary>Taille fichier maximale acceptée (Mo → octets)</summary>
  public const long MaxFileBytes = 50L * 1024 * 1024;

  /// <summary>Nombre maximal de caractères d'un document XML</summary>
  public const long MaxXmlCharacters = 64L * 1024 * 1024;

  public const int MaxHeaderLength = 60;

  /// <summary>Plafond de lignes à parcourir</summary>
  public const int MaxRowCount = 20000;

  /// <summary>Plafond de colonnes à parcourir</summary>
  public const int MaxColumnCount = 200;

  public const int MaxShortCodeLength = 20;

  public const int MaxTextLength = 200;

  public const int MaxCodeLength = 20;

  public const int DefaultColumnWidth = 12;

  /// <summary>
  /// Passes the fixed argument 200 and null to ServiceException; CreateUnreadableError and
  /// CreateEmptyError build the same shape from resources and translate only their second argument.
  /// </summary>
  public static ServiceException CreateError(string message, string code)
  => new ServiceException(message, code, 200, null);

  public static ServiceException CreateDefaultError()
  => global::Models.Section.CreateDefault();

  public static ServiceException CreateUnreadableError()
  => new ServiceException(Resources.Messages.Xa(), Localizer.Translate(Resources.Messages.XB()), 200, null);

  public static ServiceException CreateEmptyError()
  => new ServiceException(Resources.Messages.hP(), Localizer.Translate(Resources.Messages.Xb()), 200, null);

  /// <summary>Rejette une grille dépassant les plafonds de lecture</summary>
  public static void ValidateLimits(int rows, int cols)
  {
    // The literals equal MaxRowCount and MaxColumnCount and the test is strict: 20000 rows passes,
    // 20001 throws, and passing 0 for cols leaves columns unchecked.
    if (rows > 20000 || cols > 200)
    {
      throw CreateDefaultError();
    }
  }

  /// <summary>Construit une ligne du rapport d'import</summary>
  public static LineBlock CreateTable(string type, string message, IReadOnlyList<DataBag>? lignes = null)
  => new LineBlock(type, message, lignes);

  /// <summary>Vrai quand toutes les cellules d'une ligne sont vides/blanches</summary>
  public static bool AllBlank(IReadOnlyList<string> cells)
  {
    // Null cells count as blank, and an empty list returns true.
    foreach (var text in cells)
    {
      if (!(text is null) && text.Trim().Length > 0)
      {
        return false;
      }
    }
    return true;
  }

  /// <summary>Valeur d'une colonne en sécurité, chaîne vide hors borne</summary>
  public static string GetCell(IReadOnlyList<string>? ligne, int index)
  {
    // A negative or out-of-range index, a null row and, at the return below, a null cell all yield
    // the a() resource value instead of throwing.
    if (index < 0 || ligne is null || index >= ligne.Count)
    {
      return Resources.Messages.a();
    }
    return ligne[index] ?? Resources.Messages.a();
  }

  /// <summary>Normalise un texte (remplacements, trim, NFC)</summary>
  public static string NormalizeText(string? texte)
  {
    if (string.IsNullOrEmpty(texte))
    {
      return Resources.Messages.a();
    }
    // The three replacements run in this order before Trim, the first and third substituting the
    // EF resource value, so each later pattern sees the output of the earlier one.
    var text = CollapseSpacesRegex.Replace(texte, Resources.Messages.EF());
    text = LeadingNoiseRegex.Replace(text, Resources.Messages.a());
    text = SpacingRegex.Replace(text, Resources.Messages.EF()).Trim();
    // The IsNormalized check skips an allocation when the text is already composed; form C lets a
    // precomposed letter and its letter-plus-accent spelling compare equal ordinally.
    if (!text.IsNormalized(NormalizationForm.FormC)) { text = text.Normalize(NormalizationForm.FormC); }
    return text;
  }

  /// <summary>Normalise un texte en clé de comparaison en minuscules</summary>
  public static string NormalizeKey(string? texte)
  {
    if (string.IsNullOrEmpty(texte))
    {
      return Resources.Messages.a();
    }
    // Invariant lowercasing keeps keys independent of the current culture.
    var text = texte!.Replace(Resources.Messages.wH(), Resources.Messages.a()).Trim().ToLowerInvariant();
    // Lowercased again so the key stays lowercase whatever TextNormalizer.Normalize2 returns,
    // before LowerCleanupRegex runs last.
    text = TextNormalizer.Normalize2(text).ToLowerInvariant();
    return LowerCleanupRegex.Replace(text, Resources.Messages.a());
  }

  /// <summary>Nettoie un texte et le passe en majuscules</summary>
  public static string NormalizeUpper(string? texte)
  {
    if (string.IsNullOrEmpty(texte))
    {
      return Resources.Messages.a();
    }
    // Unlike NormalizeText, there is no trim or Unicode normalization here, only the
    // UpperEscapeRegex pass and an invariant uppercase.
    var text = UpperEscapeRegex.Replace(texte, Resources.Messages.a());

    return text.ToUpperInvariant();
  }

  /// <summary>Jointure des valeurs avec un séparateur final localisé</summary>
  public static string JoinValues(IReadOnlyList<string> columns)
  {
    // Empty input gives a(), and a single value comes back unchanged. Otherwise fL separates all
    // but the last value, and the translated qz text precedes the last one: [x, y, z] gives x fL y
    // qz z, and [x, y] gives x qz y.
    if (columns.Count == 0)
    {
      return Resources.Messages.a();
    }

    if (columns.Count == 1)
    {
      return columns[0];
    }

    var builder = new StringBuilder();
    for (var i = 0; i < columns.Count - 1; i++)
    {
      if (i > 0)
      {
        builder.Append(Resources.Messages.fL());
      }
      builder.Append(columns[i]);
    }

    builder.Append(Localizer.Translate(Resources.Messages.qz())).Append(columns[columns.Count - 1]);
    return builder.ToString();
  }

  /// <summary>TryParse entier sans signe en culture invariante</summary>
  private static bool TryParseDigits(string text, out int result)
  => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out result);

  /// <summary>Convertit une date texte au format normalisé année-mois-jour, nul si invalide</summary>
  public static string? NormalizeDate(string? value)
  {
    if (string.IsNullOrEmpty(value))
    {
      return null;
    }

    var text = value!.Trim();
    if (text.Length == 0)
    {
      return null;
    }

    // When the prefix pattern matches, only its first group is parsed further.
    var match = LeadingDatePrefixRegex.Match(text);
    if (match.Success)
    {
      text = match.Groups[1].Value;
    }
    int year, month, day;
    // Formats are tried in order and the first match wins: here groups 1, 3 and 4 are day, month
    // and year, and in the next branch groups 1, 2 and 3 are year, month and day. TryParseDigits
    // uses NumberStyles.None, so a sign, a space or an Int32 overflow fails and returns null.
    match = DayMonthYearRegex.Match(text);
    if (match.Success)
    {
      if (!TryParseDigits(match.Groups[1].Value, out day) || !TryParseDigits(match.Groups[3].Value, out month) || !TryParseDigits(match.Groups[4].Value, out year))
      {
        return null;
      }
    }
    else if ((match = YearMonthDayRegex.Match(text)).Success)
    {
      if (!TryParseDigits(match.Groups[1].Value, out year) || !TryParseDigits(match.Groups[2].Value, out month) || !TryParseDigits(match.Groups[3].Value, out day))
      {
        return null;
      }
    }
    else
    {
      match = ShortYearDateRegex.Match(text);
      if (!match.Success)
      {
        return null;
      }
      if (!TryParseDigits(match.Groups[1].Value, out day) || !TryParseDigits(match.Groups[2].Value, out month) || !TryParseDigits(match.Groups[3].Value, out var shortYear))
      {
        return null;
      }
      // Two-digit years pivot at 49: 07 gives 2007, 49 gives 2049 and 50 gives 1950.
      year = ((shortYear <= 49) ? (2000 + shortYear) : (1900 + shortYear));
    }
    // These range checks must come before DaysInMonth, which throws for a month outside 1 to 12.
    if (year < 1900 || year > 2099)
    {
      return null;
    }
    if (month < 1 || month > 12)
    {
      return null;
    }
    if (day < 1)
    {
      return null;
    }
    // Leap years apply: day 29 of month 2 passes for 2024 and gives null for 2023.
    if (day > DateTime.DaysInMonth(year, month))
    {
      return null;
    }
    // Parts are formatted with resource format strings in invariant culture and joined by hM in
    // year, month, day order.
    return year.ToString(Resources.Messages.wh(), CultureInfo.InvariantCulture) + Resources.Messages.hM() + month.ToString(Resources.Messages.wI(), CultureInfo.InvariantCulture) + Resources.Messages.hM() + day.ToString(Resources.Messages.wI(), CultureInfo.InvariantCulture);
  }

  /// <summary>Convertit une chaîne ISO yyyy-MM-dd en date d'affichage jour, mois, année</summary>
  public static string IsoToDisplayDate(string? iso)
  {
    // Non-empty input needs at least ten characters or Substring throws; positions 8-9, 5-6 and
    // 0-3 become day, month and year, so 2024-03-07 gives 07, 03 and 2024 joined by sd.
    if (!string.IsNullOrEmpty(iso))
    {
      return iso!.Substring(8, 2) + Resources.Messages.sd() + iso.Substring(5, 2) + Resources.Messages.sd() + iso.Substring(0, 4);
    }
    return Resources.Messages.a();
  }

  /// <summary>Convertit une date-heure en date normalisée, suivie de l'heure quand elle est valide</summary>
  public static string? NormalizeDateTime(string? value)
  {
    if (string.IsNullOrEmpty(value))
    {
      return null;
    }
    var text = value!.Trim();
    // A FullTimestampRegex match is returned as trimmed text, with no range checks.
    if (FullTimestampRegex.IsMatch(text))
    {
      return text;
    }
    var match = TimestampRegex.Match(text);
    if (!match.Success)
    {
      return null;
    }
    // The date groups are rejoined with sd and sent through NormalizeDate, so an invalid date
    // makes the whole result null.
    var date = NormalizeDate(match.Groups[1].Value + Resources.Messages.sd() + match.Groups[2].Value + Resources.Messages.sd() + match.Groups[3].Value);
    if (date == null)
    {
      return null;
    }
    // From here on, a missing or invalid time never gives null: an hour above 23, for example,
    // drops the time and keeps the date.
    if (!match.Groups[4].Success)
    {
      return date;
    }
    if (!TryParseDigits(match.Groups[4].Value, out var hour) || !TryParseDigits(match.Groups[5].Value, out var minute))
    {
      return date;
    }
    // Seconds default to 0 when group 6 is absent.
    var second = 0;
    if (match.Groups[6].Success && !TryParseDigits(match.Groups[6].Value, out second))
    {
      return date;
    }
    if (hour > 23 || minute > 59 || second > 59)
    {
      return date;
    }
    return date + Resources.Messages.XC() + hour.ToString(Resources.Messages.wI(), CultureInfo.InvariantCulture) + Resources.Messages.PA() + minute.ToString(Resources.Messages.wI(), CultureInfo.InvariantCulture) + Resources.Messages.PA() + second.ToString(Resources.Messages.wI(), CultureInfo.InvariantCulture);
  }

  /// <summary>Vrai si les premiers octets correspondent à la signature fournie</summary>
  public static bool StartsWithSignature(byte[]? octets, params byte[] signature)
  {
    // Null or too-short input never matches, while an empty signature matches any non-null array.
    if (octets == null || octets.Length < signature.Length)
    {
      return false;
    }

    for (var i = 0; i < signature.Length; i++)
    {
      if (octets[i] != signature[i])
      {
        return false;
      }
    }

    return true;
  }

  /// <summary>Vrai si le premier caractère non blanc après un éventuel BOM est « &lt; »</summary>
  public static bool LooksLikeHtml(byte[] octets)
  {
    // Step and offset pick the byte that holds each character: every byte after a UTF-8 BOM or
    // with no BOM, the even byte after a UTF-16 LE BOM, and the odd byte after a UTF-16 BE BOM.
    int step = 1;
    var offset = 0;
    int start = 0;
    if (StartsWithSignature(octets, Utf8BomSignature))
    {
      start = 3;
    }
    else if (StartsWithSignature(octets, Utf16LeBomSignature))
    {
      start = 2;
      step = 2;
    }
    else if (StartsWithSignature(octets, Utf16BeBomSignature))
    {
      start = 2;
      step = 2;
      offset = 1;
    }
    // At most 4096 positions from the start are scanned, which is 2048 characters in UTF-16;
    // whitespace-only or shorter data gives false.
    for (var i = start; i + offset < octets.Length && i < start + 4096; i += step)
    {
      var value = octets[i + offset];
      // The other byte of a UTF-16 code unit must be zero, so a non-ASCII character before the
      // first visible one gives false.
      if (step == 2 && octets[i + 1 - offset] != 0)
      {
        return false;
      }

      // Space, tab, line feed and carriage return are skipped; the first other byte decides, and
      // only 60, the ASCII less-than sign, gives true.
      if (value == 32 || value == 9 || value == 10 || value == 13)
      {
        continue;
      }
      return value == 60;
    }
    return false;
  }

  /// <summary>Convertit une valeur en tableau de chaînes</summary>
  public static string[] ToStringArray(object? valeur)
  {
    // Case order matters: string[] is tested before IReadOnlyList<string>, which arrays also
    // implement. An array is therefore returned as the same instance, while other string lists are
    // copied.
    switch (valeur)
    {
      case null:
        return Array.Empty<string>();
      case string text:
        return new string[1] { text };
      case string[] array:
        return array;
      case IReadOnlyList<string> readOnlyList:
        {
          var copy = new string[readOnlyList.Count];
          for (var i = 0; i < readOnlyList.Count; i++)
          {
            copy[i] = readOnlyList[i];
          }
          return copy;
        }
      // Only the string items of an object list are kept, so nulls and other items shrink the
      // result; any other type gives an empty array.
      case IReadOnlyList<object?> objectList:
        {
          var list = new List<string>();
          foreach (var item in objectList)
          {
            if (item is string itemText)
            {
              list.Add(itemText);
            }
          }
          return list.ToArray();
        }
      default:
        return Array.Empty<string>();
    }
  }

  /// <summary>Convertit un entier, un long ou un double en Int32 quand il est représentable, sinon nul</summary>
  public static int? ToNullableInt(object? value)
  {
    // Other boxed types such as short, float or decimal give null, as do out-of-range, NaN and
    // infinite values.
    switch (value)
    {
      case int intValue:
        return intValue;
      case long longValue when longValue >= -2147483648L && longValue <= 2147483647L:
        return (int)longValue;
      case double doubleValue when !double.IsNaN(doubleValue) && !double.IsInfinity(doubleValue) && doubleValue >= -2147483648.0 && doubleValue <= 2147483647.0:
        // Convert.ToInt32 rounds ties to even: 2.5 gives 2 and 3.5 gives 4.
        return Convert.ToInt32(doubleValue);
      default:
        return null;
    }
  }

  /// <summary>
  /// Its ten entries match the ten values of each XML row, and the XML reader clones it for its
  /// header row. StandardHeaders below is the same list without eW.
  /// </summary>
  public static readonly string[] FullHeaders = new string[] { Resources.Messages.dX(), Resources.Messages.IK(), Resources.Messages.dx(), Resources.Messages.dY(), Resources.Messages.dy(), Resources.Messages.dZ(), Resources.Messages.Ik(), Resources.Messages.IL(), Resources.Messages.Il(), Resources.Messages.eW() };

  public static readonly string[] ShortHeaders = new string[] { Resources.Messages.dX(), Resources.Messages.dx(), Resources.Messages.dY(), Resources.Messages.dZ(), Resources.Messages.dy() };

  public static readonly string[] StandardHeaders = new string[] { Resources.Messages.dX(), Resources.Messages.IK(), Resources.Messages.dx(), Resources.Messages.dY(), Resources.Messages.dy(), Resources.Messages.dZ(), Resources.Messages.Ik(), Resources.Messages.IL(), Resources.Messages.Il() };

  public static readonly string[] ExtendedHeaders = new string[] { Resources.Messages.dX(), Resources.Messages.IK(), Resources.Messages.dx(), Resources.Messages.Ij(), Resources.Messages.dY(), Resources.Messages.fq(), Resources.Messages.dy(), Resources.Messages.dZ(), Resources.Messages.IL(), Resources.Messages.Il() };

  /// <summary>Timeout strict des expressions régulières (protection contre backtracking catastrophique)</summary>
  public static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(10.0);

  /// <summary>
  /// Static initializers run in textual order, so RegexTimeout must stay above these fields. Placed
  /// below them, it would still be zero and the Regex constructor would throw during type
  /// initialization. A match running past 10 seconds throws RegexMatchTimeoutException.
  /// </summary>
  public static readonly Regex CollapseSpacesRegex = new Regex(Resources.Messages.Xc(), RegexOptions.None, RegexTimeout);

  public static readonly Regex LeadingNoiseRegex = new Regex(Resources.Messages.XD(), RegexOptions.None, RegexTimeout);

  public static readonly Regex SpacingRegex = new Regex(Resources.Messages.Xd(), RegexOptions.None, RegexTimeout);

  public static readonly Regex UpperEscapeRegex = new Regex(Resources.Messages.RD(), RegexOptions.None, RegexTimeout);

  public static readonly Regex StripMarksRegex = new Regex(Resources.Messages.XE(), RegexOptions.None, RegexTimeout);

  public static readonly Regex CollapseWhitespaceRegex = new Regex(Resources.Messages.Xe(), RegexOptions.None, RegexTimeout);

  public static readonly Regex TrimPunctuationRegex = new Regex(Resources.Messages.pa(), RegexOptions.None, RegexTimeout);

  public static readonly Regex SlashDateRegex = new Regex(Resources.Messages.XF(), RegexOptions.None, RegexTimeout);

  public static readonly Regex DayMonthYearRegex = new Regex(Resources.Messages.Xf(), RegexOptions.None, RegexTimeout);

  public static readonly Regex YearMonthDayRegex = new Regex(Resources.Messages.XG(), RegexOptions.None, RegexTimeout);

  public static readonly Regex ShortYearDateRegex = new Regex(Resources.Messages.Xg(), RegexOptions.None, RegexTimeout);

  public static readonly Regex LeadingDatePrefixRegex = new Regex(Resources.Messages.XH(), RegexOptions.None, RegexTimeout);

  public static readonly Regex TimestampRegex = new Regex(Resources.Messages.Xh(), RegexOptions.None, RegexTimeout);

  public static readonly Regex FullTimestampRegex = new Regex(Resources.Messages.XI(), RegexOptions.None, RegexTimeout);

  public static readonly Regex CompactDateRegex = new Regex(Resources.Messages.Xi(), RegexOptions.None, RegexTimeout);

  public static readonly Regex CompactTimeRegex = new Regex(Resources.Messages.XJ(), RegexOptions.None, RegexTimeout);

  public static readonly Regex TwoPartDateRegex = new Regex(Resources.Messages.Xj(), RegexOptions.None, RegexTimeout);

  public static readonly Regex LowerCleanupRegex = new Regex(Resources.Messages.jX(), RegexOptions.None, RegexTimeout);

  public static readonly Regex DelimiterRegex = new Regex(Resources.Messages.XK(), RegexOptions.None, RegexTimeout);

  /// <summary>
  /// This is the only pattern built with IgnoreCase.
  /// </summary>
  public static readonly Regex MarkupTagRegex = new Regex(Resources.Messages.jx(), RegexOptions.IgnoreCase, RegexTimeout);

  public static readonly Regex BlankLineRegex = new Regex(Resources.Messages.Xk(), RegexOptions.None, RegexTimeout);

  public static readonly Regex EscapedCharRegex = new Regex(Resources.Messages.XL(), RegexOptions.None, RegexTimeout);

  /// <summary>Signature BOM UTF-8 (EF BB BF) en tête de fichier</summary>
  public static readonly byte[] Utf8BomSignature = new byte[] { 239, 187, 191 };

  /// <summary>Signature BOM UTF-16 LE (FF FE) en tête de fichier</summary>
  public static readonly byte[] Utf16LeBomSignature = new byte[] { 255, 254 };

  /// <summary>Signature BOM UTF-16 BE (FE FF) en tête de fichier</summary>
  public static readonly byte[] Utf16BeBomSignature = new byte[] { 254, 255 };

  /// <summary>Signature en-tête ZIP local (PK\x03\x04)</summary>
  public static readonly byte[] ZipSignature = new byte[] { 80, 75, 3, 4 };

  /// <summary>Signature fichier OLE composite (D0 CF 11 E0)</summary>
  public static readonly byte[] OleSignature = new byte[] { 208, 207, 17, 224 };
}
