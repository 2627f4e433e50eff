/*
 * Builds a settings section for directory locations: a name field, an identifier field, one field
 * per expected OU role, a choice group and a checkbox, each writing straight into the working
 * configuration and then calling Modifie. Choosing an OU for a role goes through SaveRoleValue,
 * which stores the path, clears field errors and schedules a verification after VerificationDelay.
 * VerifyAsync sends the section's configuration bag to the context's service, drops results from
 * superseded runs by comparing a generation counter, and rebuilds the Verification collection from
 * local nesting checks (BuildRoleEntries) followed by per-OU entries from the response.
 * OnStartAsync starts loading the tree root and runs a first verification when any of three
 * configuration keys holds text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Annotations;
using Core;
using App.Commands;
using ComptesAD;
using ComptesAD.Interface;
using ComptesAD.Interface.Ecrans;
using ComptesAD.Interface.Formulaires;

namespace ComptesAD.Interface.Reglages
{
    /// <summary>Section des emplacements dans l'annuaire : OU, rôles et vérification.</summary>
    public sealed class SectionEmplacements : SectionReglages
    {
        /// <summary>Délai d'attente avant relance de la vérification après une modification.</summary>
        public static readonly TimeSpan VerificationDelay = TimeSpan.FromMilliseconds(500);

        /// <summary>Rôles des OU attendus, avec libellés fonctionnels.</summary>
        private static readonly (string Role, string Titre, string Description)[] RolesAttendus =
        {
            (Resources.Messages.iQ(), Localizer.Translate(Resources.Messages.aOv()), Localizer.Translate(Resources.Messages.gH())),
            (Resources.Messages.ir(), Localizer.Translate(Resources.Messages.aOW()), Localizer.Translate(Resources.Messages.gI())),
            (Resources.Messages.@is(), Localizer.Translate(Resources.Messages.aOw()), Localizer.Translate(Resources.Messages.gJ())),
        };

        /// <summary>
        /// Filled once in the constructor with one RoleOu per RolesAttendus entry, in that order,
        /// and never changed afterwards.
        /// </summary>
        private readonly ObservableCollection<RoleOu> roles = new ObservableCollection<RoleOu>();

        /// <summary>
        /// Cleared and refilled only by VerifyAsync. VerificationVisible is computed from its
        /// Count, so VerifyAsync raises a change notification after each refill.
        /// </summary>
        private readonly ObservableCollection<LigneControle> verification = new ObservableCollection<LigneControle>();

        private bool enVerification;

        /// <summary>Dernière <i>generation</i> de vérification lancée.</summary>
        private int generation;

        private readonly ChampTexte nomEtablissement;

        private readonly ChampTexte uai;

        private readonly ArbreOu arbre;

        private readonly GroupeChoix organisation;

        private readonly CaseACocher creerOuManquantes;

        private MessageEcran erreurVerification;

        /// <summary>
        /// Handle returned by Schedule for the pending delayed verification. PlanifierVerification
        /// disposes it before scheduling a new one, so each role change restarts the delay.
        /// </summary>
        private global::System.IDisposable remiseEnVerification;

        private MessageEcran entra;

        /// <summary>Texte du message d'avertissement ENTRA affiché dans la section.</summary>
        public static string TexteEntra => Localizer.Translate(Resources.Messages.aOK());

        /// <summary>Crée la section.</summary>
        /// <param name="ctx">Contexte des écrans.</param>
        /// <param name="config">Configuration de travail.</param>
        /// <param name="modifie">Notifie une modification.</param>
        /// <param name="lectureSeule">Vrai en lecture seule.</param>
        public SectionEmplacements(ContexteEcrans ctx, ConfigurationTravail config, global::System.Action modifie, bool lectureSeule)
            : base(Resources.Messages.ev(), Localizer.Translate(Resources.Messages.aOk()), ctx, config, modifie)
        {
            // The name is stored exactly as typed, without trimming.
            nomEtablissement = AddChamp(new ChampTexte(Resources.Messages.kS(), Localizer.Translate(Resources.Messages.aOL()), Config.GetText(Resources.Messages.kS()), Nom =>
            {
                Config.SetValue(Resources.Messages.kS(), Nom);
                Modifie();
            },
                null,
                null,
                LargeurChamp.Large));
            // The identifier is trimmed and upper-cased with the invariant culture before it is
            // stored, so " 0123abc " is saved as "0123ABC". The field itself keeps the text as
            // typed.
            uai = AddChamp(new ChampTexte(Resources.Messages.kT(), Localizer.Translate(Resources.Messages.aOl()), Config.GetText(Resources.Messages.kT()), Valeur =>
            {
                Config.SetValue(Resources.Messages.kT(), Valeur.Trim().ToUpperInvariant());
                Modifie();
            },
                Localizer.Translate(Resources.Messages.aOM()),
                Resources.Messages.aOm(),
                LargeurChamp.Petite));
            // A single tree is shared by every RoleOu, so the roles all browse the same loaded
            // nodes.
            arbre = new ArbreOu(ctx);
            foreach ((string nomRole, string titre, string description) in RolesAttendus)
            {
                // The initial value is read from the key formed by the ajU() prefix plus the role
                // name, the same key that SaveRoleValue writes.
                RoleOu roleOu = new RoleOu(this, arbre, nomRole, titre, description, Config.GetText(Resources.Messages.ajU() + nomRole), lectureSeule, SaveRoleValue);
                AddChamp(roleOu.Champ);
                roles.Add(roleOu);
            }

            // Storing the choice comes first. Two of the three options also overwrite the Lc key
            // with a fixed value, while the LB option leaves Lc as it was.
            organisation = AddChamp(new GroupeChoix(Resources.Messages.Lb(), Localizer.Translate(Resources.Messages.aON()), Config.GetText(Resources.Messages.Lb()), Choix =>
            {
                Config.SetValue(Resources.Messages.Lb(), Choix);
                if (Choix == Resources.Messages.La())
                {
                    Config.SetValue(Resources.Messages.Lc(), Resources.Messages.Ld());
                }

                if (Choix == Resources.Messages.LA())
                {
                    Config.SetValue(Resources.Messages.Lc(), Resources.Messages.gl());
                }

                Modifie();
            }))
                .AddOption(Resources.Messages.LB(), Localizer.Translate(Resources.Messages.aOn()))
                .AddOption(Resources.Messages.LA(), Localizer.Translate(Resources.Messages.aOO()))
                .AddOption(Resources.Messages.La(), Localizer.Translate(Resources.Messages.aOo()));

            // The checkbox counts as checked when the key is absent from the configuration.
            creerOuManquantes = AddChamp(new CaseACocher(Resources.Messages.LF(), Localizer.Translate(Resources.Messages.aOP()), Config.GetBool(Resources.Messages.LF(), true), Coche =>
            {
                Config.SetValue(Resources.Messages.LF(), Coche);
                Modifie();
            }, Localizer.Translate(Resources.Messages.aOp())));
        }

        /// <summary>
        /// Tree expansion is started without being awaited, so it runs alongside the first
        /// verification. It is awaited at the end so that its completion and any failure still
        /// reach the caller.
        /// </summary>
        protected override async Task OnStartAsync()
        {
            Task chargement = arbre.ExpandRootAsync();
            // GetText results are read through Length directly. A verification runs only when at
            // least one of the three keys is non-empty, which avoids a service call on a blank
            // configuration.
            if (Config.GetText(Resources.Messages.kw()).Length > 0 || Config.GetText(Resources.Messages.kX()).Length > 0 || Config.GetText(Resources.Messages.kx()).Length > 0)
            {
                await VerifyAsync();
            }

            await chargement;
        }

        public string TexteOu => Localizer.Translate(Resources.Messages.aOQ());

        public string TitreArbre => Localizer.Translate(Resources.Messages.aOq());

        public string TexteLectureSeule => Localizer.Translate(Resources.Messages.aOR());

        public string TitreVerification => Localizer.Translate(Resources.Messages.aOr());

        public string TexteVerificationEnCours => Localizer.Translate(Resources.Messages.aOS());

        /// <summary>Nom de l'établissement.</summary>
        public ChampTexte NomEtablissement => nomEtablissement;

        /// <summary>Numéro UAI de l'établissement.</summary>
        public ChampTexte Uai => uai;

        /// <summary>Arbre de l'annuaire.</summary>
        public ArbreOu Arbre => arbre;

        /// <summary>Rôle et OU associée pour chaque OU attendue.</summary>
        public ObservableCollection<RoleOu> Roles => roles;

        /// <summary>Organisation des OU personnels.</summary>
        public GroupeChoix Organisation => organisation;

        /// <summary>Case « créer les OU manquantes ».</summary>
        public CaseACocher CreerOuManquantes => creerOuManquantes;

        /// <summary>Contrôles sur l'arborescence.</summary>
        public ObservableCollection<LigneControle> Verification => verification;

        /// <summary>Vrai pendant qu'une vérification tourne.</summary>
        public bool EnVerification
        {
            get => enVerification;
            private set => SetProperty(ref enVerification, value, Resources.Messages.aOs());
        }

        /// <summary>Vrai quand la vérification a produit quelque chose à afficher.</summary>
        public bool VerificationVisible => verification.Count > 0;

        /// <summary>Message d'erreur de la vérification, affiché dans la section ; <c>null</c> sinon.</summary>
        public MessageEcran ErreurVerification
        {
            get => erreurVerification;
            private set => SetProperty(ref erreurVerification, value, Resources.Messages.aOT());
        }

        /// <summary>Message d'avertissement ENTRA, affiché dans la section ; <c>null</c> sinon.</summary>
        public MessageEcran Entra
        {
            get => entra;
            private set => SetProperty(ref entra, value, Resources.Messages.aOt());
        }

        /// <summary>
        /// Thin pass-through so that RoleOu instances can reach the context's service through the
        /// section.
        /// </summary>
        internal Task<ServiceResponse> SendRequest(string uaiSecteur, DataBag parametres) => Ctx.SendRequest(uaiSecteur, parametres);

        /// <summary>Mémorise l'OU cochée, met à jour le rôle et relance la vérification après un délai.</summary>
        internal void SaveRoleValue(RoleOu roleOu, string chemin)
        {
            // Order matters here: the path is persisted first, then applied to the role, then any
            // pending proposal on that role is dropped.
            Config.SetValue(Resources.Messages.ajU() + roleOu.Role, chemin);
            roleOu.Definir(chemin);
            roleOu.ClearProposed();
            // Errors are cleared on every role field, not just the one edited, because moving one
            // path can resolve a nesting conflict that was reported on another role.
            foreach (RoleOu autre in roles)
            {
                autre.Champ.Erreur = null;
            }

            Modifie();
            // The check is debounced rather than run immediately, so a quick series of selections
            // ends in a single service call.
            PlanifierVerification();
        }

        /// <summary>Relance la vérification avec le délai de remise en route classique.</summary>
        private void PlanifierVerification()
        {
            remiseEnVerification?.Dispose();
            // The task is discarded, so exceptions thrown by a scheduled VerifyAsync are not
            // observed here.
            remiseEnVerification = Schedule(VerificationDelay, () => _ = VerifyAsync());
        }

        /// <summary>Lance la vérification et n'affiche que le dernier résultat.</summary>
        public async Task VerifyAsync()
        {
            // Each call takes a new generation number. After the await, only the call still
            // holding the latest number applies its result.
            int generationCourante = ++generation;
            EnVerification = true;
            DataBag parametres = new DataBag();
            // The whole section bag is sent under the section's own key, with unsaved edits
            // included, because it is read from the working configuration.
            parametres[Resources.Messages.ev()] = Config.Dico.GetBag(Resources.Messages.ev());
            ServiceResponse reponse = await Ctx.SendRequest(Resources.Messages.Kq(), parametres);
            // A superseded or stopped run returns without touching any state. The newer run resets
            // EnVerification when it finishes.
            if (generationCourante != generation || Arretee)
            {
                return;
            }

            EnVerification = false;
            verification.Clear();
            // On failure, only the error message is shown and the collection stays empty, so no
            // nesting lines appear alongside the error.
            if (!reponse.IsSuccess)
            {
                ErreurVerification = new MessageEcran(NiveauMessageEcran.Erreur, reponse.ErrorMessage);
                OnPropertyChanged(Resources.Messages.aTZ());
                return;
            }

            ErreurVerification = null;
            // Local nesting conflicts are listed first, one line each, at the FF level.
            IReadOnlyList<(string chemin, string libelle)> etablissements = BuildRoleEntries(Config.Dico.GetBag(Resources.Messages.ev()));
            foreach ((string _, string libelle) in etablissements)
            {
                verification.Add(new LigneControle(Resources.Messages.FF(), libelle));
            }

            // Elements of the list that are not DataBag instances are skipped silently.
            foreach (object element in reponse.Payload.GetList(Resources.Messages.Ip()))
            {
                if (!(element is DataBag ou))
                {
                    continue;
                }

                // PL is compared with role names, both in the loop below and against
                // RolesAttendus. A role already reported as nested gets no further server lines,
                // so the same conflict is not shown twice.
                string cheminOu = ou.GetString(Resources.Messages.PL()) ?? Resources.Messages.a();
                bool connue = false;
                foreach ((string chemin, string _) in etablissements)
                {
                    if (chemin == cheminOu)
                    {
                        connue = true;
                    }
                }

                if (connue)
                {
                    continue;
                }

                string dn = ou.GetString(Resources.Messages.Im()) ?? Resources.Messages.a();
                // Reversed labels are used when the reversal yields text; otherwise the raw DN is
                // shown. Either way the text is wrapped in the uh() prefix and the no() suffix.
                string ouLisible = Resources.Messages.uh() + (global::Annotations.TextNormalizer.ReverseLabels(dn).Length > 0 ? global::Annotations.TextNormalizer.ReverseLabels(dn) : dn) + Resources.Messages.no();
                string libelleRole = cheminOu;
                // Falls back to the raw value from the response when no expected role matches, so
                // unknown roles still get a label.
                foreach ((string role, string titre, string _) in RolesAttendus)
                {
                    if (role == cheminOu)
                    {
                        libelleRole = titre;
                    }
                }

                // When the Pl flag is false or absent, a single FF line is added and the remaining
                // checks for this OU are skipped.
                if (!ou.GetBool(Resources.Messages.Pl(), false))
                {
                    verification.Add(new LigneControle(Resources.Messages.FF(), Localizer.Format(Resources.Messages.aTz(), libelleRole, ouLisible)));
                    continue;
                }

                // These two values produce a line only when they are actual booleans. A missing
                // key or any other type adds nothing.
                object dansEtablissement = ou.Get(Resources.Messages.PM(), null);
                object apresEtablissement = ou.Get(Resources.Messages.Pm(), null);
                if (dansEtablissement is bool reussieDansEtablissement)
                {
                    verification.Add(new LigneControle(reussieDansEtablissement ? Resources.Messages.ds() : Resources.Messages.FF(), Localizer.Format(reussieDansEtablissement ? Resources.Messages.ata() : Resources.Messages.atA(), ouLisible)));
                }

                if (apresEtablissement is bool reussieApresEtablissement)
                {
                    verification.Add(new LigneControle(reussieApresEtablissement ? Resources.Messages.ds() : Resources.Messages.FF(), Localizer.Format(reussieApresEtablissement ? Resources.Messages.atb() : Resources.Messages.atB(), ouLisible)));
                }

                int similaire = ou.GetInt(Resources.Messages.PN(), 0);
                int manquants = ou.GetInt(Resources.Messages.fw(), 0);
                int blanc = ou.GetInt(Resources.Messages.Pn(), 0);
                // This check applies only to the first expected role. The singular or plural
                // template is picked from the manquants count, while similaire is formatted with
                // its own unit words.
                if (cheminOu == Resources.Messages.iQ() && similaire > 0)
                {
                    verification.Add(new LigneControle(Resources.Messages.eg(), Localizer.Format(Localizer.IsSingular(manquants) ? Resources.Messages.atc() : Resources.Messages.atC(), ouLisible, CodeFormatter.FormatNumberWithUnits(similaire, Localizer.Translate(Resources.Messages.ajr()), Localizer.Translate(Resources.Messages.ajS())), manquants.ToString(global::System.Globalization.CultureInfo.InvariantCulture))));
                }

                // A zero or missing blanc count adds no line. The template follows the same
                // singular or plural choice, based on blanc.
                if (blanc > 0)
                {
                    verification.Add(new LigneControle(Resources.Messages.eG(), Localizer.Format(Localizer.IsSingular(blanc) ? Resources.Messages.atd() : Resources.Messages.atD(), ouLisible, CodeFormatter.FormatNumberWithUnits(blanc, Localizer.Translate(Resources.Messages.atE()), Localizer.Translate(Resources.Messages.ate())))));
                }
            }

            // The warning is replaced on every successful run, so it disappears once the flag is
            // false or missing.
            Entra = reponse.Payload.GetBool(Resources.Messages.IQ(), false) ? new MessageEcran(NiveauMessageEcran.Alerte, TexteEntra) : null;
            OnPropertyChanged(Resources.Messages.aTZ());
        }

        /// <summary>Libellé du contrôle lié à un emplacement, s'il y en a un.</summary>
        internal string Erreur(string chemin)
        {
            // Recomputed from the current configuration on each call and not from the last
            // verification. Returns the first label whose key equals the given role key, or null
            // when that role is not nested.
            foreach ((string cheminOu, string libelle) in BuildRoleEntries(Config.Dico.GetBag(Resources.Messages.ev())))
            {
                if (cheminOu == chemin)
                {
                    return libelle;
                }
            }

            return null;
        }

        /// <summary>Vrai quand le premier chemin est identique au second ou situé sous lui.</summary>
        private static bool EstInclus(string chemin, string parent)
        {
            // Null is treated like empty text. Comparison ignores case and surrounding spaces, and
            // an empty value on either side is never considered inside anything.
            string gauche = (chemin ?? Resources.Messages.a()).Trim().ToLowerInvariant();
            string droite = (parent ?? Resources.Messages.a()).Trim().ToLowerInvariant();
            // Containment is a suffix match that includes the separator: with parent "P", the path
            // "C" + separator + "P" matches, but "XP" does not.
            return gauche.Length > 0 && droite.Length > 0 && (gauche == droite || gauche.EndsWith(Resources.Messages.n() + droite, StringComparison.Ordinal));
        }

        /// <summary>Rôle et libellé de chaque emplacement imbriqué dans celui d'un autre rôle.</summary>
        public static IReadOnlyList<(string chemin, string libelle)> BuildRoleEntries(DataBag dico)
        {
            // Each pair is tested in both directions, so a role counts as nested whether its path
            // sits above or below the other one. A null dico makes every path null, which returns
            // an empty list.
            List<(string, string)> resultat = new List<(string, string)>();
            string etablissement = dico?.GetString(Resources.Messages.iQ());
            string personnel = dico?.GetString(Resources.Messages.ir());
            string service = dico?.GetString(Resources.Messages.@is());
            if (EstInclus(personnel, etablissement) || EstInclus(etablissement, personnel))
            {
                resultat.Add((Resources.Messages.ir(), Localizer.Translate(Resources.Messages.aOU())));
            }

            // The service path is compared with the personnel path only when it is not nested with
            // the etablissement path. The list therefore holds at most two entries, and at most
            // one of them for the service role.
            if (EstInclus(service, etablissement) || EstInclus(etablissement, service))
            {
                resultat.Add((Resources.Messages.@is(), Localizer.Translate(Resources.Messages.aOu())));
            }
            else if (EstInclus(service, personnel) || EstInclus(personnel, service))
            {
                resultat.Add((Resources.Messages.@is(), Localizer.Translate(Resources.Messages.aOV())));
            }

            return resultat;
        }
    }
}
