using System;
using System.IO;
using System.Security;
using App.Commands;
using Microsoft.Win32;

namespace Reporting2
{
    /// <summary>Lecture d'une valeur du registre Windows ; null quand elle est absente ou illisible.</summary>
    public sealed class RegistryKeyResolver : IKeyResolver
    {
        public string ResolveKey(string cle, string value)
        {
            try
            {
                return Registry.GetValue(cle, value, null) as string;
            }
            catch (Exception ex) when (ex is SecurityException || ex is IOException
                || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                return null;
            }
        }
    }
}
