using System;
using System.Diagnostics;
using System.Windows.Threading;
using ComptesAD.Interface.Ecrans;

namespace ComptesAD.App.Vues;

/// <summary>Le temps et les actions différées des écrans, sur le fil de l'interface.</summary>
public sealed class TimerService : IScheduler
{
    private readonly Stopwatch _chrono = Stopwatch.StartNew();

    public TimeSpan TempsEcoule() => _chrono.Elapsed;

    /// <summary>Lance l'action une seule fois après le délai ; Dispose l'annule.</summary>
    public IDisposable Schedule(TimeSpan delai, Action action)
    {
        var minuterie = new DispatcherTimer { Interval = delai };
        minuterie.Tick += (_, _) =>
        {
            minuterie.Stop();
            action();
        };
        minuterie.Start();
        return new Annulation(minuterie);
    }

    private sealed class Annulation : IDisposable
    {
        private readonly DispatcherTimer _minuterie;

        public Annulation(DispatcherTimer minuterie) => _minuterie = minuterie;

        public void Dispose() => _minuterie.Stop();
    }
}
