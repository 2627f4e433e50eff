/*
 * Enforces a single running instance through a named mutex tested without waiting. The process
 * that takes the primary mutex also tries a secondary one named by NormalizeName; a process that
 * loses checks whether that secondary name exists and reads the other instance's state file
 * instead. Dispose releases what was taken, secondary first. Failures to create or open the mutex
 * never throw: Acquire returns a guard with IsPrimaryOwner false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Core;
using Models;
using Resources;
using Messages = Resources.Messages;

namespace Reporting2
{
    /// <summary>Verrou nommé garantissant qu'une seule instance de l'application s'exécute.</summary>
    public sealed class SingleInstanceGuard : global::Directory.IInstanceGuard, IDisposable
    {
        /// <summary>
        /// Set only on the primary-owner path of Acquire; Dispose releases and clears both.
        /// </summary>
        private Mutex _primaryMutex;
        private Mutex _secondaryMutex;

        private SingleInstanceGuard(string mutexName)
        {
            MutexName = mutexName;
        }

        public bool IsPrimaryOwner { get; private set; }

        public bool WasAbandoned { get; private set; }

        public string MutexName { get; }

        public string OtherInstanceInfo { get; private set; }

        public bool WasRecovered { get; private set; }

        /// <summary>Retire le préfixe de portée éventuel et applique le préfixe du second verrou.</summary>
        public static string NormalizeName(string nom)
        {
            string normalise = nom;
            if (normalise.StartsWith(Messages.aNn(), StringComparison.OrdinalIgnoreCase))
            {
                // After one of the two prefixes matches, its leading seven or six characters are
                // dropped, and the second prefix is always prepended, so a name already carrying
                // it ends with exactly one copy. A null name throws; Acquire never passes one.
                normalise = normalise.Substring(7);
            }
            else if (normalise.StartsWith(Messages.aNO(), StringComparison.OrdinalIgnoreCase))
            {
                normalise = normalise.Substring(6);
            }
            return Messages.aNO() + normalise;
        }

        /// <summary>Prend le verrou principal ; sinon, relève les informations de l'instance déjà lancée.</summary>
        public static SingleInstanceGuard Acquire(string nom, AppPaths chemins)
        {
            SingleInstanceGuard garde = new SingleInstanceGuard(string.IsNullOrEmpty(nom) ? Messages.Ha() : nom);
            Mutex verrou = null;
            bool acquis;
            try
            {
                verrou = new Mutex(false, garde.MutexName);
                try
                {
                    // A zero timeout makes this a non-blocking test.
                    acquis = verrou.WaitOne(0);
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex still hands ownership to this wait, so it counts as
                    // acquired and is flagged as recovered.
                    acquis = true;
                    garde.WasRecovered = true;
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is WaitHandleCannotBeOpenedException || ex is IOException)
            {
                // If the mutex cannot be created or opened, the guard comes back holding no lock
                // and IsPrimaryOwner stays false.
                verrou?.Dispose();
                return garde;
            }

            if (acquis)
            {
                garde._primaryMutex = verrou;
                garde.IsPrimaryOwner = true;
                try
                {
                    // The secondary lock is optional: failing to create or take it leaves only the
                    // primary held.
                    Mutex second = new Mutex(false, NormalizeName(garde.MutexName));
                    bool secondAcquis;
                    try
                    {
                        secondAcquis = second.WaitOne(0);
                    }
                    catch (AbandonedMutexException)
                    {
                        secondAcquis = true;
                    }
                    if (secondAcquis)
                    {
                        garde._secondaryMutex = second;
                    }
                    else
                    {
                        second.Dispose();
                    }
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex is WaitHandleCannotBeOpenedException || ex is IOException)
                {
                    // Le second verrou est facultatif.
                }
                return garde;
            }

            // Never owned here, so the handle is only disposed, not released.
            verrou.Dispose();
            try
            {
                // WasAbandoned is set whenever the secondary name can be opened; the opened handle
                // is closed at once.
                if (Mutex.TryOpenExisting(NormalizeName(garde.MutexName), out Mutex existant))
                {
                    garde.WasAbandoned = true;
                    existant?.Dispose();
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
            {
                garde.WasAbandoned = false;
            }
            if (chemins != null)
            {
                // State is read only when paths are supplied; otherwise OtherInstanceInfo stays
                // null.
                garde.OtherInstanceInfo = ReadOwnerInfo(chemins.UserSettingsFile);
            }
            return garde;
        }

        /// <summary>Lit le fichier d'état de l'autre instance ; null si le fichier manque ou si son processus est terminé.</summary>
        public static string ReadOwnerInfo(string chemin)
        {
            try
            {
                if (!File.Exists(chemin))
                {
                    return null;
                }
                Header2 entete = Header2.Load(Json.ParseObject(File.ReadAllText(chemin, Encodings.Utf8)));
                try
                {
                    // The stored Revision value is used as a process id; an id with no process
                    // raises ArgumentException and gives null, as does an exited process.
                    using (Process processus = Process.GetProcessById(entete.Revision()))
                    {
                        return processus.HasExited ? null : entete.Title();
                    }
                }
                catch (ArgumentException)
                {
                    return null;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ServiceException || ex is FormatException || ex is InvalidOperationException)
            {
                // Missing, unreadable or malformed state files all give null instead of an error.
                return null;
            }
        }

        public void Dispose()
        {
            foreach (Mutex verrou in new[] { _secondaryMutex, _primaryMutex })
            {
                if (verrou != null)
                {
                    try
                    {
                        // ReleaseMutex throws when the calling thread does not own the mutex; that
                        // is swallowed so the handle is still disposed.
                        verrou.ReleaseMutex();
                    }
                    catch (Exception ex) when (ex is ApplicationException || ex is ObjectDisposedException || ex is UnauthorizedAccessException)
                    {
                    }
                    verrou.Dispose();
                }
            }
            // Clearing the fields makes a second Dispose call a no-op.
            _secondaryMutex = null;
            _primaryMutex = null;
            IsPrimaryOwner = false;
        }
    }
}
