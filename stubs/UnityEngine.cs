// Stand-in for Unity's engine (UnityEngine): a plain engine that runs the scripts as Unity would,
// with only the members that the scripts call. Engine is the stand-in's own entry for whoever plays Unity's part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Runs the scripts without Unity. Engine.StartUp records the main thread and invokes the
    /// scripts' static methods that are marked to run before the splash screen. Engine.Add sends
    /// Awake and then Start by reflection. Engine.Run steps 16 ms frames, each advancing every
    /// coroutine and then every tween, until Application.Quit is called or no coroutine is left; it
    /// then sends OnDestroy and clears its state. A coroutine waits one frame on null or on any
    /// value that is not an AsyncOperation or IEnumerator, waits on an AsyncOperation until its
    /// task completes, and runs a yielded IEnumerator nested.
    /// </summary>
    public class ScriptableObject
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            return new T();
        }
    }

    public class GameObject
    {
        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool iValue)
        {
            activeSelf = iValue;
        }
    }

    public class Transform
    {
        public Vector3 localEulerAngles;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float iX, float iY, float iZ)
        {
            x = iX;
            y = iY;
            z = iZ;
        }
    }

    public class MonoBehaviour
    {
        /// <summary>
        /// Returns nothing, unlike Unity's, which returns a Coroutine handle. The routine's first
        /// step runs before this call returns.
        /// </summary>
        public void StartCoroutine(IEnumerator iRoutine)
        {
            Engine.StartCoroutine(iRoutine);
        }
    }

    public static class Engine
    {
        private const int FRAME_MILLISECONDS = 16;

        private static readonly List<Stack<IEnumerator>> mRoutines = new();
        private static readonly List<MonoBehaviour> mBehaviours = new();
        private static readonly Stopwatch mClock = Stopwatch.StartNew();
        private static double mLastFrameTime;
        internal static int mMainThread;

        public static void StartUp(Assembly iScripts)
        {
            mMainThread = Environment.CurrentManagedThreadId;
            foreach (var aType in iScripts.GetTypes())
            {
                foreach (var aMethod in aType.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var aAttribute = aMethod.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (aAttribute != null && aAttribute.loadType == RuntimeInitializeLoadType.BeforeSplashScreen)
                    {
                        aMethod.Invoke(null, null);
                    }
                }
            }
        }

        public static void Add(MonoBehaviour iBehaviour)
        {
            mBehaviours.Add(iBehaviour);
            Send(iBehaviour, "Awake");
            Send(iBehaviour, "Start");
        }

        /// <summary>
        /// Runs frames until Application.Quit or no coroutine is left, then sends OnDestroy; true when it quit
        /// </summary>
        public static bool Run(Action iOnFrame = null)
        {
            while (!Application.mIsQuitting && mRoutines.Count > 0)
            {
                Step();
                iOnFrame?.Invoke();
            }

            foreach (var aBehaviour in mBehaviours)
            {
                Send(aBehaviour, "OnDestroy");
            }

            var aQuit = Application.mIsQuitting;
            mBehaviours.Clear();
            mRoutines.Clear();
            Application.mIsQuitting = false;
            return aQuit;
        }

        public static void Step()
        {
            Thread.Sleep(FRAME_MILLISECONDS);
            var aNow = mClock.Elapsed.TotalSeconds;
            var aDeltaTime = (float)(aNow - mLastFrameTime);
            mLastFrameTime = aNow;

            foreach (var aRoutine in mRoutines.ToArray())
            {
                if (Advance(aRoutine))
                {
                    mRoutines.Remove(aRoutine);
                }
            }

            DG.Tweening.Tweener.UpdateAll(aDeltaTime);
        }

        internal static void StartCoroutine(IEnumerator iRoutine)
        {
            var aRoutine = new Stack<IEnumerator>();
            aRoutine.Push(iRoutine);
            if (!Advance(aRoutine))
            {
                mRoutines.Add(aRoutine);
            }
        }

        /// <summary>
        /// null waits a frame, an AsyncOperation until it is done; an IEnumerator runs nested. True when it ended
        /// </summary>
        private static bool Advance(Stack<IEnumerator> iRoutine)
        {
            while (iRoutine.Count > 0)
            {
                var aTop = iRoutine.Peek();
                if (aTop.Current is AsyncOperation aWaiting && !aWaiting.isDone)
                {
                    return false;
                }

                if (!aTop.MoveNext())
                {
                    iRoutine.Pop();
                }
                else if (aTop.Current is IEnumerator aNested)
                {
                    iRoutine.Push(aNested);
                }
                else if (aTop.Current is not AsyncOperation)
                {
                    return false;
                }
            }

            return true;
        }

        private static void Send(MonoBehaviour iBehaviour, string iMessage)
        {
            iBehaviour.GetType()
                .GetMethod(iMessage, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(iBehaviour, null);
        }
    }

    public class AsyncOperation
    {
        private readonly System.Threading.Tasks.Task mTask;

        internal AsyncOperation(System.Threading.Tasks.Task iTask)
        {
            mTask = iTask;
        }

        public bool isDone => mTask.IsCompleted;
    }

    public static class Application
    {
        internal static bool mIsQuitting;

        // set by whoever starts the engine, as Unity's player settings would
        public static string version { get; set; } = string.Empty;

        public static string temporaryCachePath =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "UnityTemporaryCache")).FullName;

        public static void Quit()
        {
            mIsQuitting = true;
        }
    }

    public static class Debug
    {
        public static void LogError(object iMessage)
        {
            Console.Error.WriteLine(iMessage);
        }

        public static void LogWarning(object iMessage)
        {
            Console.Error.WriteLine(iMessage);
        }
    }

    public static class Mathf
    {
        public static float Abs(float iValue)
        {
            return Math.Abs(iValue);
        }

        public static int RoundToInt(float iValue)
        {
            return (int)Math.Round(iValue);
        }
    }

    public enum RuntimeInitializeLoadType
    {
        BeforeSplashScreen
    }

    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public readonly RuntimeInitializeLoadType loadType;

        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType iLoadType)
        {
            loadType = iLoadType;
        }
    }

    public class CreateAssetMenuAttribute : Attribute
    {
        public string fileName;
        public string menuName;
    }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string iHeader)
        {
        }
    }
}

namespace UnityEngine.UI
{
    public class Image
    {
        public float fillAmount;
    }
}

namespace UnityEngine.Rendering
{
    public static class SplashScreen
    {
        public enum StopBehavior
        {
            StopImmediate
        }

        public static bool isFinished { get; private set; }

        public static void Stop(StopBehavior iBehavior)
        {
            if (Environment.CurrentManagedThreadId != Engine.mMainThread)
            {
                throw new InvalidOperationException("Stop can only be called from the main thread");
            }

            isFinished = true;
        }
    }
}
