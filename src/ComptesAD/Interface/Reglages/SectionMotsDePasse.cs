/*
 * Builds the password settings section. It loads five form fields from the working configuration,
 * summarizes the server's password policy as read-only text and banners, and keeps derived display
 * flags in step with the user's choices. Each field callback writes its value into Config and then
 * calls the page's Modifie action. Source changes go through Rafraichir, which recomputes
 * visibility and the forced state of the change-password box. Model changes go through
 * DessinerModele, which rechecks the model against the policy and rebuilds the example. The
 * constructor creates every field before calling Rafraichir, because Rafraichir uses Changer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using Annotations;
using App.Commands;
using ComptesAD.Interface.Ecrans;
using ComptesAD.Interface.Formulaires;
using Core;
using Messages = Resources.Messages;

namespace ComptesAD.Interface.Reglages
{
    /// <summary>Section réglages mots de passe : source, format, modèle, comportement.</summary>
    public sealed class SectionMotsDePasse : SectionReglages
    {
        public SectionMotsDePasse(ContexteEcrans ctx, ConfigurationTravail config, Action modifie)
            : base(Messages.CodeSectionMotsDePasse(), Localizer.Translate(Messages.ReglageMotsDePasseTitre()), ctx, config, modifie)
        {
            // The comparison with true turns a missing server, where the null-conditional yields
            // null, into false.
            AvecDateNaissance = ctx.Etat.Serveur?.HasTag(Messages.FeatureDateNaissance()) == true;
            // The stored source is normalized: any value other than the date value, including
            // empty text, starts the group on the account source.
            Source = AddChamp(new GroupeChoix(Messages.ConfigMotDePasseSource(),
                Localizer.Translate(Messages.ReglageSource()), Config.GetText(Messages.ConfigMotDePasseSource()) == Messages.MotDePasseSourceDate() ? Messages.MotDePasseSourceDate() : Messages.MotDePasseSourceCompte(),
                ChangerSource, null))
                .AddOption(Messages.MotDePasseSourceCompte(), Localizer.Translate(Messages.SourceCompte()), null, false)
                .AddOption(Messages.MotDePasseSourceDate(), Localizer.Translate(Messages.SourceDate()), null, false);
            // An empty stored model is shown as the default model, so the field never starts
            // blank; DessinerModele and ChangerSource apply the same fallback.
            Modele = AddChamp(new ChampTexte(Messages.ConfigMotDePasseModele(),
                Localizer.Translate(Messages.ReglageModele()),
                Config.GetText(Messages.ConfigMotDePasseModele()).Length > 0 ? Config.GetText(Messages.ConfigMotDePasseModele()) : Messages.MotDePasseModeleDefaut(),
                ChangerModele, Localizer.Translate(Messages.ModeleAide()),
                Messages.MotDePasseModeleDefaut(), LargeurChamp.Moyenne, false));
            // The stored format value is passed as it is, without the fallback that Source
            // applies.
            Format = AddChamp(new GroupeChoix(Messages.ConfigMotDePasseEspaces(),
                Localizer.Translate(Messages.ReglageFormat()), Config.GetText(Messages.ConfigMotDePasseEspaces()),
                ChangerFormat, null))
                .AddOption(Messages.MotDePasseEspacesTirets(), Localizer.Translate(Messages.FormatTirets()), null, false)
                .AddOption(Messages.MotDePasseEspacesCompactes(), Localizer.Translate(Messages.FormatCompact()), null, false)
                .AddOption(Messages.MotDePasseEspacesEspaces(), Localizer.Translate(Messages.FormatEspaces()), null, false);
            // Both check boxes start checked when the configuration gives no value, since true is
            // passed as the default.
            Changer = AddChamp(new CaseACocher(Messages.ConfigChangerMotDefaut(),
                Localizer.Translate(Messages.ReglageChangerMdp()), Config.GetBool(Messages.ConfigChangerMotDefaut(), true), ChangerChangement, null));
            Retours = AddChamp(new CaseACocher(Messages.ConfigRetoursApresConnexion(),
                Localizer.Translate(Messages.ReglageRetoursApres()), Config.GetBool(Messages.ConfigRetoursApresConnexion(), true), ChangerRetours, null));

            // état de la politique (lecture seule)
            DataBag cadre = ctx.Etat.Politique;
            // The policy counts as present only when its minimum length entry is a boxed int or
            // long. Any other type, or a missing entry, skips the summary and leaves PolitiqueLue
            // null. DessinerModele repeats the same test.
            if (cadre != null && (cadre.Get(Messages.PolitiqueLongueurMin(), null) is int || cadre.Get(Messages.PolitiqueLongueurMin(), null) is long))
            {
                // A count of zero, or a missing entry, selects the no-uppercase text instead of
                // the numbered one.
                int majMin = cadre.GetInt(Messages.PolitiqueClassesMin(), 0);
                string maj = majMin > 0
                    ? Localizer.Format(Messages.PolitiqueMajusculesN(), new object[] { majMin.ToString(CultureInfo.InvariantCulture) })
                    : Localizer.Translate(Messages.PolitiquePasDeMajuscule());
                // With no history entry, the no-reuse value is used directly. Otherwise the
                // repetition limit goes through Nombre and is rounded away from zero: 2.5 gives 3,
                // an int 4 stays 4, and a string gives 0.
                string reutil = cadre.Get(Messages.PolitiqueAnciensMin(), null) == null ? Messages.PolitiqueReutilisationAucune()
                    : Localizer.Format(Messages.PolitiqueReutilisationN(), new object[] { cadre.GetInt(Messages.PolitiqueAnciensMin(), 0).ToString(CultureInfo.InvariantCulture),
                        Math.Round(Nombre(cadre.Get(Messages.PolitiqueRepetitionMax(), null)), MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture) });
                PolitiqueLue = Localizer.Format(Messages.PolitiqueEtat(), new object[] { cadre.GetInt(Messages.PolitiqueLongueurMin(), 0).ToString(CultureInfo.InvariantCulture),
                    cadre.GetBool(Messages.PolitiqueMajusculeMinuscule(), false) ? Localizer.Translate(Messages.PolitiqueCasseDistincte()) : Localizer.Translate(Messages.PolitiqueCasseIgnoree()),
                    maj, reutil });
            }
            // A missing server, or a server with no sessions, gives an empty loop and so no
            // banners.
            foreach (ConnectionTarget appel in ctx.Etat.Serveur?.Sessions ?? new ConnectionTarget[0])
            {
                // A session matching the first marker adds a fixed translated Information banner.
                // A session matching the second adds an Alerte banner whose text is that session's
                // GetBase value.
                if (appel.GetServer() == Messages.AvertissementDictionnaireAbsent())
                    BandeauxPolitique.Add(new MessageEcran(NiveauMessageEcran.Information, Localizer.Translate(Messages.BandeauDictionnaireAbsent()), null, null, null, null));
                if (appel.GetServer() == Messages.AvertissementDictionnaireVide())
                    BandeauxPolitique.Add(new MessageEcran(NiveauMessageEcran.Alerte, appel.GetBase(), null, null, null, null));
            }

            // Source is hidden when the server lacks the tag. A stored date source stays in Config
            // but is ignored, because ParDate also requires AvecDateNaissance.
            Source.Visible = AvecDateNaissance;
            Rafraichir();
        }

        /// <summary>Vrai si le serveur propose la date de naissance comme source du mot de passe.</summary>
        public bool AvecDateNaissance { get; }

        /// <summary>Texte introductif de la section.</summary>
        public string TexteIntro => Localizer.Translate(Messages.IntroMotsDePasse());

        /// <summary>Texte de l'aide sur la première connexion.</summary>
        public string AidePremiereConnexion => Localizer.Translate(Messages.ReglagePremiereConnexionAide());

        /// <summary>Texte affiché sous la case pour la première connexion.</summary>
        public string AidePremiereConnexionTexte => Localizer.Translate(Messages.AidePremiereConnexion());

        /// <summary>Texte du bandeau de risque sécurité.</summary>
        public string Risque => TexteRisque;

        /// <summary>Texte de l'avertissement de changement au démarrage.</summary>
        public string AvertissementChangement => TexteAvertissementChangement;

        public static string TexteAvertissementChangement => Localizer.Translate(Messages.AvertissementChangementMdp());

        public static string TexteRisque => Localizer.Translate(Messages.RisqueChangement());

        /// <summary>Note sur le format.</summary>
        public string NoteFormat => Localizer.Translate(Messages.NoteFormat());

        public GroupeChoix Source { get; }
        public ChampTexte Modele { get; }
        public GroupeChoix Format { get; }
        public CaseACocher Changer { get; }
        public CaseACocher Retours { get; }

        /// <summary>État de la politique lu sur le serveur.</summary>
        public string PolitiqueLue { get; }

        /// <summary>Avertissements affichés en tête de la section.</summary>
        public ObservableCollection<MessageEcran> BandeauxPolitique { get; } = new ObservableCollection<MessageEcran>();

        /// <summary>Erreurs du modèle face à la politique, affichées en direct.</summary>
        public ObservableCollection<MessageEcran> ErreursModele { get; } = new ObservableCollection<MessageEcran>();

        /// <summary>Vrai si le mot vient de la saisie de la date.</summary>
        public bool ParDate => AvecDateNaissance && Config.GetText(Messages.ConfigMotDePasseSource()) == Messages.MotDePasseSourceDate();

        private bool modeleVisible;
        /// <summary>Vrai si le champ de modèle est affichable.</summary>
        public bool ModeleVisible { get => modeleVisible; private set => SetProperty(ref modeleVisible, value, Messages.ProprieteModeleVisible()); }

        private bool avertissementChangementVisible;
        /// <summary>Vrai si l'avertissement de changement doit être affiché.</summary>
        public bool AvertissementChangementVisible { get => avertissementChangementVisible; private set => SetProperty(ref avertissementChangementVisible, value, Messages.ProprieteAvertissementChangementVisible()); }

        private string exemple = Messages.ExempleAbsent();
        /// <summary>Exemple construit avec le modèle et le format.</summary>
        public string Exemple { get => exemple; private set => SetProperty(ref exemple, value, Messages.ProprieteExemple()); }

        /// <summary>
        /// Returns a boxed int, long or double as a double; null or any other type gives 0.
        /// </summary>
        private static double Nombre(object valeur)
        {
            if (valeur is int entier) return entier;
            if (valeur is long grand) return grand;
            return valeur is double dbl ? dbl : 0;
        }

        private void Rafraichir()
        {
            bool par = ParDate;
            ModeleVisible = par;
            // The box is enabled before ApplyCoche and disabled again only in date mode. In date
            // mode it is forced checked whatever the stored value, which stays unchanged. For
            // example, a date source with a stored false shows a checked, disabled box and no
            // warning.
            Changer.Desactive = false;
            Changer.ApplyCoche(par || Config.GetBool(Messages.ConfigChangerMotDefaut(), true));
            Changer.Desactive = par;
            Changer.Note = par ? Localizer.Translate(Messages.NoteModeleDate()) : null;
            // The warning appears only outside date mode and only when the stored value is false.
            AvertissementChangementVisible = !par && !Config.GetBool(Messages.ConfigChangerMotDefaut(), true);
            OnPropertyChanged(Messages.ProprieteTexteIntro());
            // Outside date mode the model is not redrawn, so Exemple and ErreursModele keep their
            // previous content.
            if (par) DessinerModele();
        }

        private void DessinerModele()
        {
            string modele = Config.GetText(Messages.ConfigMotDePasseModele()).Length > 0 ? Config.GetText(Messages.ConfigMotDePasseModele()) : Messages.MotDePasseModeleDefaut();
            // The list is cleared before rechecking, so repeated edits replace the errors instead
            // of piling them up.
            ErreursModele.Clear();
            IReadOnlyList<string> erreurs = ModeleMotDePasseSaisi.CheckPolicy(modele, Ctx.Etat.Politique);
            foreach (string erreur in erreurs) ErreursModele.Add(new MessageEcran(NiveauMessageEcran.Erreur, erreur, null, null, null, null));
            // The example is built from fixed sample inputs. A null result means the model cannot
            // produce a password, and it is shown as the absent marker.
            string exempleBrut = ModeleMotDePasseSaisi.BuildPassword(modele, Messages.DateExemple(), Messages.PrefixeDateExemple(), Messages.TexteExemple());
            int longueur = ModeleMotDePasseSaisi.Parse(modele).Longueur;
            bool politiqueActive = Ctx.Etat.Politique != null && (Ctx.Etat.Politique.Get(Messages.PolitiqueLongueurMin(), null) is int || Ctx.Etat.Politique.Get(Messages.PolitiqueLongueurMin(), null) is long);
            // The compatible mention appears only when a policy is present and the check found no
            // errors; otherwise a neutral text takes its place.
            Exemple = exempleBrut == null ? Messages.ExempleAbsent()
                : Localizer.Format(Messages.ExempleModele(), new object[] { exempleBrut, longueur.ToString(CultureInfo.InvariantCulture), erreurs.Count == 0 && politiqueActive ? Localizer.Translate(Messages.PolitiqueCompatible()) : Messages.ExempleSansMention() });
        }

        private void ChangerSource(string valeur)
        {
            Config.SetValue(Messages.ConfigMotDePasseSource(), valeur);
            // modèle par défaut à l'activation de la source date si aucun modèle n'a été saisi
            if (valeur == Messages.MotDePasseSourceDate() && Config.GetText(Messages.ConfigMotDePasseModele()).Length == 0)
            {
                // When the date source is chosen with no stored model, the default is written to
                // Config and pushed to the displayed field, so both agree.
                Config.SetValue(Messages.ConfigMotDePasseModele(), Messages.MotDePasseModeleDefaut());
                Modele.Pousser(Messages.MotDePasseModeleDefaut());
            }
            Modifie();
            // Rafraichir runs after the source is stored, because ParDate reads it back from
            // Config.
            Rafraichir();
        }

        private void ChangerModele(string valeur)
        {
            // The stored model is trimmed, so "  abc " is stored as "abc"; the displayed text is
            // not updated here.
            Config.SetValue(Messages.ConfigMotDePasseModele(), valeur.Trim());
            Modifie();
            // The model is redrawn on every edit, even outside date mode, where Rafraichir would
            // skip it.
            DessinerModele();
        }

        private void ChangerFormat(string valeur)
        {
            Config.SetValue(Messages.ConfigMotDePasseEspaces(), valeur);
            // A format change does not redraw the example.
            Modifie();
        }

        private void ChangerChangement(bool valeur)
        {
            Config.SetValue(Messages.ConfigChangerMotDefaut(), valeur);
            // This sets the warning from the new value directly, matching the rule Rafraichir
            // applies outside date mode.
            AvertissementChangementVisible = !valeur;
            Modifie();
        }

        private void ChangerRetours(bool valeur)
        {
            Config.SetValue(Messages.ConfigRetoursApresConnexion(), valeur);
            Modifie();
        }
    }
}
