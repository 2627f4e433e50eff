/*
 * Turns an uploaded XML byte array into a one-table Document with report lines. ParseDocument
 * loads the bytes with DTDs and external resolution turned off, checks the root name, and takes
 * the encoding name from the declaration or the BOM. It then reads header values into a Marker,
 * gathers per-id code lists, and adds one ten-column row per entry node under a copy of
 * FullHeaders. Load failures become ServiceExceptions whose text ContainsMarker chooses, and
 * duplicate codes and fraction substitutions become report lines.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using App.Accounts;
using App.Commands;
using Core;

namespace App.Columns;

/// <summary>Lecteur de documents XML importés</summary>
public static class XmlDocumentReader
{
  /// <summary>
  /// Decodes at most the first 65536 bytes as UTF-16 LE or BE when that BOM is present, else
  /// through Encodings.Latin1, and searches for the Xl value ignoring case; it is called only after
  /// a failed load.
  /// </summary>
  private static bool ContainsMarker(byte[] aa)
  {
    var length = Math.Min(aa.Length, 65536);
    var decoded = (ImportHelpers.StartsWithSignature(aa, ImportHelpers.Utf16LeBomSignature) ? Encoding.Unicode.GetString(aa, 0, length) : ((!ImportHelpers.StartsWithSignature(aa, ImportHelpers.Utf16BeBomSignature)) ? Encodings.Latin1().GetString(aa, 0, length) : Encoding.BigEndianUnicode.GetString(aa, 0, length)));
    return decoded.IndexOf(Resources.Messages.Xl(), StringComparison.OrdinalIgnoreCase) >= 0;
  }

  /// <summary>Texte d'un élément XML enfant en `InnerText` trimé ou chaîne vide</summary>
  private static string GetChildText(XmlNode node, string path)
  {
    // The path is an XPath relative to node; only the first match counts, and InnerText includes
    // all descendant text.
    var xmlNode = node.SelectSingleNode(path);
    if (xmlNode != null)
    {
      return xmlNode.InnerText.Trim();
    }
    return Resources.Messages.a();
  }

  /// <summary>Remplace ¼ ½ ¾ (Latin-1) par leurs équivalents Latin-9 Œ œ Ÿ</summary>
  internal static string ReplaceVulgarFractions(string? aa)
  {
    if (string.IsNullOrEmpty(aa))
    {
      return Resources.Messages.a();
    }
    // ISO-8859-1 decodes bytes BC, BD and BE as ¼ ½ ¾, where ISO-8859-15 has Œ œ Ÿ, so this maps
    // text read as Latin-1 to the Latin-9 letters.
    return aa!.Replace('¼', 'Œ').Replace('½', 'œ').Replace('¾', 'Ÿ');
  }

  private static ServiceException CreateFormatError(string message)
  => ImportHelpers.CreateError(Resources.Messages.XM(), message);

  /// <summary>Lit un document XML importé et construit le document avec son rapport</summary>
  public static Document ParseDocument(byte[] aa)
  {
    Encodings.EnsureInitialized();
    // With DTDs prohibited, a DOCTYPE makes the load fail. The null resolver stops external
    // resources from being resolved, and text past 64 Mi characters also fails; each such failure
    // ends in the catch below.
    var xmlReaderSettings = new XmlReaderSettings
    {
      DtdProcessing = DtdProcessing.Prohibit,
      XmlResolver = null,
      IgnoreComments = true,
      MaxCharactersInDocument = ImportHelpers.MaxXmlCharacters
    };

    var xmlDocument = new XmlDocument { XmlResolver = null };
    try
    {
      using (var output = new MemoryStream(aa))
      {
        using (var xmlReader = XmlReader.Create(output, xmlReaderSettings))
        {
          xmlDocument.Load(xmlReader);
        }
      }
    }
    catch (Exception ex) when (!(ex is ServiceException))
    {
      if (ContainsMarker(aa))
      {
        throw CreateFormatError(Localizer.Translate(Resources.Messages.Xm()));
      }
      throw CreateFormatError(Localizer.Translate(Resources.Messages.XN()));
    }
    var documentElement = xmlDocument.DocumentElement;
    if (documentElement == null)
    {
      throw CreateFormatError(Localizer.Translate(Resources.Messages.Xn()));
    }
    // Name includes any prefix and both checks are ordinal, so a root that differs only in case or
    // prefix gets the generic format error.
    if (string.Equals(documentElement.Name, Resources.Messages.XO(), StringComparison.Ordinal))
    {
      throw ImportHelpers.CreateError(Resources.Messages.Xo(), Localizer.Translate(Resources.Messages.XP()));
    }
    if (!string.Equals(documentElement.Name, Resources.Messages.Xp(), StringComparison.Ordinal))
    {
      throw CreateFormatError(Localizer.Translate(Resources.Messages.Xn()));
    }
    string? text = null;
    // Only top-level nodes hold the declaration; its encoding is trimmed and lowercased so the
    // ordinal LatinEncodingNames lookup ignores case.
    foreach (XmlNode childNode in xmlDocument.ChildNodes)
    {
      if (childNode is XmlDeclaration xmlDeclaration)
      {
        text = (string.IsNullOrEmpty(xmlDeclaration.Encoding) ? Resources.Messages.a() : xmlDeclaration.Encoding).Trim().ToLowerInvariant();
      }
    }
    // With no declared encoding, the BOM decides: XQ for UTF-16 LE, Xq for UTF-16 BE and XR
    // otherwise.
    if (string.IsNullOrEmpty(text))
    {
      if (ImportHelpers.StartsWithSignature(aa, ImportHelpers.Utf16LeBomSignature))
      {
        text = Resources.Messages.XQ();
      }
      else if (ImportHelpers.StartsWithSignature(aa, ImportHelpers.Utf16BeBomSignature))
      {
        text = Resources.Messages.Xq();
      }
      else
      {
        text = Resources.Messages.XR();
      }
    }

    bool isLatinEncoding = Array.IndexOf(LatinEncodingNames, text) >= 0;
    var reportLines = new List<LineBlock>();
    string? primary = null;
    string? secondary = null;
    string? tertiary = null;
    string? quaternary = null;
    // The attribute is kept only when non-empty, yet any value other than Xr adds a report line,
    // including a missing one, which is shown as GE.
    var attribute = documentElement.GetAttribute(Resources.Messages.hb()).Trim();
    if (attribute.Length > 0)
    {
      quaternary = attribute;
    }
    if (!string.Equals(attribute, Resources.Messages.Xr(), StringComparison.Ordinal))
    {
      var shownValue = attribute.Length == 0 ? Resources.Messages.GE() : attribute;
      reportLines.Add(ImportHelpers.CreateTable(Resources.Messages.XS(), Localizer.Format(Resources.Messages.Xs(), new object[] { shownValue }), null));
    }
    var xmlNode = documentElement.SelectSingleNode(Resources.Messages.XT());
    if (xmlNode != null)
    {
      var primaryText = GetChildText(xmlNode, Resources.Messages.Xt());
      if (primaryText.Length > 0)
      {
        primary = primaryText.ToUpperInvariant();
      }
      var secondaryText = GetChildText(xmlNode, Resources.Messages.XU());
      if (secondaryText.Length > 0)
      {
        secondary = secondaryText;
      }
      // NormalizeDateTime turns an unparseable value into null rather than keeping the raw text.
      tertiary = ImportHelpers.NormalizeDateTime(GetChildText(xmlNode, Resources.Messages.Xu()));
    }
    var primaryCodes = new Dictionary<string, List<string>>(StringComparer.Ordinal);
    var secondaryCodes = new Dictionary<string, List<string>>(StringComparer.Ordinal);
    var xmlNodeList = documentElement.SelectNodes(Resources.Messages.XV());
    if (xmlNodeList != null)
    {
      foreach (XmlNode item in xmlNodeList)
      {
        // Groups that share an id merge into one list, and a non-element node uses a() as its key.
        var key = ((item is XmlElement xmlElement ? xmlElement.GetAttribute(Resources.Messages.Xv()) : Resources.Messages.a()) ?? string.Empty).Trim();
        var childNodes = item.SelectNodes(Resources.Messages.XW());
        if (childNodes == null)
        {
          continue;
        }

        foreach (XmlNode child in childNodes)
        {
          var code = GetChildText(child, Resources.Messages.Xw());
          var kind = GetChildText(child, Resources.Messages.XX()).ToUpperInvariant();
          if (code.Length == 0)
          {
            continue;
          }

          Dictionary<string, List<string>> target;
          // Kind aa feeds primaryCodes and Xx feeds secondaryCodes, while other kinds and empty
          // codes are skipped. List.Contains is ordinal, so each code is kept once per id in
          // first-seen order.
          if (string.Equals(kind, Resources.Messages.aa(), StringComparison.Ordinal))
          {
            target = primaryCodes;
          }
          else
          {
            if (!string.Equals(kind, Resources.Messages.Xx(), StringComparison.Ordinal))
            {
              continue;
            }
            target = secondaryCodes;
          }
          List<string> codes;
          if (!target.TryGetValue(key, out codes))
          {
            codes = (target[key] = new List<string>());
          }
          if (!codes.Contains(code))
          {
            codes.Add(code);
          }
        }
      }
    }
    var rows = new List<string[]> { (string[])ImportHelpers.FullHeaders.Clone() };
    var duplicates = new List<DataBag>();
    var fractionsReplaced = false;
    var entryNodes = documentElement.SelectNodes(Resources.Messages.XY());
    if (entryNodes != null)
    {
      foreach (XmlNode entry in entryNodes)
      {
        var id = ((entry is XmlElement entryElement ? entryElement.GetAttribute(Resources.Messages.Xv()) : Resources.Messages.a()) ?? string.Empty).Trim();
        var first = GetChildText(entry, Resources.Messages.Xy());
        if (first.Length == 0)
        {
          first = GetChildText(entry, Resources.Messages.XZ());
        }
        var second = GetChildText(entry, Resources.Messages.Xz());
        var third = GetChildText(entry, Resources.Messages.xA());
        // The three fields are compared, joined, before and after replacement, and any change sets
        // one flag that yields a single report line for the whole document.
        if (isLatinEncoding)
        {
          var original = first + Resources.Messages.PI() + second + Resources.Messages.PI() + third;
          first = ReplaceVulgarFractions(first);
          second = ReplaceVulgarFractions(second);
          third = ReplaceVulgarFractions(third);
          if (!string.Equals(first + Resources.Messages.PI() + second + Resources.Messages.PI() + third, original, StringComparison.Ordinal))
          {
            fractionsReplaced = true;
          }
        }
        var main = GetChildText(entry, Resources.Messages.xa());
        var aliases = new List<string>();
        // Aliases skip empty values, the main value ignoring case, and exact repeats, so at most
        // two are joined.
        foreach (var childName in new string[] { Resources.Messages.xB(), Resources.Messages.xb() })
        {
          var alias = GetChildText(entry, childName);
          if (alias.Length > 0 && !string.Equals(alias, main, StringComparison.OrdinalIgnoreCase) && !aliases.Contains(alias))
          {
            aliases.Add(alias);
          }
        }
        var firstCode = Resources.Messages.a();
        if (primaryCodes.TryGetValue(id, out var entryCodes))
        {
          // The list serves as both items and keys, and the first sorted code goes into the row.
          // When there are several codes, the row is recorded with all of them. Its number is
          // rows.Count + 1 with the header as row 1, so the first entry is row 2.
          var sorted = CollectionHelpers.SortByKeys<string>(entryCodes, (IReadOnlyList<string>)entryCodes);
          firstCode = sorted[0];
          if (sorted.Length > 1)
          {
            var duplicate = new DataBag();
            duplicate[Resources.Messages.wU()] = rows.Count + 1;
            duplicate[Resources.Messages.fl()] = sorted;
            duplicates.Add(duplicate);
          }
        }
        var joinedCodes = Resources.Messages.a();
        if (secondaryCodes.TryGetValue(id, out var otherCodes))
        {
          joinedCodes = string.Join(Resources.Messages.PI(), otherCodes);
        }
        // Counts rows after this add, header included: with 19999 rows present the sum is 20000
        // and passes, while 20000 gives 20001 and throws, so at most 19999 entries are read;
        // passing 0 skips the column check.
        ImportHelpers.ValidateLimits(rows.Count + 1, 0);
        // Values follow the FullHeaders order; secondary codes stay in first-seen order, unlike
        // the sorted primary code.
        rows.Add(new string[]
        {
          first,
          second,
          third,
          firstCode,
          GetChildText(entry, Resources.Messages.xC()),
          main,
          string.Join(Resources.Messages.PI(), aliases),
          id,
          GetChildText(entry, Resources.Messages.xc()),
          joinedCodes
        });
      }
    }
    // A header row alone means no entry node was found, and this is reported as unreadable even
    // though the XML loaded.
    if (rows.Count < 2)
    {
      throw ImportHelpers.CreateUnreadableError();
    }
    if (duplicates.Count > 0)
    {
      var count = duplicates.Count;
      // A single duplicate gets a fixed message, while more than one formats the count in
      // invariant culture.
      var message = (count == 1) ? Localizer.Translate(Resources.Messages.xd()) : Localizer.Format(Resources.Messages.xD(), new object[] { count.ToString(CultureInfo.InvariantCulture) });
      reportLines.Add(ImportHelpers.CreateTable(Resources.Messages.wo(), message, duplicates));
    }
    if (fractionsReplaced)
    {
      reportLines.Add(ImportHelpers.CreateTable(Resources.Messages.xE(), Localizer.Translate(Resources.Messages.xe()), null));
    }
    var table = new Table(Resources.Messages.iP(), rows);
    var tables = new Table[] { table };
    return new Document(global::Access.SourceFormat.Xml, text, null, tables, true, new Marker(primary, secondary, tertiary, quaternary), reportLines);
  }

  /// <summary>Encodages déclarés pour lesquels ¼ ½ ¾ sont remplacés</summary>
  private static readonly string[] LatinEncodingNames = new string[] { Resources.Messages.xF(), Resources.Messages.xf(), Resources.Messages.xG(), Resources.Messages.xg(), Resources.Messages.xH(), Resources.Messages.xh() };
}
