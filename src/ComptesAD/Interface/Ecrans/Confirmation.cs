/*
 * Screen models for confirming and applying an import, plus two start-up screens.
 * ModeleConfirmation reads the current view bag from the shared screen context and turns its
 * import summary into sentences. Its Appliquer command is gated on typed confirmation phrases, an
 * optional read checkbox, an optional force phrase and a flag in the view; every input change
 * calls UpdateIndication, which refreshes the command state and the hint text. ApplyAsync sends
 * the request and, depending on the error code, navigates, adds inputs for a retry, or shows an
 * error. ModeleDemarrage collects messages during start-up, and ModeleDemarrageImpossible shows a
 * failure with an optional command to copy and a quit action.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Annotations;
using App.Commands;
using AsyncCommands;
using Core;
using ComptesAD.Interface.Formulaires;
using ComptesAD.Interface.Import;

namespace ComptesAD.Interface.Ecrans
{
	/// <summary>
	/// Confirmation step: all gating state is computed in the constructor from contexte.Etat.Vue
	/// and the configuration, then updated only through the input callbacks and ApplyAsync.
	/// </summary>
	public sealed class ModeleConfirmation : ModeleEcran
	{
		private readonly ContexteEcrans contexte;

		private readonly DataBag vue;

		private readonly bool aDesChangements;

		private readonly bool aDesDecisions;

		private bool caseLuRequise;

		private MessageEcran messageZone;

		private SaisiePhrase forcer;

		private CaseACocher caseLu;

		private string motifCaseLu;

		private MessageEcran bandeauForcer;

		private readonly IReadOnlyList<EtapeImport> etapes = EtapeImport.BuildSteps(4);

		private readonly IReadOnlyList<PhraseRecapitulatif> phrases;

		private readonly string controleur;

		private readonly IReadOnlyList<MessageEcran> alertes;

		private readonly SaisiePhrase saisieDeparts;

		private readonly SaisiePhrase saisieSuppressions;

		private readonly AsyncRelayCommand appliquer;

		private readonly AsyncRelayCommand retourApercu;

		private string indication = Resources.Messages.a();

		/// <summary>
		/// With no view in the shared state there is nothing to confirm, so the screen redirects
		/// home; otherwise it finishes at once.
		/// </summary>
		public override Task InitializeAsync()
		{
			if (contexte.Etat.Vue != null)
			{
				return Task.FromResult(0);
			}
			return contexte.ShowHome(null);
		}

		/// <summary>
		/// Counts below 2 (so also 0 or negative) yield a fixed prefix plus the singular word with
		/// no number; 2 or more yield the formatted number, a separator and the plural, e.g. 5
		/// gives FormatNumber(5) + separator + plural.
		/// </summary>
		private static string FormatCount(int nombre, string singulier, string pluriel)
		{
			if (nombre < 2)
			{
				return Resources.Messages.aRz() + singulier;
			}
			return CodeFormatter.FormatNumber(nombre) + Resources.Messages.EF() + pluriel;
		}

		/// <summary>
		/// A missing sub-bag is treated as empty, so both counters default to 0 and the method
		/// returns null, which BuildRecapitulatif takes as "add no sentence".
		/// </summary>
		public static string BuildSummaryText(DataBag donnees)
		{
			DataBag bilan = donnees.GetBag(Resources.Messages.aEx()) ?? new DataBag();
			int nombre1 = bilan.GetInt(Resources.Messages.amR(), 0);
			int nombre2 = bilan.GetInt(Resources.Messages.amr(), 0);
			if (nombre1 == 0 && nombre2 == 0)
			{
				return null;
			}
			List<string> parties = new List<string>();
			if (nombre1 != 0)
			{
				parties.Add((nombre1 >= 2) ? Localizer.Format(Resources.Messages.ara(), CodeFormatter.FormatNumber(nombre1)) : Localizer.Translate(Resources.Messages.arA()));
			}
			if (nombre2 != 0)
			{
				parties.Add((nombre2 >= 2) ? Localizer.Format(Resources.Messages.arb(), CodeFormatter.FormatNumber(nombre2)) : Localizer.Translate(Resources.Messages.arB()));
			}
			// Only non-zero counters contribute a part; the closing form depends on the total,
			// e.g. nombre1 = 1 and nombre2 = 3 give two joined parts and, since 4 >= 2, the plural
			// ending.
			return Localizer.Format(Resources.Messages.arC(), string.Join(Localizer.Translate(Resources.Messages.qz()), parties), (nombre1 + nombre2 >= 2) ? Localizer.Translate(Resources.Messages.arD()) : Localizer.Translate(Resources.Messages.arc()));
		}

		/// <summary>
		/// Builds one sentence per non-zero counter from RegleImport.Summarize, in a fixed order,
		/// and also returns the raw summary so the constructor can test the counters itself. The
		/// delay is formatted with the invariant culture and inserted only into the departure and
		/// deletion sentences.
		/// </summary>
		public static (List<PhraseRecapitulatif>, Recapitulatif) BuildRecapitulatif(DataBag donnees, int delai)
		{
			Recapitulatif item = RegleImport.Summarize(donnees);
			List<PhraseRecapitulatif> list = new List<PhraseRecapitulatif>();
			string text = delai.ToString(CultureInfo.InvariantCulture);
			if (item.Creations != 0)
			{
				list.Add(new PhraseRecapitulatif(Localizer.Format(Resources.Messages.ard(), FormatCount(item.Creations, Localizer.Translate(Resources.Messages.arE()), Localizer.Translate(Resources.Messages.are())), (item.CreationsSansClasse != 0) ? Localizer.Format(Resources.Messages.arF(), CodeFormatter.FormatNumber(item.CreationsSansClasse)) : Resources.Messages.a()), null, Resources.Messages.a()));
			}
			if (item.ChangementsClasse != 0)
			{
				list.Add(new PhraseRecapitulatif(FormatCount(item.ChangementsClasse, Localizer.Translate(Resources.Messages.arf()), Localizer.Translate(Resources.Messages.arG())) + Resources.Messages.jW(), null, Resources.Messages.a()));
			}
			if (item.Retours != 0)
			{
				list.Add(new PhraseRecapitulatif(FormatCount(item.Retours, Localizer.Translate(Resources.Messages.arg()), Localizer.Translate(Resources.Messages.arH())) + Resources.Messages.jW(), null, Resources.Messages.a()));
			}
			if (item.Renommages != 0)
			{
				list.Add(new PhraseRecapitulatif(FormatCount(item.Renommages, Localizer.Translate(Resources.Messages.arh()), Localizer.Translate(Resources.Messages.arI())) + Resources.Messages.jW(), null, Resources.Messages.a()));
			}
			if (item.Adoptions != 0)
			{
				list.Add(new PhraseRecapitulatif(Localizer.Format(Resources.Messages.ari(), FormatCount(item.Adoptions, Localizer.Translate(Resources.Messages.arJ()), Localizer.Translate(Resources.Messages.arj()))), null, Resources.Messages.a()));
			}
			if (item.Reparations != 0)
			{
				list.Add(new PhraseRecapitulatif(FormatCount(item.Reparations, Localizer.Translate(Resources.Messages.arK()), Localizer.Translate(Resources.Messages.ark())) + Resources.Messages.jW(), null, Resources.Messages.a()));
			}
			string text2 = BuildSummaryText(donnees);
			if (text2 != null)
			{
				list.Add(new PhraseRecapitulatif(text2, null, Resources.Messages.a()));
			}
			if (item.Departs != 0)
			{
				// Only the departure and deletion sentences fill the second argument; every other
				// sentence passes null there.
				list.Add(new PhraseRecapitulatif((item.Departs >= 2) ? Localizer.Format(Resources.Messages.arl(), CodeFormatter.FormatNumber(item.Departs)) : Localizer.Translate(Resources.Messages.arL()), (item.Departs >= 2) ? Localizer.Translate(Resources.Messages.arm()) : Localizer.Translate(Resources.Messages.arM()), Localizer.Format(Resources.Messages.arN(), (item.Departs >= 2) ? Localizer.Translate(Resources.Messages.arO()) : Localizer.Translate(Resources.Messages.arn()), text)));
			}
			if (item.Suppressions != 0)
			{
				list.Add(new PhraseRecapitulatif((item.Suppressions >= 2) ? Localizer.Format(Resources.Messages.arP(), CodeFormatter.FormatNumber(item.Suppressions), text) : Localizer.Format(Resources.Messages.aro(), text), (item.Suppressions >= 2) ? Localizer.Translate(Resources.Messages.arQ()) : Localizer.Translate(Resources.Messages.arp()), Resources.Messages.jW()));
			}
			if (item.QuestionsSansReponse != 0)
			{
				list.Add(new PhraseRecapitulatif(FormatCount(item.QuestionsSansReponse, Localizer.Translate(Resources.Messages.arq()), Localizer.Translate(Resources.Messages.arR())) + Resources.Messages.jW(), null, Resources.Messages.a()));
			}
			return (list, item);
		}

		public IReadOnlyList<PhraseRecapitulatif> Phrases => phrases;

		public string Controleur => controleur;

		public IReadOnlyList<MessageEcran> Alertes => alertes;

		public SaisiePhrase SaisieDeparts => saisieDeparts;

		public SaisiePhrase SaisieSuppressions => saisieSuppressions;

		public CaseACocher CaseLu
		{
			get
			{
				return caseLu;
			}
			private set
			{
				SetProperty(ref caseLu, value, Resources.Messages.aRX());
			}
		}

		public string MotifCaseLu
		{
			get
			{
				return motifCaseLu;
			}
			private set
			{
				SetProperty(ref motifCaseLu, value, Resources.Messages.aRx());
			}
		}

		public MessageEcran BandeauForcer
		{
			get
			{
				return bandeauForcer;
			}
			private set
			{
				SetProperty(ref bandeauForcer, value, Resources.Messages.aRY());
			}
		}

		public SaisiePhrase Forcer
		{
			get
			{
				return forcer;
			}
			private set
			{
				SetProperty(ref forcer, value, Resources.Messages.aRy());
			}
		}

		public string NotePhoto => DescriptionLabels.Note09();

		public string Indication
		{
			get
			{
				return indication;
			}
			private set
			{
				SetProperty(ref indication, value, Resources.Messages.aRZ());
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
				SetProperty(ref messageZone, value, Resources.Messages.aPZ());
			}
		}

		public IReadOnlyList<EtapeImport> Etapes => etapes;

		public AsyncRelayCommand Appliquer => appliquer;

		public AsyncRelayCommand RetourApercu => retourApercu;

		public string SousTitre => DescriptionLabels.Note02();

		public string TitreRecap => DescriptionLabels.Note03();

		public bool AucunePhrase => Phrases.Count == 0;

		public string TexteAucun => DescriptionLabels.Note04();

		public string LibelleAppliquer => DescriptionLabels.Note10();

		public string LibelleRetour => DescriptionLabels.Note11();

		public ModeleConfirmation(ContexteEcrans h)
		{
			contexte = h;
			vue = h.Etat.Vue ?? new DataBag();
			base.Titre = DescriptionLabels.Note01();
			// The delay falls back to 90 when the configuration, its sub-bag or the key is
			// missing.
			int valueOrDefault = h.Etat.Configuration?.GetBag(Resources.Messages.Fc())?.GetInt(Resources.Messages.lN(), 90) ?? 90;
			// A configured 0 is also replaced by 90, so the summary never shows a zero delay from
			// here.
			if (valueOrDefault == 0)
			{
				valueOrDefault = 90;
			}
			(List<PhraseRecapitulatif>, Recapitulatif) tuple = BuildRecapitulatif(vue, valueOrDefault);
			List<PhraseRecapitulatif> item = tuple.Item1;
			Recapitulatif item2 = tuple.Item2;
			phrases = item;
			// Requires both a sentence and a positive sum of the eight change counters; unanswered
			// questions or the BuildSummaryText counters alone produce sentences but leave this
			// false.
			aDesChangements = item.Count > 0 && item2.Creations + item2.ChangementsClasse + item2.Retours + item2.Renommages + item2.Adoptions + item2.Reparations + item2.Departs + item2.Suppressions > 0;
			// Decisions exist when any import line has its flag set and a non-empty list, which
			// allows applying even when no change counter is positive.
			aDesDecisions = RegleImport.EnumerateLignes(vue).Any((DataBag c) => c.GetBool(Resources.Messages.EZ(), false) && c.GetList(Resources.Messages.Ez()).Count > 0);
			// CanApply reads mutable inputs, so the command does not refresh itself;
			// UpdateIndication raises RaiseCanExecuteChanged after every change.
			appliquer = new AsyncRelayCommand(() => ApplyAsync(), () => CanApply());
			retourApercu = new AsyncRelayCommand(() => contexte.ShowPreview(null), null);
			// A phrase input is created only when the view supplies a non-empty expected phrase;
			// left null, it is skipped by CanApply and sent as null by ApplyAsync.
			if (!string.IsNullOrEmpty(vue.GetString(Resources.Messages.amU())))
			{
				saisieDeparts = new SaisiePhrase(Resources.Messages.aRv(), vue.GetString(Resources.Messages.amU()), delegate
				{
					UpdateIndication();
				});
			}
			if (!string.IsNullOrEmpty(vue.GetString(Resources.Messages.ie())))
			{
				saisieSuppressions = new SaisiePhrase(Resources.Messages.aRW(), vue.GetString(Resources.Messages.ie()), delegate
				{
					UpdateIndication();
				});
			}
			// Initial requirement for the read checkbox; ApplyAsync can switch it on later when
			// the server names that field.
			caseLuRequise = RegleImport.IsBlocked(vue);
			UpdateCaseLu();
			// An alert becomes an error when its level field equals the given value, otherwise
			// information.
			alertes = (from c in RegleImport.GetFilteredAlertes(vue)
				select new MessageEcran(c.GetString(Resources.Messages.fq()) == Resources.Messages.eF() ? NiveauMessageEcran.Erreur : NiveauMessageEcran.Information, c.GetString(Resources.Messages.du()) ?? Resources.Messages.a(), null, Resources.Messages.aQN() + c.GetString(Resources.Messages.dU()), null, null)).ToList();
			controleur = Localizer.Format(Resources.Messages.aRw(), vue.GetString(Resources.Messages.TitleKey()) ?? Resources.Messages.qe());
			// Must come after all inputs are built, because CanApply inspects them.
			UpdateIndication();
		}

		/// <summary>
		/// When not required, clears the checkbox and its reason. Otherwise it rebuilds both,
		/// carrying over the previous Coche value so a repeated call does not uncheck a box the
		/// user already ticked.
		/// </summary>
		private void UpdateCaseLu()
		{
			if (!caseLuRequise)
			{
				CaseLu = null;
				MotifCaseLu = null;
				return;
			}
			int num = RegleImport.CountAlertes(vue);
			MotifCaseLu = Resources.Messages.nj() + ((num > 0) ? FormatCount(num, Localizer.Translate(Resources.Messages.arS()), Localizer.Translate(Resources.Messages.ars())) : Localizer.Translate(Resources.Messages.arr())) + Resources.Messages.Eb();
			CaseLu = new CaseACocher(Resources.Messages.arT(), DescriptionLabels.Note08(), CaseLu?.Coche ?? false, OnCaseLuChanged, null);
		}

		/// <summary>
		/// Checks in order: something to apply, valid phrases, the required checkbox ticked, a
		/// valid force phrase, then the view flag. When that flag key exists its value (default
		/// true) decides; when absent the result is true.
		/// </summary>
		private bool CanApply()
		{
			if (!aDesChangements && !aDesDecisions)
			{
				return false;
			}
			if (SaisieDeparts != null && !SaisieDeparts.Valide)
			{
				return false;
			}
			if (SaisieSuppressions != null && !SaisieSuppressions.Valide)
			{
				return false;
			}
			if (caseLuRequise)
			{
				CaseACocher caseACocher = CaseLu;
				if (caseACocher == null || !caseACocher.Coche)
				{
					return false;
				}
			}
			if (forcer != null && !forcer.Valide)
			{
				return false;
			}
			if (vue.Contains(Resources.Messages.IH()))
			{
				return vue.GetBool(Resources.Messages.IH(), true);
			}
			return true;
		}

		/// <summary>
		/// Picks the first matching reason in a fixed priority: view flag, nothing to apply, an
		/// invalid phrase, unticked checkbox. This differs from the order in CanApply, where the
		/// view flag is tested last. When applying is allowed the text stays at its default.
		/// </summary>
		private void UpdateIndication()
		{
			Appliquer.RaiseCanExecuteChanged();
			string text = Resources.Messages.a();
			if (!CanApply())
			{
				if (vue.Contains(Resources.Messages.IH()) && !vue.GetBool(Resources.Messages.IH(), true))
				{
					text = vue.GetString(Resources.Messages.Ih()) ?? TitleLabels.Heading04();
				}
				else if (!aDesChangements && !aDesDecisions)
				{
					text = DescriptionLabels.Note05();
				}
				else if ((SaisieDeparts != null && !SaisieDeparts.Valide) || (SaisieSuppressions != null && !SaisieSuppressions.Valide) || (forcer != null && !forcer.Valide))
				{
					text = DescriptionLabels.Note06();
				}
				else if (caseLuRequise)
				{
					CaseACocher caseACocher = CaseLu;
					if (caseACocher == null || !caseACocher.Coche)
					{
						text = DescriptionLabels.Note07();
					}
				}
			}
			Indication = text;
		}

		/// <summary>
		/// CanApply is checked again because the command can still be executed after its state has
		/// gone stale.
		/// </summary>
		private async Task ApplyAsync()
		{
			if (!CanApply())
			{
				return;
			}
			// The checkbox value is true only when the box is both required and ticked; absent
			// phrase inputs are sent as null.
			DataBag requete = new DataBag
			{
				[Resources.Messages.ES()] = vue[Resources.Messages.ES()],
				[Resources.Messages.Es()] = vue[Resources.Messages.Es()],
				[Resources.Messages.ef()] = SaisieDeparts?.Valeur,
				[Resources.Messages.ie()] = SaisieSuppressions?.Valeur,
				[Resources.Messages.iF()] = caseLuRequise && CaseLu?.Coche == true
			};
			// The force key is only added once a previous failure has created the force input.
			if (forcer != null)
			{
				requete[Resources.Messages.@if()] = Resources.Messages.iL();
			}
			// Shows a progress message before awaiting the request.
			MessageZone = new MessageEcran(NiveauMessageEcran.Information, DescriptionLabels.Note12(), null, null, null, null);
			ServiceResponse reponse = await contexte.SendRequest(Resources.Messages.Ku(), requete).ConfigureAwait(continueOnCapturedContext: true);
			// If the screen has been left while the request ran, no state or navigation is
			// touched.
			if (Quitte)
			{
				return;
			}
			if (reponse.IsSuccess)
			{
				// On success the application state is rebuilt from the payload and the abandon
				// state is cleared before switching screens.
				contexte.Etat.Application = EtatApplication.FromSource(reponse.Payload);
				contexte.Etat.Abandon = null;
				await contexte.ShowApplication(null).ConfigureAwait(continueOnCapturedContext: true);
				return;
			}
			// Refreshes the command state and hint before handling the error, since the code below
			// may add inputs that change them.
			UpdateIndication();
			string code = reponse.ErrorCode;
			if (code == Resources.Messages.ig())
			{
				await contexte.ShowPreview(new ParametresApercu
				{
					Expire = true
				}).ConfigureAwait(continueOnCapturedContext: true);
			}
			else if (code == Resources.Messages.IS())
			{
				await contexte.ShowPreview(new ParametresApercu
				{
					Perime = reponse.Details ?? new DataBag()
				}).ConfigureAwait(continueOnCapturedContext: true);
			}
			else if (code == Resources.Messages.ik())
			{
				// When the server names the checkbox field and it was not yet required, it becomes
				// required here, so the next CanApply demands a ticked box.
				string text = reponse.Details?.GetString(Resources.Messages.iJ());
				if (text == Resources.Messages.iF() && !caseLuRequise)
				{
					caseLuRequise = true;
					UpdateCaseLu();
					UpdateIndication();
				}
				MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, reponse.ErrorMessage, null, null, null, null);
				// The error goes to the deletion input only when the server names it and it
				// exists; otherwise to the departure input, which may itself be null.
				SaisiePhrase saisiePhrase = ((text == Resources.Messages.ie() && SaisieSuppressions != null) ? SaisieSuppressions : SaisieDeparts);
				if (saisiePhrase != null)
				{
					saisiePhrase.Erreur = reponse.ErrorMessage;
					// Resetting to null first makes the value change even when the same field was
					// already requested.
					FocusDemande = null;
					FocusDemande = saisiePhrase.Champ;
				}
			}
			else if (code == Resources.Messages.ih())
			{
				// Missing details or list give no extra lines; each detail bag adds one prefixed
				// line after the server message.
				IEnumerable<string> enumerable = ((IEnumerable<object>)reponse.Details?.GetList(Resources.Messages.eH()) ?? new object[0]).OfType<DataBag>()
					.Select((DataBag d) => Resources.Messages.atr() + d.GetString(Resources.Messages.du()));
				MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, string.Join(Resources.Messages.HL(), new string[1] { reponse.ErrorMessage }.Concat(enumerable)), new ActionMessage[1]
				{
					new ActionMessage(DescriptionLabels.Note11(), new AsyncRelayCommand(() => contexte.ShowPreview(null), null), GenreBouton.Secondaire, Resources.Messages.atS())
				}, null, null, null);
			}
			else if (code == Resources.Messages.kb())
			{
				MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, reponse.ErrorMessage, null, null, null, null);
				// Only when the details carry the flag is a force phrase offered; from then on
				// CanApply requires it to be valid and the next request includes the force key.
				if (reponse.Details?.GetBool(Resources.Messages.pm(), false) ?? false)
				{
					BandeauForcer = new MessageEcran(NiveauMessageEcran.Alerte, DescriptionLabels.Note13(), null, null, null, null);
					Forcer = new SaisiePhrase(Resources.Messages.ats(), Localizer.Translate(Resources.Messages.iM()), UpdateIndication);
					FocusDemande = null;
					FocusDemande = Resources.Messages.ats();
					UpdateIndication();
				}
			}
			else if (code == Resources.Messages.iH())
			{
				// Offers a secondary action that leaves this screen to resume entry.
				MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, reponse.ErrorMessage, new ActionMessage[1]
				{
					new ActionMessage(TitleLabels.Heading09(), new AsyncRelayCommand(() => ReprendreSaisie(), null), GenreBouton.Secondaire, Resources.Messages.atO())
				}, null, null, null);
			}
			else
			{
				MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, reponse.ErrorMessage, null, null, null, null);
			}
		}

		/// <summary>
		/// Returns to the add screen when Etat.Saisie is set, otherwise to the file screen.
		/// </summary>
		private Task ReprendreSaisie()
		{
			if (!contexte.Etat.Saisie)
			{
				return contexte.ShowFile();
			}
			return contexte.ShowAdd();
		}

		private void OnCaseLuChanged(bool coche)
		{
			UpdateIndication();
		}
	}

	/// <summary>
	/// Start-up screen; Messages is observable so each AddMessage shows in a bound view as it
	/// arrives.
	/// </summary>
	public sealed class ModeleDemarrage : ModeleEcran
	{
		private readonly ObservableCollection<MessageEcran> messages = new ObservableCollection<MessageEcran>();

		/// <summary>
		/// Static so the waiting text can be read without an instance.
		/// </summary>
		public static string TexteAttente => Localizer.Translate(Resources.Messages.art());

		public string Attente => TexteAttente;

		public ObservableCollection<MessageEcran> Messages => messages;

		public ModeleDemarrage()
		{
			base.Titre = Localizer.Translate(Resources.Messages.arU());
		}

		public void AddMessage(MessageEcran message)
		{
			Messages.Add(message);
		}
	}

	public sealed class ModeleDemarrageImpossible : ModeleEcran
	{
		private readonly string message;

		private readonly string commandeACopier;

		private readonly RelayCommand copier;

		private readonly RelayCommand fermer;

		public string Message => message;

		public string CommandeACopier => commandeACopier;

		public bool ACommande => CommandeACopier != null;

		public RelayCommand Copier => copier;

		public RelayCommand Fermer => fermer;

		/// <summary>
		/// Copier can execute only when a command was given, and its action checks again before
		/// copying; Fermer calls hote.Quit directly.
		/// </summary>
		public ModeleDemarrageImpossible(string message, string commande, IAppHost hote)
		{
			base.Titre = Localizer.Translate(Resources.Messages.aru());
			this.message = message;
			commandeACopier = commande;
			copier = new RelayCommand(delegate
			{
				if (CommandeACopier != null)
				{
					hote.CopyToClipboard(CommandeACopier);
				}
			}, () => CommandeACopier != null);
			fermer = new RelayCommand(hote.Quit, null);
			// Requests initial focus on a named control as soon as the screen is built.
			FocusDemande = Resources.Messages.arV();
		}
	}
}
