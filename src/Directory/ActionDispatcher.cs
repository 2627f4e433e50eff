using System;
using System.Collections.Generic;
using Annotations;
using AsyncCommands;
using Core;
using Messages = Resources.Messages;

namespace Directory
{
    /// <summary>
    /// Routes each request a screen sends to its handler, under the very member or literal the
    /// screen sends, and turns the handler's result or error into the reply the screens read
    /// (ServiceResponse.FromResponse reads back the envelope written here).
    /// </summary>
    public sealed class ActionDispatcher
    {
        private readonly ParticipantSession session;
        private readonly Dictionary<string, Func<DataBag, ParticipantSession, object>> routes = new Dictionary<string, Func<DataBag, ParticipantSession, object>>(StringComparer.Ordinal);

        public ActionDispatcher(ParticipantSession session)
        {
            this.session = session;
            // Home screen and window.
            routes[Messages.ServerEndpoint()] = MetricsReporter.GetStatus;
            routes[Messages.ConfigurationEndpoint()] = SessionHelpers.BuildExportPayload;
            routes["accederExportReparer"] = SessionCommands.OpenSession;
            routes["effacerFichierSourceDepart"] = SessionCommands.DiscardSession;
            routes[Messages.RequetePurgerFiches()] = ItemHandlers.GetItemIndex;
            routes[Messages.RequeteGroupesAnnulation()] = SyncCommands.ImportSnapshot;
            routes[Messages.RequeteRepasserDepartFinal()] = FileCleaner.Purge;
            routes[Messages.RequetePurgerJournaux()] = JournalHandlers.Purge;
            routes[Messages.KP()] = SessionHelpers.ReplaceSecret;
            // Settings.
            routes[ComptesAD.Interface.Ecrans.ConstantesProvisoires.RequeteEnregistrer] = SessionHelpers.ImportItems;
            routes[ComptesAD.Interface.Termes.cle.ExportConfiguration] = SessionHelpers.CreateShareLink;
            routes[ComptesAD.Interface.Termes.cle.ImportConfiguration] = SessionHelpers.ActivateKey;
            routes[Messages.UrlOus] = CommandHandlers.ListAccounts;
            routes[Messages.UrlOuExiste] = CommandHandlers.CreateAccount;
            routes[Messages.Kq()] = CommandHandlers.ListGroupMembers;
            routes[Messages.requete_modele()] = CommandHandlers.PreviewLogins;
            // Import.
            routes[Messages.Kr()] = ImportCommands.Upload;
            routes[Messages.ContrôleAjout] = ImportCommands.Upload;
            routes[Messages.kE()] = ImportCommands.ReadDirectory;
            routes["reanalyser"] = ImportCommands.Reanalyse;
            // Preview and confirmation.
            routes["apercu"] = SyncCommands.Synchronize;
            routes[Messages.ApercuAjout] = SyncCommands.Synchronize;
            routes[Messages.KT()] = SyncCommands.ModifyEntry;
            routes[Messages.KU()] = SyncCommands.ExportReport;
            routes[Messages.Ku()] = SessionCommands.CompleteSession;
            // Run and end.
            routes[Messages.CommandeAvancement()] = SessionCommands.FetchStatus;
            routes[Messages.CommandePause()] = SessionCommands.ConfirmClose;
            routes[Messages.CommandeRelance()] = SessionCommands.OpenSession;
            routes[Messages.CommandeAbandon()] = SessionCommands.DiscardSession;
            routes[Messages.RequeteResultat()] = SessionCommands.ListSessions;
            routes[Messages.RequeteJournal()] = JournalHandlers.OpenFolder;
            // Fiches.
            routes[Messages.KX()] = ItemHandlers.ListItems;
            routes[Messages.Ky()] = ItemHandlers.GetItemIndex;
            routes[Messages.RequeteSuppression()] = ItemHandlers.GetItemIndex;
            routes[ComptesAD.Interface.Termes.cle.ImpressionEffectuee] = ItemHandlers.NotePrinted;
            // Logs.
            routes[Messages.KZ()] = JournalHandlers.ListJournals;
            routes[Messages.Kz()] = JournalHandlers.OpenFolder;
            routes[Messages.kA()] = JournalHandlers.Purge;
            // Licence and version.
            routes[Messages.GenreLireLicence()] = LicenceHandler.BuildLicenceStatus;
            routes[Messages.GenreActiverLicence()] = LicenceHandler.HandleDownload;
            routes[Messages.GenreMettreAJourLicence()] = LicenceHandler.HandleActivate;
            routes[Messages.GenreVerifierMiseAJourAgent()] = VersionClient.BuildVersionDocument;
        }

        public ServiceResponse Dispatch(string route, DataBag body)
        {
            if (route == null || !routes.TryGetValue(route, out Func<DataBag, ParticipantSession, object> handler))
                return ServiceResponse.FromResponse(404, null);
            try
            {
                object result = handler(body ?? new DataBag(), session);
                // A handler that already wrote its JSON hands it over as text.
                if (result is SyncHelpers.LookupKey written)
                    result = Json.DeserializeAny(written.Key);
                return ServiceResponse.FromResponse(200, Success(result));
            }
            catch (ServiceException ex)
            {
                return ServiceResponse.FromResponse(ex.HttpStatus(), Failure(ex.ErrorCode(), ex.Message, ex.Details));
            }
            catch (Exception ex)
            {
                string reference = session.GetPolicy().WriteEntry(Messages.LogRequestFailure() + route, ex);
                return ServiceResponse.FromResponse(500, Failure(Messages.kI(), Core.Messages.FormatServerMessage(reference), null));
            }
        }

        public static string Success(object result)
        {
            DataBag envelope = new DataBag();
            envelope[Messages.ds()] = true;
            envelope[Messages.dT()] = result;
            return Json.Serialize(envelope, false);
        }

        public static string Failure(string code, string message, DataBag details)
        {
            DataBag error = new DataBag();
            error[Messages.dU()] = code;
            error[Messages.du()] = message;
            error[Messages.dV()] = details;
            DataBag envelope = new DataBag();
            envelope[Messages.ds()] = false;
            envelope[Messages.dt()] = error;
            return Json.Serialize(envelope, false);
        }
    }
}
