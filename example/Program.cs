// Does Unity's part for the launcher through the engine stand-in: start-up, the objects that the
// launcher's scene would hold, and the frame loop, printing what the screen shows.
using System;
using System.Linq;
using System.Threading;
using Launcher;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace Example
{
    public static class Program
    {
        public const string LAUNCHER_VERSION = "1.0.0";

        // the engine's start-up; true when the splash screen was skipped
        public static bool StartUp()
        {
            Engine.StartUp(typeof(LauncherController).Assembly);
            // The skip runs inside Engine.StartUp itself; SpinUntil only allows it up to 2000 ms,
            // and false means the splash screen was still showing after that.
            return SpinWait.SpinUntil(() => SplashScreen.isFinished, 2000);
        }

        // what the launcher's scene would hold, wired to its fields
        public static LauncherController BuildScene(bool iIsBeta)
        {
            // This must be set before Engine.Add, which sends Awake and Start; the tests expect
            // the version label to read "v" or "Beta v" plus this value.
            Application.version = LAUNCHER_VERSION;
            var aConfig = ScriptableObject.CreateInstance<RuntimeConfig>();
            aConfig.mIsBeta = iIsBeta;

            return new LauncherController
            {
                mRuntimeConfig = aConfig,
                mVersionText = new TextMeshProUGUI(),
                mStatusText = new TextMeshProUGUI(),
                mStatusIcon = new GameObject(),
                mProgressImage = new UnityEngine.UI.Image(),
                mProgressPercentText = new TextMeshProUGUI(),
                mConnecting = new Transform()
            };
        }

        public static void Main(string[] iArgs)
        {
            Console.WriteLine(StartUp() ? "Splash screen skipped" : "Splash screen not skipped");

            var aLauncher = BuildScene(iArgs.Contains("--beta"));
            Engine.Add(aLauncher);
            Console.WriteLine(aLauncher.mVersionText.text);

            // These start as null so the first PrintChanges call prints whatever Start already
            // set. A text still null prints nothing.
            string aStatus = null;
            string aPercent = null;
            void PrintChanges()
            {
                if (aLauncher.mProgressPercentText.text != aPercent)
                {
                    Console.WriteLine(aPercent = aLauncher.mProgressPercentText.text);
                }

                if (aLauncher.mStatusText.text != aStatus)
                {
                    Console.WriteLine(aStatus = aLauncher.mStatusText.text);
                }
            }

            PrintChanges();
            // Run returns once Application.Quit is called or no coroutine is left; its result is
            // not used here.
            Engine.Run(PrintChanges);
        }
    }
}
