/*
 * Drives the example's scene end to end against a local HTTP server. Each test publishes version
 * files and zipped app bundles to a FileServer. The constructor points HOME at a fresh temporary
 * folder, puts the stubs folder first on PATH, and maps the launcher's download prefix onto the
 * server. Launch builds the scene and runs frames until the launcher quits or its coroutines end.
 * The tests then check the install folder, the status text, and the marker file that the published
 * game script touches. xUnit creates one instance per test, so each test gets its own home folder
 * and server.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Example;
using Launcher;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Tests
{
    // The example's scene with the real scripts. HOME, PATH and the engine are shared, so all runs in one class, one at a time.
    public class LauncherTests : IDisposable
    {
        private const string VERSION = "1.2.0";
        /// <summary>
        /// Published only in the develop version file, so a beta install can be told apart by its
        /// Version.txt.
        /// </summary>
        private const string BETA_VERSION = "1.3.0-beta";

        /// <summary>
        /// The PATH from before the test. Dispose restores it, and the open-command test uses it
        /// alone to hide the stubs folder.
        /// </summary>
        private readonly string mPath = Environment.GetEnvironmentVariable("PATH");
        /// <summary>
        /// A new folder per instance that becomes HOME, so game folders and the started marker do
        /// not carry over from one test to the next.
        /// </summary>
        private readonly string mHome = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// A field initializer, so the server is already listening and mUrl is known when the
        /// constructor body maps URLs onto it.
        /// </summary>
        private readonly FileServer mServer = new();

        public LauncherTests()
        {
            Environment.SetEnvironmentVariable("HOME", mHome);
            // Puts the stubs folder first so its open script is found before any other; ':' is the
            // Unix PATH separator.
            Environment.SetEnvironmentVariable("PATH", StubsFolder() + ":" + mPath);
            // MapUrl keeps everything after the prefix, so a request for
            // macOS/VersionSet/VersionProduction.txt under the prefix reaches the server as mUrl
            // plus that same path, which is the key that Publish puts.
            Environment.SetEnvironmentVariable("UNITY_URL_MAP", "https://downloads.example/=" + mServer.mUrl);
        }

        public void Dispose()
        {
            // Only PATH is put back here. The next test's constructor sets HOME and UNITY_URL_MAP
            // again.
            Environment.SetEnvironmentVariable("PATH", mPath);
            mServer.Dispose();
        }

        [Fact]
        public void SkipSplash_StopsTheSplashScreenAtStartUp()
        {
            // isFinished is static and only Stop sets it, so this holds only while nothing in the
            // process has stopped the splash screen yet.
            Assert.False(SplashScreen.isFinished);
            // The scripts' BeforeSplashScreen methods must stop the splash screen within StartUp's
            // two-second wait for this to be true.
            Assert.True(Program.StartUp());
        }

        [Theory]
        [InlineData(false, "v" + Program.LAUNCHER_VERSION)]
        [InlineData(true, "Beta v" + Program.LAUNCHER_VERSION)]
        public void LauncherScreen_ShowsVersionAndTurnsIconUntilDestroyed(bool iIsBeta, string iLabel)
        {
            var aLauncher = Program.BuildScene(iIsBeta);
            Engine.Add(aLauncher);
            // The label is already set here because Add sends both Awake and Start before
            // returning.
            Assert.Equal(iLabel, aLauncher.mVersionText.text);

            // The icon only turns in Step's tween update, and each Step adds real elapsed time, so
            // two steps must leave different z angles.
            Engine.Step();
            var aFirst = aLauncher.mConnecting.localEulerAngles.z;
            Engine.Step();
            Assert.NotEqual(aFirst, aLauncher.mConnecting.localEulerAngles.z);

            // Run sends OnDestroy. An extra Step must then leave the angle unchanged, so no tween
            // may still be turning the icon.
            Engine.Run();
            var aStopped = aLauncher.mConnecting.localEulerAngles.z;
            Engine.Step();
            Assert.Equal(aStopped, aLauncher.mConnecting.localEulerAngles.z);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(31000)] // a slow download
        public void FreshInstall_DownloadsUnpacksAndStartsTheGame(int iZipDelayMilliseconds)
        {
            // The server waits this long before writing a zip's body. Other files and HEAD
            // requests are not delayed.
            mServer.mZipDelayMilliseconds = iZipDelayMilliseconds;
            // The returned bytes give the zip length that the launcher must record in Version.txt.
            var aZip = Publish("VersionProduction.txt", VERSION, true);

            var (aLauncher, aQuit) = Launch(false);

            Assert.True(aQuit);
            Assert.Equal("100%", aLauncher.mProgressPercentText.text);
            // Unpacking must leave the game's executable with the user execute bit set.
            Assert.True(File.GetUnixFileMode(Executable(false)).HasFlag(UnixFileMode.UserExecute));
            // Two lines, the version and the zip's byte count, with no trailing newline; for
            // example, 1.2.0, a newline, then aZip.Length.
            Assert.Equal($"{VERSION}\n{aZip.Length}", File.ReadAllText(Path.Combine(GameFolder(false), "Version.txt")));
            // The downloaded zip must be gone from the temporary cache once the install is done.
            Assert.False(File.Exists(Path.Combine(Application.temporaryCachePath, "Evbelor.zip")));
            // Waits up to five seconds for the marker that the published script touches when it
            // runs.
            Assert.True(GameStarted());
        }

        [Theory]
        [InlineData(0, true)]
        [InlineData(1, false)]
        public void UpToDate_StartsWithoutDownloadOnlyWhenZipSizeMatches(int iSizeOffset, bool iKeepsInstall)
        {
            var aZip = Publish("VersionProduction.txt", VERSION, true);
            // A file that the zip does not contain, so it survives only if the launcher leaves the
            // existing install in place.
            var aKept = Path.Combine(GameFolder(false), "Evbelor.app", "kept");
            Directory.CreateDirectory(Path.GetDirectoryName(Executable(false)));
            File.WriteAllText(Executable(false), GameScript());
            // A hand-written runnable install, so the game can start without any download.
            File.SetUnixFileMode(Executable(false), UnixFileMode.UserRead | UnixFileMode.UserExecute);
            File.WriteAllText(aKept, "");
            // Offset 0 records the published zip's exact size, so the install counts as current
            // and is kept. Offset 1 makes the sizes differ, and the test expects the install to be
            // replaced, which loses the kept file.
            File.WriteAllText(Path.Combine(GameFolder(false), "Version.txt"), $"{VERSION}\n{aZip.Length + iSizeOffset}");

            var (_, aQuit) = Launch(false);

            Assert.True(aQuit);
            Assert.Equal(iKeepsInstall, File.Exists(aKept));
            Assert.True(GameStarted());
        }

        [Fact]
        public void Beta_ReadsDevelopVersionAndInstallsIntoBetaFolder()
        {
            Publish("VersionProduction.txt", VERSION, true);
            // BETA_VERSION appears only in the develop file, so finding it installed shows the
            // beta launcher read that file and not the production one.
            Publish("VersionDevelop.txt", BETA_VERSION, true);

            var (_, aQuit) = Launch(true);

            Assert.True(aQuit);
            // StartsWith, because the size line depends on the beta zip's length.
            Assert.StartsWith(BETA_VERSION + "\n", File.ReadAllText(Path.Combine(GameFolder(true), "Version.txt")));
            Assert.True(File.Exists(Executable(true)));
            // A beta launch must not create the production folder at all.
            Assert.False(Directory.Exists(GameFolder(false)));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void NoRemoteVersion_ShowsErrorAndStartsNothing(bool iServerUp)
        {
            // An empty version file. With the server closed, every request fails to connect
            // instead, and both cases must end the same way.
            mServer.Put("macOS/VersionSet/VersionProduction.txt", Array.Empty<byte>());
            if (!iServerUp)
            {
                mServer.Dispose();
            }

            var (aLauncher, aQuit) = Launch(false);

            // False means the coroutines ended without Application.Quit being called.
            Assert.False(aQuit);
            Assert.Equal("遠端版本號無效，請聯絡客服。", aLauncher.mStatusText.text);
            Assert.False(Directory.Exists(GameFolder(false)));
        }

        [Fact]
        public void MissingExecutable_DownloadsOnceMoreThenShowsError()
        {
            // The zip holds only a plist and no executable, so no download can ever supply one.
            Publish("VersionProduction.txt", VERSION, false);

            var (aLauncher, aQuit) = Launch(false);

            Assert.False(aQuit);
            Assert.Equal("重試後仍找不到軟體執行檔，請聯絡客服。", aLauncher.mStatusText.text);
            // Exactly two GETs of the zip, a first download and one retry, counted by the server
            // per method and path.
            Assert.Equal(2, mServer.mRequests[$"GET /macOS/Version/{VERSION}/Evbelor.zip"]);
        }

        [Fact]
        public void NoOpenCommand_ShowsGatekeeperInstructionsWithoutIcon()
        {
            Publish("VersionProduction.txt", VERSION, true);
            // PATH without the stubs folder, so the launcher cannot run the stub open command.
            Environment.SetEnvironmentVariable("PATH", mPath);

            var (aLauncher, aQuit) = Launch(false);

            Assert.False(aQuit);
            Assert.Contains("Gatekeeper", aLauncher.mStatusText.text);
            Assert.False(aLauncher.mStatusIcon.activeSelf);
        }

        private static (LauncherController, bool) Launch(bool iIsBeta)
        {
            var aLauncher = Program.BuildScene(iIsBeta);
            Engine.Add(aLauncher);
            // Run's result is true only when the launcher called Application.Quit.
            return (aLauncher, Engine.Run());
        }

        // the version file and its zip (root folder Evbelor.app/, with or without the game's executable)
        private byte[] Publish(string iVersionFile, string iVersion, bool iWithGame)
        {
            using var aStream = new MemoryStream();
            // The archive must be disposed before ToArray so that its central directory is
            // written; the inner using block closes it first.
            using (var aArchive = new ZipArchive(aStream, ZipArchiveMode.Create))
            {
                aArchive.CreateEntry("Evbelor.app/");
                // Without the game, another file takes the entry, so the bundle still unpacks but
                // has no executable.
                var aEntry = aArchive.CreateEntry(iWithGame ? "Evbelor.app/Contents/MacOS/Evbelor" : "Evbelor.app/Contents/Info.plist");
                using var aWriter = new StreamWriter(aEntry.Open());
                // The same shell script is written in both cases; only the entry name differs.
                aWriter.Write(GameScript());
            }

            var aZip = aStream.ToArray();
            // The trailing newline means the launcher must trim the version it reads.
            mServer.Put("macOS/VersionSet/" + iVersionFile, Encoding.UTF8.GetBytes(iVersion + "\n"));
            // The zip's path contains the version, so each published version gets its own zip.
            mServer.Put($"macOS/Version/{iVersion}/Evbelor.zip", aZip);
            return aZip;
        }

        private string GameScript()
        {
            // A shell script that creates HOME/started. The single quotes keep the temporary path
            // as one word even if it holds spaces.
            return $"#!/bin/sh\ntouch '{mHome}/started'\n";
        }

        private bool GameStarted()
        {
            return SpinWait.SpinUntil(() => File.Exists(Path.Combine(mHome, "started")), 5000);
        }

        private string GameFolder(bool iIsBeta)
        {
            return Path.Combine(mHome, "Library", "Application Support", iIsBeta ? "EvbelorLauncher-Beta" : "EvbelorLauncher");
        }

        private string Executable(bool iIsBeta)
        {
            return Path.Combine(GameFolder(iIsBeta), "Evbelor.app", "Contents", "MacOS", "Evbelor");
        }

        private static string StubsFolder()
        {
            var aFolder = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test output folder until it reaches one that holds stubs/open. If
            // no ancestor holds it, Parent becomes null and the next check throws.
            while (!File.Exists(Path.Combine(aFolder.FullName, "stubs", "open")))
            {
                aFolder = aFolder.Parent;
            }

            return Path.Combine(aFolder.FullName, "stubs");
        }
    }

    // a static file server for GET and HEAD that counts the requests
    internal sealed class FileServer : IDisposable
    {
        private readonly HttpListener mListener = new();
        private readonly ConcurrentDictionary<string, byte[]> mFiles = new();
        /// <summary>
        /// Keyed by method and path, such as "GET /macOS/Version/1.2.0/" followed by the zip's
        /// name, and counted before the file lookup, so 404s count as well.
        /// </summary>
        public readonly ConcurrentDictionary<string, int> mRequests = new();
        public readonly string mUrl;
        /// <summary>
        /// Read by Serve for each zip GET, so it must be set before the launcher runs.
        /// </summary>
        public int mZipDelayMilliseconds;

        public FileServer()
        {
            // Binding port 0 makes the OS choose a free loopback port. The probe then releases it
            // for HttpListener, whose prefixes need a fixed port.
            var aProbe = new TcpListener(IPAddress.Loopback, 0);
            aProbe.Start();
            mUrl = $"http://127.0.0.1:{((IPEndPoint)aProbe.LocalEndpoint).Port}/";
            aProbe.Stop();
            mListener.Prefixes.Add(mUrl);
            mListener.Start();
            // Serves on the thread pool for the server's lifetime; nothing awaits this task.
            Task.Run(Serve);
        }

        public void Put(string iPath, byte[] iContent)
        {
            // The key gets a leading slash to match Url.AbsolutePath. Putting the same path again
            // replaces the file.
            mFiles["/" + iPath] = iContent;
        }

        public void Dispose()
        {
            mListener.Close();
        }

        private async Task Serve()
        {
            while (mListener.IsListening)
            {
                // Requests are handled one at a time. The next one is accepted only after this
                // response is written, so a delayed zip also holds back every later request.
                var aContext = await mListener.GetContextAsync();
                var aRequest = aContext.Request;
                mRequests.AddOrUpdate($"{aRequest.HttpMethod} {aRequest.Url.AbsolutePath}", 1, (_, aCount) => aCount + 1);

                // Disposing the response closes it and sends it, also on the 404 path, where
                // continue leaves this scope.
                using var aResponse = aContext.Response;
                if (!mFiles.TryGetValue(aRequest.Url.AbsolutePath, out var aContent))
                {
                    aResponse.StatusCode = 404;
                    continue;
                }

                // Set for HEAD too, so a HEAD request reports the file's size without a body.
                aResponse.ContentLength64 = aContent.Length;
                if (aRequest.HttpMethod != "HEAD")
                {
                    await Task.Delay(aRequest.Url.AbsolutePath.EndsWith(".zip") ? mZipDelayMilliseconds : 0);
                    await aResponse.OutputStream.WriteAsync(aContent);
                }
            }
        }
    }
}
