/*
 * Represents a dossier as immutable data: a date, a label, lists of accounts and group entries, an
 * optional credential, tags, a page count, two key sets and a map from group name to member names.
 * Read gathers every field from a FieldReader, checks the group map by hand, and passes the fields
 * to the constructor, which builds the map. Write emits the same names with every set sorted, so
 * saving the same data gives the same JSON.
 */
using System;
using System.Collections.Generic;
using App.Commands;
using Core;
using App.Accounts;
using Messages = Resources.Messages;

namespace Models;

public sealed class Dossier : Serializable2
{
   private readonly DateTimeOffset date;
   private readonly string label;
   private readonly IReadOnlyList<DirectoryAccount> headers;
   private readonly IReadOnlyList<GroupEntry> lines;
   private readonly IReadOnlyList<GroupEntry> notes;
   private readonly Credential? state;
   private readonly IReadOnlyList<string> tags;
   private readonly int pageCount;
   private readonly HashSet<string> allowedKeys;
   private readonly HashSet<string> deniedKeys;
   /// <summary>
   /// Looked up ignoring case, while groupKeys keeps the names in the order they arrived, for
   /// writing.
   /// </summary>
   private readonly IReadOnlyDictionary<string, HashSet<string>> groups;
   private readonly IReadOnlyList<string> groupKeys;

   public DateTimeOffset Date() => this.date;
   public string Label() => this.label;
   public IReadOnlyList<DirectoryAccount> Headers() => this.headers;
   public IReadOnlyList<GroupEntry> Lines() => this.lines;
   public IReadOnlyList<GroupEntry> Notes() => this.notes;
   public Credential? State => this.state;
   public IReadOnlyList<string> Tags() => this.tags;
   public int PageCount() => this.pageCount;
   public HashSet<string> AllowedKeys() => this.allowedKeys;
   public HashSet<string> DeniedKeys() => this.deniedKeys;
   public IReadOnlyDictionary<string, HashSet<string>> Groups() => this.groups;
   public IReadOnlyList<string> GroupKeys() => this.groupKeys;

   public Dossier(
      DateTimeOffset date,
      string label,
      IReadOnlyList<DirectoryAccount> headers,
      IReadOnlyList<GroupEntry> lines,
      IReadOnlyList<GroupEntry> notes,
      Credential? objetEtat,
      IReadOnlyList<string> tags,
      int pageCount,
      HashSet<string> allowedKeys,
      HashSet<string> deniedKeys,
      IReadOnlyList<KeyValuePair<string, HashSet<string>>> cnParOu)
   {
      this.date = date;
      this.label = label;
      this.headers = headers;
      this.lines = lines;
      this.notes = notes;
      this.state = objetEtat;
      this.tags = tags;
      this.pageCount = pageCount;
      this.allowedKeys = allowedKeys;
      this.deniedKeys = deniedKeys;

      // A later pair whose key matches an earlier one ignoring case replaces that set in the map.
      // The keys list still records every pair's key, so GroupKeys can list a name more than once.
      var byKey = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
      var keys = new List<string>();
      foreach (var pair in cnParOu)
      {
         byKey[pair.Key] = pair.Value;
         keys.Add(pair.Key);
      }
      this.groups = byKey;
      this.groupKeys = keys;
   }
   public static Dossier Load(DataBag data) => Read(new(data, Messages.amd(), 500, Messages.a()));
   public static Dossier Read(FieldReader reader)
   {
      // A missing credential object gives null here and a null State below.
      var stateReader = reader.GetObjectOrNull(Messages.sk());

      var groupList = new List<KeyValuePair<string, HashSet<string>>>();
      foreach (var entry in reader.GetValuesOf(Messages.amE()))
      {
         // Every group value must be a list whose items are all strings. Otherwise the error names
         // Messages.ame() followed by the group's key.
         if (entry.Value is not IReadOnlyList<object> values)
         { throw reader.BuildRequest(Messages.ame() + entry.Key, null); }

         // Each group's members go into a set from CreateIgnoreCaseSet, so repeats within one
         // group collapse under that set's comparer.
         var set = CollectionHelpers.CreateIgnoreCaseSet();
         foreach (var item in values)
         {
            if (item is not string text)
            {
               throw reader.BuildRequest(Messages.ame() + entry.Key, null);
            }
            set.Add(text);
         }
         groupList.Add(new(entry.Key, set));
      }

      // Allowed and denied keys are built with ordinal comparison, so unlike group names they are
      // case-sensitive.
      return new
         (
            reader.GetDateTimeOffset(Messages.amF()),
            reader.GetString(Messages.ft()),
            reader.GetItems<DirectoryAccount>(Messages.fi(), DirectoryAccount.Read),
            reader.GetItems<GroupEntry>(Messages.SK(), GroupEntry.FromReader),
            reader.GetItems<GroupEntry>(Messages.sK(), GroupEntry.FromReader),
            stateReader == default ? default : Credential.FromReader(stateReader),
            reader.GetStringList(Messages.sL()),
            reader.GetInt(Messages.sl()),
            new(reader.GetStringList(Messages.amf()), StringComparer.Ordinal),
            new(reader.GetStringList(Messages.amG()), StringComparer.Ordinal),
            groupList
         );
   }

   public void Write(JsonWriter writer, bool flag)
   {
      writer.BeginObject();
      writer.WriteName(Messages.amF()).Write(this.Date());
      writer.WriteName(Messages.ft()).WriteString(this.Label());
      writer.WriteName(Messages.fi()).Write(this.Headers());
      writer.WriteName(Messages.SK()).Write(this.Lines());
      writer.WriteName(Messages.sK()).Write(this.Notes());
      writer.WriteName(Messages.sk()).Write(this.State!);
      writer.WriteName(Messages.sL()).Write(this.Tags());
      writer.WriteName(Messages.sl()).Write(this.PageCount());
      // Sorting the sets makes the output order independent of hash set order.
      writer.WriteName(Messages.amf()).Write(CollectionHelpers.SortStrings(this.AllowedKeys()));
      writer.WriteName(Messages.amG()).Write(CollectionHelpers.SortStrings(this.DeniedKeys()));
      writer.WriteName(Messages.amE()).BeginObject();
      // Groups are written in GroupKeys order, each with its member set sorted.
      foreach (var key in this.GroupKeys())
      {
         writer.WriteName(key).Write(CollectionHelpers.SortStrings(this.Groups()[key]));
      }
      writer.EndContainer();
      writer.EndContainer();
   }
}
