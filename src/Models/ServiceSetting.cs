using System.Runtime.CompilerServices;

using Core;

namespace Models
{
  /// <summary>
  /// Immutable service entry with a code, title, active flag and url, all read through the
  /// key-based reader.
  /// </summary>
  public sealed class ServiceSetting : Serializable2
  {
    private readonly string code;

    private readonly string title;

    private readonly bool active;

    private readonly string url;

    [SpecialName]
    public string GetCode()
    {
      return this.code;
    }

    [SpecialName]
    public string GetTitle()
    {
      return this.title;
    }

    [SpecialName]
    public bool IsActive()
    {
      return this.active;
    }

    [SpecialName]
    public string GetUrl()
    {
      return this.url;
    }

    public ServiceSetting(string code, string title, bool active, string url)
    {
      this.code = code;
      this.title = title;
      this.active = active;
      this.url = url;
    }

    public static ServiceSetting Read(FieldReader reader)
    {
      // The code is under the key the settings validator reads in this section (hu): the
      // readable CodeKey belongs to another section. Code, title and url are all strings. The order must match the constructor (code, title,
      // active, url), or values land in the wrong fields without a compile error.
      return new ServiceSetting(reader.GetString(Resources.Messages.hu()), reader.GetString(Resources.Messages.ServiceTitleKey()), reader.GetBool(Resources.Messages.ActiveFlagKey()), reader.GetString(Resources.Messages.UrlKey()));
    }

    public void Write(JsonWriter writer, bool nested)
    {
      writer.BeginObject();
      writer.WriteName(Resources.Messages.hu()).WriteString(this.GetCode());
      writer.WriteName(Resources.Messages.ServiceTitleKey()).WriteString(this.GetTitle());
      // The flag goes through Write rather than WriteString, matching GetBool on read.
      writer.WriteName(Resources.Messages.ActiveFlagKey()).Write(this.IsActive());
      writer.WriteName(Resources.Messages.UrlKey()).WriteString(this.GetUrl());
      writer.EndContainer();
    }
  }
}
