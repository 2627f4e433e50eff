/*
 * Turns the summary record of one effect into a journal line. CreateFromRecord reads a few text
 * fields, lets one of them pick the symbol, kind and text, and the constructor stores the three
 * values as given. NomAccessible wraps the text in a localized format for two kinds and leaves the
 * others unchanged.
 */
using App.Commands;
using Core;

namespace ComptesAD.Interface.Import;

/// <summary>Une ligne du journal : un symbole de genre et le texte du rapport.</summary>
public sealed class LigneJournal
{
    /// <summary>Le symbole d'affichage.</summary>
    public string Symbole { get; }

    /// <summary>Le genre de la ligne.</summary>
    public string Genre { get; }

    /// <summary>Le texte, le meme que celui du rapport texte.</summary>
    public string Texte { get; }

    /// <summary>Le texte annonce aux lecteurs d'ecran.</summary>
    public string NomAccessible
    {
        get
        {
            // Only the two kinds compared here get a screen-reader wording; any other kind is
            // announced as the bare text.
            string genre = Genre;
            if (genre == Resources.Messages.ds()) return Localizer.Format(Resources.Messages.EA(), new object[]{Texte});
            if (genre == Resources.Messages.dt()) return Localizer.Format(Resources.Messages.Ea(), new object[]{Texte});
            return Texte;
        }
    }

    /// <summary>Cree la ligne a partir du compte rendu d'un effet.</summary>
    public static LigneJournal CreateFromRecord(DataBag sommaireDeLEffet)
    {
        // Missing fields fall back to the resource a(), so the concatenations below never meet
        // null; b3 stays nullable and is tested where it is used.
        var b = sommaireDeLEffet.GetString(Resources.Messages.dv()) ?? Resources.Messages.a();
        // The class part is added only when the record carries a non-empty class, wrapped between
        // the EB() and Eb() strings.
        string classe = !string.IsNullOrEmpty(sommaireDeLEffet.GetString(Resources.Messages.dY())) ? Resources.Messages.EB() + sommaireDeLEffet.GetString(Resources.Messages.dY()) + Resources.Messages.Eb() : Resources.Messages.a();
        var b2 = sommaireDeLEffet.GetString(Resources.Messages.dw()) ?? Resources.Messages.a();
        var b3 = sommaireDeLEffet.GetString(Resources.Messages.du());
        var b4 = sommaireDeLEffet.GetString(Resources.Messages.EC());
        // b4 is tested against four resource strings in turn; any other value, null included,
        // reaches the default line at the end.
        if (b4 == Resources.Messages.Ec()) return new LigneJournal(Resources.Messages.Ee(), Resources.Messages.ds(), b2 + Resources.Messages.EF() + b + classe);
        if (b4 == Resources.Messages.ED()) return new LigneJournal(Resources.Messages.Ef(), Resources.Messages.EG(), Localizer.Format(Resources.Messages.Eg(), new object[]{b}));
        if (b4 == Resources.Messages.Ed()) return new LigneJournal(Resources.Messages.EH(), Resources.Messages.Eh(), Localizer.Format(Resources.Messages.EI(), new object[]{b2, b, !string.IsNullOrEmpty(b3) ? Resources.Messages.Ei() + b3 : Resources.Messages.a()}));
        // Here an empty or missing b3 is replaced by the dt() string itself, while the other cases
        // drop it.
        if (b4 == Resources.Messages.EE()) return new LigneJournal(Resources.Messages.EJ(), Resources.Messages.dt(), b2 + Resources.Messages.EF() + b + Resources.Messages.Ei() + (!string.IsNullOrEmpty(b3) ? b3 : Resources.Messages.dt()));
        return new LigneJournal(Resources.Messages.Ej(), Resources.Messages.EK(), b2 + Resources.Messages.EF() + b + (!string.IsNullOrEmpty(b3) ? Resources.Messages.Ei() + b3 : Resources.Messages.a()));
    }

    /// <summary>Initialise les membres de l'instance.</summary>
    public LigneJournal(string symbole, string genre, string texte)
    {
        Symbole = symbole;
        Genre = genre;
        Texte = texte;
    }
}
