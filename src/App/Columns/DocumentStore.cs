/*
 * Holds the Reference entries from one JSON file in memory, lets callers add or replace entries,
 * and writes them back. Refresh reloads the list from disk, Upsert edits it, and Save writes the
 * current Snapshot. Until Refresh runs, the list is empty, so an earlier Save writes only what
 * Upsert added.
 */
using System;
using System.Collections.Generic;
using Access;
using App.Commands;
using Core;
using Models;
using Messages = Resources.Messages;

namespace App.Columns;

public sealed class DocumentStore
{
   private readonly FileSystem fileSystem;
   private readonly string path;
   private readonly ProgressReporter reporter;
   private readonly List<Reference> entries = [];

   public DocumentStore(FileSystem fileSystem, string path, ProgressReporter reporter)
   {
      this.fileSystem = fileSystem;
      this.path = path;
      this.reporter = reporter;
   }

   public ReferenceList Refresh()
   {
      this.entries.Clear();
      if (this.fileSystem.FileExists(this.path))
      {
         ReferenceList list;
         // When a load fails with an error code other than Messages.hZ() (the code
         // ReferenceList.Load gives its reader), the error is rethrown under that code with the
         // path in the message.
         try { list = ReferenceList.Load(Json.ParseObject(this.fileSystem.ReadAllText(this.path))); }
         catch (ServiceException ex) when (ex.ErrorCode() != Messages.hZ())
         { throw new ServiceException(Messages.hZ(), Localizer.Format(Messages.WQ(), this.path), 500, null); }
         this.entries.AddRange(list.Items());
      }
      return this.Snapshot();
   }

   public ReferenceList Snapshot() => new(1, this.entries.ToArray());

   public void Upsert(string key, string? cle, ReferenceTarget target)
   {
      var value = TextNormalizer.NormalizeWithMode(key, ViewMode.Table);
      // An entry is replaced when both its normalized value and its target match, so keys that
      // normalize alike share one slot.
      this.entries.RemoveAll(entry => string.Equals(entry.Value(), value, StringComparison.Ordinal) && entry.Target() == target);
      this.entries.Add(new Reference(key, value, cle, this.reporter.CurrentDate(), target));
   }

   public void Save() => this.fileSystem.WriteObject(this.path, this.Snapshot());
}
