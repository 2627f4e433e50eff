using System.Collections.Generic;
using Core;

namespace ComptesAD.Interface.Ecrans
{
    /// <summary>
    /// Paramètres affichés sur l'écran des réglages.
    /// </summary>
    public sealed class ParametresReglages
    {
        /// <summary>
        /// Defaults to an empty list so readers can enumerate it without a null check, although the
        /// setter still accepts null.
        /// </summary>
        private IReadOnlyList<string> avertissementsImport = new string[0];

        /// <summary>
        /// ConfigurationImportee and Apres default to null. ModeleSecret sets only Apres, when no
        /// usable server remains after replacement.
        /// </summary>
        private DataBag configurationImportee;
        private bool secretImporte;
        private string apres;

        /// <summary>
        /// Configuration importée.
        /// </summary>
        public DataBag ConfigurationImportee
        {
            get { return configurationImportee; }
            set { configurationImportee = value; }
        }

        /// <summary>
        /// Avertissements de l'import.
        /// </summary>
        public IReadOnlyList<string> AvertissementsImport
        {
            get { return avertissementsImport; }
            set { avertissementsImport = value; }
        }

        /// <summary>
        /// Le secret a été importé.
        /// </summary>
        public bool SecretImporte
        {
            get { return secretImporte; }
            set { secretImporte = value; }
        }

        /// <summary>
        /// Contexte de retour.
        /// </summary>
        public string Apres
        {
            get { return apres; }
            set { apres = value; }
        }
    }
}
