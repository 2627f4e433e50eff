namespace ComptesAD.Interface.Import;

/// <summary>Une phrase du recapitulatif, dont une partie est mise en avant.</summary>
public sealed class PhraseRecapitulatif
{
    /// <summary>Le texte de la phrase avant la partie mise en avant.</summary>
    public string Debut { get; }

    /// <summary>La partie mise en avant, ou null.</summary>
    public string? Fort { get; }

    /// <summary>La suite de la phrase.</summary>
    public string Fin { get; }

    /// <summary>La phrase d'un seul tenant.</summary>
    public string Texte => Debut + Fort + Fin;

    /// <summary>Initialise les membres de l'instance.</summary>
    public PhraseRecapitulatif(string debut, string? fort = null, string fin = "")
    {
        Debut = debut;
        Fort = fort;
        Fin = fin;
    }
}
