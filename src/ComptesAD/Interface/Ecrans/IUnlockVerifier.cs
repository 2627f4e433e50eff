using System.Threading.Tasks;

namespace ComptesAD.Interface.Ecrans;

/// <summary>Le résultat d’une tentative de déverrouillage.</summary>
public enum UnlockOutcome
{
    Cancelled,
    Failed,
    Success
}

/// <summary>Vérifie l’identité de l’usager pour déverrouiller la fenêtre.</summary>
public interface IUnlockVerifier
{
    /// <summary>Le compte à saisir, affiché dans la consigne, ou null.</summary>
    string? GetPrompt();

    /// <summary>Demande et vérifie le mot de passe.</summary>
    Task<UnlockOutcome> VerifyAsync();
}
