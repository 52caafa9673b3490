/*
 * Tests of the installer's starts and the rules they rest on, through Setup's own private static
 * members (the class is internal and the program has no other surface, so they are reached by
 * reflection). They share LOCALAPPDATA and the working directory, so they stay in one class,
 * which xunit runs one test at a time; each test has its own temporary folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// Each test gets a fresh instance from xunit, so the temporary folder is new per test. Dispose
/// puts the working directory and LOCALAPPDATA back as they were at construction, so a test that
/// moves them does not change where the next test starts.
/// </summary>
public class SetupTests : IDisposable
{
    private const string PluginFile = "DALRIBEX-Motion-Workspace.aex";
    /// <summary>
    /// This is the same string as Release.PartHashes[0]. With one part, that part's hash is the
    /// payload digest, so writing it into .verified makes an earlier version folder match the
    /// current payload.
    /// </summary>
    private const string PayloadDigest = "258bd7b75c464e8f30df16437390f1b88d63c190dd01d65dfda4632d03723cf7";
    /// <summary>
    /// The type is looked up by assembly-qualified name with throwOnError set. If the Setup
    /// assembly is not found, the static initializer fails and every test fails on first use of the
    /// class.
    /// </summary>
    private static readonly Type Setup = Type.GetType("Setup, Setup", true);
    private readonly string temp = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string directory = Environment.CurrentDirectory;
    /// <summary>
    /// If LOCALAPPDATA was unset this is null, and Dispose's SetEnvironmentVariable with null then
    /// deletes the variable again.
    /// </summary>
    private readonly string local = Environment.GetEnvironmentVariable("LOCALAPPDATA");

    public SetupTests()
    {
        Directory.CreateDirectory(temp);
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = directory;
        Environment.SetEnvironmentVariable("LOCALAPPDATA", local);
        // A recursive delete removes every zip, part file and fake install the test wrote.
        Directory.Delete(temp, true);
    }

    private static object Call(string name, params object[] args)
    {
        try
        {
            return Setup.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }
        catch (TargetInvocationException error)
        {
            // This unwraps the reflection wrapper, so Assert.Throws sees the method's own
            // exception type and stack. Without it, every assertion would see
            // TargetInvocationException.
            ExceptionDispatchInfo.Capture(error.InnerException).Throw();
            // This is never reached, because Throw always throws; the compiler still needs each
            // catch path to end.
            throw;
        }
    }

    // An earlier install in place: versions/1.0.0 with its .verified marker, beside an effect
    // file that is not the real one.
    private string EarlierInstall(string verified)
    {
        string version = Path.Combine(temp, "local", "DALRIBEX", "Motion", "versions", "1.0.0");
        Directory.CreateDirectory(version);
        // The marker's contents are whatever the test passes. PayloadDigest makes the folder match
        // the current payload; any other string makes it belong to another payload.
        File.WriteAllText(Path.Combine(version, ".verified"), verified);
        // The effect file holds text rather than the real bytes, so any check of its digest fails.
        File.WriteAllText(Path.Combine(version, PluginFile), "not the effect file");
        // Pointing LOCALAPPDATA into temp makes the install find this fake version folder.
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(temp, "local"));
        Directory.CreateDirectory(Path.Combine(temp, "plugins"));
        return version;
    }

    private Task Install(CancellationToken token, Action commit, Action<int, string> report = null)
    {
        // Call returns the Task without awaiting it, so an exception thrown inside InstallAsync
        // surfaces only when the test awaits. A null report becomes a no-op delegate.
        return (Task)Call("InstallAsync", report ?? delegate { }, token, commit, Path.Combine(temp, "plugins"));
    }

    private void AssertNoStaging(string version)
    {
        // Staging folders named .setup-* are looked for beside the version folder; an empty result
        // means none was left behind.
        Assert.Empty(Directory.GetDirectories(Path.GetDirectoryName(version), ".setup-*"));
    }

    [Fact]
    public async Task InstallOverAnEarlierInstallRegistersOnlyTheRealEffectFile()
    {
        string version = EarlierInstall(PayloadDigest);
        bool committed = false;
        var reports = new System.Collections.Generic.List<int>();
        // Because .verified matches, the install is expected to reach its commit and progress 98.
        // Only then does the effect file fail its check.
        var error = await Assert.ThrowsAsync<InvalidDataException>(
            () => Install(CancellationToken.None, () => committed = true, (value, message) => reports.Add(value)));
        Assert.Equal("AEX 검증에 실패했습니다.", error.Message);
        Assert.True(committed);
        Assert.Contains(98, reports);
        // After that failure, the plug-in destination must still be empty, and the earlier marker
        // must remain.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(temp, "plugins")));
        AssertNoStaging(version);
        Assert.True(File.Exists(Path.Combine(version, ".verified")));
    }

    [Fact]
    public async Task InstallRefusesAVersionFolderOfAnotherPayload()
    {
        string version = EarlierInstall("another digest");
        bool committed = false;
        // A marker with another digest must stop the install before the commit delegate runs.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Install(CancellationToken.None, () => committed = true));
        Assert.Equal("현재 버전의 설치 자료가 일치하지 않습니다.", error.Message);
        Assert.False(committed);
        AssertNoStaging(version);
    }

    [Fact]
    public async Task CancelStopsBeforeTheCommitAndRemovesStaging()
    {
        string version = EarlierInstall(PayloadDigest);
        bool committed = false;
        // new CancellationToken(true) is already cancelled. ThrowsAnyAsync also accepts derived
        // types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Install(new CancellationToken(true), () => committed = true));
        Assert.False(committed);
        AssertNoStaging(version);
    }

    [Fact]
    public void RegisterRefusesOtherBytes()
    {
        string file = Path.Combine(temp, PluginFile);
        File.WriteAllText(file, "not the effect file");
        // Register is given bytes that are not the effect file. It must throw and leave no copy in
        // the subfolder it would register into.
        Assert.Throws<InvalidDataException>(() => Call("Register", file, temp));
        Assert.False(File.Exists(Path.Combine(temp, "DALRIBEX Motion", PluginFile)));
    }

    [Fact]
    public void OtherArgumentsExitWithTwo()
    {
        // The cast to object passes the string array as Main's single argument, instead of
        // spreading it over params object[].
        Assert.Equal(2, Call("Main", (object)new[] { "a", "b" }));
    }

    [Fact]
    public void HostLookupFindsTheStandInAndRefusesAMissingHost()
    {
        // The stubs folder lies four levels above the test output folder.
        string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
        // The lookup result changes with the working directory, so setting it chooses which tree
        // is searched.
        Environment.CurrentDirectory = stubs;
        Assert.Equal(Path.Combine(stubs, "Adobe", "Adobe After Effects 2026", "Support Files", "Plug-ins"), Call("AfterEffectsPlugins"));
        Environment.CurrentDirectory = temp;
        var error = Assert.Throws<InvalidOperationException>(() => Call("AfterEffectsPlugins"));
        Assert.Equal("Windows용 After Effects 2026을 먼저 설치하세요.", error.Message);
        // A plug-in folder without the host's executable beside it is no host either.
        Directory.CreateDirectory(Path.Combine(temp, "Adobe", "Adobe After Effects 2026", "Support Files", "Plug-ins"));
        Assert.Throws<InvalidOperationException>(() => Call("AfterEffectsPlugins"));
    }

    [Fact]
    public void SecondInstanceReturnsAtOnceWithoutAWindow()
    {
        bool owns;
        // The Local\ prefix keeps the name within the session. Holding the mutex here makes Main
        // see a running instance and return 0.
        using (var mutex = new Mutex(true, @"Local\DALRIBEX-Motion-Setup", out owns))
        {
            Assert.True(owns);
            Assert.Equal(0, Call("Main", (object)new string[0]));
            // Releasing before Dispose avoids leaving the mutex abandoned.
            mutex.ReleaseMutex();
        }
    }

    // Serves one answer per request on loopback, then stops; requests counts those answered.
    private sealed class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly Uri Uri;
        /// <summary>
        /// Requests is incremented with Interlocked on the server task and read by the test after
        /// the download finishes.
        /// </summary>
        public int Requests;

        public Server(params Action<HttpListenerResponse>[] answers)
        {
            // Port 0 lets the system pick a free port. The probe is stopped so that HttpListener
            // can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The path is named like the first numbered part in Release.
            Uri = new Uri("http://127.0.0.1:" + port + "/part-000.bin");
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(() =>
            {
                try
                {
                    // Answers are used in order, one per request. With Send, Send, a second
                    // request would still be served; that is how the retry tests tell a retry from
                    // none.
                    foreach (var answer in answers)
                    {
                        // GetContext blocks until a request arrives. When Dispose closes the
                        // listener, it throws, and the catch below ends the task.
                        var context = listener.GetContext();
                        Interlocked.Increment(ref Requests);
                        answer(context.Response);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                    // The listener was closed by Dispose.
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    /// <summary>
    /// The 20-character phrase repeated 20000 times gives a 400000-byte body.
    /// </summary>
    private static readonly byte[] Body = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("part of the payload ", 20000)));

    private static void Send(HttpListenerResponse response)
    {
        // Setting the length up front sends a fixed-length response rather than a chunked one.
        response.ContentLength64 = Body.Length;
        response.OutputStream.Write(Body, 0, Body.Length);
    }

    private static string Digest(byte[] data)
    {
        // This produces lowercase hex with no hyphens, the same form as Release.PartHashes.
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    private async Task<string> Download(Server server, long length, string hash, Action<long> progress = null)
    {
        string file = Path.Combine(temp, "part-000.bin");
        // The timeout bounds a request that the server never answers.
        using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
        {
            await (Task)Call("Download", client, server.Uri, length, hash, file, progress ?? delegate { }, CancellationToken.None);
        }
        return file;
    }

    [Fact]
    public async Task DownloadLandsTheWholeFileAndReportsItsLength()
    {
        using (var server = new Server(Send))
        {
            long last = 0;
            string file = await Download(server, Body.Length, Digest(Body), received => last = received);
            Assert.Equal(Body, File.ReadAllBytes(file));
            // Progress reports the running byte count, so its last value is the full length,
            // 400000.
            Assert.Equal(Body.Length, last);
        }
    }

    [Fact]
    public async Task DownloadFailsAtOnceOnAWrongSizeOrDigestAndLeavesNoFile()
    {
        // There are two cases: a size one byte larger than served (400001) with the right digest,
        // and the right size with another payload's digest.
        foreach (var record in new[] { Tuple.Create(Body.Length + 1L, Digest(Body)), Tuple.Create((long)Body.Length, PayloadDigest) })
        {
            using (var server = new Server(Send, Send))
            {
                await Assert.ThrowsAsync<InvalidDataException>(() => Download(server, record.Item1, record.Item2));
                // One request with a second answer still available shows that a data mismatch is
                // not retried.
                Assert.Equal(1, server.Requests);
                Assert.False(File.Exists(Path.Combine(temp, "part-000.bin")));
            }
        }
    }

    [Fact]
    public async Task DownloadRetriesAServerError()
    {
        // The first answer is a bare 500. Two requests and a whole file show that the server error
        // was retried.
        using (var server = new Server(response => response.StatusCode = 500, Send))
        {
            string file = await Download(server, Body.Length, Digest(Body));
            Assert.Equal(2, server.Requests);
            Assert.Equal(Body, File.ReadAllBytes(file));
        }
    }

    private string Zip(params string[] entries)
    {
        // A Guid name keeps several archives in one test from colliding.
        string archive = Path.Combine(temp, Guid.NewGuid().ToString("N") + ".zip");
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
        {
            foreach (var entry in entries)
            {
                using (var writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write(entry);
            }
        }
        return archive;
    }

    [Fact]
    public void ExtractWritesNestedFoldersUnderTheDestinationOnly()
    {
        string app = Path.Combine(temp, "app");
        // The false flag keeps the archive's folders under the destination.
        Call("Extract", Zip("a/", "a/b/c.txt", PluginFile), app, false, CancellationToken.None);
        Assert.Equal("a/b/c.txt", File.ReadAllText(Path.Combine(app, "a", "b", "c.txt")));
        Assert.True(File.Exists(Path.Combine(app, PluginFile)));
        string outside = Path.Combine(temp, "other");
        Assert.Throws<InvalidDataException>(() => Call("Extract", Zip("../x"), outside, false, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(temp, "x")));
    }

    [Fact]
    public void ExtractTakesTheVideoToolsFlatAndFailsWhenOneIsMissing()
    {
        string bin = Path.Combine(temp, "bin");
        // The true flag takes the tools flat: the two executables and LICENSE land directly in
        // bin, and README.txt is left out.
        Call("Extract", Zip("ffmpeg-9.1/bin/ffmpeg.exe", "ffmpeg-9.1/bin/ffprobe.exe", "ffmpeg-9.1/LICENSE", "ffmpeg-9.1/README.txt"),
            bin, true, CancellationToken.None);
        // The ordinal sort puts LICENSE first, because 'L' (0x4C) sorts before 'f' (0x66).
        Assert.Equal(new[] { "LICENSE", "ffmpeg.exe", "ffprobe.exe" }, Directory.GetFiles(bin).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
        // Here ffprobe.exe is absent, so extraction must fail.
        Assert.Throws<InvalidOperationException>(
            () => Call("Extract", Zip("ffmpeg-9.1/bin/ffmpeg.exe", "ffmpeg-9.1/LICENSE"), Path.Combine(temp, "bin2"), true, CancellationToken.None));
    }
}
