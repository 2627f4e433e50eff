using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Annotations;
using App.Columns;
using AsyncCommands;
using Core;

namespace ComptesAD.Interface.Ecrans
{
    public sealed class ModeleFichier : ModeleEcran
    {
        /// <summary>
        /// 26214400 is 25 × 1024 × 1024 bytes. It caps the serialized request, not the file on
        /// disk, so base64 growth (4 chars per 3 bytes) means a raw file of about 19 MB already
        /// exceeds it.
        /// </summary>
        public const long MaxFileSize = 26214400L;

        private readonly ContexteEcrans contexte;
        private readonly IReadOnlyList<EtapeImport> etapes;
        private MessageEcran messageZone;
        private bool occupe;

        public ModeleFichier(ContexteEcrans contexte)
        {
            this.contexte = contexte;
            Titre = ExtraStrings.ExtraText14();
            // Choose and read-directory are enabled only while no analysis is running.
            choisir = new AsyncRelayCommand(ChoisirAnalyseurAsync, ActionActive);
            deposer = new AsyncCommand(OnPropertyChanged);
            lireAnnuaire = new AsyncRelayCommand(LireAnnuaireAsync, ActionActive);
            retourAccueil = new AsyncRelayCommand(RetourAccueilAsync, null);
            etapes = EtapeImport.BuildSteps(1);
        }

        /// <summary>
        /// True only when a server profile exists and IsNamed is false.
        /// </summary>
        public bool SourcePossible
        {
            get
            {
                AccountProfile profil = contexte.Etat.Serveur;
                return profil != null && !profil.IsNamed;
            }
        }

        private readonly AsyncRelayCommand lireAnnuaire;

        public AsyncRelayCommand LireAnnuaire => lireAnnuaire;

        public string LibelleLireAnnuaire => ErrorStrings.ErrorText05();

        public string DetailLireAnnuaire => ErrorStrings.ErrorText06();

        public IReadOnlyList<EtapeImport> Etapes => etapes;

        public bool Reassociation => contexte.Etat.Reassociation;

        private readonly AsyncRelayCommand choisir;

        public AsyncRelayCommand Choisir => choisir;

        private readonly AsyncCommand deposer;

        public AsyncCommand Deposer => deposer;

        private readonly AsyncRelayCommand retourAccueil;

        public AsyncRelayCommand RetourAccueil => retourAccueil;

        public MessageEcran MessageZone
        {
            get
            {
                return messageZone;
            }
            private set
            {
                SetProperty(ref messageZone, value, "MessageZone");
            }
        }

        // Un seul flux d'analyse à la fois : les actions de dépôt se désactivent pendant
        // l'analyse.
        public bool Occupe
        {
            get
            {
                return occupe;
            }
            private set
            {
                if (SetProperty(ref occupe, value, "Occupe"))
                {
                    choisir.RaiseCanExecuteChanged();
                    lireAnnuaire.RaiseCanExecuteChanged();
                }
            }
        }

        public string TexteReassociation => ExtraStrings.ExtraText04();

        public string TexteDepot => ExtraStrings.ExtraText15();

        public string TexteDepotDetail => ExtraStrings.ExtraText16();

        public string LibelleChoisir => ExtraStrings.ExtraText17();

        public string AideObtenir => ExtraStrings.ExtraText28();

        public string AideObtenirTableur => ExtraStrings.ExtraText29();

        public string TitreFormatsScolaires => ExtraStrings.ExtraText30();

        public string TexteFormatsScolaires => ExtraStrings.ExtraText31();

        public string AideObtenirSiecle => ExtraStrings.ExtraText32();

        public string AideObtenirAutres => ExtraStrings.ExtraText33();

        public string Rappel => ExtraStrings.ExtraText34();

        public string LibelleRetour => ExtraStrings.ExtraText02();

        public static string GetErrorMessage(string code, string message)
        {
            string contextuel;
            if (code == Resources.Messages.Xa())
            {
                contextuel = ExtraStrings.ExtraText23();
            }
            else if (code == Resources.Messages.Xo())
            {
                contextuel = ExtraStrings.ExtraText24();
            }
            else if (code == Resources.Messages.xr())
            {
                contextuel = ExtraStrings.ExtraText25();
            }
            else if (code == Resources.Messages.zV()
                || code == Resources.Messages.hn()
                || code == Resources.Messages.xo()
                || code == Resources.Messages.hP())
            {
                contextuel = Resources.Messages.a();
            }
            else
            {
                contextuel = ExtraStrings.ExtraText22();
            }
            // The hint is dropped when it has no characters or the message already contains it, so
            // it is never shown twice. A null message is tested as Resources.Messages.a().
            if (contextuel.Length == 0 || (message ?? Resources.Messages.a()).IndexOf(contextuel, StringComparison.Ordinal) >= 0)
            {
                return Resources.Messages.a();
            }
            return contextuel;
        }

        public static long MeasureSize(DataBag corps)
        {
            // Counts UTF-8 bytes of the JSON without a byte order mark, so the limit includes
            // base64 expansion and field names.
            return new UTF8Encoding(false).GetByteCount(Json.Serialize(corps, false));
        }

        private async Task ChoisirAnalyseurAsync()
        {
            // A null path means the dialog returned nothing, so nothing starts.
            string path = contexte.Services.A(ExtraStrings.ExtraText17(), ExtraStrings.ExtraText18());
            if (path == null)
            {
                return;
            }
            await OnPropertyChanged(path).ConfigureAwait(true);
        }

        private async Task<DataBag> ConstruireReceptionAsync(bool source, string nom, byte[] donnees)
        {
            DataBag corps;
            if (source)
            {
                try
                {
                    // Rewrapped so the caller handles service and size failures through one catch.
                    corps = await contexte.Client.A<DataBag>(() => SpreadsheetReader.BuildResultRow(donnees, nom, (long)donnees.Length)).ConfigureAwait(true);
                }
                catch (ServiceException erreur)
                {
                    throw new ImportException(erreur.ErrorCode(), erreur.Message);
                }
            }
            else
            {
                corps = new DataBag();
                corps[Resources.Messages.eh()] = Resources.Messages.Wk();
                corps[Resources.Messages.IW()] = nom;
                corps[Resources.Messages.ff()] = (long)donnees.Length;
                corps[Resources.Messages.aTX()] = Convert.ToBase64String(donnees);
            }
            // Checked after building, so it applies to both the spreadsheet and the raw path.
            if (MeasureSize(corps) > MaxFileSize)
            {
                throw new ImportException(Resources.Messages.aSa(), ExtraStrings.ExtraText26());
            }
            return corps;
        }

        /// <summary>
        /// Hides the base member. It is also the drop command's handler, which has no can-execute
        /// check, so busy or empty-path calls are ignored here instead.
        /// </summary>
        public new async Task OnPropertyChanged(string path)
        {
            // L'occupation empêche le flux de se relancer.
            if (Occupe || string.IsNullOrEmpty(path))
            {
                return;
            }
            // Set before the first await so the choose and read commands report disabled. The
            // finally block resets it on every exit, including early returns.
            Occupe = true;
            MessageZone = new MessageEcran(NiveauMessageEcran.Info, ExtraStrings.ExtraText19());
            try
            {
                string nomFichier = Path.GetFileName(path);
                byte[] donnees;
                try
                {
                    // The whole file is read into memory. Only these read errors become a message;
                    // others propagate after Occupe is reset.
                    donnees = File.ReadAllBytes(path);
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException || exception is NotSupportedException)
                {
                    MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, ExtraStrings.ExtraText21());
                    return;
                }
                // Files with a spreadsheet extension are parsed through the client. Any other file
                // is sent raw as base64.
                bool source = SpreadsheetReader.IsSupportedExtension(nomFichier);
                ServiceResponse vue = null;
                // At most two attempts. The second runs only when a raw send failed with that one
                // error code. It then rebuilds the body as a spreadsheet and sends again.
                for (int essai = 0; essai < 2; essai++)
                {
                    MessageZone = new MessageEcran(NiveauMessageEcran.Info, source ? ExtraStrings.ExtraText20() : ExtraStrings.ExtraText19());
                    DataBag corps;
                    try
                    {
                        corps = await ConstruireReceptionAsync(source, nomFichier, donnees).ConfigureAwait(true);
                    }
                    catch (ImportException erreur)
                    {
                        // When Quitte is set, the flow stops without showing errors or storing
                        // results.
                        if (!Quitte)
                        {
                            AfficherErreur(erreur.ErrorCode, erreur.Message);
                        }
                        return;
                    }
                    // Checked after each await, since the screen may have been left meanwhile.
                    if (Quitte)
                    {
                        return;
                    }
                    vue = await contexte.SendRequest(Resources.Messages.Kr(), corps).ConfigureAwait(true);
                    if (Quitte)
                    {
                        return;
                    }
                    // Once source is true, any answer ends the loop, so a spreadsheet body is
                    // never sent twice.
                    if (vue.IsSuccess || vue.ErrorCode != Resources.Messages.wN() || source)
                    {
                        break;
                    }
                    source = true;
                    vue = null;
                }
                if (vue == null)
                {
                    AfficherErreur(Resources.Messages.xI(), ExtraStrings.ExtraText27());
                    return;
                }
                if (!vue.IsSuccess)
                {
                    AfficherErreur(vue.ErrorCode, vue.ErrorMessage);
                    return;
                }
                // State is replaced only after a successful response, just before the column view
                // opens.
                contexte.Etat.A();
                contexte.Etat.Analyse = vue.Payload;
                contexte.Etat.NomFichier = nomFichier;
                List<string> noms = new List<string>();
                foreach (object valeur in vue.Payload.GetList(Resources.Messages.jQ()))
                {
                    // List entries that are not DataBag are skipped.
                    if (valeur is DataBag associe)
                    {
                        noms.Add(associe.GetString(Resources.Messages.dY()));
                    }
                }
                contexte.Etat.A(noms);
                await contexte.ShowColumns(false).ConfigureAwait(true);
            }
            finally
            {
                Occupe = false;
            }
        }

        private void AfficherErreur(string code, string message)
        {
            // Size errors, and messages containing that marker, get no extra hint.
            string contextuel = message.IndexOf(Resources.Messages.aSA(), StringComparison.Ordinal) >= 0 || code == Resources.Messages.aSa()
                ? Resources.Messages.a()
                : GetErrorMessage(code, message);
            // The hint is appended after a separator only when it has characters.
            MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, contextuel.Length > 0 ? message + Resources.Messages.EF() + contextuel : message, null, null, null, null);
        }

        private bool ActionActive()
        {
            return !occupe;
        }

        private Task RetourAccueilAsync()
        {
            return contexte.ShowHome(null);
        }

        private Task LireAnnuaireAsync()
        {
            return contexte.Navigation.A(new ModeleSource(contexte));
        }
    }
}
