namespace ComptesAD.Interface.Ecrans
{
    /// <summary>
    /// Paramètres de l'écran d'application.
    /// </summary>
    public sealed class ParametresApplication
    {
        /// <summary>
        /// Plain values with no checks: nothing keeps the counts non-negative. A new instance means
        /// no resume and zero for both counts.
        /// </summary>
        private bool reprise;
        private int faites;
        private int incertaines;

        /// <summary>
        /// Reprise possible.
        /// </summary>
        public bool Reprise
        {
            get { return reprise; }
            set { reprise = value; }
        }

        /// <summary>
        /// Comptes déjà traités.
        /// </summary>
        public int Faites
        {
            get { return faites; }
            set { faites = value; }
        }

        /// <summary>
        /// Comptes dont le résultat n'est pas connu.
        /// </summary>
        public int Incertaines
        {
            get { return incertaines; }
            set { incertaines = value; }
        }
    }
}
