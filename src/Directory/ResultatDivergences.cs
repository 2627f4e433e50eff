/*
 * Immutable result types: a directory entry with name, code and label; a listing of entries with
 * enabled, shared and locked flags plus an owner and a description; and a success flag with an
 * optional message.
 */
#nullable enable
using System.Collections.Generic;

namespace Directory;

public sealed class DirectoryEntry
{
    private readonly string name;

    private readonly string code;

    private readonly string label;

    public string Name => name;

    public string Code => code;

    public string Label => label;

    public DirectoryEntry(string name, string code, string label)
    {
        this.name = name;
        this.code = code;
        this.label = label;
    }
}

public sealed class DirectoryListing
{
    private readonly bool isEnabled;

    private readonly System.Collections.Generic.IReadOnlyList<DirectoryEntry> entries;

    private readonly string? owner;

    private readonly bool isShared;

    private readonly string description;

    private readonly bool isLocked;

    public bool IsEnabled => isEnabled;

    public System.Collections.Generic.IReadOnlyList<DirectoryEntry> Entries => entries;

    /// <summary>
    /// Owner is null when the listing has no owner, as in CreateDefault.
    /// </summary>
    public string? Owner => owner;

    public bool IsShared => isShared;

    public string Description => description;

    public bool IsLocked => isLocked;

    public DirectoryListing(bool isEnabled, System.Collections.Generic.IReadOnlyList<DirectoryEntry> entries, string? proprietaire, bool isShared, string description, bool isLocked)
    {
        this.isEnabled = isEnabled;
        this.entries = entries;
        owner = proprietaire;
        this.isShared = isShared;
        this.description = description;
        this.isLocked = isLocked;
    }

    /// <summary>
    /// The default listing is enabled, shared and not locked, with no entries, no owner and a
    /// description taken from resources; Array.Empty gives one shared zero-length array.
    /// </summary>
    public static DirectoryListing CreateDefault() => new DirectoryListing(isEnabled: true, entries: System.Array.Empty<DirectoryEntry>(), proprietaire: null, true, Resources.Messages.go(), false);
}

public sealed class ValidationResult
{
    private readonly bool isSuccess;

    private readonly string? message;

    public bool IsSuccess => isSuccess;

    public string? Message => message;

    /// <summary>
    /// Message may be null whether or not the result succeeded; nothing here ties it to IsSuccess.
    /// </summary>
    public ValidationResult(bool isSuccess, string? message)
    {
        this.isSuccess = isSuccess;
        this.message = message;
    }
}
