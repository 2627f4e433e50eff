namespace ComptesAD.Interface.Ecrans;

/// <summary>Clés et textes cachés de l’écran des réglages (chaque membre porte son propre nom).</summary>
public static class ConstantesProvisoires
{
    public const string ApresSynchroniser = nameof(ApresSynchroniser);
    public const string CleAnnuaire = nameof(CleAnnuaire);
    // A refused field and its message, as AccountValidator.ValidationError writes them.
    public static readonly string CleChamp = global::Resources.Messages.iJ();
    public const string CleChamps = nameof(CleChamps);
    public const string CleConfiguration = nameof(CleConfiguration);
    public const string CleControles = nameof(CleControles);
    public const string CleDemarrer = nameof(CleDemarrer);
    public const string CleExporter = nameof(CleExporter);
    public const string CleLangue = nameof(CleLangue);
    public const string CleLangueAppliquee = nameof(CleLangueAppliquee);
    public const string CleLibelleLangue = nameof(CleLibelleLangue);
    public static readonly string CleMessage = global::Resources.Messages.du();
    public const string CleNiveau = nameof(CleNiveau);
    public const string CleProposerExport = nameof(CleProposerExport);
    public const string CleRessources = nameof(CleRessources);
    public const string CleRetourAccueil = nameof(CleRetourAccueil);
    public const string CleRetourner = nameof(CleRetourner);
    public const string CleServeur = nameof(CleServeur);
    public const string CleSuivreLangueWindows = nameof(CleSuivreLangueWindows);
    public const string CleSysteme = nameof(CleSysteme);
    public const string CodeChampsInvalides = nameof(CodeChampsInvalides);
    public const string IdContinuer = nameof(IdContinuer);
    public const string NiveauAlerte = nameof(NiveauAlerte);
    // The first section's fields lie under eu (the school's name, kS) and under CleSysteme (the
    // proposal's section of the three containers).
    public static readonly string PrefixeEmplacements = global::Resources.Messages.eu();
    public const string PrefixeIdErreur = nameof(PrefixeIdErreur);
    public const string PrefixeIdentifiantsA = nameof(PrefixeIdentifiantsA);
    public const string PrefixeIdentifiantsB = nameof(PrefixeIdentifiantsB);
    public const string PrefixeIdentifiantsC = nameof(PrefixeIdentifiantsC);
    public const string PrefixeIdentifiantsD = nameof(PrefixeIdentifiantsD);
    public const string PrefixeMotsDePasse = nameof(PrefixeMotsDePasse);
    public const string RequeteEnregistrer = nameof(RequeteEnregistrer);
    public const string SeparateurErreur = nameof(SeparateurErreur);
    public const string SeparateurParagraphes = nameof(SeparateurParagraphes);
}
