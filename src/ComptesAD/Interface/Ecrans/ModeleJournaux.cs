/*
 * Backs a screen that lists the application's log files, shows the folder they live in, and lets
 * the user open that folder, copy its path or purge old logs. The screen's InitializeAsync runs
 * ChargerAsync, which asks the service layer for the folder and file list and fills Journaux.
 * Every command that awaits a request checks Quitte afterwards, so a reply that arrives after the
 * screen is left changes nothing. A successful purge reloads the list through the same
 * ChargerAsync path, so the list always reflects the last server answer.
 */
namespace ComptesAD.Interface.Ecrans;

public sealed class ModeleJournaux : ModeleEcran
{
    /// <summary>
    /// Matches log file names in Libelle; the one-second timeout stops a pathological name from
    /// stalling the UI thread.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex s_horodatage = new(Resources.Messages.aSN(), System.Text.RegularExpressions.RegexOptions.CultureInvariant, System.TimeSpan.FromSeconds(1));

    private readonly ContexteEcrans m_contexte;
    private readonly System.Collections.ObjectModel.ObservableCollection<JournalApplication> m_journaux = new();
    private string m_dossier = Resources.Messages.RG();
    private MessageEcran? m_messageZone;
    private MessageEcran? m_erreurListe;
    private bool m_charge;
    /// <summary>
    /// Retention period in months, read once at construction; later changes to the shared state do
    /// not reach the purge label or request.
    /// </summary>
    private readonly int m_mois;

    public ModeleJournaux(ContexteEcrans contexte)
    {
        m_contexte = contexte;
        Titre = Annotations.CoreStrings.CoreText28();
        m_mois = contexte.Etat.JournauxConservationMois;
        OuvrirDossier = new AsyncCommands.AsyncRelayCommand(OuvrirDossierAsync, null);
        Purger = new AsyncCommands.AsyncRelayCommand(PurgerAsync, null);
        Copier = new Annotations.RelayCommand(Copier_Executer, Copier_PeutExecuter);
        RetourAccueil = new AsyncCommands.AsyncRelayCommand(RetourAsync, null);
        FocusDemande = Resources.Messages.aRV();
    }

    public int Mois => m_mois;

    public string SousTitre => Annotations.CoreStrings.CoreText29();

    public System.Collections.ObjectModel.ObservableCollection<JournalApplication> Journaux => m_journaux;

    public bool Charge
    {
        private set
        {
            // A changed value also raises a notification for a second property name, alongside
            // AucunJournal's inputs.
            if (SetProperty(ref m_charge, value, Resources.Messages.aPy()))
            {
                OnPropertyChanged(Resources.Messages.aSL());
            }
        }
        get => m_charge;
    }

    /// <summary>
    /// True only after a load finished without error and returned no files; during loading or after
    /// a failure it stays false.
    /// </summary>
    public bool AucunJournal => m_charge && m_erreurListe is null && m_journaux.Count == 0;

    public MessageEcran? MessageZone
    {
        private set => SetProperty(ref m_messageZone, value, Resources.Messages.aPZ());
        get => m_messageZone;
    }

    public MessageEcran? ErreurListe
    {
        private set
        {
            // Raises the same extra notification as Charge, since AucunJournal also reads this
            // field.
            if (SetProperty(ref m_erreurListe, value, Resources.Messages.ary()))
            {
                OnPropertyChanged(Resources.Messages.aSL());
            }
        }
        get => m_erreurListe;
    }

    public string Dossier
    {
        private set
        {
            if (SetProperty(ref m_dossier, value, Resources.Messages.aSl()))
            {
                // Copier's availability compares this field with its initial value, so the command
                // must re-query whenever the folder changes.
                Copier.RaiseCanExecuteChanged();
            }
        }
        get => m_dossier;
    }

    public AsyncCommands.AsyncRelayCommand OuvrirDossier { get; }

    public AsyncCommands.AsyncRelayCommand Purger { get; }

    public Annotations.RelayCommand Copier { get; }

    public AsyncCommands.AsyncRelayCommand RetourAccueil { get; }

    public string LibelleOuvrir => Annotations.CoreStrings.CoreText33();

    public string LibelleDossier => Annotations.CoreStrings.CoreText34();

    public string LibelleCopier => Annotations.CoreStrings.CoreText35();

    public string LibellePurger => global::App.Commands.Localizer.Format(Resources.Messages.aSM(), new object[] { Mois.ToString(System.Globalization.CultureInfo.InvariantCulture) });

    public string LibelleRetour => Annotations.CoreStrings.CoreText17();

    public string TexteChargement => Annotations.CoreStrings.CoreText30();

    public string TexteAucun => Annotations.CoreStrings.CoreText31();

    public string Legende => Annotations.CoreStrings.CoreText32();

    /// <summary>
    /// Turns a file name into a display label from two captured groups; a null name or one that
    /// does not match yields the fallback string instead. Group 1 is parsed as an integer and
    /// printed back, so "07" shows as "7".
    /// </summary>
    public static string Libelle(string? fichier)
    {
        var match = s_horodatage.Match(fichier ?? Resources.Messages.a());
        return match.Success
            ? global::App.Commands.Localizer.Format(Resources.Messages.aSm(), new object[] { int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture), match.Groups[2].Value })
            : Resources.Messages.a();
    }

    public override System.Threading.Tasks.Task InitializeAsync() => ChargerAsync();

    private async System.Threading.Tasks.Task ChargerAsync()
    {
        // Cleared first so the view shows its loading state during the request.
        Charge = false;
        Annotations.ServiceResponse reponse = await m_contexte.SendRequest(Resources.Messages.KZ(), null).ConfigureAwait(continueOnCapturedContext: true);
        if (Quitte)
        {
            return;
        }

        // Cleared before the success check, so a failed reload shows an empty list plus the error
        // rather than stale entries.
        Journaux.Clear();
        if (!reponse.IsSuccess)
        {
            ErreurListe = new MessageEcran(NiveauMessageEcran.Erreur, reponse.ErrorMessage, null, null, null, null);
            Charge = true;
            return;
        }

        ErreurListe = null;
        // An empty or missing folder value leaves the previous Dossier in place instead of
        // blanking it.
        if (!string.IsNullOrEmpty(reponse.Payload.GetString(Resources.Messages.jz())))
        {
            Dossier = reponse.Payload.GetString(Resources.Messages.jz());
        }

        // Entries that are not DataBag instances are skipped silently.
        foreach (var fichier in System.Linq.Enumerable.OfType<Core.DataBag>(reponse.Payload.GetList(Resources.Messages.jZ())))
        {
            Journaux.Add(new JournalApplication(fichier));
        }

        Charge = true;
    }

    private async System.Threading.Tasks.Task OuvrirDossierAsync()
    {
        Annotations.ServiceResponse reponse = await m_contexte.SendRequest(Resources.Messages.Kz(), null).ConfigureAwait(continueOnCapturedContext: true);
        if (Quitte)
        {
            return;
        }

        if (!reponse.IsSuccess)
        {
            MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, reponse.ErrorMessage, null, null, null, null);
            return;
        }

        // A missing value in the reply falls back to the default string so formatting never
        // receives null.
        string arg = reponse.Payload.GetString(Resources.Messages.Gx()) ?? Resources.Messages.a();
        // The boolean flag in the reply chooses which of two message templates wraps the path.
        var result = new MessageEcran(NiveauMessageEcran.Information, reponse.Payload.GetBool(Resources.Messages.KA(), false) ? global::App.Commands.Localizer.Format(Resources.Messages.aUF(), new object[] { arg }) : global::App.Commands.Localizer.Format(Resources.Messages.aUe(), new object[] { arg }), null, null, null, null);
        MessageZone = result;
    }

    private async System.Threading.Tasks.Task PurgerAsync()
    {
        // Nothing is sent unless the user confirms; the dialog states the same month count that
        // the request carries.
        bool confirme = await m_contexte.Services.ConfirmAsync(Annotations.CoreStrings.CoreText37(), global::App.Commands.Localizer.Format(Resources.Messages.aUf(), new object[] { Mois.ToString(System.Globalization.CultureInfo.InvariantCulture) }), global::App.Commands.Localizer.Translate(Resources.Messages.aUG()), true, null).ConfigureAwait(continueOnCapturedContext: true);
        if (!confirme)
        {
            return;
        }

        Core.DataBag s = new Core.DataBag();
        // The retention period travels in the request so the service knows which files count as
        // old.
        s[Resources.Messages.Ka()] = Mois;
        Annotations.ServiceResponse result = await m_contexte.SendRequest(Resources.Messages.kA(), s).ConfigureAwait(continueOnCapturedContext: true);
        if (Quitte)
        {
            return;
        }

        if (!result.IsSuccess)
        {
            MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, result.ErrorMessage, null, null, null, null);
            return;
        }

        // The returned count defaults to 0 when absent and is formatted with two unit words before
        // the list is reloaded.
        MessageZone = new MessageEcran(NiveauMessageEcran.Succes, Annotations.CodeFormatter.FormatNumberWithUnits(result.Payload.GetInt(Resources.Messages.jI(), 0), global::App.Commands.Localizer.Translate(Resources.Messages.aUg()), global::App.Commands.Localizer.Translate(Resources.Messages.aUH())) + Resources.Messages.jW(), null, null, null, null);
        await ChargerAsync().ConfigureAwait(continueOnCapturedContext: true);
    }

    private void Copier_Executer()
    {
        m_contexte.Services.CopyToClipboard(m_dossier);
        MessageZone = new MessageEcran(NiveauMessageEcran.Information, Annotations.CoreStrings.CoreText36(), null, null, null, null);
    }

    /// <summary>
    /// Copying is offered only once a real folder has replaced the initial placeholder value.
    /// </summary>
    private bool Copier_PeutExecuter() => m_dossier != Resources.Messages.RG();

    private System.Threading.Tasks.Task RetourAsync() => m_contexte.ShowHome(null);
}
