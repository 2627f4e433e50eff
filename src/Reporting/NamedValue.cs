#nullable enable
namespace Reporting
{
  public sealed class NamedValue
  {
    private readonly string name;
    private readonly Access.RestrictionReason value;

    public string GetName() => this.name;

    public Access.RestrictionReason GetValue() => this.value;

    public NamedValue(string name, Access.RestrictionReason value)
    {
      this.name = name;
      this.value = value;
    }
  }
}
