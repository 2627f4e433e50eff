using System;

namespace ComptesAD.Interface.Ecrans;

/// <summary>Le temps et les actions différées des écrans.</summary>
public interface IScheduler
{
    /// <summary>Le temps écoulé depuis le démarrage, sur une horloge monotone.</summary>
    TimeSpan TempsEcoule();

    /// <summary>Lance l’action une fois après le délai, sur le fil de l’interface ; Dispose l’annule.</summary>
    IDisposable Schedule(TimeSpan delai, Action action);
}
