/*
 * Reads and writes a named, versioned profile of allowed and required characters, string-only
 * metadata and extension bags, an optional culture, inherited character rules and an enabled flag.
 * Read feeds nested inherited rules through CharacterRules.Read, and Write emits every field under
 * the same keys Read uses, so a written profile can be read back.
 */
using System.Collections.Generic;
using Access;
using Core;
using Resources;
using Messages = Resources.Messages;

namespace Models;

public sealed class RuleProfile : Serializable2
{
    public RuleProfile(string name, int version, IReadOnlyList<string> allowedCharacters, IReadOnlyList<string> requiredCharacters, DataBag metadata, DataBag extensions, PlanMode? culture, CharacterRules inheritedRules, bool isEnabled)
    {
        Name = name;
        Version = version;
        AllowedCharacters = allowedCharacters;
        RequiredCharacters = requiredCharacters;
        Metadata = metadata;
        Extensions = extensions;
        Culture = culture;
        InheritedRules = inheritedRules;
        IsEnabled = isEnabled;
    }

    public string Name { get; }

    public int Version { get; }

    public IReadOnlyList<string> AllowedCharacters { get; }

    public IReadOnlyList<string> RequiredCharacters { get; }

    public DataBag Metadata { get; }

    public DataBag Extensions { get; }

    public PlanMode? Culture { get; }

    public CharacterRules InheritedRules { get; }

    public bool IsEnabled { get; }

    /// <summary>
    /// Wraps a plain bag in a FieldReader so bags and readers share the same parsing.
    /// </summary>
    public static RuleProfile FromDictionary(DataBag values)
    {
        return Read(FieldReader.FromValues(values));
    }

    public static RuleProfile Read(FieldReader reader)
    {
        // The profile is read from the preview's request (ModifyEntry): its name, version, metadata
        // and enabled flag are the plan's reference, revision, typed logins and re-read flag the
        // preview sends under ES, Es, EU and Ew (NameKey, VersionKey, MetadataKey and IsEnabledKey
        // are other records' keys). Missing metadata or extensions become empty bags, so Write
        // always emits both.
        DataBag metadata = reader.GetValuesOfOrNull(Messages.EU()) ?? new DataBag();
        // Extensions follow the same rule as metadata: a missing bag becomes empty.
        DataBag extensions = reader.GetValuesOfOrNull(Messages.ExtensionsKey()) ?? new DataBag();

        // Every metadata and extension value must be a string. The first non-string value throws a
        // request error naming its key, and this check runs before the name or version is read.
        foreach (KeyValuePair<string, object> entry in metadata)
        {
            if (!(entry.Value is string))
            {
                throw reader.BuildRequest(Messages.InvalidMetadataPrefix() + entry.Key, null);
            }
        }
        foreach (KeyValuePair<string, object> entry in extensions)
        {
            if (!(entry.Value is string))
            {
                throw reader.BuildRequest(Messages.InvalidExtensionPrefix() + entry.Key, null);
            }
        }

        FieldReader inherited = reader.GetObjectOrNull(Messages.InheritedRulesKey());
        // Missing character lists become empty arrays, and a missing enabled flag becomes false.
        return new RuleProfile(
            reader.GetString(Messages.ES()),
            reader.GetInt(Messages.Es()),
            reader.GetStringListOrNull(Messages.AllowedCharactersKey()) ?? new string[0],
            reader.GetStringListOrNull(Messages.RequiredCharactersKey()) ?? new string[0],
            metadata,
            extensions,
            reader.GetItemsOrNull<PlanMode>(Messages.CultureKey(), EnumLabels.LabelsForLowerH.FindCode),
            inherited == null ? CharacterRules.Empty : CharacterRules.Read(inherited),
            reader.GetBoolOrDefault(Messages.Ew(), false));
    }

    public void Write(JsonWriter writer, bool omitSensitive)
    {
        writer.BeginObject();
        writer.WriteName(Messages.ES()).WriteString(Name);
        writer.WriteName(Messages.Es()).Write(Version);
        writer.WriteName(Messages.AllowedCharactersKey()).Write((IEnumerable<string>)AllowedCharacters);
        writer.WriteName(Messages.RequiredCharactersKey()).Write((IEnumerable<string>)RequiredCharacters);
        writer.WriteName(Messages.EU()).Write((object)Metadata);
        writer.WriteName(Messages.ExtensionsKey()).Write((object)Extensions);
        // An unset culture is written as a null string rather than omitted; a set culture is
        // written as its label.
        writer.WriteName(Messages.CultureKey()).WriteString(Culture.HasValue ? EnumLabels.GetLabel(Culture.Value) : null);
        writer.WriteName(Messages.InheritedRulesKey()).Write((Serializable2)InheritedRules);
        writer.WriteName(Messages.Ew()).Write(IsEnabled);
        writer.EndContainer();
    }
}
