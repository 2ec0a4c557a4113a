/*
 * Asset holding one flag that selects the launcher's beta or production behavior.
 */
using UnityEngine;

namespace Launcher
{
    [CreateAssetMenu(fileName = "RuntimeConfig", menuName = "Config/RuntimeConfig")]
    public class RuntimeConfig : ScriptableObject
    {
        [Header("是否為正式環境")]
        public bool mIsBeta;
    }
}
