namespace ComptesAD.Interface.Reglages
{
    /// <summary>Exemple d'identifiant : élève, identifiant suggéré et remarque éventuelle.</summary>
    public sealed class ExempleIdentifiant
    {
        /// <summary>
        /// Values are set once by the constructor and only exposed read-only.
        /// </summary>
        private readonly string _eleve;
        private readonly string _identifiant;
        private readonly string _remarque;

        /// <summary>
        /// Initialise un exemple d’identifiant.
        /// </summary>
        public ExempleIdentifiant(string eleve, string identifiant, string remarque)
        {
            // Arguments are stored as given, without trimming or null checks.
            _eleve = eleve;
            _identifiant = identifiant;
            _remarque = remarque;
        }

        /// <summary>
        /// Obtient le nom de l’élève utilisé comme exemple.
        /// </summary>
        public string Eleve => _eleve;

        /// <summary>
        /// Obtient l’identifiant généré à partir de l’exemple.
        /// </summary>
        public string Identifiant => _identifiant;

        /// <summary>
        /// Obtient la remarque associée à l’exemple.
        /// </summary>
        public string Remarque => _remarque;
    }
}
