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

    /// <summary>Clés cachées des vues d’import et des décisions de l’aperçu (chaque membre porte son propre nom).</summary>
    public static class CleVueImport
    {
        // Same key as Messages.EZ(): the checked flag, as LigneApercu and ModeleConfirmation read it.
        public static readonly string Actif = global::Resources.Messages.EZ();
        public const string ActionRapport = nameof(ActionRapport);
        // Same key as Messages.Ez(): the line actions, as ModeleConfirmation reads them.
        public static readonly string Actions = global::Resources.Messages.Ez();
        public const string Choix = nameof(Choix);
        public const string CleSansLigne = nameof(CleSansLigne);
        // Same key as Messages.Ep(): the checkable flag, as LigneApercu reads it.
        public static readonly string Cochable = global::Resources.Messages.Ep();
        public const string Cochees = nameof(Cochees);
        public const string Confirme = nameof(Confirme);
        public const string Decochees = nameof(Decochees);
        public const string Domaine = nameof(Domaine);
        public const string EffacerEmployeeId = nameof(EffacerEmployeeId);
        public const string Enfant = nameof(Enfant);
        public const string IdLibre = nameof(IdLibre);
        public const string IdOption = nameof(IdOption);
        public const string IdValider = nameof(IdValider);
        public const string Identifiant = nameof(Identifiant);
        public const string IdentifiantParent = nameof(IdentifiantParent);
        public const string Identifiants = nameof(Identifiants);
        public const string Inconnue = nameof(Inconnue);
        public const string Label = nameof(Label);
        public const string Lignes = nameof(Lignes);
        // Same key as Messages.fq(): the alert level, as ModeleApercu and ModeleConfirmation read it.
        public static readonly string MethodeCalcul = global::Resources.Messages.fq();
        public const string NoteDescription = nameof(NoteDescription);
        public const string NouvelIdentifiant = nameof(NouvelIdentifiant);
        public const string Options = nameof(Options);
        public const string Parent = nameof(Parent);
        public const string Perimetre = nameof(Perimetre);
        public const string PerimetreParDefaut = nameof(PerimetreParDefaut);
        public const string PrefixeChang = nameof(PrefixeChang);
        public const string PrefixeChangMan = nameof(PrefixeChangMan);
        public const string PrefixeChangPar = nameof(PrefixeChangPar);
        public const string Question = nameof(Question);
        // Same key as Messages.eA(): the line question, as LigneApercu reads it.
        public static readonly string QuestionMaitrePb = global::Resources.Messages.eA();
        public const string QuestionSetString = nameof(QuestionSetString);
        public const string RegleImport = nameof(RegleImport);
        // Same key as Messages.ea(): the default answer, as LigneApercu reads it.
        public static readonly string Reponse = global::Resources.Messages.ea();
        public const string RetirerProtection = nameof(RetirerProtection);
        public const string SaisieLibre = nameof(SaisieLibre);
        public const string SectionSuppressions = nameof(SectionSuppressions);
        public const string Serveur = nameof(Serveur);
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
