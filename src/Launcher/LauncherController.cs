/*
 * Runs a macOS launcher that compares the installed app with a version published on a server. When
 * they differ, it downloads and unpacks a zip, then opens the app and quits. Start builds the
 * install paths under ~/Library/Application Support and starts CoroutineCheckAndUpdate. That
 * coroutine fetches the remote version text and compares it with Version.txt. When the versions
 * match, it also compares the zip's Content-Length with the stored size, before calling
 * CoroutineDownloadAndExtract and LaunchGame. Version.txt holds the installed version and zip size
 * and is rewritten only after an extraction finishes without an exception. mIsUpdateFailed carries
 * a download or extraction failure back to the callers, and LaunchGame falls back to one
 * re-download when the executable is absent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;
using File = System.IO.File;

namespace Launcher
{
    public class LauncherController : MonoBehaviour
    {
        /// <summary>
        /// Its mIsBeta flag chooses the version list file, the install folder and the "Beta" prefix
        /// on the version label.
        /// </summary>
        public RuntimeConfig mRuntimeConfig;
        public TextMeshProUGUI mVersionText;

        public TextMeshProUGUI mStatusText; // 用於顯示狀態消息

        public GameObject mStatusIcon;

        /// <summary>
        /// Filled from 0 to 1 by UpdateProgress as the zip downloads; mProgressPercentText shows
        /// the same value as a rounded percent.
        /// </summary>
        public UnityEngine.UI.Image mProgressImage;
        public TextMeshProUGUI mProgressPercentText;
        /// <summary>
        /// Spun endlessly by PlayConnectingAnimation; it may be left unassigned, in which case no
        /// tween is created.
        /// </summary>
        public Transform mConnecting;

        private const string REMOTE_URL = "https://downloads.example/";

        /// <summary>
        /// Name of the remote text file holding the current version; the beta config reads
        /// VERSION_DEVELOP instead.
        /// </summary>
        private const string VERSION_PRODUCTION = "VersionProduction.txt";
        private const string VERSION_DEVELOP = "VersionDevelop.txt";

        private const string ZIP_FILE = "Evbelor.zip";
        /// <summary>
        /// Local record of the installed version and zip size, kept in the user data folder beside
        /// the extracted app rather than inside it, so deleting the app folder before extraction
        /// leaves it in place.
        /// </summary>
        private const string VERSION_FILE = "Version.txt";
        private const string GAME_FOLDER = "EvbelorLauncher";
        private const string GAME_FOLDER_BETA = "EvbelorLauncher-Beta";
        private const string PLATFORM_TAG = "macOS";
        /// <summary>
        /// Folder name of the extracted app bundle; its name without extension, Evbelor, is also
        /// the executable name LaunchGame looks for in Contents/MacOS.
        /// </summary>
        private const string EXTRACT_FOLDER = "Evbelor.app";

        /// <summary>
        /// Full path of the installed .app folder; set in Start, then deleted and refilled by each
        /// extraction.
        /// </summary>
        private string mLocalExtractPath = string.Empty;
        /// <summary>
        /// Folder that holds Version.txt; set to the user data folder in Start.
        /// </summary>
        private string mLocalSavePath = string.Empty;

        private Tweener mConnectingAnime;


        void Awake()
        {
        }

        void Start()
        {
            PlayConnectingAnimation();

            // Both paths are set before StartCoroutine, because the coroutine reads Version.txt
            // from mLocalSavePath and extracts into mLocalExtractPath.
            var userDataPath = GetPlatformUserDataPath();

            mLocalExtractPath = Path.Combine(userDataPath, EXTRACT_FOLDER);
            mLocalSavePath = userDataPath;

            // For Application.version 1.4.2 this gives "Beta v1.4.2" in beta and "v1.4.2"
            // otherwise.
            string currentVersionString = mRuntimeConfig.mIsBeta
                ? "Beta v" + Application.version
                : "v" + Application.version;

            mVersionText.SetText(currentVersionString);

            StartCoroutine(CoroutineCheckAndUpdate());
        }

        void OnDestroy()
        {
            ClearTween();
        }

        private string GetPlatformUserDataPath()
        {
            // Gives ~/Library/Application Support/EvbelorLauncher, or EvbelorLauncher-Beta for
            // beta, so the two channels keep separate installs and separate Version.txt files.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",                    // ~/Library
                "Application Support",         // Mac 標準處
                mRuntimeConfig.mIsBeta
                    ? GAME_FOLDER_BETA
                    : GAME_FOLDER
            );
        }

        /// <summary>
        /// Last value drawn by UpdateProgress; starting at -1 makes the first report, even 0, pass
        /// the 0.01 change threshold.
        /// </summary>
        private float mLastProgress = -1f;


        /// <summary>
        /// 走 www 下載更新,考慮檔案大小
        /// </summary>
        private System.Collections.IEnumerator CoroutineCheckAndUpdate()
        {
            UpdateStatus("讀取伺服器版本中...");

            string remoteVersion = null;
            // RequestText is yielded so this coroutine waits for the response; the trimmed text,
            // such as "1.4.2", reaches remoteVersion through the callback.
            yield return RequestText(GetVersionUrl(),
                iOnSuccess: aText => remoteVersion = aText.Trim(),
                iOnError: () => UpdateStatus("無法取得遠端版本號，請聯絡客服。"));

            // Also covers a failed request, since remoteVersion then stays null; this message
            // replaces the one set by the error callback.
            if (string.IsNullOrEmpty(remoteVersion))
            {
                UpdateStatus("遠端版本號無效，請聯絡客服。");
                yield break;
            }

            // An empty version comes back when Version.txt is missing or malformed; it cannot
            // equal the non-empty remote version, so a download follows.
            var (localVersion, _) = LoadVersionAndZipSize();

            // With equal versions the zip's size is still compared, so a zip of a different size
            // served under the same version number is downloaded again.
            if (remoteVersion == localVersion)
            {
                bool needUpdate = false;
                yield return CheckRemoteZipSize(remoteVersion, result => needUpdate = result);

                if (!needUpdate)
                {
                    UpdateStatus($"已是最新版本 v{localVersion}，準備啟動軟體...");
                    LaunchGame();
                    yield break;
                }
            }

            // 需要更新
            yield return CoroutineDownloadAndExtract(remoteVersion);
            // Set by CoroutineDownloadAndExtract on download or extraction failure; the status
            // already shows the error, so nothing is launched.
            if (mIsUpdateFailed)
            {
                yield break;
            }

            UpdateStatus("更新完成，準備啟動軟體...");
            LaunchGame();
        }

        private string GetVersionUrl()
        {
            // For beta this gives {REMOTE_URL}macOS/VersionSet/VersionDevelop.txt.
            var versionFile = mRuntimeConfig.mIsBeta ? VERSION_DEVELOP : VERSION_PRODUCTION;
            return $"{REMOTE_URL}{PLATFORM_TAG}/VersionSet/{versionFile}";
        }

        private string GetZipUrl(string iVersion)
        {
            // For version 1.4.2 this gives {REMOTE_URL}macOS/Version/1.4.2/Evbelor.zip;
            // CheckRemoteZipSize and the download use the same address.
            return $"{REMOTE_URL}{PLATFORM_TAG}/Version/{iVersion}/{ZIP_FILE}";
        }

        private System.Collections.IEnumerator RequestText(string iUrl, Action<string> iOnSuccess,
            Action iOnError)
        {
            using var aRequest = UnityWebRequest.Get(iUrl);
            // Ten-second limit, so an unreachable server ends in the error callback instead of
            // leaving the status waiting.
            aRequest.timeout = 10;
            yield return aRequest.SendWebRequest();

            if (aRequest.result == UnityWebRequest.Result.Success)
            {
                iOnSuccess?.Invoke(aRequest.downloadHandler.text);
            }
            else
            {
                Debug.LogError($"請求失敗：{iUrl}, Error: {aRequest.error}");
                iOnError?.Invoke();
            }
        }


        /// <summary>
        /// 取得遠端 Zip 檔案大小
        /// </summary>
        private System.Collections.IEnumerator CheckRemoteZipSize(string iVersion, Action<bool> iOnResult)
        {
            // A HEAD request reads only the headers, giving the zip's size without downloading it.
            using var aHeadRequest = UnityWebRequest.Head(GetZipUrl(iVersion));
            aHeadRequest.timeout = 10;
            yield return aHeadRequest.SendWebRequest();

            // A failed request reports true, so the launcher downloads instead of launching the
            // current install.
            if (aHeadRequest.result != UnityWebRequest.Result.Success)
            {
                iOnResult?.Invoke(true);
                yield break;
            }

            // Example: a remote Content-Length of 52428800 against a stored 52428800 reports no
            // update; a stored -1 from a missing record differs and reports one.
            if (long.TryParse(aHeadRequest.GetResponseHeader("Content-Length"), out long aRemoteSize))
            {
                var aLocalSize = LoadVersionAndZipSize().Item2;
                iOnResult?.Invoke(aLocalSize != aRemoteSize);
            }
            else
            {
                // A missing or non-numeric Content-Length also reports an update.
                iOnResult?.Invoke(true);
            }
        }

        /// <summary>
        /// 下載並更新檔案
        /// </summary>
        private System.Collections.IEnumerator CoroutineDownloadAndExtract(string iVersion)
        {
            UpdateStatus("下載中...");

            // 1. 先下載到暫存位置
            var aDownloadUrl = GetZipUrl(iVersion);
            // Fixed name in Unity's temporary cache folder, so any leftover from an earlier run is
            // deleted first rather than mixed with the new download.
            var aTempZipPath = Path.Combine(Application.temporaryCachePath, ZIP_FILE);

            if (File.Exists(aTempZipPath))
            {
                File.Delete(aTempZipPath); // 下載前先刪除舊檔
            }

            using (var aDownloadRequest = new UnityWebRequest(aDownloadUrl, UnityWebRequest.kHttpVerbGET))
            {
                // DownloadHandlerFile writes the body straight to aTempZipPath instead of holding
                // the whole zip in memory.
                aDownloadRequest.downloadHandler = new DownloadHandlerFile(aTempZipPath);
                aDownloadRequest.timeout = 0; // 0：不限時

                // Not yielded: the loop below polls isDone each frame so it can report progress
                // while the request runs.
                aDownloadRequest.SendWebRequest();

                // 使用 while 迴圈來等待下載完成，並手動更新進度訊息
                while (!aDownloadRequest.isDone)
                {
                    // downloadProgress runs from 0 to 1; UpdateProgress skips changes smaller than
                    // 0.01.
                    UpdateProgress(aDownloadRequest.downloadProgress);
                    yield return null;
                }

                // 確保迴圈結束時，進度到達 100%
                UpdateProgress(1f);

                // Checked after the loop because isDone is also true for failed requests.
                if (aDownloadRequest.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError($"下載失敗：{aDownloadUrl}, Error: {aDownloadRequest.error}");
                    UpdateStatus("下載失敗，請聯絡客服。");
                    mIsUpdateFailed = true;
                    yield break;
                }
            }

            // 2. 開始解壓縮
            UpdateStatus("下載完成，開始解壓縮...");

            // Everything from deleting the old install to saving Version.txt sits in one try, so
            // an exception anywhere skips the save and leaves the recorded version and size
            // unchanged.
            try
            {
                // 確保目標資料夾是空的，準備解壓到新檔案
                if (Directory.Exists(mLocalExtractPath))
                {
                    // The old install is removed first so files dropped from the new zip do not
                    // linger; until extraction ends, no complete app exists on disk.
                    Directory.Delete(mLocalExtractPath, true);
                }

                using (var aArchive = ZipFile.OpenRead(aTempZipPath))
                {
                    // 獲取ZIP中的根目錄名稱，以便移除它
                    string rootFolder = GetRootFolder(aArchive);

                    // Example with root Evbelor.app: the entry Evbelor.app/Contents/MacOS/Evbelor
                    // becomes Contents/MacOS/Evbelor, and the entry Evbelor.app/ itself becomes
                    // empty and is skipped.
                    foreach (var entry in aArchive.Entries)
                    {
                        string relativePath = entry.FullName;

                        // 移除所有文件路徑前的根目錄名稱
                        if (!string.IsNullOrEmpty(rootFolder) && relativePath.StartsWith(rootFolder + "/"))
                        {
                            relativePath = relativePath.Substring(rootFolder.Length + 1); // 去掉根目錄
                        }

                        // 確保不會將空的或僅包含根目錄的路徑進行解壓
                        if (!string.IsNullOrEmpty(relativePath))
                        {
                            // 構造目標文件路徑（解壓到 mLocalExtractPath 中）
                            var destinationPath = Path.Combine(mLocalExtractPath, relativePath);

                            // 確保目標目錄存在
                            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));

                            // 如果是文件而不是目錄，則進行解壓
                            if (!string.IsNullOrEmpty(entry.Name)) // 如果 entry.Name 不為空，表示是一個檔案
                            {
                                // Directory entries have an empty Name and only get their folder
                                // created; file entries are written with overwrite allowed.
                                entry.ExtractToFile(destinationPath, true);
                            }
                        }
                    }
                }

                // Runs before the version is saved, but its own errors are caught and logged
                // inside, so a chmod failure does not fail the update.
                PostExtractAction();

                // Stores the size of the zip as downloaded, the figure CheckRemoteZipSize later
                // compares with the server's Content-Length.
                SaveVersionAndZipSize(iVersion, new FileInfo(aTempZipPath).Length);
            }
            catch (Exception aE)
            {
                Debug.LogError($"解壓縮失敗：{aE}");
                UpdateStatus("解壓縮失敗，請稍後再試。");
                mIsUpdateFailed = true;
            }
            finally
            {
                // Once extraction has been attempted, the zip is deleted whether it succeeded or
                // threw.
                if (File.Exists(aTempZipPath))
                {
                    File.Delete(aTempZipPath);
                }
            }
        }

        /// <summary>
        /// Returns the FullName, minus its trailing slash, of the first entry whose Name is empty,
        /// meaning a directory; a first directory entry of Evbelor.app/ gives Evbelor.app. With no
        /// directory entries it returns null and paths stay unchanged.
        /// </summary>
        private string GetRootFolder(ZipArchive iArchive)
        {
            // 尋找ZIP中的根目錄
            foreach (var entry in iArchive.Entries)
            {
                if (string.IsNullOrEmpty(entry.Name)) // 這種情況下是一個目錄
                {
                    return entry.FullName.TrimEnd('/'); // 假設根目錄名稱是文件夾名
                }
            }

            return null;
        }

        private void PostExtractAction()
        {
            // Targets the bundle's Contents/MacOS folder, where LaunchGame expects the executable.
            SetExecutablePermission(Path.Combine(mLocalExtractPath, "Contents", "MacOS"));
        }

        private void SetExecutablePermission(string iBinPath)
        {
            try
            {
                if (Directory.Exists(iBinPath))
                {
                    foreach (var file in Directory.GetFiles(iBinPath))
                    {
                        // Only files directly in the folder are processed, each through a chmod
                        // process that is awaited before the next; the null-conditional covers
                        // Process.Start returning null.
                        Process.Start("chmod", $"+x {QuoteArgument(file)}")?.WaitForExit();
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"設定執行權限失敗：{e.Message}");
            }
        }

        private static string QuoteArgument(string iValue)
        {
            // Wraps the value in double quotes and backslash-escapes backslashes and quotes, so a
            // path containing Application Support stays one argument; My "App" becomes "My
            // \"App\"".
            return "\"" + iValue.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private void LaunchGame()
        {
            // 不同平台的啟動檔案不同
            var mainExe = Path.Combine(
                mLocalExtractPath,
                "Contents", "MacOS",
                Path.GetFileNameWithoutExtension(EXTRACT_FOLDER));


            // A missing bundle or executable takes the single re-download path instead of trying
            // to open the app.
            if (!Directory.Exists(mLocalExtractPath) || !File.Exists(mainExe))
            {
                TryRetryDownload();
                return;
            }

            UpdateStatus("啟動軟體中...");

            try
            {
                // Opens the .app bundle with the macOS open command rather than running the
                // executable; with UseShellExecute false, open runs as a plain process given the
                // quoted path.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "open",
                    Arguments = QuoteArgument(mLocalExtractPath),
                    UseShellExecute = false
                });

                // The launcher quits as soon as open has started, without waiting for the app.
                Application.Quit();
            }
            catch (Exception e)
            {
                Debug.LogError($"macOS 啟動失敗: {e}");
                ShowLaunchFailInstructionsMacOS();
            }
        }

        /// <summary>
        /// Guards TryRetryDownload so missing files are re-downloaded at most once per launcher
        /// run; a second miss only shows an error.
        /// </summary>
        private bool mIsRetryingDownload = false;
        /// <summary>
        /// Only ever set to true, on download or extraction failure; the coroutines read it after
        /// the download to skip launching.
        /// </summary>
        private bool mIsUpdateFailed = false;

        /// <summary>
        /// 嘗試重新下載並啟動
        /// </summary>
        private void TryRetryDownload()
        {
            if (!mIsRetryingDownload)
            {
                UpdateStatus("軟體檔案遺失，正在嘗試重新下載...");
                mIsRetryingDownload = true;

                // Re-downloads the recorded version, not a freshly fetched remote one; an empty
                // version means no valid Version.txt, so there is nothing to fetch.
                var (aVersion, _) = LoadVersionAndZipSize();

                if (string.IsNullOrEmpty(aVersion))
                {
                    UpdateStatus("無法取得版本資訊，請聯絡客服。");
                    return;
                }

                // 嘗試下載並啟動
                StartCoroutine(RetryDownloadAndLaunch(aVersion));
            }
            else
            {
                UpdateStatus("重試後仍找不到軟體執行檔，請聯絡客服。");
            }
        }

        // macOS 啟動失敗的提示
        private void ShowLaunchFailInstructionsMacOS()
        {
            // false hides the status icon for this final message.
            UpdateStatus("啟動軟體失敗，可能被 Gatekeeper 或防毒軟體阻擋。\n請右鍵點擊 App 選『打開』並確認解封。\n如仍無法啟動請聯絡客服。", false);
        }

        /// <summary>
        /// 重試下載並啟動遊戲
        /// </summary>
        private System.Collections.IEnumerator RetryDownloadAndLaunch(string iVersion)
        {
            yield return CoroutineDownloadAndExtract(iVersion); // 重新下載
            if (mIsUpdateFailed)
            {
                yield break;
            }

            // mIsRetryingDownload is already true here, so a still-missing executable ends in an
            // error message instead of another download.
            LaunchGame(); // 嘗試啟動
        }

        /// <summary>
        /// 讀取本地的版本號和 Zip 檔案大小
        /// </summary>
        private (string, long) LoadVersionAndZipSize()
        {
            var versionFilePath = Path.Combine(mLocalSavePath, VERSION_FILE);

            if (File.Exists(versionFilePath))
            {
                var versionData = File.ReadAllLines(versionFilePath);
                // Expects the version on line one and the zip size on line two, such as "1.4.2"
                // and "52428800"; fewer lines or a non-numeric size fall through to the default.
                if (versionData.Length >= 2 && long.TryParse(versionData[1], out long aZipSize))
                {
                    return (versionData[0].Trim(), aZipSize);
                }
            }

            // An empty version with size -1 means there is no usable record.
            return (string.Empty, -1);
        }

        /// <summary>
        /// 保存版本號和 Zip 檔案大小到本地
        /// </summary>
        private void SaveVersionAndZipSize(string iVersion, long iSize)
        {
            var versionFilePath = Path.Combine(mLocalSavePath, VERSION_FILE);
            // Writes the two-line format LoadVersionAndZipSize reads back, replacing any previous
            // record.
            File.WriteAllText(versionFilePath, $"{iVersion}\n{iSize}");
        }

        private void UpdateStatus(string iMessage, bool iShowIcon = true)
        {
            mStatusText.text = iMessage;
            mStatusIcon.SetActive(iShowIcon);
        }

        private void UpdateProgress(float iProgress)
        {
            // 防止每幀都更新UI導致性能問題
            if (Mathf.Abs(iProgress - mLastProgress) < 0.01f)
            {
                return;
            }

            mLastProgress = iProgress;

            mProgressImage.fillAmount = iProgress;
            // For example, 0.256 shows as 26%.
            mProgressPercentText.text = $"{Mathf.RoundToInt(iProgress * 100f)}%";
        }

        private void PlayConnectingAnimation()
        {
            if (mConnecting != null)
            {
                // Adds -360 degrees about the local z axis every second and restarts forever with
                // InQuart easing, so each turn starts slow and ends fast; being endless, the tween
                // must be killed in ClearTween.
                mConnectingAnime = mConnecting.DOLocalRotate(new Vector3(0f, 0f, -360), 1f, RotateMode.LocalAxisAdd)
                    .SetLoops(-1, LoopType.Restart)
                    .SetEase(Ease.InQuart);
            }
        }

        private void ClearTween()
        {
            if (mConnectingAnime != null)
            {
                mConnectingAnime.Kill();
                // Clearing the reference after Kill makes a second call do nothing.
                mConnectingAnime = null;
            }
        }
    }
}
