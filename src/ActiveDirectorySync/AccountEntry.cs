using System;
using System.Collections.Generic;
using Core;
using Reporting;

namespace ActiveDirectorySync;

/// <summary>
/// Compte de l'annuaire avec ses attributs, sérialisable en JSON.
/// </summary>
public sealed class AccountEntry : Serializable2
{
    private readonly Guid _guid;
    private readonly string _accountName;
    private readonly string _displayName;
    private readonly Nullable<int> _accountFlags;
    private readonly string _description;
    private readonly bool _isEnabled;
    private readonly IReadOnlyList<Guid> _memberGuids;
    private readonly DataBag _properties;
    private readonly bool _isSpecial;
    private readonly bool _hasExpiry;

    public Guid Guid => _guid;

    public string AccountName => _accountName;

    public string DisplayName => _displayName;

    public Nullable<int> AccountFlags => _accountFlags;

    public string Description
    {
        get => _description;
    }

    public bool IsEnabled => _isEnabled;

    public IReadOnlyList<Guid> MemberGuids
    {
        get => _memberGuids;
    }

    public DataBag Properties => _properties;

    public bool IsSpecial => _isSpecial;

    public bool HasExpiry => _hasExpiry;

    /// <summary>
    /// MemberGuids stays null when the binding has none. Write then omits the field, whereas an
    /// empty list would be written.
    /// </summary>
    internal AccountEntry(Binding binding)
    {
        _guid = binding.Id;
        _accountName = binding.ObjectClass;
        _displayName = binding.DistinguishedName;
        _accountFlags = binding.SortOrder;
        _description = binding.Tag;
        _isEnabled = binding.IsProtected;
        _properties = Binding.CloneAttributes(binding.Attributes);
        _isSpecial = binding.HasChildren;
        // Only whether an expiry exists is kept, not its value.
        _hasExpiry = binding.HasChildrenState.HasValue;
        if (binding.Links != null)
        {
            var guids = new List<Guid>(binding.Links.Count);
            foreach (string text in binding.Links)
            {
                // new Guid throws on malformed text, so one bad member stops the whole
                // construction.
                guids.Add(new Guid(text));
            }

            _memberGuids = guids;
        }
    }

    /// <summary>Renvoie la première valeur d'un attribut, null si absent.</summary>
    public string GetFirst(string name)
    {
        // A list yields its first element. An empty list gives null, the same as a missing
        // attribute.
        object value = Properties.Get(name, null);
        if (value is IReadOnlyList<object> list)
        {
            value = list.Count > 0 ? list[0] : null;
        }

        return value == null ? null : Binding.FormatValue(value);
    }

    /// <summary>
    /// Sérialise le compte sous forme d'objet JSON.
    /// </summary>
    public void Write(JsonWriter writer, bool omitSensitive)
    {
        writer.BeginObject();
        writer.WriteName(Resources.Messages.EO()).Write(Guid);
        writer.WriteName(Resources.Messages.dY()).WriteString(AccountName);
        writer.WriteName(Resources.Messages.Im()).WriteString(DisplayName);
        writer.WriteName(Resources.Messages.nC()).Write(AccountFlags);
        writer.WriteName(Resources.Messages.Nu()).WriteString(Description);
        writer.WriteName(Resources.Messages.nc()).Write(IsEnabled);
        writer.WriteName(Resources.Messages.nD()).Write((object)Properties);
        if (MemberGuids != null)
        {
            writer.WriteName(Resources.Messages.nd()).Write((IEnumerable<Guid>)MemberGuids);
        }
        // IsSpecial is written only inside this nested object, so it is absent for accounts with
        // no expiry.
        if (HasExpiry)
        {
            writer.WriteName(Resources.Messages.KI()).BeginObject().WriteName(Resources.Messages.nE()).Write(IsSpecial).EndContainer();
        }
        writer.EndContainer();
    }
}
