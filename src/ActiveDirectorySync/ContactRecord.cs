/*
 * Holds one immutable record with a GroupRole kind, naming and text fields, and optional parent
 * and owner ids, and writes it as a single JSON object. All nine values come from the constructor
 * and are never reassigned, so IsAnonymous and Write see only construction-time data.
 */
using Access;
using Core;
using Resources;
using Messages = Resources.Messages;
using System;

namespace ActiveDirectorySync;

public sealed class ContactRecord : Serializable2
{
    private readonly GroupRole kind;

    private readonly string title;

    private readonly string name;

    private readonly string email;

    private readonly Guid? parentId;

    private readonly Guid? ownerId;

    private readonly string label;

    private readonly string note;

    private readonly string code;

    public GroupRole Kind()
    {
        return kind;
    }

    public string Title
    {
        get
        {
            return title;
        }
    }

    public string Name()
    {
        return name;
    }

    public string Email()
    {
        return email;
    }

    public Guid? ParentId()
    {
        return parentId;
    }

    public Guid? OwnerId()
    {
        return ownerId;
    }

    public string Label
    {
        get
        {
            return label;
        }
    }

    public string Note
    {
        get
        {
            return note;
        }
    }

    public string Code()
    {
        return code;
    }

    /// <summary>
    /// Parameters map by position: cle becomes Title and libelle becomes Label. Nothing is
    /// validated, so nulls are stored as given.
    /// </summary>
    public ContactRecord(GroupRole kind, string cle, string name, string email, Guid? parentId, Guid? ownerId, string libelle, string note, string code)
    {
        this.kind = kind;
        title = cle;
        this.name = name;
        this.email = email;
        this.parentId = parentId;
        this.ownerId = ownerId;
        label = libelle;
        this.note = note;
        this.code = code;
    }

    /// <summary>
    /// True only when neither a parent id nor an owner id is set. Having either one, or both, makes
    /// it false.
    /// </summary>
    public bool IsAnonymous()
    {
        if (!ParentId().HasValue)
        {
            return !OwnerId().HasValue;
        }
        return false;
    }

    /// <summary>
    /// Fields go out in a fixed order inside one object. The kind is written as its EnumLabels
    /// label, not its numeric value. The nullable ids use the Write overload rather than
    /// WriteString, so a missing id reaches the writer as a null Guid.
    /// </summary>
    public void Write(JsonWriter writer, bool omitSensitive)
    {
        writer.BeginObject();
        writer.WriteName(Messages.PL()).WriteString(EnumLabels.GetLabel(Kind()));
        writer.WriteName(Messages.SQ()).WriteString(Title);
        writer.WriteName(Messages.dX()).WriteString(Name());
        writer.WriteName(Messages.hs()).WriteString(Email());
        writer.WriteName(Messages.aMA()).Write(ParentId());
        writer.WriteName(Messages.aMa()).Write(OwnerId());
        writer.WriteName(Messages.aKZ()).WriteString(Label);
        writer.WriteName(Messages.Qj()).WriteString(Note);
        writer.EndContainer();
    }
}
