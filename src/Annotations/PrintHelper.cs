using System.Collections.Generic;
using System.Threading.Tasks;
using ComptesAD.Interface.Ecrans;
using ComptesAD.Interface.Termes;
using Core;

namespace Annotations;

/// <summary>
/// Impression d’un document par le service d’impression des écrans, suivie d’un avis
/// envoyé au serveur.
/// </summary>
internal static class PrintHelper
{
    /// <summary>
    /// Imprime le document ; rend le message à afficher, ou null si l’impression n’a
    /// pas eu lieu sans erreur.
    /// </summary>
    public static async Task<MessageEcran?> PrintAsync(ContexteEcrans contexte, string titre, IReadOnlyList<string> lignes, ChoixImpression? choix)
    {
        if (contexte.Impression == null)
        {
            return new MessageEcran(NiveauMessageEcran.Erreur, CoreStrings.CoreText16());
        }

        // No server, or no printing capability, counts as false. With no choice, all three
        // selections are null.
        bool pris = contexte.Etat.Serveur?.HasTag(cle.Impression) ?? false;
        (string? premier, string? second, string? troisieme) = choix == null
            ? (null, null, null)
            : choix.ComputeSelection(pris);

        OperationResult resultat = await contexte.Impression
            .Print(new StyledElement(titre, lignes, premier, second, troisieme))
            .ConfigureAwait(true);
        // The error code is checked first, so a result carrying one is always reported as an
        // error.
        if (resultat.ErrorCode != null)
        {
            return new MessageEcran(NiveauMessageEcran.Erreur, resultat.Message());
        }

        // A result that is neither successful nor carries an error code yields null: nothing is
        // shown.
        if (!resultat.IsSuccess())
        {
            return null;
        }

        // The server is told only after a successful print. If that notice fails, an error is
        // returned even though the document was printed.
        DataBag demande = new DataBag();
        demande[cle.Titre] = titre;
        ServiceResponse reponse = await contexte.SendRequest(cle.ImpressionEffectuee, demande).ConfigureAwait(true);
        return reponse.IsSuccess
            ? new MessageEcran(NiveauMessageEcran.Succes, CoreStrings.CoreText15())
            : new MessageEcran(NiveauMessageEcran.Erreur, reponse.ErrorMessage);
    }
}
