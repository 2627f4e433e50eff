/*
 * Drives the screen shown after an import run, whether it finished normally or was abandoned.
 * InitializeAsync asks the service for the result of the current application's plan and resets the
 * shared state. It then fills the batch id, count and classes, the log path, the summary, the
 * errors, the "autres" line and, after an abandon, a banner, and ends by raising change
 * notifications and setting Charge. The commands act on those loaded values: printing everything
 * or one class, opening the log, deleting the batch, exporting settings and returning home.
 */
using Annotations;
using App.Commands;
using AsyncCommands;
using ComptesAD.Interface.Import;
using Core;
using Resources;
using Messages = Resources.Messages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
namespace ComptesAD.Interface.Ecrans
{
	public sealed class ModeleFin : ModeleEcran
	{
		private readonly ContexteEcrans contexteEcrans;

		/// <summary>
		/// Chooses the title, whether Reassociation is cleared on load, and whether BandeauAbandon
		/// is built.
		/// </summary>
		private readonly bool apresAbandon;

		/// <summary>
		/// Read once in the constructor, before InitializeAsync calls Reset on the same state, so
		/// AfficherRappelExport keeps the value from when the screen opened.
		/// </summary>
		private readonly bool sourceAnnuaire;

		/// <summary>
		/// Becomes true when loading ends with either an error or a result, and stays false if the
		/// screen was left during the request.
		/// </summary>
		private bool charge;

		private MessageEcran erreurRapport;

		private MessageEcran messageZone;

		private string resume = Messages.TexteParDefaut();

		private string bandeauAbandon;

		private string autres;

		private int nombreFiches;

		/// <summary>
		/// Null blocks printing and deletion, which return at once, and makes AFiches false.
		/// </summary>
		private string lotFiches;

		private string cheminJournal;

		private bool erreursOuvertes;

		private IReadOnlyList<ErreurOperation> erreurs = new ErreurOperation[0];

		private IReadOnlyList<string> classesFiches = new string[0];

		private readonly IReadOnlyList<EtapeImport> etapes = EtapeImport.BuildSteps(6);

		/// <summary>
		/// The setter raises no notification of its own; the view learns of the new list only
		/// through the notifications sent at the end of InitializeAsync.
		/// </summary>
		private IReadOnlyList<ActionMessage> imprimerClasses = new ActionMessage[0];

		private readonly AsyncRelayCommand imprimer;

		private readonly AsyncRelayCommand ouvrirJournal;

		private readonly AsyncRelayCommand voirFiches;

		private readonly AsyncRelayCommand exporterReglages;

		private readonly AsyncRelayCommand supprimerFiches;

		private readonly AsyncRelayCommand retourAccueil;

		private readonly RelayCommand basculerErreurs;

		public IReadOnlyList<EtapeImport> Etapes => etapes;

		public bool Charge
		{
			get
			{
				return charge;
			}
			private set
			{
				SetProperty(ref charge, value, Messages.NomCharge());
			}
		}

		public MessageEcran ErreurRapport
		{
			get
			{
				return erreurRapport;
			}
			private set
			{
				SetProperty(ref erreurRapport, value, Messages.NomErreurRapport());
			}
		}

		public MessageEcran MessageZone
		{
			get
			{
				return messageZone;
			}
			private set
			{
				SetProperty(ref messageZone, value, Messages.NomMessageZone());
			}
		}

		public string Resume
		{
			get
			{
				return resume;
			}
			private set
			{
				SetProperty(ref resume, value, Messages.NomResume());
			}
		}

		public string BandeauAbandon
		{
			get
			{
				return bandeauAbandon;
			}
			private set
			{
				SetProperty(ref bandeauAbandon, value, Messages.NomBandeauAbandon());
			}
		}

		public string Autres
		{
			get
			{
				return autres;
			}
			private set
			{
				SetProperty(ref autres, value, Messages.NomAutres());
			}
		}

		public IReadOnlyList<ErreurOperation> Erreurs
		{
			get
			{
				return erreurs;
			}
			private set
			{
				// The second notification is sent only when the list actually changed, for a
				// property that depends on it.
				if (SetProperty(ref erreurs, value, Messages.NomErreurs()))
				{
					OnPropertyChanged(Messages.ProprieteLieeErreurs());
				}
			}
		}

		public bool AErreurs => erreurs.Count > 0;

		public bool ErreursOuvertes
		{
			get
			{
				return erreursOuvertes;
			}
			set
			{
				SetProperty(ref erreursOuvertes, value, Messages.NomErreursOuvertes());
			}
		}

		/// <summary>
		/// Requires both a positive count and a known batch: a count of 3 with a null lotFiches
		/// still gives false.
		/// </summary>
		public bool AFiches
		{
			get
			{
				if (nombreFiches > 0)
				{
					return lotFiches != null;
				}
				return false;
			}
		}

		public string TexteFiches => Localizer.Format(Messages.FormatTexteFiches(), new object[1] { CodeFormatter.FormatNumberWithUnits(nombreFiches, Localizer.Translate(Messages.FicheSingulier()), Localizer.Translate(Messages.FichePluriel())) });

		public IReadOnlyList<string> ClassesFiches => classesFiches;

		public IReadOnlyList<ActionMessage> ImprimerClasses
		{
			get
			{
				return imprimerClasses;
			}
			private set
			{
				imprimerClasses = value;
			}
		}

		public bool AImprimerClasses => ImprimerClasses.Count > 0;

		public string LibelleUneClasse => CoreStrings.CoreText07();

		public string Lot => lotFiches ?? Messages.TexteParDefaut();

		public AsyncRelayCommand Imprimer => imprimer;

		public AsyncRelayCommand OuvrirJournal => ouvrirJournal;

		public AsyncRelayCommand VoirFiches => voirFiches;

		public AsyncRelayCommand ExporterReglages => exporterReglages;

		public AsyncRelayCommand SupprimerFiches => supprimerFiches;

		public AsyncRelayCommand RetourAccueil => retourAccueil;

		public RelayCommand BasculerErreurs => basculerErreurs;

		public string TitreFiches => DescriptionLabels.Note36();

		public string LibelleImprimer => DescriptionLabels.Note37();

		public string TexteAucuneFiche => DescriptionLabels.Note38();

		public string LibelleOuvrirJournal => DescriptionLabels.Note39();

		public string LibelleVoirFiches => DescriptionLabels.Note40();

		public string LibelleExporter => DescriptionLabels.Note41();

		public string TitreRappels => DescriptionLabels.Note42();

		public string RappelExport => DescriptionLabels.Note43();

		public bool AfficherRappelExport => !sourceAnnuaire;

		public string RappelFiches => DescriptionLabels.Note44();

		public string LibelleSupprimer => DescriptionLabels.Note45();

		public string RappelConnexion => DescriptionLabels.Note50();

		public string TitreRevenir => DescriptionLabels.Note51();

		public string TexteRevenir => DescriptionLabels.Note52();

		public string LibelleRetour => ExtraStrings.ExtraText02();

		public string LegendeErreurs => DescriptionLabels.Note53();

		/// <summary>
		/// Commands are created once here; AsyncRelayCommand wraps each handler so the view can
		/// bind to it.
		/// </summary>
		public ModeleFin(ContexteEcrans contexte, bool abandon = false)
		{
			contexteEcrans = contexte;
			apresAbandon = abandon;
			sourceAnnuaire = contexte.Etat.SourceAnnuaire;
			Titre = ((!abandon) ? DescriptionLabels.Note33() : DescriptionLabels.Note34());
			imprimer = new AsyncRelayCommand(ImprimerToutAsync);
			ouvrirJournal = new AsyncRelayCommand(OuvrirJournalAsync);
			voirFiches = new AsyncRelayCommand(VoirFichesAsync);
			exporterReglages = new AsyncRelayCommand(ExporterReglagesAsync);
			supprimerFiches = new AsyncRelayCommand(SupprimerFichesAsync);
			retourAccueil = new AsyncRelayCommand(RetourAccueilAsync);
			basculerErreurs = new RelayCommand(BasculerErreursOuvertes);
		}

		/// <summary>
		/// A null bag is treated as empty. Each key adds one line only when its count is nonzero,
		/// and the plural label is used from 2 upward. For example, key 1 = 3, key 3 = 1 and the
		/// rest 0 give two lines, "3" with the plural label and "1" with the singular one, joined
		/// by the separator. When no key is nonzero, the translated empty-summary text is returned
		/// instead.
		/// </summary>
		public static string BuildResume(DataBag res)
		{
			res = res ?? new DataBag();
			List<string> lignes = new List<string>();
			void Ajouter(string cle, string singulier, string pluriel)
			{
				int nombre = res.GetInt(cle, 0);
				if (nombre != 0)
				{
					lignes.Add(CodeFormatter.FormatNumber(nombre) + Messages.SeparateurNombre() + ((nombre >= 2) ? pluriel : singulier));
				}
			}
			Ajouter(Messages.CleResume1(), Localizer.Translate(Messages.Resume1Singulier()), Localizer.Translate(Messages.Resume1Pluriel()));
			Ajouter(Messages.CleResume2(), Localizer.Translate(Messages.Resume2Singulier()), Localizer.Translate(Messages.Resume2Pluriel()));
			Ajouter(Messages.CleResume3(), Localizer.Translate(Messages.Resume3Singulier()), Localizer.Translate(Messages.Resume3Pluriel()));
			Ajouter(Messages.CleResume4(), Localizer.Translate(Messages.Resume4Singulier()), Localizer.Translate(Messages.Resume4Pluriel()));
			Ajouter(Messages.CleResume5(), Localizer.Translate(Messages.Resume5Singulier()), Localizer.Translate(Messages.Resume5Pluriel()));
			Ajouter(Messages.CleErreurs(), Messages.LibelleErreur(), Messages.CleErreurs());
			if (lignes.Count <= 0)
			{
				return Localizer.Translate(Messages.ResumeVide());
			}
			return string.Join(Messages.SeparateurResume(), lignes);
		}

		/// <summary>
		/// With no current application there is no plan to ask about, so the screen navigates home
		/// and Charge is never set.
		/// </summary>
		public override async Task InitializeAsync()
		{
			EtatApplication application = contexteEcrans.Etat.Application;
			if (application == null)
			{
				await contexteEcrans.ShowHome(null).ConfigureAwait(true);
				return;
			}
			DataBag requete = new DataBag
			{
				[Messages.CleIdentifiantPlan()] = application.PlanId
			};
			ServiceResponse res = await contexteEcrans.SendRequest(Messages.RequeteResultat(), requete).ConfigureAwait(true);
			// The screen may have been left while awaiting the request, so nothing is written to
			// it in that case.
			if (!Quitte)
			{
				if (!res.IsSuccess)
				{
					// Charge is still set on failure so the view stops waiting and shows the
					// error.
					ErreurRapport = new MessageEcran(NiveauMessageEcran.Erreur, res.ErrorMessage);
					Charge = true;
				}
				else
				{
					if (!apresAbandon)
					{
						// Reassociation is cleared only after a normal finish, but the state is
						// reset in both cases.
						contexteEcrans.Etat.Reassociation = false;
					}
					contexteEcrans.Etat.Reset();
					DataBag fiches = res.Payload.GetBag(Messages.CleFiches());
					// The batch id from the response wins, and the application's own batch is the
					// fallback when the payload has none.
					lotFiches = fiches?.GetString(Messages.CleLot()) ?? application.LotFiches;
					nombreFiches = fiches?.GetInt(Messages.CleNombreFiches(), 0) ?? 0;
					// Entries that are not strings become the default text instead of being
					// dropped, so the list keeps the same length as the payload's list.
					List<string> list = ((fiches?.GetList(Messages.CleClasses()) ?? new object[0]).Select((object f) => f as string ?? Messages.TexteParDefaut())).ToList();
					classesFiches = (from c in list
						select ModeleFiches.OnPropertyChanged(c)).ToList();
					// Per-class print buttons appear only with two or more classes; with zero or
					// one, the list is empty and only the print-all command remains.
					ImprimerClasses = ((list.Count > 1) ? list.Select(CreerActionClasse).ToList() : new List<ActionMessage>());
					cheminJournal = res.Payload.GetString(Messages.CleJournal());
					DataBag res2 = res.Payload.GetBag(Messages.CleResume()) ?? new DataBag();
					Resume = BuildResume(res2);
					// Entries that are not bags are skipped by OfType, so malformed errors are
					// silently left out.
					Erreurs = res.Payload.GetList(Messages.CleErreurs()).OfType<DataBag>().Select((DataBag c) => new ErreurOperation(c))
						.ToList();
					List<string> list2 = new List<string>();
					int num = res2.GetInt(Messages.CleAutres1(), 0);
					int num2 = res2.GetInt(Messages.CleAutres2(), 0);
					if (num != 0)
					{
						list2.Add(CodeFormatter.FormatNumberWithUnits(num, Localizer.Translate(Messages.Autres1Singulier()), Localizer.Translate(Messages.Autres1Pluriel())));
					}
					if (num2 != 0)
					{
						list2.Add(CodeFormatter.FormatNumberWithUnits(num2, Localizer.Translate(Messages.Autres2Singulier()), Localizer.Translate(Messages.Autres2Pluriel())));
					}
					// Stays null when both counts are zero, so the view has no text to show.
					Autres = ((list2.Count > 0) ? (string.Join(Messages.SeparateurAutres(), list2) + Messages.FinAutres()) : null);
					if (apresAbandon)
					{
						// The count stored in the state is used first. When it is null or 0, it
						// falls back to the sum of the first two summary counts: for example, with
						// key 1 = 4 and key 2 = 2, the banner shows 6.
						int num3 = contexteEcrans.Etat.Abandon.GetValueOrDefault();
						if (num3 == 0)
						{
							num3 = res2.GetInt(Messages.CleResume1(), 0) + res2.GetInt(Messages.CleResume2(), 0);
						}
						BandeauAbandon = Localizer.Format(Messages.FormatBandeauAbandon(), new object[1] { CodeFormatter.FormatNumber(num3) });
					}
					// These fields were written directly rather than through property setters, so
					// their dependent properties are notified here, once, after all values are in
					// place.
					string[] array = new string[6] { Messages.ProprieteFin1(), Messages.ProprieteFin2(), Messages.ProprieteFin3(), Messages.ProprieteFin4(), Messages.ProprieteFin5(), Messages.ProprieteFin6() };
					foreach (string propriete in array)
					{
						OnPropertyChanged(propriete);
					}
					// Set last, so the view switches to the loaded content only when every
					// property is ready.
					Charge = true;
				}
			}
		}

		/// <summary>
		/// An empty class list means print everything, which is how ImprimerToutAsync calls it. An
		/// information message is shown during printing and then replaced by the result, unless the
		/// screen was left meanwhile.
		/// </summary>
		private async Task ImprimerAsync(IReadOnlyList<string> classes)
		{
			if (lotFiches == null)
			{
				return;
			}
			MessageZone = new MessageEcran(NiveauMessageEcran.Information, CoreStrings.CoreText14());
			MessageEcran j = await PrintHelper.PrintAsync(contexteEcrans, lotFiches, classes, null).ConfigureAwait(true);
			if (!Quitte)
			{
				MessageZone = j;
			}
		}

		private async Task OuvrirJournalAsync()
		{
			ServiceResponse res = await contexteEcrans.SendRequest(Messages.RequeteJournal(), null).ConfigureAwait(true);
			if (!Quitte)
			{
				if (!res.IsSuccess)
				{
					MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, res.ErrorMessage);
				}
				else
				{
					// The log path received at load time is preferred over the one in this
					// response.
					string text = cheminJournal ?? res.Payload.GetString(Messages.CleCheminJournal()) ?? Messages.TexteParDefaut();
					// The response's flag chooses between the opened message and the not-found
					// message, and both show the path.
					MessageZone = new MessageEcran(NiveauMessageEcran.Information, res.Payload.GetBool(Messages.CleJournalOuvert(), false) ? Localizer.Format(Messages.FormatJournalOuvert(), new object[1] { text }) : Localizer.Format(Messages.FormatJournalIntrouvable(), new object[1] { text }));
				}
			}
		}

		/// <summary>
		/// Nothing is sent without a batch or when the user declines the confirmation. On success,
		/// the message depends on whether the returned deleted count is nonzero.
		/// </summary>
		private async Task SupprimerFichesAsync()
		{
			if (lotFiches == null)
			{
				return;
			}
			bool confirme = await contexteEcrans.Services.ConfirmAsync(DescriptionLabels.Note46(), DescriptionLabels.Note47(), Localizer.Translate(Messages.LibelleConfirmerSuppression()), true, null).ConfigureAwait(true);
			if (!confirme)
			{
				return;
			}
			DataBag requete = new DataBag
			{
				[Messages.CleLot()] = lotFiches
			};
			ServiceResponse res = await contexteEcrans.SendRequest(Messages.RequeteSuppression(), requete).ConfigureAwait(true);
			if (!Quitte)
			{
				if (!res.IsSuccess)
				{
					MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, res.ErrorMessage);
				}
				else
				{
					MessageZone = new MessageEcran(NiveauMessageEcran.Succes, (res.Payload.GetInt(Messages.CleNombreSupprimees(), 0) != 0) ? DescriptionLabels.Note48() : DescriptionLabels.Note49());
				}
			}
		}

		private Task ImprimerToutAsync()
		{
			return ImprimerAsync(new string[0]);
		}

		private Task VoirFichesAsync()
		{
			return contexteEcrans.ShowFiches();
		}

		private Task ExporterReglagesAsync()
		{
			// Export results reach the screen through AfficherMessage, which writes them to
			// MessageZone.
			return ActionsReglages.ExportSettings(contexteEcrans, AfficherMessage);
		}

		private void AfficherMessage(MessageEcran message)
		{
			MessageZone = message;
		}

		/// <summary>
		/// The current application is cleared before navigating, so shared state no longer refers
		/// to the finished run.
		/// </summary>
		private Task RetourAccueilAsync()
		{
			contexteEcrans.Etat.Application = null;
			return contexteEcrans.ShowHome(null);
		}

		private void BasculerErreursOuvertes()
		{
			ErreursOuvertes = !ErreursOuvertes;
		}

		/// <summary>
		/// Each button captures its own class and prints only that one. An empty class name gets a
		/// placeholder in the label after the prefix.
		/// </summary>
		private ActionMessage CreerActionClasse(string classe)
		{
			return new ActionMessage(ModeleFiches.OnPropertyChanged(classe), new AsyncRelayCommand(() => ImprimerAsync(new string[1] { classe })), GenreBouton.Secondaire, Messages.PrefixeActionClasse() + ((classe.Length != 0) ? classe : Messages.ClasseSansNom()));
		}
	}
}
