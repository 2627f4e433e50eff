/*
 * Two immutable carriers: a key and value pair, and a check outcome with a validity flag plus an
 * optional message and details. DefaultLicenceProvider returns such a CheckResult with the flag
 * false and no details.
 */
#nullable enable
namespace Directory;

public sealed class NamePair
{
    private readonly string key;

    private readonly string value;

    public string Key => key;

    public string Value => value;

    public NamePair(string key, string value)
    {
        this.key = key;
        this.value = value;
    }
}

public sealed class CheckResult
{
    private readonly bool isValid;

    private readonly string? message;

    private readonly string? details;

    public bool IsValid => isValid;

    public string? Message => message;

    public string? Details => details;

    public CheckResult(bool isValid, string? message, string? details)
    {
        this.isValid = isValid;
        this.message = message;
        this.details = details;
    }
}
