namespace ComptesAD.Interface.Dto
{
    /// <summary>Codes des catégories de lignes d’un rapport d’import (chaque membre porte son propre nom).</summary>
    public static class CleImport
    {
        public const string Adoption = nameof(Adoption);
        public const string Avenir = nameof(Avenir);
        public const string ChangementClasse = nameof(ChangementClasse);
        public const string Creation = nameof(Creation);
        public const string Depart = nameof(Depart);
        public const string Doublon = nameof(Doublon);
        public const string Nomlibre = nameof(Nomlibre);
        public const string Refus = nameof(Refus);
        public const string Renomme = nameof(Renomme);
        public const string Reparation = nameof(Reparation);
        public const string Retour = nameof(Retour);
        public const string Sansclasse = nameof(Sansclasse);
        public const string Suppression = nameof(Suppression);
    }

    /// <summary>Clés cachées des vues d’import et des décisions de l’aperçu (chaque membre porte son propre nom, ou la clé de Messages qu’il partage).</summary>
    public static class CleVueImport
    {
        // Same key as Messages.EZ(): the checked flag, as LigneApercu and ModeleConfirmation read it.
        public static readonly string Actif = global::Resources.Messages.EZ();
        // Same key as Messages.EX(): the view's differences, as SyncHelpers.RenderReport writes them.
        public static readonly string ActionRapport = global::Resources.Messages.EX();
        // Same key as Messages.Ez(): the line actions, as ModeleConfirmation reads them.
        public static readonly string Actions = global::Resources.Messages.Ez();
        // Same key as Messages.Eu(): the answers, as Reinitialiser sends them (RuleProfile's extensions).
        public static readonly string Choix = global::Resources.Messages.Eu();
        public const string CleSansLigne = nameof(CleSansLigne);
        // Same key as Messages.Ep(): the checkable flag, as LigneApercu reads it.
        public static readonly string Cochable = global::Resources.Messages.Ep();
        // Same key as Messages.Et(): the lines switched on, as Reinitialiser sends them (RuleProfile).
        public static readonly string Cochees = global::Resources.Messages.Et();
        // Same key as Messages.Ew(): the re-read flag, as Reinitialiser sends it (ModifyEntry).
        public static readonly string Confirme = global::Resources.Messages.Ew();
        // Same key as Messages.ET(): the lines switched off, as Reinitialiser sends them (RuleProfile).
        public static readonly string Decochees = global::Resources.Messages.ET();
        // Same key as Messages.ES(): the plan's reference, as Reinitialiser copies it from the view.
        public static readonly string Domaine = global::Resources.Messages.ES();
        // Same key as Messages.Eq(): the lines whose number is cleared, as Reinitialiser sends them.
        public static readonly string EffacerEmployeeId = global::Resources.Messages.Eq();
        public const string Enfant = nameof(Enfant);
        public const string IdLibre = nameof(IdLibre);
        public const string IdOption = nameof(IdOption);
        public const string IdValider = nameof(IdValider);
        public const string Identifiant = nameof(Identifiant);
        public const string IdentifiantParent = nameof(IdentifiantParent);
        // Same key as Messages.EU(): the typed logins, as Reinitialiser sends them (RuleProfile).
        public static readonly string Identifiants = global::Resources.Messages.EU();
        public const string Inconnue = nameof(Inconnue);
        public const string Label = nameof(Label);
        // Same key as Messages.Ex(): the view's lines (SyncHelpers.RenderReport) and a difference's line.
        public static readonly string Lignes = global::Resources.Messages.Ex();
        // Same key as Messages.fq(): the alert level, as ModeleApercu and ModeleConfirmation read it.
        public static readonly string MethodeCalcul = global::Resources.Messages.fq();
        public const string NoteDescription = nameof(NoteDescription);
        // Same key as Messages.ER(): the lines given a new login, as Reinitialiser sends them.
        public static readonly string NouvelIdentifiant = global::Resources.Messages.ER();
        // Same key as Messages.OptionsKey(): the view's options and a question's choices.
        public static readonly string Options = global::Resources.Messages.OptionsKey();
        public const string Parent = nameof(Parent);
        // Same key as Messages.CultureKey(): the scope, as ModifyEntry reads it.
        public static readonly string Perimetre = global::Resources.Messages.CultureKey();
        public const string PerimetreParDefaut = nameof(PerimetreParDefaut);
        public const string PrefixeChang = nameof(PrefixeChang);
        public const string PrefixeChangMan = nameof(PrefixeChangMan);
        public const string PrefixeChangPar = nameof(PrefixeChangPar);
        public const string Question = nameof(Question);
        // Same key as Messages.eA(): the line question, as LigneApercu reads it.
        public static readonly string QuestionMaitrePb = global::Resources.Messages.eA();
        public const string QuestionSetString = nameof(QuestionSetString);
        // Same key as Messages.Ek(): the line's identifier, as Dossier.Write writes it.
        public static readonly string RegleImport = global::Resources.Messages.Ek();
        // Same key as Messages.ea(): the default answer, as LigneApercu reads it.
        public static readonly string Reponse = global::Resources.Messages.ea();
        // Same key as Messages.Er(): the protection choice, in the view's options (Flags.Write).
        public static readonly string RetirerProtection = global::Resources.Messages.Er();
        public const string SaisieLibre = nameof(SaisieLibre);
        // Same key as Messages.EQ(): the deletions choice, in the view's options (Flags.Write).
        public static readonly string SectionSuppressions = global::Resources.Messages.EQ();
        // Same key as Messages.Es(): the plan's revision, as Reinitialiser reads it from the view.
        public static readonly string Serveur = global::Resources.Messages.Es();
        public const string Type = nameof(Type);
        // Same key as Messages.EY(): the line category, as LigneApercu reads it.
        public static readonly string TypeListe = global::Resources.Messages.EY();
        public const string Valeur = nameof(Valeur);
    }
}

namespace ComptesAD.Aide
{
    /// <summary>Clés cachées des titres et aides de l’aperçu (chaque membre porte son propre nom).</summary>
    public static class CleTexte
    {
        public const string AideQuestionDescription = nameof(AideQuestionDescription);
        public const string AideQuestionSansReponse = nameof(AideQuestionSansReponse);
        public const string AideQuestionTelephone = nameof(AideQuestionTelephone);
        public const string TitreAdoptionOutil = nameof(TitreAdoptionOutil);
        public const string TitreChangementsAvenir = nameof(TitreChangementsAvenir);
        public const string TitreCompteRenomme = nameof(TitreCompteRenomme);
        public const string TitreCreations = nameof(TitreCreations);
        public const string TitreDepart = nameof(TitreDepart);
        public const string TitreDeplacementAvant = nameof(TitreDeplacementAvant);
        public const string TitreEchouesImport = nameof(TitreEchouesImport);
        public const string TitreRemplacementCompte = nameof(TitreRemplacementCompte);
        public const string TitreReparationsImport = nameof(TitreReparationsImport);
        public const string TitreRetourAttenteClasse = nameof(TitreRetourAttenteClasse);
        public const string TitreSansClasse = nameof(TitreSansClasse);
        public const string TitreSignalementsDeja = nameof(TitreSignalementsDeja);
        public const string TitreSuppressionsPrevues = nameof(TitreSuppressionsPrevues);
    }
}

namespace ComptesAD.Interface.MiseAJour
{
    /// <summary>Clés cachées des alertes d’un rapport d’import (chaque membre porte son propre nom).</summary>
    public static class CleAlerte
    {
        public const string ActionExclue = nameof(ActionExclue);
        public const string Manual = nameof(Manual);
        // Same key as Messages.eH(): the alert list, as ModeleApercu and ModeleConfirmation read it.
        public static readonly string Groups = global::Resources.Messages.eH();
        // Same key as Messages.dU(): the alert code, as ModeleApercu and ModeleConfirmation read it.
        public static readonly string Identifiant = global::Resources.Messages.dU();
    }
}
