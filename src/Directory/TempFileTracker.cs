/*
 * Keeps a process-wide list of paths to delete and a list of retry timers, both guarded by locking
 * cheminsSuivis, which also guards the file system reference. Paths are deleted either in bulk by
 * FlushTrackedPaths, which SetupRunner.Shutdown calls, or one at a time by ScheduleCleanup timers.
 * Each deletion attempt reads the current file system, so the one that counts is whichever is set
 * when the attempt runs, not when the path was tracked.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Core;
using Reporting2;

namespace Directory {
    /// <summary>
    /// Suivi des fichiers temporaires et suppression differee.
    /// </summary>
    public static class TempFileTracker {
        /// <summary>
        /// Also serves as the lock object for timers and fileSystem.
        /// </summary>
        private static readonly List<string> cheminsSuivis = new List<string>();
        private static readonly List<Timer> timers = new List<Timer>();
        private static FileSystem fileSystem = new FileStore();

        /// <summary>
        /// Systeme de fichiers utilise (reel ou virtuel).
        /// </summary>
        public static FileSystem GetFileSystem() {
            lock (cheminsSuivis) {
                return fileSystem;
            }
        }

        public static void SetFileSystem(FileSystem value) {
            lock (cheminsSuivis) {
                fileSystem = value;
            }
        }

        /// <summary>
        /// Chemins suivis (copie en lecture seule).
        /// </summary>
        public static IReadOnlyList<string> GetTrackedPaths() {
            lock (cheminsSuivis) {
                // Returns a copy, so callers never see later changes or hold the lock.
                return cheminsSuivis.ToArray();
            }
        }

        /// <summary>
        /// Ajoute un chemin a supprimer lors du nettoyage.
        /// </summary>
        public static void TrackPath(string chemin) {
            lock (cheminsSuivis) {
                // A path that is already tracked is not added a second time.
                if (!cheminsSuivis.Contains(chemin)) {
                    cheminsSuivis.Add(chemin);
                }
            }
        }

        /// <summary>
        /// Retire un chemin du suivi.
        /// </summary>
        public static void UntrackPath(string chemin) {
            lock (cheminsSuivis) {
                cheminsSuivis.Remove(chemin);
            }
        }

        /// <summary>
        /// Returns true when the path is gone, including when it never existed. It returns false
        /// when the delete throws or the file or directory is still there afterwards.
        /// </summary>
        private static bool TenterSuppression(string chemin) {
            FileSystem fs = GetFileSystem();
            try {
                if (fs.FileExists(chemin)) {
                    fs.DeleteFile(chemin);
                    return !fs.FileExists(chemin);
                }
                if (fs.DirectoryExists(chemin)) {
                    fs.DeleteDirectory(chemin);
                    return !fs.DirectoryExists(chemin);
                }
                return true;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Demarre un timer de suppression retardee.
        /// </summary>
        public static void ScheduleCleanup(string chemin, TimeSpan attente) {
            // The first try runs after attente, then one per second. compteur reaches 31 on the
            // 31st try, which ends it whether or not the delete succeeded. timer is null only if a
            // tick runs before the constructor returns; that tick then leaves the timer running.
            int compteur = 0;
            Timer timer = null;
            timer = new Timer(delegate(object arg) {
                compteur++;
                if (TenterSuppression(chemin) || compteur > 30) {
                    lock (cheminsSuivis) {
                        if (timer != null) {
                            timers.Remove(timer);
                            timer.Dispose();
                        }
                    }
                }
            }, null, attente, TimeSpan.FromSeconds(1));

            lock (cheminsSuivis) {
                timers.Add(timer);
            }
        }

        /// <summary>
        /// Supprime les chemins suivis et stoppe les timers.
        /// </summary>
        public static void FlushTrackedPaths() {
            string[] copie;
            // The tracked list is copied and cleared and the timers are stopped under the lock;
            // the slow deletion runs outside it.
            lock (cheminsSuivis) {
                copie = cheminsSuivis.ToArray();
                cheminsSuivis.Clear();
                foreach (Timer timer in timers) {
                    try {
                        timer.Dispose();
                    } catch (Exception) {
                    }
                }
                timers.Clear();
            }

            List<string> restants = new List<string>(copie);
            // At most six passes, sleeping 500 ms before each pass after the first, or 2.5 s in
            // all. Paths still failing after the last pass are dropped without any further retry.
            for (int tentative = 0; tentative < 6 && restants.Count > 0; tentative++) {
                if (tentative > 0) {
                    Thread.Sleep(500);
                }
                restants.RemoveAll(TenterSuppression);
            }
        }
    }
}
