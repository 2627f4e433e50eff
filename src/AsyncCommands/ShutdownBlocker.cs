/*
 * Holds off a Windows logoff or shutdown while the background runner has an active session token.
 * RefreshShutdownBlock is called on each tick of the app's poll timer and sets or clears the
 * shutdown block reason on the main window. A hook added once the window handle exists answers the
 * end-session queries. It may refuse the query, and when the session really ends it logs, cancels
 * the runner and submits the current crash report.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using App.Commands;
using ComptesAD.Interface.Ecrans;

namespace AsyncCommands
{
    /// <summary>Retarde l'arrêt de Windows tant qu'un traitement est en cours.</summary>
    public sealed class ShutdownBlocker
    {
        private const int WmQueryEndSession = 0x0011;
        private const int WmEndSession = 0x0016;

        private readonly Window window;
        private readonly BackgroundRunner runner;
        private readonly ModeleFenetre model;
        /// <summary>
        /// Tracks the block state last applied, so repeated refreshes with the same value make no
        /// native call.
        /// </summary>
        private bool blocked;

        public ShutdownBlocker(Window window, BackgroundRunner runner, ModeleFenetre model)
        {
            this.window = window;
            this.runner = runner;
            this.model = model;
            // The window handle exists only after SourceInitialized, so the message hook is added
            // then.
            window.SourceInitialized += OnSourceInitialized;
        }

        private IntPtr Handle => new WindowInteropHelper(window).Handle;

        public void RefreshShutdownBlock()
        {
            SetShutdownBlock(runner.GetSession()?.IsTokenActive() ?? false);
        }

        public void SetShutdownBlock(bool block)
        {
            // Before the handle exists, Handle is zero and the request is ignored, and the next
            // refresh tries again.
            if (block == blocked || Handle == IntPtr.Zero)
                return;
            try
            {
                if (block)
                {
                    // Records whether the native call actually created the block reason.
                    blocked = ComptesAD.App.Natif.ShutdownBlockReasonCreate(Handle, LogMessages.GetTitleText());
                }
                else
                {
                    ComptesAD.App.Natif.ShutdownBlockReasonDestroy(Handle);
                    blocked = false;
                }
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException)
            {
                // When the native function is unavailable, the requested state is recorded anyway,
                // so later refreshes with the same value return early instead of failing again.
                blocked = block;
            }
        }

        public bool TryPause()
        {
            // The screen is paused only when CrashReporter reports errors, and the Pause command
            // runs only if the current screen is a ModeleApplication that allows it.
            bool noErrors = CrashReporter.HasNoErrors(runner);
            if (!noErrors)
            {
                if (model.Navigation.EcranCourant is ModeleApplication screen && screen.Pause.CanExecute(null))
                    screen.Pause.Execute(null);
            }
            return noErrors;
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WmQueryEndSession)
            {
                handled = true;
                // For this query, returning zero asks Windows not to end the session and 1 lets it
                // proceed.
                if (!TryPause())
                    return IntPtr.Zero;
                return new IntPtr(1);
            }
            if (msg == WmEndSession)
            {
                handled = true;
                // A non-zero wParam means the session is really ending, so an entry is logged
                // (IOException ignored), the runner is cancelled and the crash report is
                // submitted.
                if (wParam != IntPtr.Zero)
                {
                    try
                    {
                        runner.GetSession()?.GetPolicy().WriteEntry(Resources.Messages.SessionEndingLog, null);
                    }
                    catch (IOException)
                    {
                    }
                    runner.RequestCancel();
                    CrashReporter.SubmitCurrent();
                }
                return IntPtr.Zero;
            }
            return IntPtr.Zero;
        }

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            HwndSource.FromHwnd(Handle)?.AddHook(WndProc);
        }
    }
}
