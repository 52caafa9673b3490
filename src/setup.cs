/*
 * Installs the plug-in package and video tools into a per-user version folder, then copies the
 * checked effect file into the host application's plug-in folder. The Shown handler drives
 * InstallAsync, which fetches numbered parts through Download and DownloadOnce, joins and hashes
 * them, unpacks them with Extract on a worker thread and hands the effect file to Register. When
 * the plug-in folder denies access, Register runs instead in an elevated copy of this executable,
 * which Main routes through its --register argument. The Shown and FormClosing handlers share the
 * running and committing flags: a close request cancels the work before the commit point and is
 * refused after it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed class Setup : Form
{
    private const string PluginFile = "DALRIBEX-Motion-Workspace.aex";
    private readonly Label status;
    private readonly ProgressBar progress;
    private readonly Button close;
    private readonly CancellationTokenSource cancel = new CancellationTokenSource();
    /// <summary>
    /// Set by the commit callback once InstallAsync reaches the steps that cannot be cancelled;
    /// cleared in the Shown handler's finally.
    /// </summary>
    private bool committing;
    private bool running;

    private Setup()
    {
        Text = "DALRIBEX Motion 설치";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new System.Drawing.Size(520, 210);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        Font = new System.Drawing.Font("Segoe UI", 10);
        Controls.Add(new Label
        {
            Text = "DALRIBEX Motion",
            Font = new System.Drawing.Font("Segoe UI", 21, System.Drawing.FontStyle.Bold),
            AutoSize = true,
            Location = new System.Drawing.Point(24, 18)
        });
        status = new Label();
        status.SetBounds(26, 75, 468, 57);
        status.Text = "After Effects 2026과 설치 파일을 확인하고 있습니다.";
        progress = new ProgressBar();
        progress.SetBounds(26, 140, 468, 18);
        close = new Button();
        close.SetBounds(410, 171, 84, 27);
        close.Text = "닫기";
        close.Click += (sender, args) => Close();
        Controls.AddRange(new Control[] { status, progress, close });
        // While work is running, a close request becomes a cancellation: the close is held back,
        // and the Shown handler's finally closes the form once InstallAsync has unwound. After the
        // commit point, the close is refused outright.
        FormClosing += delegate(object sender, FormClosingEventArgs args)
        {
            if (committing)
            {
                args.Cancel = true;
                return;
            }
            if (running)
            {
                args.Cancel = true;
                close.Enabled = false;
                cancel.Cancel();
            }
        };
        Shown += async delegate(object sender, EventArgs args)
        {
            running = true;
            // Passed to InstallAsync, which calls it just before registration so that registration
            // and the version switch are never interrupted by closing the window.
            Action committed = delegate
            {
                committing = true;
                close.Enabled = false;
            };
            try
            {
                await InstallAsync(Report, cancel.Token, committed, null);
                Report(100, "설치했습니다. After Effects 2026을 새로 열고 Effect → DALRIBEX → DALRIBEX Motion을 선택하세요.");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception error)
            {
                // Keeps the bar where it stopped and shows the exception text in place of the
                // progress message.
                Report(progress.Value, error.Message);
            }
            finally
            {
                committing = false;
                running = false;
                if (!IsDisposed)
                {
                    // A cancel came from a close request, so the close is finished here; at this
                    // point running is false, so FormClosing lets it through.
                    if (cancel.IsCancellationRequested) Close();
                    else close.Enabled = true;
                }
            }
        };
    }

    private void Report(int value, string message)
    {
        // Progress callbacks can still arrive after the window is gone, and writing to disposed
        // controls would throw.
        if (IsDisposed) return;
        // Clamped because ProgressBar.Value throws outside its 0..100 range.
        progress.Value = Math.Max(0, Math.Min(100, value));
        status.Text = message;
    }

    private static string Hash(string file)
    {
        using (var stream = File.OpenRead(file))
        using (var sha = SHA256.Create())
        {
            // Produces lowercase hex with no dashes so that it can be compared directly with the
            // stored digests; for example, bytes AB 01 give "AB-01", then "ab01".
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }

    private static string AfterEffectsPlugins()
    {
        var programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Adobe");
        string installed = null;
        using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Adobe\After Effects\26.0"))
        {
            // A missing key or a non-string value leaves installed null, which selects the default
            // folder below.
            if (key != null) installed = key.GetValue("PluginInstallPath") as string;
        }
        if (string.IsNullOrWhiteSpace(installed))
        {
            installed = Path.Combine(programs, "Adobe After Effects 2026", "Support Files", "Plug-ins");
        }
        installed = Path.GetFullPath(installed);
        // The executable is expected in the parent of the plug-in folder. TrimEnd matters because
        // GetDirectoryName of a path ending in a separator returns the folder itself, so
        // "...\Support Files\Plug-ins\" would otherwise give Plug-ins instead of Support Files.
        var application = Path.Combine(Path.GetDirectoryName(installed.TrimEnd(Path.DirectorySeparatorChar)), "AfterFX.exe");
        if (!Directory.Exists(installed) || !File.Exists(application))
        {
            throw new InvalidOperationException("Windows용 After Effects 2026을 먼저 설치하세요.");
        }
        return installed;
    }

    private static void Register(string from, string pluginDirectory)
    {
        // Refuses to place an effect file whose digest differs from the one expected, whether
        // called in-process or through --register.
        if (Hash(from) != "a589fa1de88a9dff5070fd4ae31404b6fe47e4e1d82a64c414b8a21cfa724822") throw new InvalidDataException("AEX 검증에 실패했습니다.");
        string destinationDirectory = Path.Combine(pluginDirectory, "DALRIBEX Motion");
        Directory.CreateDirectory(destinationDirectory);
        string destination = Path.Combine(destinationDirectory, PluginFile);
        // Skips the copy when a matching file is already in place, which makes registration
        // repeatable.
        if (File.Exists(destination) && Hash(destination) == "a589fa1de88a9dff5070fd4ae31404b6fe47e4e1d82a64c414b8a21cfa724822") return;
        // The unique staging name sits in the destination folder, so the final Replace or Move
        // stays on one volume and swaps in a complete file.
        var staged = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.Copy(from, staged);
            if (Hash(staged) != "a589fa1de88a9dff5070fd4ae31404b6fe47e4e1d82a64c414b8a21cfa724822") throw new InvalidDataException("AEX 복사 검증에 실패했습니다.");
            if (File.Exists(destination)) File.Replace(staged, destination, null);
            else File.Move(staged, destination);
        }
        finally
        {
            // After success the staged file has already been moved away; this only removes a copy
            // left by a failed hash check or a failed replace.
            if (File.Exists(staged)) File.Delete(staged);
        }
    }

    private static async Task Download(
        HttpClient client,
        Uri uri,
        long length,
        string hash,
        string file,
        Action<long> progress,
        CancellationToken cancel)
    {
        // Makes at most three attempts (retry 0, 1, 2), waiting 1 s and then 2 s between them.
        for (int retry = 0; ; retry++)
        {
            try
            {
                await DownloadOnce(client, uri, length, hash, file, progress, cancel);
                return;
            }
            catch (Exception error)
            {
                // Removes the partial file because DownloadOnce opens with CreateNew and would
                // fail on a leftover.
                if (File.Exists(file)) File.Delete(file);
                // Only network, I/O and timeout failures are retried. Size and digest mismatches
                // throw InvalidDataException, which is not an IOException, so they fail at once,
                // as does any failure after the user has cancelled.
                if (retry >= 2 || cancel.IsCancellationRequested ||
                    !(error is HttpRequestException || error is IOException || error is TaskCanceledException))
                {
                    throw;
                }
            }
            await Task.Delay(TimeSpan.FromSeconds(retry + 1), cancel);
        }
    }

    private static async Task DownloadOnce(
        HttpClient client,
        Uri uri,
        long length,
        string hash,
        string file,
        Action<long> progress,
        CancellationToken cancel)
    {
        // Reads headers first so that the body is streamed to disk rather than buffered in memory.
        using (var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancel))
        {
            response.EnsureSuccessStatusCode();
            if (response.Content.Headers.ContentLength.HasValue &&
                response.Content.Headers.ContentLength.Value != length)
            {
                throw new InvalidDataException("다운로드 파일 크기가 배포 기록과 다릅니다.");
            }
            using (var source = await response.Content.ReadAsStreamAsync())
            using (var target = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[131072];
                long received = 0;
                int count;
                while ((count = await source.ReadAsync(buffer, 0, buffer.Length, cancel)) > 0)
                {
                    received += count;
                    // Stops as soon as the body outgrows the expected length, before the extra
                    // bytes are written.
                    if (received > length)
                    {
                        throw new InvalidDataException("다운로드 파일 크기가 배포 기록과 다릅니다.");
                    }
                    await target.WriteAsync(buffer, 0, count, cancel);
                    // Reports bytes received for this attempt only; the caller adds the bytes from
                    // earlier parts.
                    progress(received);
                }
                if (received != length) throw new InvalidDataException("설치 파일 다운로드가 중단됐습니다.");
            }
        }
        // Runs after the using blocks so that the file is closed and fully flushed before it is
        // hashed.
        if (Hash(file) != hash) throw new InvalidDataException("다운로드한 파일의 SHA-256이 배포 기록과 다릅니다.");
    }

    private static void Extract(string archive, string destination, bool ffmpeg, CancellationToken cancel)
    {
        // The trailing separator keeps the prefix test below from accepting a sibling such as
        // "app2" for root "app".
        var root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using (var zip = ZipFile.OpenRead(archive))
        {
            if (ffmpeg)
            {
                Directory.CreateDirectory(root);
                foreach (var file in new[] { "ffmpeg.exe", "ffprobe.exe", "LICENSE" })
                {
                    cancel.ThrowIfCancellationRequested();
                    // Single throws unless exactly one entry matches each suffix, so an archive
                    // with no copy, or with duplicates, fails the install. The three files land
                    // flat in root.
                    zip.Entries.Single(x => file == "LICENSE"
                        ? x.FullName.EndsWith("/LICENSE", StringComparison.Ordinal)
                        : x.FullName.EndsWith("/bin/" + file, StringComparison.Ordinal))
                       .ExtractToFile(Path.Combine(root, file));
                }
                return;
            }
            foreach (var entry in zip.Entries)
            {
                cancel.ThrowIfCancellationRequested();
                var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                // An entry such as "../x" resolves outside root and is rejected before anything is
                // written.
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("설치 압축 파일 경로가 올바르지 않습니다.");
                // An empty Name marks a directory entry in the archive.
                if (string.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(ExtendedPath(target));
                else
                {
                    Directory.CreateDirectory(ExtendedPath(Path.GetDirectoryName(target)));
                    // ExtractToFile without overwrite throws if the target exists; the staging
                    // folder is new on every run, so it starts empty.
                    entry.ExtractToFile(ExtendedPath(target));
                }
            }
        }
    }

    private static string ExtendedPath(string path)
    {
        // The \\?\ prefix lets the file APIs accept paths longer than MAX_PATH, but only for
        // absolute paths, hence GetFullPath. It applies only where the directory separator is \;
        // elsewhere (Mono on Unix) it would turn an absolute path into a relative name, so the
        // full path is returned as it is.
        if (Path.DirectorySeparatorChar != '\\') return Path.GetFullPath(path);
        return @"\\?\" + Path.GetFullPath(path);
    }

    private static async Task InstallAsync(Action<int, string> report, CancellationToken token,
        Action commit, string testPlugins)
    {
        // A non-null testPlugins replaces the folder lookup and also disables elevation below.
        string plugins = testPlugins ?? AfterEffectsPlugins();
        string local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        if (string.IsNullOrWhiteSpace(local)) throw new IOException("Windows 사용자 설치 폴더를 찾지 못했습니다.");
        string root = Path.Combine(local, "DALRIBEX", "Motion");
        string versions = Path.Combine(root, "versions");
        string destination = Path.Combine(versions, "1.0.0");
        Directory.CreateDirectory(versions);
        // Staging sits beside the version folder, so the later Directory.Move stays on the same
        // volume, as Directory.Move requires.
        string staging = Path.Combine(versions, ".setup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        bool created = false;
        bool complete = false;
        try
        {
            // The .verified marker is written last inside the staged app folder, so its presence
            // means a complete earlier install; the download is then skipped.
            if (!File.Exists(Path.Combine(destination, ".verified")))
            {
                var payload = Path.Combine(staging, "payload.zip");
                using (var http = new HttpClientHandler { AllowAutoRedirect = true, UseCookies = false })
                using (var client = new HttpClient(http))
                {
                    client.Timeout = TimeSpan.FromMinutes(8);
                    // This is a process-wide setting, applied before the first request is made.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("DALRIBEX-Motion-Setup/1.0.0");
                    long received = 0;
                    using (var output = File.Create(payload))
                    {
                        for (int i = 0; i < Release.PartSizes.Length; i++)
                        {
                            string partName = "part-" + i.ToString("D3") + ".bin";
                            string part = Path.Combine(staging, partName);
                            // Each part reports progress from 0 to 75 against the fixed total; for
                            // example, when received plus delta reaches half of that total, the
                            // bar shows 37.
                            await Download(client, new Uri("https://dalribex.com/motion/after-effects/installer/1.0.0/" + partName),
                                Release.PartSizes[i], Release.PartHashes[i], part,
                                delta => report((int)((received + delta) * 75 / 733496837L), "Motion 작업기 다운로드 중"), token);
                            // Parts are appended in index order into one payload, and each is
                            // deleted once copied, to limit disk use.
                            using (var input = File.OpenRead(part)) await input.CopyToAsync(output, 131072, token);
                            received += Release.PartSizes[i];
                            File.Delete(part);
                        }
                    }
                    if (Hash(payload) != "258bd7b75c464e8f30df16437390f1b88d63c190dd01d65dfda4632d03723cf7")
                        throw new InvalidDataException("작업기 패키지 검증에 실패했습니다.");
                    var ffmpeg = Path.Combine(staging, "ffmpeg.zip");
                    // Maps this download onto 75..89; halfway through the 119467219 bytes, for
                    // example, gives 75 + 7 = 82.
                    await Download(client, new Uri("https://github.com/GyanD/codexffmpeg/releases/download/9.1/ffmpeg-9.1-essentials_build.zip"),
                        119467219L, "b9bbbb3acece000cbeec994f856649354e52c773807841e78908374b24d658fd",
                        ffmpeg, delta => report(75 + (int)(delta * 14 / 119467219L), "영상 처리 구성요소 다운로드 중"), token);
                    string app = Path.Combine(staging, "app");
                    report(90, "검증한 작업기와 영상 도구를 설치하고 있습니다.");
                    // Extraction and hashing run off the UI thread; the form stays responsive and
                    // the token can still stop them between entries.
                    await Task.Run(() =>
                    {
                        Extract(payload, app, false, token);
                        Extract(ffmpeg, Path.Combine(app, "runtime", "bin"), true, token);
                        if (Hash(Path.Combine(app, PluginFile)) != "a589fa1de88a9dff5070fd4ae31404b6fe47e4e1d82a64c414b8a21cfa724822")
                            throw new InvalidDataException("작업기 안의 AEX 검증에 실패했습니다.");
                        File.WriteAllText(Path.Combine(app, ".verified"), "258bd7b75c464e8f30df16437390f1b88d63c190dd01d65dfda4632d03723cf7", Encoding.ASCII);
                    }, token);
                    Directory.Move(app, destination);
                    // Records that this run created the version folder, so only this run's folder
                    // is removed on failure.
                    created = true;
                }
            }
            // Rechecked on both paths, so an existing version folder written for a different
            // payload is never registered.
            if (File.ReadAllText(Path.Combine(destination, ".verified")) != "258bd7b75c464e8f30df16437390f1b88d63c190dd01d65dfda4632d03723cf7")
            {
                throw new InvalidDataException("현재 버전의 설치 자료가 일치하지 않습니다.");
            }
            // This is the last point where cancellation is honoured; after commit the remaining
            // steps run to the end.
            token.ThrowIfCancellationRequested();
            commit();
            report(98, "After Effects에 효과를 등록하고 있습니다.");
            string plugin = Path.Combine(destination, PluginFile);
            bool elevate = false;
            try
            {
                Register(plugin, plugins);
            }
            catch (UnauthorizedAccessException)
            {
                if (testPlugins != null) throw;
                // Access denied in the plug-in folder triggers a second, elevated attempt rather
                // than a failure.
                elevate = true;
            }
            if (elevate)
            {
                var info = new ProcessStartInfo(
                    Application.ExecutablePath, "--register \"" + plugin + "\"");
                info.UseShellExecute = true;
                // With shell execute, runas asks for administrator rights; if the prompt is
                // declined, Process.Start throws and the install fails with that message.
                info.Verb = "runas";
                using (var child = Process.Start(info))
                {
                    // Waits on a worker thread so the form keeps painting while the elevated child
                    // runs.
                    await Task.Run(() => child.WaitForExit());
                    // Main returns 1 when the child's registration throws, which surfaces here as
                    // this IOException.
                    if (child.ExitCode != 0)
                    {
                        throw new IOException("After Effects의 효과 폴더에 설치하지 못했습니다. AE를 닫고 다시 실행하세요.");
                    }
                }
            }
            string current = Path.Combine(root, "active.txt");
            string next = Path.Combine(staging, "active.txt");
            // Written in staging and then moved or replaced, so active.txt is always swapped as a
            // whole file.
            File.WriteAllText(next, "1.0.0\n", Encoding.ASCII);
            if (File.Exists(current)) File.Replace(next, current, null);
            else File.Move(next, current);
            complete = true;
        }
        finally
        {
            // Staging is always removed. The version folder is removed only if this run created it
            // and did not finish.
            if (Directory.Exists(staging)) Directory.Delete(ExtendedPath(staging), true);
            if (!complete && created && Directory.Exists(destination))
                Directory.Delete(ExtendedPath(destination), true);
        }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // Preserve paths that Windows reports as longer than MAX_PATH.
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
        try
        {
            // The elevated child path: it only registers and returns 0, or 1 through the catch
            // below.
            if (args.Length == 2 && args[0] == "--register")
            {
                Register(args[1], AfterEffectsPlugins());
                return 0;
            }
            // Any other argument list is refused with exit code 2.
            if (args.Length != 0) return 2;
            bool owns;
            // The Local\ name limits the guard to the current session; a second instance exits
            // quietly while the first holds the mutex.
            using (var mutex = new Mutex(true, @"Local\DALRIBEX-Motion-Setup", out owns))
            {
                if (!owns) return 0;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Setup());
            }
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error);
            // An elevated child has no window of its own, so its error is also shown in a message
            // box.
            if (args.Length > 0 && args[0] == "--register")
                MessageBox.Show(error.Message, "DALRIBEX Motion 설치");
            return 1;
        }
    }
}
