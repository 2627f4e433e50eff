using System.Collections.Generic;

namespace Core
{
    /// <summary>Comptes présents dans l'ACL d'un dossier, et attribution d'accès (Reporting2.DirectoryAccess).</summary>
    public interface IResoluteurGroupes
    {
        IReadOnlyList<string> ListAccountIdentities(string chemin);

        void GrantAccess(string chemin, string sid, Access.CopyOptions options);
    }
}
