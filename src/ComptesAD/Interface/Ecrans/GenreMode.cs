namespace ComptesAD.Interface.Ecrans;

/// <summary>Le mode affiché par le bandeau de la fenêtre ; Reel est celui par défaut.</summary>
public enum GenreMode
{
    Reel,
    Essai,
    LectureSeule
}
