using System;
using Access;
using Core;

namespace Models;

/// <summary>
/// Référence d'un envoi à planifier : identifiant, version, mode, auteur, poste, serveur, date,
/// année scolaire, état, logins retirés, envoi importé et empreinte du fichier.
/// </summary>
public sealed class DocumentRecord
{
   private readonly string name;
   private readonly int version;
   private readonly InstallMode kind;
   private readonly string code;
   private readonly string label;
   private readonly string hash;
   private readonly CalendarDate period;
   private readonly int index;
   private readonly bool isActive;
   private readonly bool isHidden;
   private readonly DateTimeOffset? startDate;
   private readonly DateTimeOffset? endDate;

   public DocumentRecord(
      string name,
      int version,
      InstallMode kind,
      string code,
      string label,
      string hash,
      CalendarDate period,
      int index,
      bool isActive,
      bool isHidden,
      ReferenceList retires,
      App.Accounts.Ticket source,
      string fileFingerprint,
      DateTimeOffset? startDate,
      DateTimeOffset? endDate)
   {
      this.name = name;
      this.version = version;
      this.kind = kind;
      this.code = code;
      this.label = label;
      this.hash = hash;
      this.period = period;
      this.index = index;
      this.isActive = isActive;
      this.isHidden = isHidden;
      this.Retires = retires;
      this.Source = source;
      this.FileFingerprint = fileFingerprint;
      this.startDate = startDate;
      this.endDate = endDate;
   }

   public string Name() => this.name;
   public int Version() => this.version;
   public InstallMode Kind() => this.kind;
   /// <summary>Utilisateur.</summary>
   public string Code() => this.code;
   /// <summary>Poste.</summary>
   public string Label() => this.label;
   /// <summary>Serveur.</summary>
   public string Hash() => this.hash;
   public CalendarDate Period() => this.period;
   /// <summary>Année scolaire.</summary>
   public int Index() => this.index;
   public bool IsActive() => this.isActive;
   public bool IsHidden() => this.isHidden;
   public DateTimeOffset? StartDate() => this.startDate;
   public DateTimeOffset? EndDate() => this.endDate;

   public ReferenceList Retires { get; }

   public App.Accounts.Ticket Source { get; }

   public string FileFingerprint { get; }
}
