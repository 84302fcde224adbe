/*
 * Keeps one primary process per session and lets later launches hand their file paths to it. The
 * process that gains the named mutex in TryBecomePrimaryInstance starts a background loop serving
 * a named pipe. A later process that fails to get the mutex calls TrySendToPrimaryInstance, which
 * writes the paths as newline-separated UTF-8 and closes the pipe. The server reads to end of
 * stream, splits and trims the lines, raises FilesReceived on its background thread, then opens a
 * fresh pipe for the next sender. Dispose stops the loop and releases the mutex.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BelbeTo.UI.WPF.Services
{
    /// <summary>
    /// Ensures only one WPF client window per install (mutex). Later launches forward CLI file paths via a named pipe.
    /// </summary>
    public sealed class SingleInstanceManager : IDisposable
    {
        /// <summary>
        /// The Local\ prefix scopes the mutex to the current logon session, matching the session id
        /// suffix on the pipe name.
        /// </summary>
        private const string MutexName = @"Local\BelbeToMD-SingleInstance-Mutex";
        private static readonly string PipeName = "BelbeToMD-SingleInstance-Pipe-" + System.Diagnostics.Process.GetCurrentProcess().SessionId;
        private static readonly TimeSpan ClientSendTimeout = TimeSpan.FromSeconds(3);

        private Mutex? _mutex;
        private CancellationTokenSource? _serverCts;

        /// <summary>
        /// Invoked on a background thread. Subscribers must marshal to the UI thread (e.g. <c>Dispatcher.Invoke</c>).
        /// </summary>
        public event Action<string[]>? FilesReceived;

        /// <summary>
        /// Acquires the global named mutex. Returns true if this process is the first instance.
        /// </summary>
        public bool TryBecomePrimaryInstance()
        {
            // Requests initial ownership; createdNew is true only when no other handle to this
            // mutex existed, and in that case this process owns it.
            _mutex = new Mutex(true, MutexName, out bool createdNew);
            if (createdNew)
            {
                StartPipeServer();
                return true;
            }

            try
            {
                // The mutex exists but may be held by no one; a zero-timeout wait claims it
                // without blocking if so.
                if (_mutex.WaitOne(TimeSpan.Zero))
                {
                    StartPipeServer();
                    return true;
                }
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex means its owner exited without releasing it; the wait still
                // grants ownership to this thread, so this process becomes primary.
                StartPipeServer();
                return true;
            }

            // Another process owns the mutex, so drop this handle; Dispose then has nothing to
            // release.
            _mutex.Dispose();
            _mutex = null;
            return false;
        }

        private void StartPipeServer()
        {
            _serverCts = new CancellationTokenSource();
            var token = _serverCts.Token;
            // The task is not awaited, so cancelling the token is the only way to stop it.
            _ = Task.Run(() => ServerLoopAsync(token), token);
        }

        private async Task ServerLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Only one server instance at a time: each connection is served in full, then
                    // the stream is disposed and a new one created on the next pass.
                    using var server = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.In,
                        maxNumberOfServerInstances: 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);

                    // Cancellation here throws OperationCanceledException, which is what ends the
                    // loop.
                    await server.WaitForConnectionAsync(token).ConfigureAwait(false);

                    string payload;
                    string[] paths;
                    using (var reader = new StreamReader(server, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: -1, leaveOpen: true))
                    {
                        payload = await reader.ReadToEndAsync().ConfigureAwait(false);
                        // For example, a payload of a.md, CRLF, then "C:\x y.md" in quotes, then
                        // two LFs becomes [a.md, C:\x y.md]: CR and LF both split, blank entries
                        // drop out, and surrounding spaces and quotes are trimmed.
                        paths = string.IsNullOrEmpty(payload)
                            ? Array.Empty<string>()
                            : payload.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                .Select(line => line.Trim().Trim('"'))
                                .Where(line => !string.IsNullOrWhiteSpace(line))
                                .ToArray();
                    }

                    // Raised even when no paths arrived, such as from a sender with an empty list.
                    FilesReceived?.Invoke(paths);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    // Ignore transient pipe errors and keep the server alive
                }
            }
        }

        /// <summary>
        /// Sends CLI file paths to another running instance (newline-delimited UTF-8).
        /// </summary>
        public static bool TrySendToPrimaryInstance(string[] filePaths)
        {
            // Retries for up to three seconds, covering the gap while the primary is between pipe
            // instances or still starting its server.
            var deadline = DateTime.UtcNow + ClientSendTimeout;
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    using var client = new NamedPipeClientStream(
                        ".",
                        PipeName,
                        PipeDirection.Out,
                        PipeOptions.None);

                    // Throws after 500 ms with no free server, and the catch turns that into a 100
                    // ms pause and another attempt.
                    client.Connect(timeout: 500);

                    using var writer = new StreamWriter(client, Encoding.UTF8, -1, leaveOpen: false)
                    {
                        AutoFlush = true,
                        NewLine = "\n"
                    };

                    foreach (var p in filePaths)
                    {
                        if (string.IsNullOrWhiteSpace(p))
                            continue;
                        writer.Write(p.Trim().Trim('"'));
                        writer.Write('\n');
                    }

                    // Leaving scope disposes the writer and then the client, closing the pipe,
                    // which ends the server's ReadToEndAsync for this message.
                    return true;
                }
                catch
                {
                    Thread.Sleep(100);
                }
            }

            return false;
        }

        public void Dispose()
        {
            _serverCts?.Cancel();
            _serverCts?.Dispose();
            try
            {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex, for example when Dispose runs on a different thread from the one that
                // acquired it.
                _mutex?.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                /* mutex may have already been released */
            }
            _mutex?.Dispose();
        }
    }
}
