/*
 * Immutable set of five strings, with a factory that fills them from a DirectoryAccount.
 */
using Models;

namespace Advisor;

public sealed class FileSpec
{
    private readonly string title;

    private readonly string folder;

    private readonly string baseName;

    private readonly string prefix;

    private readonly string suffix;

    public string Title
    {
        get
        {
            return title;
        }
    }

    public string Folder()
    {
        return folder;
    }

    public string BaseName()
    {
        return baseName;
    }

    public string Prefix()
    {
        return prefix;
    }

    public string Suffix()
    {
        return suffix;
    }

    /// <summary>
    /// The sam argument is stored as Title, and the other four are stored under their own names
    /// without checks.
    /// </summary>
    public FileSpec(string sam, string folder, string baseName, string prefix, string suffix)
    {
        title = sam;
        this.folder = folder;
        this.baseName = baseName;
        this.prefix = prefix;
        this.suffix = suffix;
    }

    /// <summary>
    /// Maps the account by position: SamAccountName to Title, surname to Folder, email to BaseName,
    /// phone to Prefix and CommonName to Suffix.
    /// </summary>
    public static FileSpec FromHeader(DirectoryAccount account)
    {
        return new FileSpec(account.SamAccountName, account.GetSurname(), account.GetEmail(), account.GetPhone(), account.CommonName);
    }
}
