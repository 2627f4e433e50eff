/*
 * Describes the settings of one sheet and converts them to and from keyed data. FromSource wraps a
 * DataBag in a root FieldReader and passes it to Read. Read parses columns and column indexes by
 * hand, then reads the remaining keys and calls the constructor. Write emits the same keys in
 * constructor order, and FindColumn searches the stored columns by name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Core;

using App.Accounts;

namespace Models
{
  public sealed class SheetDefinition : Serializable2
  {
    private readonly string sheetName;

    /// <summary>
    /// Each element is parsed by RuleSummary.Read through GetItems; filters are parsed the same way
    /// by LineBlock.Read.
    /// </summary>
    private readonly IReadOnlyList<RuleSummary> items;

    private readonly bool hidden;

    private readonly bool locked;

    private readonly int rowLimit;

    private readonly IReadOnlyList<string> headers;

    private readonly string signature;

    /// <summary>
    /// Kept as an ordered list of pairs rather than a dictionary, so Write reproduces the order in
    /// which Read built it. The constructor does not reject duplicate names.
    /// </summary>
    private readonly IReadOnlyList<KeyValuePair<string, LengthBounds>> columns;

    private readonly IReadOnlyList<int> columnIndexes;

    private readonly bool enabled;

    private readonly bool readOnly;

    private readonly IReadOnlyList<LineBlock> filters;

    public string SheetName
    {
      get
      {
        return this.sheetName;
      }
    }

    [SpecialName]
    public IReadOnlyList<RuleSummary> GetItems()
    {
      return this.items;
    }

    [SpecialName]
    public bool IsHidden()
    {
      return this.hidden;
    }

    [SpecialName]
    public bool IsLocked()
    {
      return this.locked;
    }

    [SpecialName]
    public int RowLimit()
    {
      return this.rowLimit;
    }

    [SpecialName]
    public IReadOnlyList<string> GetHeaders()
    {
      return this.headers;
    }

    public string Signature
    {
      get
      {
        return this.signature;
      }
    }

    public IReadOnlyList<KeyValuePair<string, LengthBounds>> Columns
    {
      get
      {
        return this.columns;
      }
    }

    [SpecialName]
    public IReadOnlyList<int> GetColumnIndexes()
    {
      return this.columnIndexes;
    }

    [SpecialName]
    public bool IsEnabled()
    {
      return this.enabled;
    }

    [SpecialName]
    public bool IsReadOnly()
    {
      return this.readOnly;
    }

    [SpecialName]
    public IReadOnlyList<LineBlock> GetFilters()
    {
      return this.filters;
    }

    public SheetDefinition(string feuille, IReadOnlyList<RuleSummary> items, bool hidden, bool locked, int rowLimit, IReadOnlyList<string> headers, string signature,
    IReadOnlyList<KeyValuePair<string, LengthBounds>> colonnes,
    IReadOnlyList<int> columnIndexes, bool enabled, bool readOnly,
    IReadOnlyList<LineBlock> filters)
    {
      this.sheetName = feuille;
      this.items = items;
      this.hidden = hidden;
      this.locked = locked;
      this.rowLimit = rowLimit;
      this.headers = headers;
      this.signature = signature;
      this.columns = colonnes;
      this.columnIndexes = columnIndexes;
      this.enabled = enabled;
      this.readOnly = readOnly;
      this.filters = filters;
    }

    /// <summary>
    /// Walks Columns in order and returns the first bounds whose key equals name under ordinal,
    /// case-sensitive comparison, or null if no key matches. For example, with columns [("Name",
    /// b1), ("name", b2)], FindColumn("name") returns b2 and FindColumn("NAME") returns null.
    /// </summary>
    public LengthBounds FindColumn(string name)
    {
      foreach (KeyValuePair<string, LengthBounds> column in this.Columns)
      {
        if (string.Equals(column.Key, name, StringComparison.Ordinal))
          return column.Value;
      }
      return null;
    }

    public static SheetDefinition FromSource(DataBag source)
    {
      // Starts a reader at RootPath, passing SheetReadError and 500 as its settings. The nested
      // column readers in Read take their codes from this reader.
      return SheetDefinition.Read(new FieldReader(source, Resources.Messages.SheetReadError(), 500, Resources.Messages.RootPath()));
    }

    public static SheetDefinition Read(FieldReader reader)
    {
      // Columns are read first, before any other key, so a malformed column fails before the sheet
      // name or flags are looked up.
      List<KeyValuePair<string, LengthBounds>> columnList = new List<KeyValuePair<string, LengthBounds>>();
      foreach (KeyValuePair<string, object> entry in reader.GetValuesOf(Resources.Messages.ColumnsKey()))
      {
        DataBag values = entry.Value as DataBag;
        // A column whose value is not a nested DataBag stops the whole read with an error whose
        // path is ColumnPathPrefix plus the column key.
        if (values == null)
          throw reader.BuildRequest(Resources.Messages.ColumnPathPrefix() + entry.Key, null);
        // Each column gets its own FieldReader that carries the parent's ErrorCode and StatusCode
        // and a path ending in the column key, so errors raised inside LengthBounds.Read name that
        // column.
        columnList.Add(new KeyValuePair<string, LengthBounds>(entry.Key, LengthBounds.Read(new FieldReader(values, reader.ErrorCode(), reader.StatusCode(), Resources.Messages.ColumnPathPrefix() + entry.Key))));
      }
      List<int> indexList = new List<int>();
      foreach (object value in reader.GetList(Resources.Messages.ColumnIndexesKey()))
      {
        // The pattern matches only a boxed int: a value of 3 stored as 3L or 3.0 throws here
        // instead of being converted.
        if (value is int index)
          indexList.Add(index);
        else
          throw reader.BuildRequest(Resources.Messages.ColumnIndexesKey(), null);
      }
      // Argument order must match the constructor. Sheet name and signature may be null because
      // they come from GetStringOrNull, and the column and index lists built above are passed in
      // directly.
      return new SheetDefinition(reader.GetStringOrNull(Resources.Messages.SheetNameKey()), reader.GetItems<RuleSummary>(Resources.Messages.ItemsKey(), RuleSummary.Read), reader.GetBool(Resources.Messages.HiddenKey()), reader.GetBool(Resources.Messages.LockedKey()), reader.GetInt(Resources.Messages.RowLimitKey()), reader.GetStringList(Resources.Messages.HeadersKey()), reader.GetStringOrNull(Resources.Messages.SignatureKey()), columnList, indexList, reader.GetBool(Resources.Messages.EnabledKey()), reader.GetBool(Resources.Messages.ReadOnlyKey()), reader.GetItems<LineBlock>(Resources.Messages.FiltersKey(), LineBlock.Read));
    }

    public void Write(JsonWriter writer, bool nested)
    {
      writer.BeginObject();
      writer.WriteName(Resources.Messages.SheetNameKey()).WriteString(this.SheetName);
      writer.WriteName(Resources.Messages.ItemsKey()).Write<RuleSummary>(this.GetItems());
      writer.WriteName(Resources.Messages.HiddenKey()).Write(this.IsHidden());
      writer.WriteName(Resources.Messages.LockedKey()).Write(this.IsLocked());
      writer.WriteName(Resources.Messages.RowLimitKey()).Write(this.RowLimit());
      writer.WriteName(Resources.Messages.HeadersKey()).Write(this.GetHeaders());
      writer.WriteName(Resources.Messages.SignatureKey()).WriteString(this.Signature);
      // Columns are written as a nested object keyed by column name, in list order, and
      // EndContainer must close it before the next name is written.
      writer.WriteName(Resources.Messages.ColumnsKey()).BeginObject();
      foreach (KeyValuePair<string, LengthBounds> column in this.Columns)
      {
        writer.WriteName(column.Key).Write(column.Value);
      }
      writer.EndContainer();
      // Indexes are written as a bare array of ints, the shape that Read's GetList loop walks.
      writer.WriteName(Resources.Messages.ColumnIndexesKey()).BeginArray();
      foreach (int index in this.GetColumnIndexes())
      {
        writer.Write(index);
      }
      writer.EndContainer();
      writer.WriteName(Resources.Messages.EnabledKey()).Write(this.IsEnabled());
      writer.WriteName(Resources.Messages.ReadOnlyKey()).Write(this.IsReadOnly());
      writer.WriteName(Resources.Messages.FiltersKey()).Write<LineBlock>(this.GetFilters());
      writer.EndContainer();
    }
  }
}
