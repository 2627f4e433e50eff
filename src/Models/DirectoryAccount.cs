/*
 * Holds one directory account as a read-only record and converts it to and from keyed data. Read
 * looks up each value in a FieldReader by a key from Resources.Messages and passes all of them
 * straight to the constructor. Write emits the same keys in the same order through a JsonWriter,
 * so reader and writer stay aligned only while both use the same key methods. Enum-valued fields
 * travel as text labels: EnumLabels.GetLabel produces them, and the matching EnumLabels lookup's
 * FindCode parses them back. The constructor only assigns its arguments and does no validation.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Access;

using Core;

namespace Models
{
  public sealed class DirectoryAccount : Serializable2
  {
    private readonly Guid accountId;

    /// <summary>
    /// Exposed through the SecurityId property; the constructor receives it as sid.
    /// </summary>
    private readonly string securityId;

    /// <summary>
    /// Read takes this with GetInt; nothing in this class limits its range.
    /// </summary>
    private readonly int sequence;

    /// <summary>
    /// Distinguished name and parent path are stored and written as plain strings, with no parsing
    /// of their structure here.
    /// </summary>
    private readonly string distinguishedName;

    private readonly string parentPath;

    /// <summary>
    /// Never null: Read gets it through GetItems with LabelsForM.FindCode, unlike account type and
    /// role, which go through GetItemsOrNull.
    /// </summary>
    private readonly ScopeKind scope;

    private readonly string samAccountName;

    /// <summary>
    /// Read uses GetStringOrNull for display name, surname, email, phone, title, department, office
    /// location, manager, home folder, note and the four address fields, so any of them may be
    /// null. Security id, distinguished name, parent path, account name and common name come from
    /// GetString instead.
    /// </summary>
    private readonly string displayName;

    private readonly string commonName;

    private readonly string surname;

    private readonly string email;

    private readonly string phone;

    private readonly string title;

    private readonly string department;

    /// <summary>
    /// Disabled, mailEnabled, temporary and blocked are plain bools read with GetBool, so in this
    /// type they always hold true or false.
    /// </summary>
    private readonly bool disabled;

    private readonly string officeLocation;

    /// <summary>
    /// Null when no account type is stored; Read parses it with GetItemsOrNull and
    /// LabelsForLowerK.FindCode.
    /// </summary>
    private readonly AccountIdKind? accountType;

    private readonly string manager;

    private readonly bool mailEnabled;

    /// <summary>
    /// Nullable. Read gets both this and lastLogon with GetEnumOrNull, and Write passes the
    /// nullable value itself to Write.
    /// </summary>
    private readonly CalendarDate? expiry;

    private readonly string homeFolder;

    /// <summary>
    /// Filled from the constructor parameter cles, and plainKeys from clesClaires; Read gets both
    /// with GetStringList.
    /// </summary>
    private readonly IReadOnlyList<string> memberOf;

    private readonly IReadOnlyList<string> plainKeys;

    private readonly string note;

    /// <summary>
    /// Has three states, true, false or null, and is read with GetNullableBool.
    /// </summary>
    private readonly bool? active;

    /// <summary>
    /// Holds the Guids from GetGuidList and is filled from the groupesGeres parameter.
    /// </summary>
    private readonly IReadOnlyList<Guid> managedGroups;

    /// <summary>
    /// Non-nullable and parsed with LabelsForL.FindCode. Role below is nullable and is parsed with
    /// LabelsForLowerL.FindCode.
    /// </summary>
    private readonly AccountCategory status;

    private readonly bool temporary;

    private readonly RestrictionReason? role;

    private readonly bool blocked;

    private readonly string city;

    private readonly string region;

    private readonly string country;

    private readonly string zipCode;

    private readonly CalendarDate? lastLogon;

    /// <summary>
    /// Each getter and property below only returns its field. None computes or checks anything, so
    /// a null that was read in is handed back as null.
    /// </summary>
    [SpecialName]
    public Guid GetAccountId()
    {
      return this.accountId;
    }

    public string SecurityId {
      get
      {
        return this.securityId;
      }
    }

    [SpecialName]
    public int GetSequence()
    {
      return this.sequence;
    }

    public string DistinguishedName {
      get
      {
        return this.distinguishedName;
      }
    }

    public string ParentPath {
      get
      {
        return this.parentPath;
      }
    }

    [SpecialName]
    public ScopeKind GetScope()
    {
      return this.scope;
    }

    public string SamAccountName {
      get
      {
        return this.samAccountName;
      }
    }

    [SpecialName]
    public string GetDisplayName()
    {
      return this.displayName;
    }

    public string CommonName {
      get
      {
        return this.commonName;
      }
    }

    [SpecialName]
    public string GetSurname()
    {
      return this.surname;
    }

    [SpecialName]
    public string GetEmail()
    {
      return this.email;
    }

    [SpecialName]
    public string GetPhone()
    {
      return this.phone;
    }

    [SpecialName]
    public string GetTitle()
    {
      return this.title;
    }

    [SpecialName]
    public string GetDepartment()
    {
      return this.department;
    }

    [SpecialName]
    public bool IsDisabled()
    {
      return this.disabled;
    }

    [SpecialName]
    public string GetOfficeLocation()
    {
      return this.officeLocation;
    }

    [SpecialName]
    public AccountIdKind? GetAccountType()
    {
      return this.accountType;
    }

    [SpecialName]
    public string GetManager()
    {
      return this.manager;
    }

    [SpecialName]
    public bool IsMailEnabled()
    {
      return this.mailEnabled;
    }

    [SpecialName]
    public CalendarDate? GetExpiry()
    {
      return this.expiry;
    }

    [SpecialName]
    public string GetHomeFolder()
    {
      return this.homeFolder;
    }

    /// <summary>
    /// Returns the stored list itself, so callers see the same list object the constructor was
    /// given.
    /// </summary>
    public IReadOnlyList<string> MemberOf {
      get
      {
        return this.memberOf;
      }
    }

    public IReadOnlyList<string> PlainKeys {
      get
      {
        return this.plainKeys;
      }
    }

    [SpecialName]
    public string GetNote()
    {
      return this.note;
    }

    [SpecialName]
    public bool? GetActive()
    {
      return this.active;
    }

    public IReadOnlyList<Guid> ManagedGroups {
      get
      {
        return this.managedGroups;
      }
    }

    [SpecialName]
    public AccountCategory GetStatus()
    {
      return this.status;
    }

    [SpecialName]
    public bool IsTemporary()
    {
      return this.temporary;
    }

    [SpecialName]
    public RestrictionReason? GetRole()
    {
      return this.role;
    }

    [SpecialName]
    public bool IsBlocked()
    {
      return this.blocked;
    }

    [SpecialName]
    public string GetCity()
    {
      return this.city;
    }

    [SpecialName]
    public string GetRegion()
    {
      return this.region;
    }

    [SpecialName]
    public string GetCountry()
    {
      return this.country;
    }

    [SpecialName]
    public string GetZipCode()
    {
      return this.zipCode;
    }

    [SpecialName]
    public CalendarDate? GetLastLogon()
    {
      return this.lastLogon;
    }

    /// <summary>
    /// Assigns each argument to its field in parameter order, with no null checks and no copying of
    /// the lists. Many neighbouring parameters are strings, so a caller that swaps two of them,
    /// such as email and phone, still compiles and silently stores each in the other's field.
    /// </summary>
    public DirectoryAccount(Guid accountId,
    string sid, int sequence,
    string dn, string parent,
    ScopeKind scope, string sam,
    string displayName, string cn,
    string surname, string email,
    string phone, string title,
    string department, bool disabled,
    string officeLocation, AccountIdKind? accountType,
    string manager, bool mailEnabled,
    CalendarDate? expiry, string homeFolder,
    IReadOnlyList<string> cles,
    IReadOnlyList<string> clesClaires,
    string note, bool? active,
    IReadOnlyList<Guid> groupesGeres,
    AccountCategory status, bool temporary,
    RestrictionReason? role, bool blocked,
    string city, string region,
    string country, string zipCode,
    CalendarDate? lastLogon)
    {
      this.accountId = accountId;
      this.securityId = sid;
      this.sequence = sequence;
      this.distinguishedName = dn;
      this.parentPath = parent;
      this.scope = scope;
      this.samAccountName = sam;
      this.displayName = displayName;
      this.commonName = cn;
      this.surname = surname;
      this.email = email;
      this.phone = phone;
      this.title = title;
      this.department = department;
      this.disabled = disabled;
      this.officeLocation = officeLocation;
      this.accountType = accountType;
      this.manager = manager;
      this.mailEnabled = mailEnabled;
      this.expiry = expiry;
      this.homeFolder = homeFolder;
      this.memberOf = cles;
      this.plainKeys = clesClaires;
      this.note = note;
      this.active = active;
      this.managedGroups = groupesGeres;
      this.status = status;
      this.temporary = temporary;
      this.role = role;
      this.blocked = blocked;
      this.city = city;
      this.region = region;
      this.country = country;
      this.zipCode = zipCode;
      this.lastLogon = lastLogon;
    }

    /// <summary>
    /// Builds the account in a single constructor call, so the argument order must match the
    /// parameter list exactly. Each value is looked up by the same Resources.Messages key that
    /// Write uses. An exception from any reader call leaves this method, so no partly filled
    /// account is returned.
    /// </summary>
    public static DirectoryAccount Read(FieldReader reader)
    {
      return new DirectoryAccount(reader.GetGuid(Resources.Messages.AccountIdKey()), reader.GetString(Resources.Messages.SecurityIdKey()), reader.GetInt(Resources.Messages.SequenceKey()), reader.GetString(Resources.Messages.DistinguishedNameKey()), reader.GetString(Resources.Messages.ParentPathKey()), reader.GetItems<ScopeKind>(Resources.Messages.ScopeKey(), new Func<string, ScopeKind?>(EnumLabels.LabelsForM.FindCode)), reader.GetString(Resources.Messages.SamAccountNameKey()), reader.GetStringOrNull(Resources.Messages.DisplayNameKey()), reader.GetString(Resources.Messages.CommonNameKey()), reader.GetStringOrNull(Resources.Messages.SurnameKey()), reader.GetStringOrNull(Resources.Messages.EmailKey()), reader.GetStringOrNull(Resources.Messages.PhoneKey()), reader.GetStringOrNull(Resources.Messages.TitleKey()), reader.GetStringOrNull(Resources.Messages.DepartmentKey()), reader.GetBool(Resources.Messages.DisabledKey()), reader.GetStringOrNull(Resources.Messages.OfficeLocationKey()), reader.GetItemsOrNull<AccountIdKind>(Resources.Messages.AccountTypeKey(), new Func<string, AccountIdKind?>(EnumLabels.LabelsForLowerK.FindCode)), reader.GetStringOrNull(Resources.Messages.ManagerKey()), reader.GetBool(Resources.Messages.MailEnabledKey()), reader.GetEnumOrNull(Resources.Messages.ExpiryKey()), reader.GetStringOrNull(Resources.Messages.HomeFolderKey()), reader.GetStringList(Resources.Messages.MemberOfKey()), reader.GetStringList(Resources.Messages.PlainKeysKey()), reader.GetStringOrNull(Resources.Messages.NoteKey()), reader.GetNullableBool(Resources.Messages.ActiveKey()), reader.GetGuidList(Resources.Messages.ManagedGroupsKey()), reader.GetItems<AccountCategory>(Resources.Messages.StatusKey(), new Func<string, AccountCategory?>(EnumLabels.LabelsForL.FindCode)), reader.GetBool(Resources.Messages.TemporaryKey()), reader.GetItemsOrNull<RestrictionReason>(Resources.Messages.RoleKey(), new Func<string, RestrictionReason?>(EnumLabels.LabelsForLowerL.FindCode)), reader.GetBool(Resources.Messages.BlockedKey()), reader.GetStringOrNull(Resources.Messages.CityKey()), reader.GetStringOrNull(Resources.Messages.RegionKey()), reader.GetStringOrNull(Resources.Messages.CountryKey()), reader.GetStringOrNull(Resources.Messages.ZipCodeKey()), reader.GetEnumOrNull(Resources.Messages.LastLogonKey()));
    }

    /// <summary>
    /// Emits one JSON object with every field in Read's order. Optional fields are still written,
    /// with their null values passed to the writer.
    /// </summary>
    public void Write(JsonWriter writer, bool nested)
    {
      writer.BeginObject();
      // Guid, int and bool values go through the typed Write overloads, while strings use
      // WriteString.
      writer.WriteName(Resources.Messages.AccountIdKey()).Write(this.GetAccountId());
      writer.WriteName(Resources.Messages.SecurityIdKey()).WriteString(this.SecurityId);
      writer.WriteName(Resources.Messages.SequenceKey()).Write(this.GetSequence());
      writer.WriteName(Resources.Messages.DistinguishedNameKey()).WriteString(this.DistinguishedName);
      writer.WriteName(Resources.Messages.ParentPathKey()).WriteString(this.ParentPath);
      // Scope is written as its text label. Read turns it back with EnumLabels.LabelsForM.FindCode,
      // so GetLabel and that parser must agree on every ScopeKind value.
      writer.WriteName(Resources.Messages.ScopeKey()).WriteString(EnumLabels.GetLabel(this.GetScope()));
      writer.WriteName(Resources.Messages.SamAccountNameKey()).WriteString(this.SamAccountName);
      writer.WriteName(Resources.Messages.DisplayNameKey()).WriteString(this.GetDisplayName());
      writer.WriteName(Resources.Messages.CommonNameKey()).WriteString(this.CommonName);
      writer.WriteName(Resources.Messages.SurnameKey()).WriteString(this.GetSurname());
      writer.WriteName(Resources.Messages.EmailKey()).WriteString(this.GetEmail());
      writer.WriteName(Resources.Messages.PhoneKey()).WriteString(this.GetPhone());
      writer.WriteName(Resources.Messages.TitleKey()).WriteString(this.GetTitle());
      writer.WriteName(Resources.Messages.DepartmentKey()).WriteString(this.GetDepartment());
      writer.WriteName(Resources.Messages.DisabledKey()).Write(this.IsDisabled());
      writer.WriteName(Resources.Messages.OfficeLocationKey()).WriteString(this.GetOfficeLocation());
      // Account type may be null, so its label is looked up only when a value is present.
      // Otherwise WriteString gets null, which mirrors Read's GetItemsOrNull for this key.
      JsonWriter accountTypeWriter = writer.WriteName(Resources.Messages.AccountTypeKey());
      AccountIdKind? currentAccountType = this.GetAccountType();
      accountTypeWriter.WriteString(currentAccountType.HasValue ? EnumLabels.GetLabel(currentAccountType.GetValueOrDefault()) : null);
      writer.WriteName(Resources.Messages.ManagerKey()).WriteString(this.GetManager());
      writer.WriteName(Resources.Messages.MailEnabledKey()).Write(this.IsMailEnabled());
      // Expiry is written as the nullable CalendarDate itself, not as a label, and Read gets it
      // back under the same key with GetEnumOrNull.
      writer.WriteName(Resources.Messages.ExpiryKey()).Write(this.GetExpiry());
      writer.WriteName(Resources.Messages.HomeFolderKey()).WriteString(this.GetHomeFolder());
      // MemberOf and PlainKeys are written as whole lists, the form that Read takes back with
      // GetStringList.
      writer.WriteName(Resources.Messages.MemberOfKey()).Write(this.MemberOf);
      writer.WriteName(Resources.Messages.PlainKeysKey()).Write(this.PlainKeys);
      writer.WriteName(Resources.Messages.NoteKey()).WriteString(this.GetNote());
      // Active is passed as a bool?, so its null state reaches the writer and is not turned into
      // false.
      writer.WriteName(Resources.Messages.ActiveKey()).Write(this.GetActive());
      // ManagedGroups is written as a list of Guids, which Read takes back with GetGuidList.
      writer.WriteName(Resources.Messages.ManagedGroupsKey()).Write(this.ManagedGroups);
      // Status is never null, unlike account type and role. Its label must be one that
      // EnumLabels.LabelsForL.FindCode accepts on read.
      writer.WriteName(Resources.Messages.StatusKey()).WriteString(EnumLabels.GetLabel(this.GetStatus()));
      writer.WriteName(Resources.Messages.TemporaryKey()).Write(this.IsTemporary());
      JsonWriter roleWriter = writer.WriteName(Resources.Messages.RoleKey());
      RestrictionReason? currentRole = this.GetRole();
      // The label is taken only when a role is present, matching GetItemsOrNull with
      // LabelsForLowerL.FindCode in Read.
      roleWriter.WriteString(currentRole.HasValue ? EnumLabels.GetLabel(currentRole.GetValueOrDefault()) : null);
      writer.WriteName(Resources.Messages.BlockedKey()).Write(this.IsBlocked());
      writer.WriteName(Resources.Messages.CityKey()).WriteString(this.GetCity());
      writer.WriteName(Resources.Messages.RegionKey()).WriteString(this.GetRegion());
      writer.WriteName(Resources.Messages.CountryKey()).WriteString(this.GetCountry());
      writer.WriteName(Resources.Messages.ZipCodeKey()).WriteString(this.GetZipCode());
      // LastLogon is the last field. EndContainer then closes the object that BeginObject opened.
      writer.WriteName(Resources.Messages.LastLogonKey()).Write(this.GetLastLogon());
      writer.EndContainer();
    }
  }
}
