/*
 * Renders Mermaid text to SVG files through one long-lived Node.js process running the embedded
 * WorkerScript, which drives mermaid inside headless Chromium through puppeteer.
 * EnsureStartedAsync writes the script to the temp folder, starts node with redirected streams and
 * waits until ReadStdoutLoop sees the worker's ready event. TryRenderAsync then writes each
 * diagram to a temp file, sends a one-line JSON job on stdin and awaits a reply line with the same
 * id, matched through the shared Pending dictionary. Process handles and lifecycle flags are
 * static state guarded by Sync, and ShutdownCore clears them so the next render launches a fresh
 * worker.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BelbeTo.Core.Diagrams
{
    internal static class MermaidWorkerHost
    {
        /// <summary>
        /// Guards _process, _stdin, _scriptPath, _startFailed, _wasStarted and _readyTcs; it also
        /// serializes writes to the worker's stdin so concurrent job lines never interleave.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// In-flight jobs keyed by id. An entry is removed by whichever side finishes it first: the
        /// stdout reader on a reply, TryRenderAsync on timeout or exception, or a shutdown or
        /// process exit, which complete the remaining entries with a failed WorkerResult.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TaskCompletionSource<WorkerResult>> Pending =
            new ConcurrentDictionary<string, TaskCompletionSource<WorkerResult>>(StringComparer.Ordinal);

        private static Process _process;
        private static StreamWriter _stdin;
        private static string _scriptPath;
        /// <summary>
        /// Set when a start attempt fails; EnsureStartedAsync then refuses to try again until
        /// ShutdownCore clears it.
        /// </summary>
        private static bool _startFailed;
        /// <summary>
        /// True only after the worker reported ready with ok true, not merely after the process
        /// launched.
        /// </summary>
        private static bool _wasStarted;
        /// <summary>
        /// Completed by ReadStdoutLoop with the ready event's ok flag, or with false when the
        /// current process's output ends.
        /// </summary>
        private static TaskCompletionSource<bool> _readyTcs;
        /// <summary>
        /// Successful renders since the last ShutdownCore, which resets it to zero; changed with
        /// Interlocked and read with Volatile.
        /// </summary>
        private static int _renderCount;

        /// <summary>
        /// The worker reads its settings from the BELBETO_* environment variables, finds
        /// mermaid.min.js next to the CLI script or under appDir/node_modules, loads puppeteer-core
        /// or else puppeteer, launches Chromium and prints {event:'ready', ok:true}; a setup
        /// failure prints ok:false and exits with code 2. Each later stdin line with id, input and
        /// output renders one diagram, awaited before the next line is read, and answers {id, ok,
        /// error}; a {cmd:'shutdown'} line closes the browser and exits.
        /// </summary>
        private const string WorkerScript = """
import fs from 'fs';
import path from 'path';
import readline from 'readline';
import { createRequire } from 'module';
import { pathToFileURL } from 'url';

const appDir = process.env.BELBETO_APP_DIR || process.cwd();
const chromePath = process.env.BELBETO_CHROME;
const userDataDir = process.env.BELBETO_USER_DATA;
const cliJs = process.env.BELBETO_CLI_JS || '';

function failReady(msg) {
  process.stdout.write(JSON.stringify({ event: 'ready', ok: false, error: String(msg) }) + '\n');
  process.stderr.write(String(msg) + '\n');
  process.exit(2);
}

function resolveFrom(baseFile, name) {
  const require = createRequire(baseFile);
  return require(name);
}

function findMermaidMinJs() {
  const candidates = [];
  if (cliJs) {
    const cliDir = path.dirname(cliJs);
    candidates.push(path.join(cliDir, '..', 'node_modules', 'mermaid', 'dist', 'mermaid.min.js'));
    candidates.push(path.join(cliDir, '..', '..', 'mermaid', 'dist', 'mermaid.min.js'));
    candidates.push(path.join(cliDir, '..', '..', '..', 'mermaid', 'dist', 'mermaid.min.js'));
  }
  candidates.push(path.join(appDir, 'node_modules', 'mermaid', 'dist', 'mermaid.min.js'));
  candidates.push(path.join(appDir, 'node_modules', '@mermaid-js', 'mermaid-cli', 'node_modules', 'mermaid', 'dist', 'mermaid.min.js'));
  for (const c of candidates) {
    try {
      const full = path.resolve(c);
      if (fs.existsSync(full)) return full;
    } catch {}
  }
  return null;
}

let browser = null;
let mermaidJsPath = null;
let puppeteer = null;

async function ensureBrowser() {
  if (browser && browser.connected) return browser;
  browser = await puppeteer.launch({
    executablePath: chromePath,
    headless: true,
    userDataDir: userDataDir || undefined,
    args: [
      '--no-sandbox',
      '--disable-gpu',
      '--disable-dev-shm-usage',
      '--disable-software-rasterizer',
      '--no-first-run',
      '--no-default-browser-check',
      '--disable-extensions',
      '--disable-background-networking',
      '--disable-sync',
      '--hide-scrollbars',
      '--mute-audio',
    ],
  });
  return browser;
}

async function renderOne(msg) {
  const id = msg.id;
  try {
    const code = fs.readFileSync(msg.input, 'utf8');
    const theme = (msg.theme || 'neutral').toLowerCase();
    const bg = msg.backgroundColor || 'white';
    let mermaidConfig = {};
    try {
      mermaidConfig = typeof msg.mermaidConfig === 'string' ? JSON.parse(msg.mermaidConfig) : (msg.mermaidConfig || {});
    } catch {
      mermaidConfig = {};
    }
    mermaidConfig.theme = mermaidConfig.theme || theme;

    const b = await ensureBrowser();
    const page = await b.newPage();
    try {
      const html = `<!DOCTYPE html><html><head><meta charset="utf-8"/></head>
<body style="background:${bg};margin:0;padding:16px;">
<div id="host"></div>
</body></html>`;
      await page.setContent(html, { waitUntil: 'domcontentloaded', timeout: 60000 });
      // Chrome refuses file:// scripts in a setContent (about:blank) page, so mermaid.min.js is injected.
      await page.addScriptTag({ path: mermaidJsPath });
      await page.waitForFunction('window.mermaid && typeof window.mermaid.render === "function"', { timeout: 60000 });
      const svg = await page.evaluate(async (diagramCode, cfg) => {
        window.mermaid.initialize(Object.assign({ startOnLoad: false, securityLevel: 'strict' }, cfg || {}));
        const out = await window.mermaid.render('belbetoGraph', diagramCode);
        return out && out.svg ? out.svg : null;
      }, code, mermaidConfig);
      if (!svg) throw new Error('mermaid.render returned empty svg');
      fs.mkdirSync(path.dirname(msg.output), { recursive: true });
      fs.writeFileSync(msg.output, svg, 'utf8');
      process.stdout.write(JSON.stringify({ id, ok: true }) + '\n');
    } finally {
      await page.close().catch(() => {});
    }
  } catch (err) {
    process.stdout.write(JSON.stringify({ id, ok: false, error: String(err && err.message ? err.message : err) }) + '\n');
  }
}

async function main() {
  if (!chromePath || !fs.existsSync(chromePath)) {
    failReady('BELBETO_CHROME missing or not found: ' + chromePath);
  }

  mermaidJsPath = findMermaidMinJs();
  if (!mermaidJsPath) {
    failReady('mermaid.min.js not found under app/node_modules (cliJs=' + cliJs + ')');
  }

  const requireBases = [];
  if (cliJs && fs.existsSync(cliJs)) requireBases.push(cliJs);
  const puppeteerPkg = path.join(appDir, 'node_modules', 'puppeteer', 'package.json');
  const puppeteerCorePkg = path.join(appDir, 'node_modules', 'puppeteer-core', 'package.json');
  if (fs.existsSync(puppeteerCorePkg)) requireBases.push(puppeteerCorePkg);
  if (fs.existsSync(puppeteerPkg)) requireBases.push(puppeteerPkg);

  let lastErr = null;
  for (const base of requireBases) {
    try {
      try {
        puppeteer = resolveFrom(base, 'puppeteer-core');
        break;
      } catch (e1) {
        puppeteer = resolveFrom(base, 'puppeteer');
        break;
      }
    } catch (e) {
      lastErr = e;
    }
  }

  if (!puppeteer) {
    failReady('Cannot resolve puppeteer/puppeteer-core: ' + String(lastErr && lastErr.message ? lastErr.message : lastErr));
  }

  try {
    await ensureBrowser();
  } catch (err) {
    failReady('Chromium launch failed: ' + String(err && err.message ? err.message : err));
  }

  process.stdout.write(JSON.stringify({ event: 'ready', ok: true, mermaidJs: mermaidJsPath }) + '\n');

  const rl = readline.createInterface({ input: process.stdin, crlfDelay: Infinity });
  for await (const line of rl) {
    const trimmed = (line || '').trim();
    if (!trimmed) continue;
    let msg;
    try { msg = JSON.parse(trimmed); } catch { continue; }
    if (msg.cmd === 'shutdown') break;
    if (!msg.id || !msg.input || !msg.output) continue;
    await renderOne(msg);
  }

  try { if (browser) await browser.close(); } catch {}
  process.exit(0);
}

main().catch((err) => failReady(err));
""";

        public static bool WasStarted
        {
            get
            {
                lock (Sync)
                {
                    return _wasStarted;
                }
            }
        }

        /// <summary>
        /// True while a worker process exists and has not exited, even if it has not reported ready
        /// yet.
        /// </summary>
        public static bool IsRunning
        {
            get
            {
                lock (Sync)
                {
                    return _process != null && !_process.HasExited;
                }
            }
        }

        public static int RenderCount => Volatile.Read(ref _renderCount);

        /// <summary>
        /// Returns true only when the worker replied ok and the output file exists with more than
        /// 32 bytes; missing arguments, a failed start, a dead worker, the 3-minute timeout, a
        /// worker error or any other exception give false. The only exception it lets through is
        /// OperationCanceledException from the token.
        /// </summary>
        public static async Task<bool> TryRenderAsync(
            string nodeExePath,
            string appDir,
            string chromeExePath,
            string cliJsPath,
            string userDataDir,
            string mermaidCode,
            string outputPath,
            string mermaidConfigJson,
            string theme,
            float scale,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(nodeExePath) || string.IsNullOrWhiteSpace(appDir) ||
                string.IsNullOrWhiteSpace(chromeExePath) || string.IsNullOrWhiteSpace(mermaidCode) ||
                string.IsNullOrWhiteSpace(outputPath))
            {
                Log("TryRender skipped: missing required paths/code");
                return false;
            }

            if (!await EnsureStartedAsync(nodeExePath, appDir, chromeExePath, cliJsPath, userDataDir, cancellationToken).ConfigureAwait(false))
            {
                return false;
            }

            // A 32-character hex GUID names both the job and its temp input file; it is registered
            // in Pending before the job is written so that even a fast reply finds its entry.
            string id = Guid.NewGuid().ToString("N");
            var tcs = new TaskCompletionSource<WorkerResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!Pending.TryAdd(id, tcs))
            {
                return false;
            }

            string tempInput = null;
            try
            {
                // The diagram travels as a UTF-8 file rather than inside the JSON line; the worker
                // reads it from this path, and the finally block deletes it whatever the outcome.
                tempInput = Path.Combine(Path.GetTempPath(), "BelbeToMD", "worker-in", id + ".mmd");
                Directory.CreateDirectory(Path.GetDirectoryName(tempInput));
                await File.WriteAllTextAsync(tempInput, mermaidCode, Encoding.UTF8, cancellationToken).ConfigureAwait(false);

                // theme falls back to 'neutral' and a scale of zero or below becomes 3.
                // mermaidConfigJson is sent as a string that the worker parses, using {} if it is
                // not valid JSON, and the worker takes the theme field only when that config has
                // no theme of its own.
                string job = JsonSerializer.Serialize(new Dictionary<string, object>
                {
                    ["id"] = id,
                    ["input"] = tempInput,
                    ["output"] = outputPath,
                    ["theme"] = string.IsNullOrWhiteSpace(theme) ? "neutral" : theme,
                    ["backgroundColor"] = "white",
                    ["scale"] = scale <= 0f ? 3d : scale,
                    ["mermaidConfig"] = mermaidConfigJson ?? "{}"
                });

                // Liveness is rechecked under the lock because the worker may have exited or been
                // shut down after EnsureStartedAsync returned; in that case the job is
                // unregistered and nothing is sent.
                lock (Sync)
                {
                    if (_stdin == null || _process == null || _process.HasExited)
                    {
                        Pending.TryRemove(id, out _);
                        Log("TryRender abort: worker process not alive when sending job");
                        return false;
                    }

                    _stdin.WriteLine(job);
                    _stdin.Flush();
                }

                Log("Job sent id=" + id + " out=" + outputPath);

                // Cancelling the token completes tcs as cancelled and also ends the delay, so
                // cancellation surfaces either as an OperationCanceledException from awaiting tcs
                // or through the timeout path.
                using (cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken)))
                {
                    // After 3 minutes the job is dropped from Pending and false is returned; the
                    // worker may still finish it later, and its reply is then ignored by
                    // ReadStdoutLoop because no entry matches.
                    Task completed = await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromMinutes(3), cancellationToken)).ConfigureAwait(false);
                    if (completed != tcs.Task)
                    {
                        Pending.TryRemove(id, out _);
                        Log("Job timeout id=" + id);
                        return false;
                    }

                    WorkerResult result = await tcs.Task.ConfigureAwait(false);
                    if (!result.Ok)
                    {
                        Log("Job failed id=" + id + " err=" + result.Error);
                        return false;
                    }

                    // A reply with ok true is not enough on its own: the output must exist and
                    // exceed 32 bytes before the render is counted.
                    bool rendered = File.Exists(outputPath) && new FileInfo(outputPath).Length > 32;
                    if (rendered)
                    {
                        Interlocked.Increment(ref _renderCount);
                        Log($"Job ok id={id} renders={RenderCount}");
                    }

                    return rendered;
                }
            }
            catch (OperationCanceledException)
            {
                Pending.TryRemove(id, out _);
                throw;
            }
            catch (Exception ex)
            {
                Pending.TryRemove(id, out _);
                Log("TryRender exception: " + ex.Message);
                return false;
            }
            finally
            {
                TryDeleteFile(tempInput);
            }
        }

        /// <summary>
        /// Returns at once if no worker has reported ready since the last shutdown and none is
        /// running; otherwise stops the worker through ShutdownCore.
        /// </summary>
        public static void ShutdownAfterBatch()
        {
            bool wasStarted;
            lock (Sync)
            {
                wasStarted = _wasStarted;
            }

            if (!wasStarted && !IsRunning)
            {
                return;
            }

            Log($"ShutdownAfterBatch begin wasStarted={wasStarted} renders={RenderCount}");
            ShutdownCore("batch-end");
            Log("ShutdownAfterBatch complete");
        }

        public static void Shutdown()
        {
            ShutdownCore("process-end");
        }

        /// <summary>
        /// The reason appears in the failure message given to every job still pending.
        /// </summary>
        private static void ShutdownCore(string reason)
        {
            Process process;
            StreamWriter stdin;
            string scriptPath;

            // State is copied out and cleared under the lock before the slow steps, so a new
            // EnsureStartedAsync launches a fresh worker and the old process's reader, no longer
            // matching _process, leaves the new state alone. Clearing _startFailed here is what
            // allows a new start after a failure.
            lock (Sync)
            {
                process = _process;
                stdin = _stdin;
                scriptPath = _scriptPath;
                _process = null;
                _stdin = null;
                _scriptPath = null;
                _wasStarted = false;
                _startFailed = false;
                _readyTcs = null;
                Volatile.Write(ref _renderCount, 0);
            }

            // Waiting callers get a failed result rather than an exception, so TryRenderAsync
            // returns false for them.
            foreach (KeyValuePair<string, TaskCompletionSource<WorkerResult>> entry in Pending)
            {
                if (Pending.TryRemove(entry.Key, out TaskCompletionSource<WorkerResult> pending))
                {
                    pending.TrySetResult(new WorkerResult(false, "Worker shutting down (" + reason + ")"));
                }
            }

            try
            {
                if (stdin != null)
                {
                    // Asks the worker to close Chromium and exit on its own before any kill is
                    // tried.
                    stdin.WriteLine("{\"cmd\":\"shutdown\"}");
                    stdin.Flush();
                    stdin.Dispose();
                }
            }
            catch
            {
            }

            try
            {
                // After 4 seconds the whole process tree is killed, which takes the Chromium
                // processes the worker launched with it, and up to 2 more seconds are allowed.
                // Errors in these steps are swallowed so the file cleanup below is always reached.
                if (process != null && !process.HasExited && !process.WaitForExit(4000))
                {
                    process.Kill(true);
                    process.WaitForExit(2000);
                }
            }
            catch
            {
            }

            try
            {
                process?.Dispose();
            }
            catch
            {
            }

            TryDeleteFile(scriptPath);

            try
            {
                // Deletes the job input folder shared by all TryRenderAsync calls; its files are
                // otherwise removed one by one as jobs finish.
                string inputDir = Path.Combine(Path.GetTempPath(), "BelbeToMD", "worker-in");
                if (Directory.Exists(inputDir))
                {
                    Directory.Delete(inputDir, true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resolves to true once a ready worker exists. Under the lock it picks one of three cases:
        /// refuse after an earlier failure, return at once for a worker already ready, or obtain a
        /// ready task, either shared with a launch still in progress or from a new launch. The wait
        /// happens outside the lock so other callers are not held for up to 60 seconds.
        /// </summary>
        private static async Task<bool> EnsureStartedAsync(
            string nodeExePath,
            string appDir,
            string chromeExePath,
            string cliJsPath,
            string userDataDir,
            CancellationToken cancellationToken)
        {
            TaskCompletionSource<bool> ready;

            lock (Sync)
            {
                if (_startFailed)
                {
                    Log("EnsureStarted blocked: previous start failed this lifecycle");
                    return false;
                }

                // A process that is alive but whose ready event has not arrived yet does not count
                // as started. In that case a concurrent caller waits on the same ready event
                // instead of launching a second process.
                if (_process != null && !_process.HasExited && _stdin != null && _wasStarted)
                {
                    return true;
                }

                if (_process != null && !_process.HasExited && _stdin != null && _readyTcs != null)
                {
                    ready = _readyTcs;
                }
                else
                try
                {
                    // New launch: the script file is rewritten, and _readyTcs is published before
                    // the process starts so the reader thread can complete it as soon as the ready
                    // line arrives.
                    Directory.CreateDirectory(userDataDir);
                    _scriptPath = WriteWorkerScript();
                    ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    _readyTcs = ready;

                    var startInfo = new ProcessStartInfo
                    {
                        FileName = nodeExePath,
                        Arguments = "\"" + _scriptPath + "\"",
                        WorkingDirectory = appDir,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        StandardOutputEncoding = Encoding.UTF8,
                        StandardErrorEncoding = Encoding.UTF8
                    };
                    // The BELBETO_* variables are the settings the embedded script reads; the
                    // PUPPETEER_* entries are not read by the script itself.
                    startInfo.Environment["BELBETO_APP_DIR"] = appDir;
                    startInfo.Environment["BELBETO_CHROME"] = chromeExePath;
                    startInfo.Environment["BELBETO_USER_DATA"] = userDataDir;
                    startInfo.Environment["BELBETO_CLI_JS"] = cliJsPath ?? string.Empty;
                    startInfo.Environment["PUPPETEER_EXECUTABLE_PATH"] = chromeExePath;
                    startInfo.Environment["PUPPETEER_SKIP_DOWNLOAD"] = "1";
                    startInfo.Environment["PUPPETEER_SKIP_CHROMIUM_DOWNLOAD"] = "1";

                    var proc = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
                    if (!proc.Start())
                    {
                        _startFailed = true;
                        Log("EnsureStarted: Process.Start returned false");
                        return false;
                    }

                    _process = proc;
                    // Job lines are written as UTF-8 without a byte-order mark and flushed on
                    // every write.
                    _stdin = new StreamWriter(proc.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };

                    // A dedicated background thread blocks on stdout for the life of this process;
                    // the process object is passed in so the reader can later tell whether it is
                    // still the current worker.
                    new Thread(ReadStdoutLoop)
                    {
                        IsBackground = true,
                        Name = "BelbeTo-MermaidWorker-Stdout"
                    }.Start(proc);

                    // stderr is drained in full so the worker never stalls on a full pipe; its
                    // text is logged once, when the stream closes.
                    Task.Run(async () =>
                    {
                        try
                        {
                            string stderr = await proc.StandardError.ReadToEndAsync().ConfigureAwait(false);
                            if (!string.IsNullOrWhiteSpace(stderr))
                            {
                                Log("worker stderr: " + stderr.Trim());
                            }
                        }
                        catch
                        {
                        }
                    });

                    Log($"Worker process started pid={proc.Id} appDir={appDir} chrome={chromeExePath}");
                }
                catch (Exception ex)
                {
                    _startFailed = true;
                    Log("EnsureStarted exception: " + ex.Message);
                    return false;
                }
            }

            try
            {
                // Waits at most 60 seconds for the ready event. A cancelled token ends the delay
                // early and takes the same path as a timeout.
                Task completed = await Task.WhenAny(ready.Task, Task.Delay(TimeSpan.FromSeconds(60), cancellationToken)).ConfigureAwait(false);
                if (completed != ready.Task)
                {
                    Log("EnsureStarted: timed out waiting for worker ready");
                    // ShutdownCore clears _startFailed, so the flag is set again afterwards;
                    // further calls then return false until the next shutdown, such as
                    // ShutdownAfterBatch.
                    ShutdownCore("ready-timeout");
                    lock (Sync)
                    {
                        _startFailed = true;
                    }
                    return false;
                }

                if (!await ready.Task.ConfigureAwait(false))
                {
                    Log("EnsureStarted: worker reported not ready");
                    ShutdownCore("ready-failed");
                    lock (Sync)
                    {
                        _startFailed = true;
                    }
                    return false;
                }

                lock (Sync)
                {
                    _wasStarted = true;
                }

                Log("EnsureStarted: worker READY flag set");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception while awaiting the ready task also shuts the worker down and
                // records the start as failed.
                Log("EnsureStarted wait exception: " + ex.Message);
                ShutdownCore("ready-exception");
                lock (Sync)
                {
                    _startFailed = true;
                }
                return false;
            }
        }

        /// <summary>
        /// Runs until the worker's stdout ends. Each non-empty line is logged, cut to 500
        /// characters, and parsed as JSON: a ready event completes _readyTcs, and a line with an id
        /// completes the matching Pending entry. Lines that are not JSON, or whose fields have
        /// unexpected types, are logged and skipped.
        /// </summary>
        private static void ReadStdoutLoop(object state)
        {
            if (!(state is Process process))
            {
                return;
            }

            try
            {
                while (!process.HasExited)
                {
                    string line = process.StandardOutput.ReadLine();
                    if (line == null)
                    {
                        break;
                    }

                    line = line.Trim();
                    if (line.Length == 0)
                    {
                        continue;
                    }

                    Log("worker stdout: " + Truncate(line, 500));

                    try
                    {
                        using (JsonDocument document = JsonDocument.Parse(line))
                        {
                            JsonElement root = document.RootElement;

                            if (root.TryGetProperty("event", out JsonElement eventElement) &&
                                string.Equals(eventElement.GetString(), "ready", StringComparison.OrdinalIgnoreCase))
                            {
                                // A ready event without an ok field counts as ready; ok false
                                // completes the wait with false, which EnsureStartedAsync treats
                                // as a failed start.
                                bool isReady = !root.TryGetProperty("ok", out JsonElement readyOk) || readyOk.GetBoolean();
                                _readyTcs?.TrySetResult(isReady);
                                continue;
                            }

                            if (!root.TryGetProperty("id", out JsonElement idElement))
                            {
                                continue;
                            }

                            string id = idElement.GetString();
                            // Replies whose id is no longer pending, such as jobs that already
                            // timed out, are dropped.
                            if (string.IsNullOrEmpty(id) || !Pending.TryRemove(id, out TaskCompletionSource<WorkerResult> pending))
                            {
                                continue;
                            }

                            // A missing ok counts as failure; error stays null when the reply
                            // carries none.
                            bool ok = root.TryGetProperty("ok", out JsonElement okElement) && okElement.GetBoolean();
                            string error = root.TryGetProperty("error", out JsonElement errorElement) ? errorElement.GetString() : null;
                            pending.TrySetResult(new WorkerResult(ok, error));
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("stdout parse error: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("ReadStdoutLoop ended: " + ex.Message);
            }

            // A reader whose process is no longer the current one leaves the current state alone.
            lock (Sync)
            {
                // After ShutdownCore has cleared or replaced _process, this reader belongs to an
                // old worker and the remaining steps are skipped.
                if (!ReferenceEquals(_process, process))
                {
                    return;
                }
            }

            // The current worker's output ended, so a start still waiting gets false and every
            // pending job fails with 'Worker process exited'. _process stays set, but since it has
            // exited the next EnsureStartedAsync launches a new one unless a start failure is
            // recorded.
            _readyTcs?.TrySetResult(false);

            foreach (KeyValuePair<string, TaskCompletionSource<WorkerResult>> entry in Pending)
            {
                if (Pending.TryRemove(entry.Key, out TaskCompletionSource<WorkerResult> pending))
                {
                    pending.TrySetResult(new WorkerResult(false, "Worker process exited"));
                }
            }
        }

        /// <summary>
        /// Writes to a fixed path in the temp folder, overwriting the previous copy on each start;
        /// the .mjs extension makes node load it as an ES module, which its import statements need.
        /// </summary>
        private static string WriteWorkerScript()
        {
            string dir = Path.Combine(Path.GetTempPath(), "BelbeToMD");
            Directory.CreateDirectory(dir);
            string scriptPath = Path.Combine(dir, "mermaid-render-worker.mjs");
            File.WriteAllText(scriptPath, WorkerScript, new UTF8Encoding(false));
            return scriptPath;
        }

        private static void TryDeleteFile(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes each message to the console and appends it, with a local timestamp, to
        /// mermaid-worker.log under the local application data folder; any failure is ignored so
        /// logging never interrupts rendering or shutdown.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                string entry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\t{message}{Environment.NewLine}";
                Console.WriteLine("[MermaidWorker] " + message);
                string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelbeToMD", "logs");
                Directory.CreateDirectory(logDir);
                File.AppendAllText(Path.Combine(logDir, "mermaid-worker.log"), entry, Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Example: a 600-character line returns its first 500 characters followed by '...', while
        /// null, empty or shorter values come back unchanged.
        /// </summary>
        private static string Truncate(string value, int max)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= max)
            {
                return value;
            }

            return value.Substring(0, max) + "...";
        }

        /// <summary>
        /// Outcome of one job, as reported by the worker or set by a shutdown or process exit;
        /// Error is null when the reply carried none.
        /// </summary>
        private readonly struct WorkerResult
        {
            public WorkerResult(bool ok, string error)
            {
                Ok = ok;
                Error = error;
            }

            public bool Ok { get; }

            public string Error { get; }
        }
    }
}
