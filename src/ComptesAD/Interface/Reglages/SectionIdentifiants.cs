/*
 * Builds the identifier settings section: each field starts from a value read from Config, and
 * every edit writes straight back to Config and then calls Modifie. Most edits also schedule a
 * delayed request to the template service. That request validates the stored template and returns
 * errors, alerts, sample identifiers and resolved groups, which Afficher copies into the three
 * observable collections. A second, longer-delayed pass (LoadDetailsAsync) asks the same service
 * about each standard template in turn and writes sample identifiers into that option's detail.
 * Two token counters let each async method drop responses from runs that a later call has
 * superseded. MajEtat keeps the homonym choice consistent with whether the stored template matches
 * Ancres.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using Annotations;
using App.Commands;
using Core;
using ComptesAD.Interface.Ecrans;
using ComptesAD.Interface.Formulaires;
using T = global::Resources.Messages;

namespace ComptesAD.Interface.Reglages
{
    /// <summary>Section « Identifiants » : modèle de login, composants inclus, exemples en direct et groupes.</summary>
    public sealed class SectionIdentifiants : SectionReglages
    {
        public const string FreeValue = "libre";

        /// <summary>
        /// Incremented at the start of every ValidateAsync call; a response is applied only if this
        /// counter still equals the value taken by that call.
        /// </summary>
        private int _jetonValidation;
        /// <summary>
        /// Same scheme for LoadDetailsAsync, checked before each request and again after each
        /// response.
        /// </summary>
        private int _jetonDetails;
        /// <summary>
        /// Handle returned by Schedule for the pending validation; disposed and replaced on every
        /// call to MajDetectionAvecModele.
        /// </summary>
        private IDisposable _timerModele;
        private IDisposable _timerDetails;
        /// <summary>
        /// Backing field for ExemplesVides; false until Afficher first runs.
        /// </summary>
        private bool _videExemples;

        public SectionIdentifiants(ContexteEcrans ctx, ConfigurationTravail config, Action modifie) : base(T.section_identifiants(), Localizer.Translate(T.reglages_identifiants_titre()), ctx, config, modifie)
        {
            // standard is true when the stored template equals one of the ModelOptions values. For
            // example, a stored T.modele_nom() selects that option and leaves ModeleLibre empty
            // and hidden. Any other stored text selects the free option and is placed in
            // ModeleLibre instead.
            bool standard = Array.Exists(ModelOptions, m => m.Valeur == Config.GetText(T.cle_identifiants_modele()));
            Modele = AddChamp(new GroupeChoix(T.cle_identifiants_modele(), Localizer.Translate(T.reglages_identifiants_modele()),
                standard ? Config.GetText(T.cle_identifiants_modele()) : T.modele_libre(),
                ChoisirModele, null));
            // Options appear in ModelOptions order, with the free option appended last.
            foreach (var m in ModelOptions) Modele.AddOption(m.Valeur, m.Texte, null, false);
            Modele.AddOption(T.modele_libre(), Localizer.Translate(T.reglages_identifiants_option_libre()), null, false);
            // Starts with the stored template only when it is not standard, and is visible only in
            // that case; ChoisirModele toggles Visible afterwards.
            ModeleLibre = new ChampTexte(T.cle_identifiants_modele_libre(), Localizer.Translate(T.reglages_identifiants_modele_libre()), standard ? T.cle_vide() : Config.GetText(T.cle_identifiants_modele()), SaisirModeleLibre, Localizer.Translate(T.reglages_identifiants_modele_libre_aide()), T.modele_defaut(), LargeurChamp.Moyenne, false) { Visible = !standard };

            // Built through AjouterChoix, so each change also schedules both validation and the
            // per-template details refresh.
            PrenomCompose = AjouterChoix(T.cle_identifiants_prenom_compose(), Localizer.Translate(T.reglages_identifiants_prenom_compose()), (T.cle_conserver(), Localizer.Translate(T.choix_prenom_compose_conserver())), (T.cle_supprimer(), Localizer.Translate(T.choix_prenom_compose_supprimer())), (T.cle_demander(), Localizer.Translate(T.choix_prenom_compose_demander())));
            NomCompose = AjouterChoix(T.cle_identifiants_nom_compose(), Localizer.Translate(T.reglages_identifiants_nom_compose()), (T.cle_conserver(), Localizer.Translate(T.choix_nom_compose_conserver())), (T.cle_supprimer(), Localizer.Translate(T.choix_nom_compose_supprimer())), (T.cle_demander(), Localizer.Translate(T.choix_nom_compose_demander())));
            Homonymes = AddChamp(new GroupeChoix(T.cle_identifiants_homonymes(), Localizer.Translate(T.reglages_identifiants_homonymes()), Config.GetText(T.cle_identifiants_homonymes()), ChoisirHomonymes, null))
                .AddOption(T.cle_iteration(), Localizer.Translate(T.choix_homonymes_numero()), null, false)
                .AddOption(T.cle_homonymes_complet(), Localizer.Translate(T.choix_homonymes_complet()), null, false);
            // Shows the stored integer, 20 when absent, formatted invariantly; SaisirLongueur
            // parses edits back with the same default of 20.
            Longueur = AddChamp(new ChampTexte(T.cle_identifiants_longueur(), Localizer.Translate(T.reglages_identifiants_longueur()), Config.GetInt(T.cle_identifiants_longueur(), 20).ToString(CultureInfo.InvariantCulture), SaisirLongueur, Localizer.Translate(T.reglages_identifiants_longueur_aide()), null, LargeurChamp.Petite, true));
            SiNomChange = AjouterChoix(T.cle_identifiants_sinomchange(), Localizer.Translate(T.reglages_identifiants_sinomchange()), (T.cle_debrancher(), Localizer.Translate(T.choix_sinomchange_debrancher())), (T.cle_renommer(), Localizer.Translate(T.choix_sinomchange_renommer())));

            // Choices come from ctx.Etat.SuffixesUpn, copied into a new list so the fallback below
            // can add to it.
            var suffixesConfigures = new List<string>(ctx.Etat.SuffixesUpn);
            // With no known suffixes, the single stored suffix becomes the only option, so the
            // current value stays selectable.
            if (suffixesConfigures.Count == 0 && Config.GetText(T.cle_identifiants_suffixe_upn()).Length > 0) suffixesConfigures.Add(Config.GetText(T.cle_identifiants_suffixe_upn()));
            // With nothing stored but suffixes available, the first one is written to Config
            // without calling Modifie. Example: suffixes ["a","b"] and stored "" store "a".
            if (Config.GetText(T.cle_identifiants_suffixe_upn()).Length == 0 && suffixesConfigures.Count > 0) Config.SetValue(T.cle_identifiants_suffixe_upn(), suffixesConfigures[0]);
            Suffixe = AddChamp(new GroupeChoix(T.cle_identifiants_suffixe_upn(), Localizer.Translate(T.reglages_identifiants_suffixe_upn()), Config.GetText(T.cle_identifiants_suffixe_upn()), ChoisirSuffixe, null));
            // Each option label is the untranslated prefix T.reglages_upn_option() followed by the
            // suffix itself.
            foreach (var suffixe in suffixesConfigures) Suffixe.AddOption(suffixe, T.reglages_upn_option() + suffixe, null, false);

            // The stored setting is a boolean (default true) mapped to one of two keys: true
            // selects T.cle_nom_complet(). ChoisirNomAffiche maps the chosen key back to a
            // boolean.
            NomAffiche = AddChamp(new GroupeChoix(T.cle_identifiants_nom_affiche(), Localizer.Translate(T.reglages_identifiants_nom_affiche()), Config.GetBool(T.cle_identifiants_nom_affiche(), true) ? T.cle_nom_complet() : T.cle_affiche_identifiant(), ChoisirNomAffiche, null))
                .AddOption(T.cle_nom_complet(), Localizer.Translate(T.choix_nom_affiche_complet()), null, false).AddOption(T.cle_affiche_identifiant(), Localizer.Translate(T.choix_nom_affiche_identifiant()), null, false);
            ModeleClasse = AjouterTexte(T.cle_identifiants_classe(), Localizer.Translate(T.reglages_identifiants_classe()), Localizer.Translate(T.reglages_identifiants_classe_aide()));
            GroupeTous = AjouterTexte(T.cle_groupe_tous(), Localizer.Translate(T.reglages_identifiants_groupe_tous()), null);
            GroupesNiveau = AddChamp(new CaseACocher(T.cle_identifiants_niveau(), Localizer.Translate(T.reglages_identifiants_niveau()), Config.GetBool(T.cle_identifiants_niveau(), false), CocherNiveau, null));
            ModeleNiveau = AjouterTexte(T.cle_identifiants_niveau_modele(), Localizer.Translate(T.reglages_identifiants_niveau_modele()), null);
            // Visibility follows the stored checkbox here and CocherNiveau afterwards.
            ModeleNiveau.Visible = Config.GetBool(T.cle_identifiants_niveau(), false);
            // Runs once so the homonym option matches the initial template; this may rewrite the
            // stored homonym mode before the user touches anything.
            MajEtat();
        }

        /// <summary>Texte fixe de la page.</summary>
        public string TexteFixe { get { return Localizer.Translate(T.reglages_identifiants_texte()); } }
        public string AideNom { get { return Localizer.Translate(T.reglages_identifiants_aide_nom()); } }
        public string AideNomTexte { get { return Localizer.Translate(T.reglages_identifiants_aide_nom_texte()); } }
        /// <summary>Titre de la carte des exemples en direct.</summary>
        public string TitreExemples { get { return Localizer.Translate(T.reglages_identifiants_exemple_titre()); } }
        public string TexteSansExemple { get { return Localizer.Translate(T.reglages_identifiants_exemple_aucun()); } }
        /// <summary>Légende de la liste des groupes résolus.</summary>
        public string LegendeGroupes { get { return Localizer.Translate(T.reglages_identifiants_legende_groupes()); } }

        public GroupeChoix Modele { get; private set; }
        public ChampTexte ModeleLibre { get; private set; }
        public GroupeChoix PrenomCompose { get; private set; }
        public GroupeChoix NomCompose { get; private set; }
        public GroupeChoix Homonymes { get; private set; }
        public ChampTexte Longueur { get; private set; }
        public GroupeChoix SiNomChange { get; private set; }
        public GroupeChoix Suffixe { get; private set; }
        public GroupeChoix NomAffiche { get; private set; }
        public ChampTexte ModeleClasse { get; private set; }
        public ChampTexte GroupeTous { get; private set; }
        public CaseACocher GroupesNiveau { get; private set; }
        public ChampTexte ModeleNiveau { get; private set; }

        /// <summary>Erreurs ou alertes du modèle pendant la frappe.</summary>
        public ObservableCollection<MessageEcran> ErreursModele { get; } = new ObservableCollection<MessageEcran>();
        /// <summary>
        /// Cleared and refilled by Afficher on every successful validation.
        /// </summary>
        public ObservableCollection<ExempleIdentifiant> Exemples { get; } = new ObservableCollection<ExempleIdentifiant>();
        /// <summary>
        /// Each entry is a single preformatted line built by Afficher.
        /// </summary>
        public ObservableCollection<string> Groupes { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Set after each Afficher run; the change notification uses the resource key given as
        /// SetProperty's third argument.
        /// </summary>
        public bool ExemplesVides { get { return _videExemples; } private set { SetProperty(ref _videExemples, value, T.cle_identifiants_exemple_vide()); } }

        /// <summary>
        /// Order here fixes both the option order in Modele and the order in which LoadDetailsAsync
        /// queries the service. Being static, the texts are translated once, when the type is
        /// initialised.
        /// </summary>
        public static readonly (string Valeur, string Texte)[] ModelOptions =
        {
            (T.modele_defaut(), Localizer.Translate(T.reglages_identifiants_modele_defaut())),
            (T.modele_prenom_nom(), Localizer.Translate(T.reglages_identifiants_modele_prenom_nom())),
            (T.modele_nom_initiale(), Localizer.Translate(T.reglages_identifiants_modele_nom_initiale())),
            (T.modele_initiale_prenom_nom(), Localizer.Translate(T.reglages_identifiants_modele_initiale_prenom_nom())),
            (T.modele_prenom_initiale_nom(), Localizer.Translate(T.reglages_identifiants_modele_prenom_initiale_nom())),
            (T.modele_annee_nom(), Localizer.Translate(T.reglages_identifiants_modele_annee_nom())),
            (T.modele_prenom_nom_annee(), Localizer.Translate(T.reglages_identifiants_modele_prenom_nom_annee())),
            (T.modele_annee_nom_prenom(), Localizer.Translate(T.reglages_identifiants_modele_annee_nom_prenom())),
            (T.modele_nom(), Localizer.Translate(T.reglages_identifiants_modele_nom())),
        };

        /// <summary>
        /// The initial selection is the Config value under cle. Each selection writes that key,
        /// marks the section modified and schedules both validation and the details refresh.
        /// </summary>
        private GroupeChoix AjouterChoix(string cle, string libelle, params (string Valeur, string Texte)[] options)
        {
            var result = AddChamp(new GroupeChoix(cle, libelle, Config.GetText(cle), v => { Config.SetValue(cle, v); Modifie(); MajDetectionAvecModele(); MajDetailsModeles(); }, null));
            foreach (var option in options) result.AddOption(option.Valeur, option.Texte, null, false);
            return result;
        }
        /// <summary>
        /// Text fields reschedule only validation, not the per-template details.
        /// </summary>
        private ChampTexte AjouterTexte(string cle, string libelle, string aide)
            => AddChamp(new ChampTexte(cle, libelle, Config.GetText(cle), v => { Config.SetValue(cle, v); Modifie(); MajDetectionAvecModele(); }, aide, null, LargeurChamp.Moyenne, false));

        /// <summary>
        /// Picking the free option writes ModeleLibre only if its trimmed text is non-empty;
        /// otherwise Config keeps the previous template. Unlike AjouterChoix, this handler does not
        /// schedule a details refresh.
        /// </summary>
        private void ChoisirModele(string v)
        {
            if (v == T.modele_libre()) { ModeleLibre.Visible = true; if (ModeleLibre.Valeur.Trim().Length > 0) Config.SetValue(T.cle_identifiants_modele(), ModeleLibre.Valeur.Trim()); }
            else { ModeleLibre.Visible = false; Config.SetValue(T.cle_identifiants_modele(), v); }
            Modifie();
            MajEtat();
            MajDetectionAvecModele();
        }

        /// <summary>Désactive l'option d'homonymes qui exige un modèle complet lorsque le modèle courant ne le permet pas,
        /// et revient alors à la numérotation.</summary>
        private void MajEtat()
        {
            // complete is true when the stored template matches Ancres; the stored value is read,
            // not the one shown in the UI.
            bool complete = Ancres.IsMatch(Config.GetText(T.cle_identifiants_modele()));
            // A stored "complet" homonym mode that the template cannot support falls back to
            // iteration, both in Config and in the visible choice; Modifie is left to the caller.
            if (!complete && Config.GetText(T.cle_identifiants_homonymes()) == T.cle_homonymes_complet())
            {
                Config.SetValue(T.cle_identifiants_homonymes(), T.cle_iteration());
                Homonymes.SetValueFromText(T.cle_iteration());
            }
            // The option stays listed but is disabled with an explanatory detail, which is cleared
            // again once the template matches.
            var option = Homonymes.FindOption(T.cle_homonymes_complet());
            if (option != null)
            {
                option.Desactive = !complete;
                option.Detail = complete ? null : Localizer.Translate(T.reglages_identifiants_nom_complet_indisponible());
            }
        }

        /// <summary>
        /// The details refresh is only scheduled (LongDelay), while validation starts at once and
        /// its task is what the caller awaits.
        /// </summary>
        protected override Task OnStartAsync()
        {
            MajDetailsModeles();
            return ValidateAsync();
        }

        private void MajDetectionAvecModele()
        {
            // Disposes the previous handle before storing a new one scheduled after ShortDelay.
            _timerModele?.Dispose();
            _timerModele = Schedule(ShortDelay, RelancerValidation);
        }

        /// <summary>Calcul différé des exemples affichés pour chaque modèle standard.</summary>
        private void MajDetailsModeles()
        {
            // Same pattern as MajDetectionAvecModele, using LongDelay.
            _timerDetails?.Dispose();
            _timerDetails = Schedule(LongDelay, RelancerDetails);
        }

        /// <summary>Demande envoyée au service : le modèle avec les réglages déjà enregistrés.</summary>
        private DataBag Requete(DataBag modele)
        {
            // The template bag goes under cle_identifiant, and the stored comptes and groupes bags
            // are added beside it. cle_manuel is explicitly set to null. ValidateAsync passes the
            // stored template bag; LoadDetailsAsync passes an edited clone.
            var demande = new DataBag();
            demande[T.cle_identifiant()] = modele;
            demande[T.cle_comptes()] = Config.Dico.GetBag(T.cle_comptes());
            demande[T.cle_groupes()] = Config.Dico.GetBag(T.cle_groupes());
            demande[T.cle_manuel()] = null;
            return demande;
        }

        public async Task ValidateAsync()
        {
            // Taking the token before the await lets a newer call invalidate this one while the
            // request is in flight.
            int jeton = ++_jetonValidation;
            var r = await Ctx.SendRequest(T.requete_modele(), Requete(Config.Dico.GetBag(T.cle_identifiant())));
            // The response is discarded if a later validation started or the section has stopped.
            if (jeton != _jetonValidation || Arretee) return;
            // On failure the error list holds only the service message, while Exemples and Groupes
            // keep their previous contents.
            if (!r.IsSuccess) { ErreursModele.Clear(); ErreursModele.Add(new MessageEcran(NiveauMessageEcran.Erreur, r.ErrorMessage)); return; }
            Afficher(r.Payload);
        }

        /// <summary>Pour chaque modèle standard, demande au service des exemples d'identifiants et les montre dans le
        /// détail de l'option correspondante.</summary>
        public async Task LoadDetailsAsync()
        {
            // One token covers the whole loop, so a newer call stops this one at its next check.
            int jeton = ++_jetonDetails;
            foreach (var standard in ModelOptions)
            {
                string valeur = standard.Valeur;
                if (jeton != _jetonDetails || Arretee) return;
                // Each standard value is tried on a clone of the stored template bag, with only
                // the modele entry changed.
                DataBag modele = Config.Dico.GetBag(T.cle_identifiant()).Clone();
                modele[T.cle_modele()] = valeur;
                // Mirrors MajEtat for templates that do not match Ancres: a "complet" homonym mode
                // is replaced by iteration starting at 2, so the preview request uses a mode that
                // MajEtat would also allow.
                if (!Ancres.IsMatch(valeur))
                {
                    if (modele.GetBag(T.cle_homonymes())?.GetString(T.cle_mode()) == T.cle_homonymes_complet())
                    {
                        var homonymes = new DataBag();
                        homonymes[T.cle_mode()] = T.cle_iteration();
                        homonymes[T.cle_depart()] = 2;
                        modele[T.cle_homonymes()] = homonymes;
                    }
                }
                var r = await Ctx.SendRequest(T.requete_modele(), Requete(modele));
                // A stale run, a stopped section or any failed request ends the loop; options not
                // yet reached keep their earlier details.
                if (jeton != _jetonDetails || Arretee || !r.IsSuccess) return;
                var presets = new List<string>();
                // Two fixed (niveau, classe) pairs are tried. For each one, the first example
                // matching both fields with a non-null identifier is kept, so there are at most
                // two presets. For example, one match for the first pair and none for the second
                // yields a detail with one identifier.
                foreach (var complet in new[] { (T.modele_complet_nom(), T.modele_complet_prenom()), (T.modele_complet_titre_nom(), T.modele_complet_titre_prenom()) })
                {
                    foreach (var obj in r.Payload.GetList(T.cle_identifiants_exemples()))
                    {
                        var o = obj as DataBag;
                        if (o != null && o.GetString(T.cle_niveau()) == complet.Item1 && o.GetString(T.cle_classe()) == complet.Item2) { var t = o.GetString(T.cle_identifiant()); if (t != null) { presets.Add(t); break; } }
                    }
                }
                var optionModele = Modele.FindOption(valeur);
                // With no matching example, the detail is set to T.cle_vide() rather than left
                // unchanged.
                if (optionModele != null) optionModele.Detail = presets.Count > 0 ? T.reglages_identifiants_exemples_option() + string.Join(T.separateur_liste(), presets.ToArray()) : T.cle_vide();
            }
        }

        /// <summary>Remplit erreurs, exemples et groupes à partir de la détection du service.</summary>
        private void Afficher(DataBag d)
        {
            // Errors are listed before alerts, in service order.
            ErreursModele.Clear();
            foreach (string e in d.GetStrings(T.cle_erreurs())) ErreursModele.Add(new MessageEcran(NiveauMessageEcran.Erreur, e));
            foreach (string e in d.GetStrings(T.cle_alertes())) ErreursModele.Add(new MessageEcran(NiveauMessageEcran.Alerte, e));
            // When cle_forcer is present and false but no errors were returned, a generic
            // translated error is added so the list never looks clean; a missing cle_forcer counts
            // as true.
            if (!d.GetBool(T.cle_forcer(), true) && d.GetStrings(T.cle_erreurs()).Count == 0) ErreursModele.Add(new MessageEcran(NiveauMessageEcran.Erreur, Localizer.Translate(T.reglages_identifiants_variable_inconnue())));

            Exemples.Clear();
            foreach (var obj in d.GetList(T.cle_identifiants_exemples()))
            {
                var e = obj as DataBag;
                if (e == null) continue;
                // A non-empty type is shown as is; otherwise the attribute list is expanded by
                // AbbreviationExpander.
                string type = e.GetString(T.cle_type()) ?? T.cle_vide();
                // Label is niveau + separator + classe; a missing identifier is shown as
                // T.cle_vide().
                Exemples.Add(new ExempleIdentifiant(e.GetString(T.cle_niveau()) + T.separateur_rang() + e.GetString(T.cle_classe()), e.GetString(T.cle_identifiant()) ?? T.cle_vide(), type.Length > 0 ? type : AbbreviationExpander.ExpandAll(e.GetStrings(T.cle_attributs()))));
            }
            // Computed after the non-DataBag entries are skipped, so a list holding only such
            // entries still counts as empty.
            ExemplesVides = Exemples.Count == 0;

            Groupes.Clear();
            foreach (var obj in d.GetList(T.cle_groupes()))
            {
                var g = obj as DataBag;
                if (g == null) continue;
                // A missing classe becomes T.cle_vide(). dn is listed only when it is non-empty
                // and differs from that classe value.
                string cn = g.GetString(T.cle_classe()) ?? T.cle_vide(), dn = g.GetString(T.cle_dn());
                var details = new List<string>();
                if (dn != null && dn.Length > 0 && dn != cn) details.Add(Localizer.Format(T.reglages_identifiants_groupe_dn(), new object[] { dn }));
                // The cle_type value, stored in pere, is added only when non-empty.
                string pere = g.GetString(T.cle_type()); if (pere != null && pere.Length > 0) details.Add(pere);
                // An owner line is always appended, either the formatted owner or the "no owner"
                // message, so details never end up empty.
                string proprietaire = g.GetString(T.cle_proprietaire()); details.Add(proprietaire != null && proprietaire.Length > 0 ? Localizer.Format(T.reglages_identifiants_groupe_proprietaire(), new object[] { proprietaire }) : Localizer.Translate(T.reglages_identifiants_groupe_sans_proprietaire()));
                // The line is cle + group separator + classe + details separator + the details
                // joined with that same separator.
                Groupes.Add(g.GetString(T.cle_cle()) + T.separateur_groupe() + cn + T.separateur_details() + string.Join(T.separateur_details(), details.ToArray()));
            }
        }

        /// <summary>
        /// Delay before validation after an edit.
        /// </summary>
        public static readonly TimeSpan ShortDelay = TimeSpan.FromMilliseconds(300);
        /// <summary>Pause de la détection différée, supérieure à l'intervalle de frappe (300 ms).</summary>
        public static readonly TimeSpan LongDelay = TimeSpan.FromMilliseconds(700);

        /// <summary>
        /// Pattern comes from resources and is matched culture-invariantly; used both by MajEtat
        /// and by LoadDetailsAsync.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Ancres = new System.Text.RegularExpressions.Regex(T.modele_ancres_completes(), System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// Stores the trimmed text, then rechecks the homonym constraint before scheduling
        /// validation; it does not schedule a details refresh.
        /// </summary>
        private void SaisirModeleLibre(string v) { Config.SetValue(T.cle_identifiants_modele(), v.Trim()); Modifie(); MajEtat(); MajDetectionAvecModele(); }
        private void ChoisirHomonymes(string v) { Config.SetValue(T.cle_identifiants_homonymes(), v); Modifie(); MajDetectionAvecModele(); MajDetailsModeles(); }
        /// <summary>
        /// Text that ParseInt cannot read is stored as the default 20 passed here.
        /// </summary>
        private void SaisirLongueur(string v) { Config.SetValue(T.cle_identifiants_longueur(), ConfigurationTravail.ParseInt(v, 20)); Modifie(); MajDetectionAvecModele(); MajDetailsModeles(); }
        /// <summary>
        /// The suffix is only stored; no validation or details refresh is scheduled.
        /// </summary>
        private void ChoisirSuffixe(string v) { Config.SetValue(T.cle_identifiants_suffixe_upn(), v); Modifie(); }
        private void ChoisirNomAffiche(string v) { Config.SetValue(T.cle_identifiants_nom_affiche(), v == T.cle_nom_complet()); Modifie(); MajDetectionAvecModele(); MajDetailsModeles(); }
        /// <summary>
        /// Toggling also shows or hides ModeleNiveau immediately, before the delayed validation.
        /// </summary>
        private void CocherNiveau(bool v) { Config.SetValue(T.cle_identifiants_niveau(), v); ModeleNiveau.Visible = v; Modifie(); MajDetectionAvecModele(); }
        /// <summary>
        /// The returned task is not awaited; overlapping runs are handled by the token check inside
        /// ValidateAsync.
        /// </summary>
        private void RelancerValidation() => ValidateAsync();
        /// <summary>
        /// Likewise unawaited; LoadDetailsAsync's own token stops an older loop once a newer one
        /// starts.
        /// </summary>
        private void RelancerDetails() => LoadDetailsAsync();
    }
}
