/*
 * Stops Unity's splash screen immediately at startup, from a static hook Unity invokes before the
 * splash would normally appear.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Evbelor
{
    public class SkipSplash : MonoBehaviour
    {
        /// <summary>
        /// 遊戲啟動初始化時 跳過 UnitySplashScreen
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
        static void BeforeSplashScreen()
        {
            StopSplashScreen();
        }

        static void StopSplashScreen()
        {
            SplashScreen.Stop(SplashScreen.StopBehavior.StopImmediate);
        }
    }
}
