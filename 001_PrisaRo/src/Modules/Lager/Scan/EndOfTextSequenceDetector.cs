/*
 * Debounces text updates. Each UpdateSequence cancels the pending wait and starts a new 2000 ms
 * one, and SequenceEnded fires with the latest text only after two seconds without another update.
 * The lock guards the shared token source and started flag between callers and finishing waits.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PrisaRo.Modules.Lager.Scan
{
    public class EndOfTextSequenceDetector
    {
        public event EventHandler<TextEventArgs> SequenceEnded;

        private readonly object sequenceLock = new object();
        private CancellationTokenSource tokenSource = new CancellationTokenSource();
        private bool sequenceStarted = false;

        public class TextEventArgs : EventArgs
        {
            public string Text { get; set; }
        }

        public void UpdateSequence(string text)
        {
            CancellationToken token;
            lock (sequenceLock)
            {
                if (!sequenceStarted)
                {
                    sequenceStarted = true;
                }
                else
                {
                    tokenSource.Cancel();
                    tokenSource.Dispose();
                }
                tokenSource = new CancellationTokenSource();
                token = tokenSource.Token;
            }

            _ = Task.Run(async () =>
            {
                await EndSequenceAfterDelay(text, token);
            });
        }

        private async Task EndSequenceAfterDelay(string text, CancellationToken cancellationToken)
        {
            // The delay itself ignores the token, so a superseded wait still runs its full two
            // seconds and only then returns.
            await Task.Delay(2000);
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            lock (sequenceLock)
            {
                tokenSource.Dispose();
                sequenceStarted = false;
            }

            // Raised from a background task, not the caller's thread, so handlers that touch the
            // UI need to switch threads.
            SequenceEnded?.Invoke(this, new TextEventArgs() { Text = text });
        }
    }
}
