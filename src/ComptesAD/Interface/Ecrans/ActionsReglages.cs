using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Annotations;
using App.Commands;
using ComptesAD.Interface.Termes;
using Core;

namespace ComptesAD.Interface.Ecrans;

/// <summary>
/// Actions de la page Réglages sur un fichier de configuration : un export, avec le
/// choix du fichier écrit, et un import avec confirmation. Passe par le service : il
/// prépare le contenu exporté et valide le contenu importé.
/// </summary>
public static class ActionsReglages
{
    /// <summary>
    /// Demande au service le contenu à exporter, puis l’enregistre dans un fichier
    /// choisi par l’usager. Rend le chemin écrit, ou null si rien n’a été écrit.
    /// </summary>
    public static async Task<string?> ChooseSettingsFile(ContexteEcrans contexte, bool overwrite, Action<MessageEcran> onResult)
    {
        DataBag demande = new DataBag();
        // ExportSettings passes true only when the complete export was chosen.
        demande[cle.Ecraser] = overwrite;
        // ConfigureAwait(true) keeps the continuation on the WPF UI thread, where SaveFile and
        // onResult run.
        ServiceResponse reponse = await contexte.SendRequest(cle.ExportConfiguration, demande).ConfigureAwait(true);
        if (!reponse.IsSuccess)
        {
            onResult(new MessageEcran(NiveauMessageEcran.Erreur, reponse.ErrorMessage));
            return null;
        }

        try
        {
            // Whatever SaveFile returns is the result. A missing name or content falls back to the
            // default file name or to empty text.
            return contexte.Services.SaveFile(
                MessageStrings.MessageText07(),
                reponse.Payload.GetString(cle.NomFichier) ?? T.Common.NomFichierConfiguration,
                MessageStrings.MessageText27(),
                reponse.Payload.GetString(cle.Contenu) ?? T.Common.Vide);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Un fichier inaccessible : un avis clair.
            onResult(new MessageEcran(NiveauMessageEcran.Erreur,
                Localizer.Format(T.Erreur.ErreurConfigurationAcces, ex.Message)));
            return null;
        }
    }

    /// <summary>
    /// Export de la configuration : l’usager choisit la nature de l’export, puis le
    /// fichier ; un avis de réussite donne le chemin écrit.
    /// </summary>
    public static async Task ExportSettings(ContexteEcrans contexte, Action<MessageEcran> onResult)
    {
        string? choix = await contexte.Services.ChooseOptionAsync(
            MessageStrings.MessageText07(),
            MessageStrings.MessageText24(),
            new List<(string, string)>
            {
                (cle.ExportComplet, MessageStrings.MessageText25()),
                (cle.ExportPartiel, MessageStrings.MessageText26()),
            },
            cle.ExportComplet,
            MessageStrings.MessageText23(),
            Localizer.Translate(T.Common.NoteExportConfiguration)).ConfigureAwait(true);
        // Null means the choice was closed: nothing is exported and nothing is reported.
        if (choix == null)
        {
            return;
        }

        // Only an ordinal match with ExportComplet requests overwriting; any other value sends
        // false.
        string? chemin = await ChooseSettingsFile(contexte, string.Equals(choix, cle.ExportComplet, StringComparison.Ordinal), onResult)
            .ConfigureAwait(true);
        // A null path gets no success notice; failures were already reported through onResult.
        if (chemin != null)
        {
            onResult(new MessageEcran(NiveauMessageEcran.Succes, MessageStrings.FormatMessage(chemin)));
        }
    }

    /// <summary>
    /// Import d’un fichier de configuration : le service le valide ; s’il demande une
    /// confirmation, l’usager la donne avant un second envoi. Après l’import, le
    /// serveur est rechargé et les réglages affichés avec les avertissements.
    /// </summary>
    public static async Task ImportSettings(ContexteEcrans contexte, Action<MessageEcran> onResult)
    {
        string? chemin = contexte.Services.OpenFile(MessageStrings.MessageText31(), MessageStrings.MessageText27());
        if (chemin == null)
        {
            return;
        }

        string contenu;
        try
        {
            // ReadAllText still detects and strips a byte order mark; without one, the text is
            // read as UTF-8.
            contenu = File.ReadAllText(chemin, new UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            onResult(new MessageEcran(NiveauMessageEcran.Erreur, MessageStrings.MessageText32()));
            return;
        }

        DataBag demande = new DataBag();
        demande[cle.Contenu] = contenu;
        // The first send always has Confirme false, so the service can ask for confirmation before
        // accepting.
        demande[cle.Confirme] = false;
        ServiceResponse reponse = await contexte.SendRequest(cle.ImportConfiguration, demande).ConfigureAwait(true);
        // Only the ConfirmationRequise code leads to a prompt; any other failure goes straight to
        // the error report below.
        if (!reponse.IsSuccess && reponse.ErrorCode == cle.ConfirmationRequise)
        {
            bool confirme = await contexte.Services.ConfirmAsync(
                MessageStrings.MessageText33(),
                string.Concat(reponse.ErrorMessage, T.Common.SeparateurParagraphe, MessageStrings.MessageText34()),
                MessageStrings.MessageText35(),
                true,
                null).ConfigureAwait(true);
            if (!confirme)
            {
                // Declining ends the import silently, with no message.
                return;
            }

            // Same content with Confirme true. Its response replaces the first one, so a failure
            // here is reported below.
            DataBag demandeConfirmee = new DataBag();
            demandeConfirmee[cle.Contenu] = contenu;
            demandeConfirmee[cle.Confirme] = true;
            reponse = await contexte.SendRequest(cle.ImportConfiguration, demandeConfirmee).ConfigureAwait(true);
        }

        if (!reponse.IsSuccess)
        {
            onResult(new MessageEcran(NiveauMessageEcran.Erreur, reponse.ErrorMessage));
            return;
        }

        // The server is reloaded before the settings are shown, so the page opens on the imported
        // configuration.
        await contexte.LoadServer().ConfigureAwait(true);

        List<string> avertissements = new List<string>();
        // A warning is either a string or a bag with a Message. Other kinds are dropped, and a bag
        // without Message gives an empty line.
        foreach (object element in reponse.Payload.GetList(cle.Avertissements))
        {
            if (element is string texte)
            {
                avertissements.Add(texte);
            }
            else if (element is DataBag detail)
            {
                avertissements.Add(detail.GetString(cle.Message) ?? T.Common.Vide);
            }
        }

        // SecretImporte is false when the payload does not carry it.
        await contexte.ShowSettings(new ParametresReglages
        {
            ConfigurationImportee = reponse.Payload.GetBag(cle.Configuration),
            AvertissementsImport = avertissements,
            SecretImporte = reponse.Payload.GetBool(cle.SecretImporte, false),
        }).ConfigureAwait(true);
    }
}
