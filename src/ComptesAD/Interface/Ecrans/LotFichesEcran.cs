/*
 * Builds the read-only display state for one batch of fiches from a DataBag. The constructor reads
 * and formats every value once, including the title, the detail line and the choice of class
 * actions. The getters then only return these stored results or join them with fixed resources.
 * Assignment order in the constructor matters: the title reads the Date and Lot properties, and
 * the class list reads Lisible, so those fields must be set first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using App.Commands;
using AsyncCommands;
using Core;

namespace ComptesAD.Interface.Ecrans;

/// <summary>
/// Etat de la vue Fiches pour un lot connu.
/// </summary>
public sealed class LotFichesEcran
{
    private readonly string lot;
    private readonly bool lisible;
    private readonly string date;
    private readonly string titre;
    private readonly string detail;
    private readonly AsyncRelayCommand imprimer;
    private readonly IReadOnlyList<ActionMessage> classes;
    private readonly AsyncRelayCommand supprimer;


    public LotFichesEcran(DataBag donnees, AsyncRelayCommand imprimer, IReadOnlyList<ActionMessage> actions, AsyncRelayCommand supprimer)
    {
        // A missing batch name gives null, which is replaced by the localized default name.
        lot = donnees.GetString(
            Resources.Messages.CleLot()) ?? Resources.Messages.LotSansNom();
        // A missing readability flag counts as readable.
        lisible = donnees.GetBool(Resources.Messages.CleLisible(), true);
        int total = donnees.GetInt(
            Resources.Messages.CleTotalFiches(), 0);
        int illisibles = donnees.GetInt(
            Resources.Messages.CleFichesIllisibles(), 0);
        date = CodeFormatter.FormatDate(donnees.GetString(Resources.Messages.CleDate()));
        // Date and Lot are read through their properties here, so this only works because both
        // fields are assigned above.
        titre = Localizer.Format(
            Resources.Messages.FormatTitreLot(), new object[] { Date, ModeleJournaux.Libelle(Lot) });
        // The detail is the total with its one-fiche or many-fiches wording, a separator, and the
        // control codes joined and mapped through ModeleFiches. It ends with the no-illegible text
        // when illisibles is 0, or otherwise with the formatted illegible count.
        detail = CodeFormatter.FormatNumberWithUnits(total, Localizer.Translate(
            Resources.Messages.CleUneFiche()), Localizer.Translate(
            Resources.Messages.CleDesFiches())) + Resources.Messages.SeparateurDetail()
            + string.Join(
            Resources.Messages.SeparateurCodes(),
            donnees.GetStrings(
            Resources.Messages.CleCodesControles()).Select(
            ModeleFiches.OnPropertyChanged)) + (illisibles == 0
            ? Localizer.Translate(
            Resources.Messages.CleSansIllisible())
            : Localizer.Format(
            Resources.Messages.FormatIllisibles(), new object[] { CodeFormatter.FormatNumberWithUnits(illisibles, Localizer.Translate(
            Resources.Messages.CleIllisibleSingulier()), Localizer.Translate(
            Resources.Messages.CleIllisiblesPluriel())) }));
        this.imprimer = imprimer;
        // Class actions are kept only for a readable batch with at least two actions. With one
        // action, or an unreadable batch, the list is empty and AClasses is false.
        classes = Lisible && actions.Count > 1
            ? actions
            : Array.Empty<ActionMessage>();
        this.supprimer = supprimer;
    }


    public string Lot => lot;
    public bool Lisible => lisible;
    public string Date => date;
    public string Titre => titre;
    public string Detail => detail;

    /// <summary>
    /// Null for a readable batch, so the text only exists when it applies.
    /// </summary>
    public string TexteIllisible => Lisible ? null : CoreStrings.CoreText05();

    public AsyncRelayCommand Imprimer => imprimer;
    public IReadOnlyList<ActionMessage> Classes => classes;
    public bool AClasses => Classes.Count > 0;
    public AsyncRelayCommand Supprimer => supprimer;

    public string LibelleImprimer => CoreStrings.CoreText06();
    public string LibelleOuUneClasse => CoreStrings.CoreText07();
    public string LibelleSupprimer => CoreStrings.CoreText08();

    /// <summary>
    /// The batch name is appended to a fixed prefix, so two batches with the same name get the same
    /// identifier.
    /// </summary>
    public string IdAutomatisation => Resources.Messages.PrefixeIdLot() + Lot;
    public string NomAccessible => Titre + Resources.Messages.SeparateurNomAccessible() + Detail;
}
