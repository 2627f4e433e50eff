#nullable enable
namespace Reporting
{
  public sealed class NamedValue
  {
    private readonly string name;
    private readonly Access.AccessRight value;

    public string GetName() => this.name;

    public Access.AccessRight GetValue() => this.value;

    public NamedValue(string name, Access.AccessRight value)
    {
      this.name = name;
      this.value = value;
    }
  }
}
