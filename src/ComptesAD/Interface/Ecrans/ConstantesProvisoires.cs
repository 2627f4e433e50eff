namespace ComptesAD.Interface.Ecrans;

/// <summary>Clés et textes cachés de l’écran des réglages (chaque membre porte son propre nom).</summary>
public static class ConstantesProvisoires
{
    public const string ApresSynchroniser = nameof(ApresSynchroniser);
    // The proposal's containers, under the roles BuildExportPayload writes them (CrawlRelated's categories).
    public static readonly string CleAnnuaire = global::Resources.Messages._l15985_a3fc8c3d439ea82e_aB;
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
    // A check line's code, as BuildEntries writes it (_l16018): a warning's (WarningDays) is NiveauAlerte.
    public static readonly string CleNiveau = global::Resources.Messages.dU();
    public const string CleProposerExport = nameof(CleProposerExport);
    public static readonly string CleRessources = global::Resources.Messages._l15989_af08b27c88c218ec_aB;
    public const string CleRetourAccueil = nameof(CleRetourAccueil);
    public const string CleRetourner = nameof(CleRetourner);
    public static readonly string CleServeur = global::Resources.Messages._l15992_a59bc3ad07f9ac457_aB;
    public const string CleSuivreLangueWindows = nameof(CleSuivreLangueWindows);
    public static readonly string CleSysteme = global::Resources.Messages._l16003_a73714b19fdbf8939_aB;
    public const string CodeChampsInvalides = nameof(CodeChampsInvalides);
    public const string IdContinuer = nameof(IdContinuer);
    public const string NiveauAlerte = nameof(NiveauAlerte);
    // The first section's fields lie under eu (the school's name, kS) and under CleSysteme (the
    // proposal's section of the three containers).
    public static readonly string PrefixeEmplacements = global::Resources.Messages.eu();
    public const string PrefixeIdErreur = nameof(PrefixeIdErreur);
    // The second section's fields lie under dv (login model), eW (group models), ey (groups' name,
    // display name) and eV (UPN suffix); the third's under ez.
    public static readonly string PrefixeIdentifiantsA = global::Resources.Messages.dv();
    public static readonly string PrefixeIdentifiantsB = global::Resources.Messages.eW();
    public static readonly string PrefixeIdentifiantsC = global::Resources.Messages.ey();
    public static readonly string PrefixeIdentifiantsD = global::Resources.Messages.eV();
    public static readonly string PrefixeMotsDePasse = global::Resources.Messages.ez();
    public const string RequeteEnregistrer = nameof(RequeteEnregistrer);
    public const string SeparateurErreur = nameof(SeparateurErreur);
    public const string SeparateurParagraphes = nameof(SeparateurParagraphes);
}
