namespace ComptesAD.Ressources;

/// <summary>Textes cachés des écrans (chaque membre porte son propre nom).</summary>
public static class FIW
{
    public static readonly Textes FR = new Textes();

    public sealed class Textes
    {
        public string FR => nameof(FR);
    }
}
