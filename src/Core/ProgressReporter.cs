using System;

namespace Core
{
    /// <summary>Horloge du programme.</summary>
    public interface ProgressReporter
    {
        DateTimeOffset CurrentTime();

        CalendarDate CurrentDate();
    }

    /// <summary>Source d'aléa du programme.</summary>
    public interface ConfigStore
    {
        /// <summary>Remplit le tableau d'octets aléatoires.</summary>
        void NextBytes(byte[] buffer);

        /// <summary>Un entier aléatoire de 0 inclus à <paramref name="maximum"/> exclu.</summary>
        int Next(int maximum);
    }
}
