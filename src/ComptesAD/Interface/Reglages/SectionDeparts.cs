/*
 * A settings section that builds edit fields (numeric and plain text boxes, choice groups,
 * checkboxes), each bound to a key in the working configuration. Each field's change handler
 * writes the value back through Config.SetValue and then invokes Modifie, so the owner learns of
 * every edit. The constructor fills each field from the current configuration and ends by
 * recomputing which dependent fields are shown. The path-template field and the create-folder
 * checkbox are linked: the first template entered can switch folder creation on, and the checkbox
 * value decides whether the Droit and Suppression groups are visible.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using App.Commands;
using ComptesAD.Interface.Ecrans;
using ComptesAD.Interface.Formulaires;

namespace ComptesAD.Interface.Reglages
{
    public sealed class SectionDeparts : SectionReglages
    {
        /// <summary>
        /// Set to true the first time the user changes the create-folder checkbox and never cleared
        /// here; once set, ModeleCheminModifie stops switching folder creation on by itself.
        /// </summary>
        bool creerDossierTouche;
        /// <summary>
        /// Backing field for SuitesDossierVisibles; true while the stored path template is
        /// non-blank after trimming.
        /// </summary>
        bool suitesDossierVisibles;
        readonly ChampTexte delai;
        /// <summary>
        /// Nine numeric fields built in the constructor, each bound to its own key and, unlike
        /// delai, created without help text.
        /// </summary>
        readonly System.Collections.Generic.IReadOnlyList<ChampTexte> seuils;
        readonly GroupeChoix sansClasse;
        readonly CaseACocher retirerProtection;
        readonly ChampTexte modeleChemin;
        readonly CaseACocher creerDossier;
        readonly GroupeChoix droit;
        readonly GroupeChoix suppression;
        readonly ChampTexte lecteur;
        readonly ChampTexte profil;
        readonly ChampTexte script;
        readonly ChampTexte exclusions;

        public SectionDeparts(ContexteEcrans contexte, ConfigurationTravail configuration, System.Action modifie) : base(Resources.Messages.Fc(), Localizer.Translate(Resources.Messages.anm()), contexte, configuration, modifie)
        {
            delai = ChampNombre(Resources.Messages.ln(), Localizer.Translate(Resources.Messages.anN()), Localizer.Translate(Resources.Messages.ann()));
            seuils = new System.Collections.Generic.List<ChampTexte>
            {
                ChampNombre(Resources.Messages.anO(), Localizer.Translate(Resources.Messages.ano()), null),
                ChampNombre(Resources.Messages.anP(), Localizer.Translate(Resources.Messages.anp()), null),
                ChampNombre(Resources.Messages.lT(), Localizer.Translate(Resources.Messages.anQ()), null),
                ChampNombre(Resources.Messages.lU(), Localizer.Translate(Resources.Messages.anq()), null),
                ChampNombre(Resources.Messages.anR(), Localizer.Translate(Resources.Messages.anr()), null),
                ChampNombre(Resources.Messages.anS(), Localizer.Translate(Resources.Messages.ans()), null),
                ChampNombre(Resources.Messages.anT(), Localizer.Translate(Resources.Messages.ant()), null),
                ChampNombre(Resources.Messages.FE(), Localizer.Translate(Resources.Messages.anU()), null),
                ChampNombre(Resources.Messages.Fe(), Localizer.Translate(Resources.Messages.anu()), null)
            };
            // The initial choice is the raw stored text, so an unknown or missing value matches
            // neither option; droit below handles this differently.
            sansClasse = AddChamp(new GroupeChoix(Resources.Messages.Ly(), Localizer.Translate(Resources.Messages.anV()), Config.GetText(Resources.Messages.Ly()),
                new System.Action<string>(SansClasseModifie), null))
                .AddOption(Resources.Messages.Lx(), Localizer.Translate(Resources.Messages.anv()), null, false)
                .AddOption(Resources.Messages.LY(), Localizer.Translate(Resources.Messages.anW()), null, false);
            retirerProtection = AddChamp(new CaseACocher(Resources.Messages.lo(), Localizer.Translate(Resources.Messages.anw()),
                Config.GetBool(Resources.Messages.lo(), false), new System.Action<bool>(RetirerProtectionModifie),
                Localizer.Translate(Resources.Messages.anX())));
            // Defaults to true when the key is absent, the same default that ModeleCheminModifie
            // and MettreAJourVisibilite use, so all three agree on an unset value.
            creerDossier = AddChamp(new CaseACocher(Resources.Messages.ll(), Localizer.Translate(Resources.Messages.anx()),
                Config.GetBool(Resources.Messages.ll(), true), new System.Action<bool>(CreerDossierModifie),
                Localizer.Translate(Resources.Messages.anY())));
            // The stored value is normalised: only an exact match with the gx option selects it,
            // and anything else, including a missing key, preselects the lK option. The
            // configuration itself is not rewritten until the user picks a choice.
            droit = AddChamp(new GroupeChoix(Resources.Messages.lk(), Localizer.Translate(Resources.Messages.any()),
                Config.GetText(Resources.Messages.lk()) == Resources.Messages.gx()
                    ? Resources.Messages.gx() : Resources.Messages.lK(), new System.Action<string>(DroitModifie), null))
                .AddOption(Resources.Messages.lK(), Localizer.Translate(Resources.Messages.anZ()), null, false)
                .AddOption(Resources.Messages.gx(), Localizer.Translate(Resources.Messages.anz()), null, false);
            suppression = AddChamp(new GroupeChoix(Resources.Messages.lM(), Localizer.Translate(Resources.Messages.aOA()), Config.GetText(Resources.Messages.lM()),
                new System.Action<string>(SuppressionModifie), null))
                .AddOption(Resources.Messages.FC(), Localizer.Translate(Resources.Messages.aOa()), null, false)
                .AddOption(Resources.Messages.Fb(), Localizer.Translate(Resources.Messages.aOB()), null, false);
            modeleChemin = AddChamp(new ChampTexte(Resources.Messages.aOb(), Localizer.Translate(Resources.Messages.aOC()),
                Config.GetText(Resources.Messages.aOb()), new System.Action<string>(ModeleCheminModifie),
                Localizer.Translate(Resources.Messages.aOc()), Resources.Messages.aOD(), LargeurChamp.Large, false));
            lecteur = ChampTexteSimple(Resources.Messages.li(), Localizer.Translate(Resources.Messages.aOd()),
                LargeurChamp.Petite, Resources.Messages.akF());
            profil = ChampTexteSimple(Resources.Messages.aOE(), Localizer.Translate(Resources.Messages.aOe()),
                LargeurChamp.Large, Resources.Messages.aOF());
            script = ChampTexteSimple(Resources.Messages.aOf(), Localizer.Translate(Resources.Messages.aOG()),
                LargeurChamp.Moyenne, null);
            // The stored list is joined with the HL separator into one text; ExclusionsModifiees
            // turns that same separator back into list items.
            exclusions = AddChamp(new ChampTexte(Resources.Messages.ET(), Localizer.Translate(Resources.Messages.aOg()),
                string.Join(Resources.Messages.HL(), Config.GetList(Resources.Messages.ET())), new System.Action<string>(ExclusionsModifiees),
                null, null, LargeurChamp.Moyenne, false));
            // Must run after every field is assigned, because it writes Droit.Visible and
            // Suppression.Visible, which would still be null earlier.
            MettreAJourVisibilite();
        }

        public string TexteDeparts => Localizer.Translate(Resources.Messages.aOH());

        public string AideDeparts => Localizer.Translate(Resources.Messages.aOh());

        public string AideDepartsTexte => Localizer.Translate(Resources.Messages.aOI());

        public string Avance => Localizer.Translate(Resources.Messages.aOi());

        public string TexteDossier => Localizer.Translate(Resources.Messages.aOJ());

        public ChampTexte Delai => delai;

        public System.Collections.Generic.IReadOnlyList<ChampTexte> Seuils => seuils;

        public GroupeChoix SansClasse => sansClasse;

        public CaseACocher RetirerProtection => retirerProtection;

        public ChampTexte ModeleChemin => modeleChemin;

        public CaseACocher CreerDossier => creerDossier;

        public GroupeChoix Droit => droit;

        public GroupeChoix Suppression => suppression;

        public ChampTexte Lecteur => lecteur;

        public ChampTexte Profil => profil;

        public ChampTexte Script => script;

        public ChampTexte Exclusions => exclusions;

        /// <summary>
        /// Changed only through MettreAJourVisibilite; SetProperty is given the name from aOj so
        /// that anything bound to it is notified.
        /// </summary>
        public bool SuitesDossierVisibles
        {
            get => suitesDossierVisibles;
            private set => SetProperty(ref suitesDossierVisibles, value, Resources.Messages.aOj());
        }

        /// <summary>
        /// Reads the stored integer with 0 as its default and shows it in invariant culture, so
        /// 1500 appears as "1500" without group separators whatever the user's locale. On edit,
        /// ParseInt receives the currently stored number as its fallback, with the constructor-time
        /// value used if the key has since vanished.
        /// </summary>
        ChampTexte ChampNombre(string cle, string libelle, string? aide = null)
        {
            int valeur = Config.GetInt(cle, 0);
            return AddChamp(new ChampTexte(cle, libelle, valeur.ToString(System.Globalization.CultureInfo.InvariantCulture),
                texte =>
                {
                    Config.SetValue(cle, ConfigurationTravail.ParseInt(texte, Config.GetInt(cle, valeur)));
                    Modifie.Invoke();
                }, aide, null, LargeurChamp.Petite, true));
        }

        /// <summary>
        /// Trims the text before storing it, so leading and trailing spaces are never saved;
        /// exemple is passed on to the field and no help text is given.
        /// </summary>
        ChampTexte ChampTexteSimple(string cle, string libelle, LargeurChamp largeur, string? exemple)
            => AddChamp(new ChampTexte(cle, libelle, Config.GetText(cle),
                texte =>
                {
                    Config.SetValue(cle, texte.Trim());
                    Modifie.Invoke();
                }, null, exemple, largeur, false));

        void ModeleCheminModifie(string texte)
        {
            // The old value must be read before the SetValue below overwrites it, since the test
            // that follows compares before and after.
            string ancien = Config.GetText(Resources.Messages.aOb()).Trim();
            string nouveau = texte.Trim();
            Config.SetValue(Resources.Messages.aOb(), nouveau);
            // Folder creation is forced on only on a blank-to-non-blank change (for example ""
            // becoming "x"), only while the user has never touched the checkbox and only if it is
            // currently off. Editing an existing template never changes the checkbox.
            if (ancien.Length == 0 && nouveau.Length > 0 && !creerDossierTouche && !Config.GetBool(Resources.Messages.ll(), true))
            {
                Config.SetValue(Resources.Messages.ll(), true);
                // Updates the visible checkbox to match the value just written, so the field and
                // the configuration agree.
                CreerDossier.ApplyCoche(true);
            }
            this.MettreAJourVisibilite();
            Modifie.Invoke();
        }

        /// <summary>
        /// Reads from Config rather than from the fields, so callers must write the new value
        /// first, as ModeleCheminModifie and CreerDossierModifie do.
        /// </summary>
        void MettreAJourVisibilite()
        {
            SuitesDossierVisibles = Config.GetText(Resources.Messages.aOb()).Trim().Length > 0;
            bool visible = Config.GetBool(Resources.Messages.ll(), true);
            Droit.Visible       = visible;
            Suppression.Visible = visible;
        }

        /// <summary>
        /// Like the other one-line handlers, this stores the value as received, without trimming or
        /// checking, and then raises Modifie.
        /// </summary>
        void SansClasseModifie(string valeur) { Config.SetValue(Resources.Messages.Ly(), valeur); Modifie.Invoke(); }

        void RetirerProtectionModifie(bool coche) { Config.SetValue(Resources.Messages.lo(), coche); Modifie.Invoke(); }

        /// <summary>
        /// Marking the checkbox as touched comes first, so a later template edit can no longer
        /// override the user's choice.
        /// </summary>
        void CreerDossierModifie(bool coche)
        {
            creerDossierTouche = true;
            Config.SetValue(Resources.Messages.ll(), coche);
            MettreAJourVisibilite();
            Modifie.Invoke();
        }

        void DroitModifie(string valeur) { Config.SetValue(Resources.Messages.lk(), valeur); Modifie.Invoke(); }

        void SuppressionModifie(string valeur) { Config.SetValue(Resources.Messages.lM(), valeur); Modifie.Invoke(); }

        /// <summary>
        /// Occurrences of the Iv string are first replaced by the HL separator, then the text is
        /// split on '\n'. Each piece is trimmed and pieces left empty are dropped, so blank lines
        /// never reach the stored list.
        /// </summary>
        void ExclusionsModifiees(string texte)
        {
            var liste = new List<object>();
            foreach (var s in texte.Replace(Resources.Messages.Iv(), Resources.Messages.HL()).Split('\n'))
            {
                string ligne = s.Trim();
                if (ligne.Length > 0) liste.Add(ligne);
            }
            // The whole list is replaced each time, so removing a line from the text removes that
            // entry from the configuration.
            Config.SetValue(Resources.Messages.ET(), liste);
            Modifie.Invoke();
        }
    }
}
