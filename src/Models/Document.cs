using System;
using System.Collections.Generic;
using Access;
using ActiveDirectorySync;

namespace Models;

/// <summary>
/// Contexte du domaine de la session : serveur, domaine, stratégies de mot de passe, identité de
/// l'utilisateur et connexions à l'annuaire. Construit une fois par ConnectionResolver.Resolve.
/// </summary>
public sealed class Document
{
   private readonly bool isOpen;
   private readonly ProfileInfo owner;
   private readonly GroupSettings group;
   private readonly IReadOnlyList<string> items;
   private readonly IReadOnlyList<DocumentHeader> entries;
   private readonly int revision;
   private readonly bool isDraft;
   private readonly bool isArchived;
   private readonly ContactInfo contact;
   private readonly string reference;

   public Document(
      InstallMode mode,
      bool isOpen,
      string title,
      string code,
      ProfileInfo owner,
      GroupSettings group,
      IReadOnlyList<string> items,
      PageLayout layout,
      IReadOnlyList<DocumentHeader> entries,
      int revision,
      bool isDraft,
      bool isArchived,
      ContactInfo contact,
      string reference,
      Func<App.Accounts.Contact> resolver,
      IDirectoryClient notes,
      IDirectoryClient catalog)
   {
      this.Mode = mode;
      this.isOpen = isOpen;
      this.Title = title;
      this.Code = code;
      this.owner = owner;
      this.group = group;
      this.items = items;
      this.Layout = layout;
      this.entries = entries;
      this.revision = revision;
      this.isDraft = isDraft;
      this.isArchived = isArchived;
      this.contact = contact;
      this.reference = reference;
      this.Resolver = resolver;
      this.Notes = notes;
      this.Catalog = catalog;
   }

   public InstallMode Mode { get; }

   /// <summary>Session en lecture seule.</summary>
   public bool IsOpen() => this.isOpen;

   /// <summary>Serveur de la session.</summary>
   public string Title { get; }

   /// <summary>Adresse du catalogue global, ou null.</summary>
   public string Code { get; }

   /// <summary>Le domaine : racine DNS, nom NetBIOS, contexte de nommage, SID.</summary>
   public ProfileInfo Owner() => this.owner;

   /// <summary>Racine DNS et suffixes UPN du domaine.</summary>
   public IReadOnlyList<string> Items() => this.items;

   /// <summary>Stratégie de mot de passe du domaine.</summary>
   public PageLayout Layout { get; }

   /// <summary>Stratégies de mot de passe affinées.</summary>
   public IReadOnlyList<DocumentHeader> Entries() => this.entries;

   /// <summary>Historique des mots de passe retenu.</summary>
   public int Revision() => this.revision;

   public bool IsDraft() => this.isDraft;

   public bool IsArchived() => this.isArchived;

   /// <summary>Identité de l'utilisateur qui lance le programme.</summary>
   public ContactInfo Contact() => this.contact;

   /// <summary>Nom du poste.</summary>
   public string Reference() => this.reference;

   public Func<App.Accounts.Contact> Resolver { get; set; }

   /// <summary>Connexion au serveur (ou son enveloppe en lecture seule).</summary>
   public IDirectoryClient Notes { get; }

   /// <summary>Connexion au catalogue global, ou null.</summary>
   public IDirectoryClient Catalog { get; }
}
