#nullable enable
using System;
using System.Text;
using App.Commands;
using Sdp = ComptesAD.Serveur.Demarrage.Ressources;

namespace Annotations;

/// <summary>Jeu d'essai entièrement fictif, sans lien avec un organisme : il permet de découvrir l'application sans aucune donnée client.</summary>
public static class DemoData
{
    public const string DemoAnnuairePath = "simulation/annuaire-demo.json";

    /// <summary>Texte du jeu d'essai avec les marqueurs substitués.</summary>
    public static string ApplyDemoReplacements(string text)
    {
        // Replacements run in sequence, so a later marker can match text inserted by an earlier
        // one, and reordering changes the output. The final inner Replace acts on the last
        // replacement value, not on the whole text.
        return text.Replace(Resources.Messages.gf(), NormalizeText(Resources.Messages.gG())).Replace(Resources.Messages.gg(), NormalizeText(Resources.Messages.gH())).Replace(Resources.Messages.gh(), NormalizeText(Resources.Messages.gI())).Replace(Resources.Messages.gi(), NormalizeText(Resources.Messages.gJ())).Replace(Resources.Messages.gj(), NormalizeText(Resources.Messages.gK())).Replace(Resources.Messages.gk(), NormalizeText(Resources.Messages.gL()).Replace(Resources.Messages.gl(), Resources.Messages.a()));
    }

    /// <summary>Contenu du fichier annuaire de démonstration en octets UTF-8.</summary>
    public static byte[] LoadDemoData() => Encoding.UTF8.GetBytes(ApplyDemoReplacements(Encoding.UTF8.GetString(Sdp.ReadResource(Resources.Messages.gM()))));

    /// <summary>
    /// Translation comes first, so both replacements also apply to translated text.
    /// </summary>
    internal static string NormalizeText(string text) => Localizer.Translate(text).Replace(Resources.Messages.gm(), Resources.Messages.gN()).Replace(Resources.Messages.gn(), Resources.Messages.gO());
}
