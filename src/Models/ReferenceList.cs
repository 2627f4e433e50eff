/*
 * Wraps a count and a list of Reference items for saving to and loading from a JSON object, with
 * each item handled by Reference.Read and Reference.Write.
 */
using System;
using System.Collections.Generic;
using Core;
using Messages = Resources.Messages;

namespace Models;

public sealed class ReferenceList : Serializable2
{
   private readonly int count;
   private readonly IReadOnlyList<Reference> items;

   public int Count() => this.count;
   public IReadOnlyList<Reference> Items() => this.items;
   /// <summary>
   /// Uses 1 for the count, as DocumentStore.Snapshot does, with an empty array.
   /// </summary>
   public static readonly ReferenceList Empty = new(1, Array.Empty<Reference>());

   public ReferenceList(
      int count,
      IReadOnlyList<Reference> items)
   {
      this.count = count;
      this.items = items;
   }
   /// <summary>
   /// Messages.hZ(), given to the reader here, is the code DocumentStore.Refresh checks for when it
   /// leaves load errors unwrapped.
   /// </summary>
   public static ReferenceList Load(DataBag data) => Read(new(data, Messages.hZ(), 500, Messages.a()));
   public static ReferenceList Read(FieldReader reader) => new
      (
         reader.GetInt(Messages.eU()),
         reader.GetItems<Reference>(Messages.Pt(), Reference.Read)
      );

   public void Write(JsonWriter writer, bool flag)
   {
      writer.BeginObject();
      writer.WriteName(Messages.eU()).Write(this.Count());
      writer.WriteName(Messages.Pt()).Write(this.Items());
      writer.EndContainer();
   }
}
