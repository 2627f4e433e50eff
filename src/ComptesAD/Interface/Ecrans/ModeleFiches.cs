/*
 * View model for a screen that lists lots of forms fetched from the server, and lets the user
 * print a lot, print one option of it, delete one lot, or delete all lots. InitializeAsync loads
 * the list, and each successful deletion loads it again. The screen resets Charge while a request
 * runs and sets it when the list or the error is ready. After each awaited call it checks Quitte,
 * so a screen that has been left stops updating.
 */
using Annotations;
using App.Commands;
using AsyncCommands;
using ComptesAD;
using Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Messages = Resources.Messages;

namespace ComptesAD.Interface.Ecrans {
	//! Modèle de l'écran Fiches.
	public sealed class ModeleFiches : ModeleEcran {
		public ModeleFiches(ContexteEcrans pContexte) {
			contexte = pContexte;
			Titre = CoreStrings.CoreText01();
			// The ?? applies before the ?:, so a null Serveur counts as false and leaves Choix
			// null, which makes VoirChoix false.
			Choix = pContexte.Etat.Serveur?.HasTag(Messages.jH()) ?? false ? new ChoixImpression(ImprimerPlanche) : null;
			toutSupprimer = new AsyncRelayCommand(() => SupprimerTout(), null);
			retourAccueil = new AsyncRelayCommand(() => OuvrirAccueil(), null);
			FocusDemande = Messages.aRV();
		}

		public string Bandeau => CoreStrings.CoreText02();

		//! Choix d'impression centralisé; null si le serveur ne sait pas imprimer.
		public ChoixImpression Choix { get; }

		public bool VoirChoix => Choix != null;

		public ObservableCollection<LotFichesEcran> Lots => lots;

		private readonly ContexteEcrans contexte;

		private MessageEcran messageZone;

		private MessageEcran erreurListe;

		private bool charge;

		private readonly AsyncRelayCommand toutSupprimer;

		private readonly AsyncRelayCommand retourAccueil;

		private readonly ObservableCollection<LotFichesEcran> lots = new ObservableCollection<LotFichesEcran>();

		public MessageEcran MessageZone {
			get => messageZone;
			private set => SetProperty(ref messageZone, value, Messages.aPZ());
		}

		public MessageEcran ErreurListe {
			get => erreurListe;
			private set {
				// A second change notification is raised only when SetProperty reports that the
				// value really changed.
				if (SetProperty(ref erreurListe, value, Messages.ary())) {
					base.OnPropertyChanged(Messages.arY());
				}
			}
		}

		public bool Charge {
			get => charge;
			private set {
				// Raises the same extra notification as ErreurListe.
				if (SetProperty(ref charge, value, Messages.aPy())) {
					base.OnPropertyChanged(Messages.arY());
				}
			}
		}

		/// <summary>
		/// Is true only after a load has finished without error and returned no lot, so it stays
		/// false while a load runs or after a failure.
		/// </summary>
		public bool AucunLot => charge && erreurListe == null && Lots.Count == 0;

		public string TexteChargement => CoreStrings.CoreText03();

		public string TexteAucun => CoreStrings.CoreText04();

		public AsyncRelayCommand ToutSupprimer => toutSupprimer;

		public AsyncRelayCommand RetourAccueil => retourAccueil;

		public string LibelleToutSupprimer => CoreStrings.CoreText10();

		public string LibelleRetour => CoreStrings.CoreText17();

		//! Repli de libellé pour une option vide.
		public static new string OnPropertyChanged(string c) {
			// Replaces a null or empty option with a translated fallback label and returns any
			// other text unchanged.
			return string.IsNullOrEmpty(c) ? Localizer.Translate(Messages.arZ()) : c;
		}

		public override Task InitializeAsync() {
			return ChargerLots();
		}

		//! Charge les lots puis bâtit les lignes.
		private async Task ChargerLots() {
			Charge = false;
			// Charge is cleared before the request. The old lots stay visible until the response
			// arrives.
			ServiceResponse l = await contexte.SendRequest(Messages.KX(), null).ConfigureAwait(true);
			if (Quitte) {
				return;
			}
			// The list is cleared only after the response, and on failure too, so the screen never
			// shows stale lots next to an error.
			Lots.Clear();
			if (!l.IsSuccess) {
				ErreurListe = new MessageEcran(NiveauMessageEcran.Erreur, l.ErrorMessage);
				Charge = true;
				return;
			}
			ErreurListe = null;
			foreach (DataBag lot in l.Payload.GetList(Messages.GC()).OfType<DataBag>()) {
				// A lot with no identifier string gets a fallback value, so the commands below
				// always receive a non-null identifier.
				string identifiant = lot.GetString(Messages.fh()) ?? Messages.a();
				// Each option becomes a secondary button that prints the lot with that single
				// option. An empty option takes the fallback label, and its button key uses a
				// separate fallback.
				var actions = lot.GetStrings(Messages.fl()).Select(option => new ActionMessage(OnPropertyChanged(option), new AsyncRelayCommand(() => Imprimer(identifiant, new[] { option }), null), GenreBouton.Secondaire, Messages.aDe() + identifiant + Messages.hM() + (option.Length == 0 ? Messages.aDD() : option))).ToList();
				LotFichesEcran ligne = null;
				// ligne is declared before it is assigned so the delete lambda can capture it. The
				// lambda reads the variable when it runs, after the assignment. The main print
				// sends no options and is enabled by a flag of the lot that defaults to true.
				ligne = new LotFichesEcran(lot, new AsyncRelayCommand(() => Imprimer(identifiant, new string[0]), () => lot.GetBool(Messages.fI(), true)), actions, new AsyncRelayCommand(() => SupprimerLot(ligne), null));
				Lots.Add(ligne);
			}
			Charge = true;
		}

		//! Imprime les fiches d'un lot selon les options données.
		private async Task Imprimer(string pClasse, IReadOnlyList<string> pOptions) {
			// An information message is shown while printing. The result replaces it only if the
			// screen is still open.
			MessageZone = new MessageEcran(NiveauMessageEcran.Information, CoreStrings.CoreText14());
			MessageEcran resultat = await PrintHelper.PrintAsync(contexte, pClasse, pOptions, Choix).ConfigureAwait(true);
			if (!Quitte) {
				MessageZone = resultat;
			}
		}

		//! Supprime un lot après confirmation, puis recharge.
		private async Task SupprimerLot(LotFichesEcran pLigne) {
			string question = Localizer.Format(Messages.atV(), new object[] { pLigne.Date });
			// Nothing is sent unless the user confirms.
			bool ok = await contexte.Services.ConfirmAsync(CoreStrings.CoreText09(), question, Localizer.Translate(Messages.atv()), true, null).ConfigureAwait(true);
			if (!ok) {
				return;
			}
			// The request carries the lot's identifier under the same key that the list used to
			// read it.
			DataBag parametres = new() { [Messages.fh()] = pLigne.Lot };
			ServiceResponse reponse = await contexte.SendRequest(Messages.Ky(), parametres).ConfigureAwait(true);
			if (Quitte) {
				return;
			}
			if (!reponse.IsSuccess) {
				MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, reponse.ErrorMessage);
				return;
			}
			MessageZone = new MessageEcran(NiveauMessageEcran.Succes, CoreStrings.CoreText13());
			// The success message is set before the reload, and ChargerLots does not change
			// MessageZone.
			await ChargerLots().ConfigureAwait(true);
		}

		//! Supprime tous les lots refusés après confirmation, puis recharge.
		private async Task SupprimerTout() {
			bool ok = await contexte.Services.ConfirmAsync(CoreStrings.CoreText11(), CoreStrings.CoreText12(), Localizer.Translate(Messages.atW()), true, null).ConfigureAwait(true);
			if (!ok) {
				return;
			}
			// Sends the same deletion request as SupprimerLot, but with a boolean flag instead of
			// a lot identifier.
			DataBag parametres = new() { [Messages.Ev()] = true };
			ServiceResponse reponse = await contexte.SendRequest(Messages.Ky(), parametres).ConfigureAwait(true);
			if (Quitte) {
				return;
			}
			if (!reponse.IsSuccess) {
				MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, reponse.ErrorMessage);
				return;
			}
			// The count comes from the payload and defaults to 0 when missing. It is formatted
			// with two translated labels, then a suffix is added.
			MessageZone = new MessageEcran(NiveauMessageEcran.Succes, string.Concat(CodeFormatter.FormatNumberWithUnits((long)reponse.Payload.GetInt(Messages.jI(), 0), Localizer.Translate(Messages.atw()), Localizer.Translate(Messages.atX())), Messages.jW()));
			await ChargerLots().ConfigureAwait(true);
		}

		//! Ouvre l'accueil.
		private Task OuvrirAccueil() {
			return contexte.ShowHome(null);
		}

		//! Lance l'impression de la planche choisie.
		private async Task ImprimerPlanche() {
			// With no print service the call stops at an error message.
			if (contexte.Impression == null) {
				MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, CoreStrings.CoreText16());
				return;
			}
			await contexte.Impression.PrintCalibration(Choix.Planche.Valeur).ConfigureAwait(true);
		}
	}
	
}
