/*
 * Loads configuration text from the first source that exists, in fixed order: a manifest resource
 * of the configured name, then a file of that name in the optional tool folder, then a built-in
 * default. HasResource and ReadResource use the same assembly lookup, so the check and the read
 * look in one place.
 */
using System;
using System.IO;
using System.Reflection;
namespace ComptesAD.Serveur.Demarrage{
public static class Ressources
{
	private static Assembly GetAssembly()
	{
		// GetEntryAssembly can return null, for example when the process is not started from a
		// managed entry point, so this falls back to the assembly holding this class.
		return Assembly.GetEntryAssembly() ?? typeof(Ressources).Assembly;
	}

	public static bool HasResource(string name)
	{
		foreach (string resourceName in Ressources.GetAssembly().GetManifestResourceNames())
		{
			// The match is ordinal and case-sensitive, so a name that differs only in case counts
			// as absent.
			if (string.Equals(resourceName, name, StringComparison.Ordinal))
			{
				return true;
			}
		}
		return false;
	}

	public static byte[] ReadResource(string name)
	{
		using (Stream stream = Ressources.GetAssembly().GetManifestResourceStream(name))
		{
			if (stream == null)
			{
				throw new FileNotFoundException(global::Resources.Messages.ResourceNotFound() + name);
			}
			MemoryStream memoryStream = new MemoryStream();
			stream.CopyTo(memoryStream);
			return memoryStream.ToArray();
		}
	}

	public static string LoadConfigText(string dossierOutil = null)
	{
		if (Ressources.HasResource(global::Resources.Messages.ConfigFileName()))
		{
			// The trim removes a leading byte-order mark and surrounding whitespace, so the
			// resource text and the file text compare equal whether or not a BOM was saved.
			return global::Core.Encodings.Utf8.GetString(Ressources.ReadResource(global::Resources.Messages.ConfigFileName())).Trim(new char[]
			{
				'\ufeff',
				' ',
				'\r',
				'\n',
				'\t'
			});
		}
		if (dossierOutil != null)
		{
			string path = Path.Combine(dossierOutil, global::Resources.Messages.ConfigFileName());
			if (File.Exists(path))
			{
				return File.ReadAllText(path, global::Core.Encodings.Utf8).Trim(new char[]
				{
					'\ufeff',
					' ',
					'\r',
					'\n',
					'\t'
				});
			}
		}
		return global::Resources.Messages.DefaultConfig();
	}
}
}
