using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Annotations;
using ComptesAD.Interface.Ecrans;
using ComptesAD.Interface.Formulaires;
using Messages = Resources.Messages;

namespace ComptesAD.Interface.Reglages
{
    /// <summary>Section de la page réglages : un titre, des champs, un résumé de validation.</summary>
    public abstract class SectionReglages : ObservableObject
    {
        private readonly List<ChampFormulaire> champs = new List<ChampFormulaire>();
        private readonly List<IDisposable> planifs = new List<IDisposable>();
        private bool initialisee;

        /// <summary>
        /// Stores the shared context and the configuration. Modifie is called by subclasses after
        /// each change.
        /// </summary>
        protected SectionReglages(string code, string titre, ContexteEcrans ctx, ConfigurationTravail config, Action modifie)
        {
            Code = code;
            Titre = titre;
            Ctx = ctx;
            Config = config;
            Modifie = modifie;
        }

        /// <summary>Code court de la section.</summary>
        public string Code { get; }

        /// <summary>Titre affiché et lu par les lecteurs d'écran.</summary>
        public string Titre { get; }

        /// <summary>Identifiant du titre de section.</summary>
        public string IdTitre => Messages.LecteurSection() + Code;

        /// <summary>Contexte commun de l'application.</summary>
        protected ContexteEcrans Ctx { get; }

        /// <summary>Configuration de travail modifiable.</summary>
        protected ConfigurationTravail Config { get; }

        /// <summary>Action à lancer après chaque modification.</summary>
        protected Action Modifie { get; }

        private bool arretee;
        /// <summary>Vrai après désactivation de la section.</summary>
        protected bool Arretee { get => arretee; private set => arretee = value; }

        /// <summary>Vrai si l'état courant est en lecture seule.</summary>
        public bool LectureSeule => Ctx.Etat.LectureSeule;

        /// <summary>Champs de la section.</summary>
        public IReadOnlyList<ChampFormulaire> Champs => champs;

        /// <summary>Ajoute un champ à la liste de la section.</summary>
        protected T AddChamp<T>(T champ) where T : ChampFormulaire
        {
            champs.Add(champ);
            return champ;
        }

        /// <summary>Cherche un champ par sa clé.</summary>
        public ChampFormulaire TrouverChamp(string cle)
        {
            foreach (ChampFormulaire champ in champs)
                if (string.Equals(champ.Champ, cle, StringComparison.Ordinal)) return champ;
            return null;
        }

        /// <summary>Efface les erreurs des champs de la section.</summary>
        public void ClearErreurs()
        {
            foreach (ChampFormulaire champ in champs) champ.Erreur = null;
        }

        /// <summary>Planifie une action, ignorée une fois la section arrêtée.</summary>
        protected IDisposable Schedule(TimeSpan intervalle, Action action)
        {
            // The guard is checked on each run, so a tick that fires after Stop does nothing.
            IDisposable timer = Ctx.Planificateur.Schedule(intervalle, () => { if (!Arretee) action(); });
            // Kept so Stop can dispose it. A timer scheduled after Stop is still kept, but its
            // action never runs.
            planifs.Add(timer);
            return timer;
        }

        /// <summary>Lance le chargement initial de la section, une seule fois.</summary>
        public Task StartAsync()
        {
            // Later calls return an already completed task. The flag is set before OnStartAsync,
            // so a failed start is never retried.
            if (initialisee) return Task.FromResult(0);
            initialisee = true;
            return OnStartAsync();
        }

        protected virtual Task OnStartAsync() => Task.FromResult(0);

        /// <summary>Désactive la section et annule ses planifications.</summary>
        public void Stop()
        {
            // Set before disposing, so a tick that arrives while the timers are being disposed is
            // skipped.
            Arretee = true;
            foreach (IDisposable planif in planifs) planif.Dispose();
            planifs.Clear();
        }
    }
}
