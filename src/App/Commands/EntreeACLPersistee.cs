namespace App.Commands
{
    /// <summary>Règle d'accès lue sur un dossier ou un fichier, avec le nom de son compte.</summary>
    public sealed class EntreeACLPersistee
    {
        public string Sid { get; }

        public string Compte { get; }

        public long DroitsFichier { get; }

        public bool Autorise { get; }

        /// <summary>Inherit-only rule (AclHelper.ReadAccessEntries).</summary>
        public bool Herite { get; }

        public EntreeACLPersistee(string sid, string compte, long droitsFichier, bool autorise, bool herite)
        {
            Sid = sid;
            Compte = compte;
            DroitsFichier = droitsFichier;
            Autorise = autorise;
            Herite = herite;
        }
    }
}
