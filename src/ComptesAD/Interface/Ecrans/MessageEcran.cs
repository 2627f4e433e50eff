/*
 * Describes one interface message: its severity level, visible text, optional actions, automation
 * identifier and collapsible explanation. Values are set once in the constructor and never change.
 * The computed properties map the level to a symbol and a localized name. Information is the
 * fallback for any level not matched explicitly.
 */
using System.Collections.Generic;
using App.Commands;

namespace ComptesAD.Interface.Ecrans;

/// <summary>
/// Niveau de gravite d'un message d'interface.
/// </summary>
public enum NiveauMessageEcran
{
    Information,
    Succes,
    Alerte,
    Erreur
}


/// <summary>
/// Message d'interface : niveau, texte visible, explication repliable
/// et identifiant d'automatisation optionnels.
/// </summary>
public sealed class MessageEcran
{
    private readonly NiveauMessageEcran niveau;
    private readonly string texte;
    private readonly string explication;
    private readonly string libelleExplication;
    private readonly IReadOnlyList<ActionMessage> actions;
    private readonly string idAutomatisation;


    public NiveauMessageEcran Niveau => niveau;

    public string Texte => texte;

    // Null quand le message ne porte pas d'explication repliable.
    public string Explication => explication;

    /// <summary>
    /// Set independently of Explication, so it can be null even when an explanation exists.
    /// </summary>
    public string LibelleExplication => libelleExplication;

    public IReadOnlyList<ActionMessage> Actions => actions;

    public string IdAutomatisation => idAutomatisation;

    public MessageEcran(NiveauMessageEcran niveau, string texte, IReadOnlyList<ActionMessage> actions = null, string idAutomatisation = null, string explication = null, string libelleExplication = null)
    {
        this.niveau = niveau;
        this.texte = texte;
        // A null action list becomes an empty array, so Actions is never null and callers can
        // enumerate it directly.
        this.actions = actions ?? System.Array.Empty<ActionMessage>();
        this.idAutomatisation = idAutomatisation;
        this.explication = explication;
        this.libelleExplication = libelleExplication;
    }

    /// <summary>
    /// The default arm covers Information and also any integer value cast to the enum outside its
    /// four names.
    /// </summary>
    public string Symbole => Niveau switch
    {
        NiveauMessageEcran.Alerte => Resources.Messages.SymboleAlerte(),
        NiveauMessageEcran.Erreur => Resources.Messages.SymboleErreur(),
        NiveauMessageEcran.Succes => Resources.Messages.SymboleSucces(),
        _ => Resources.Messages.SymboleInformation()
    };

    /// <summary>
    /// Uses the same fallback as Symbole, so an unknown level is named as information.
    /// </summary>
    public string NomNiveau => Niveau switch
    {
        NiveauMessageEcran.Alerte => Localizer.Translate(Resources.Messages.CleAlerte()),
        NiveauMessageEcran.Erreur => Localizer.Translate(Resources.Messages.CleErreur()),
        NiveauMessageEcran.Succes => Localizer.Translate(Resources.Messages.CleSucces()),
        _ => Localizer.Translate(Resources.Messages.CleInformation())
    };

    /// <summary>
    /// Only null means there is no explanation; an empty string still makes this true.
    /// </summary>
    public bool AExplication => Explication != null;
}
