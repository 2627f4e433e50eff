namespace ComptesAD.Interface.Termes;

/// <summary>Clés cachées des requêtes des réglages et de l’impression (chaque membre porte son propre nom).</summary>
public static class cle
{
    // The warnings and the settings an import answers, under the keys the state and the settings screen read.
    public static readonly string Avertissements = global::Resources.Messages.GA();
    public const string Configuration = global::ComptesAD.Interface.Ecrans.ConstantesProvisoires.CleConfiguration;
    public const string ConfirmationRequise = nameof(ConfirmationRequise);
    public const string Confirme = nameof(Confirme);
    public const string Contenu = nameof(Contenu);
    public const string Ecraser = nameof(Ecraser);
    public const string ExportComplet = nameof(ExportComplet);
    public const string ExportConfiguration = nameof(ExportConfiguration);
    public const string ExportPartiel = nameof(ExportPartiel);
    public const string ImportConfiguration = nameof(ImportConfiguration);
    public const string ImpressionEffectuee = nameof(ImpressionEffectuee);
    // A warning's message, as ValidationError and the state's warnings write it.
    public static readonly string Message = global::Resources.Messages.du();
    public const string NomFichier = nameof(NomFichier);
    public const string SecretImporte = nameof(SecretImporte);
    public const string Titre = nameof(Titre);
    // The print capability tested in the profile's tags, as ModeleFiches tests it (Messages.jH()).
    public static readonly string Impression = global::Resources.Messages.jH();
}

/// <summary>Textes cachés (chaque membre porte son propre nom).</summary>
public static class T
{
    public static class Common
    {
        public const string NomFichierConfiguration = nameof(NomFichierConfiguration);
        public const string NoteExportConfiguration = nameof(NoteExportConfiguration);
        public const string SeparateurParagraphe = nameof(SeparateurParagraphe);
        // The empty text, as Messages.a(): the phrase field starts with it and a missing content falls back to it.
        public static readonly string Vide = global::Resources.Messages.a();
    }

    public static class Erreur
    {
        public const string ErreurConfigurationAcces = nameof(ErreurConfigurationAcces);
    }

    public static class Validation
    {
        public const string TexteConfirmeCorrect = nameof(TexteConfirmeCorrect);
        public const string TexteConfirmePasEncore = nameof(TexteConfirmePasEncore);
        public const string TexteConfirmeSaisirTexteSuivant = nameof(TexteConfirmeSaisirTexteSuivant);
    }
}
