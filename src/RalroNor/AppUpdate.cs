/*
 * Decides at launch whether the installer must update itself and, if so, downloads and starts the
 * new installer and quits. Check resets the shared flags and runs CheckRemoteConfig, which fills
 * responseInfo, the flags and the label lists from the version service. Check then reads the
 * package size, asks the user through AlertPanel and hands off to the downloaded executable. The
 * module and label lists are public statics refreshed by each parsed response, so they are
 * meaningful only after Check finishes. CompareLaunchVersion supplies the ordering behind every
 * version rule.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using Common.Util;
using Framework.Util;
using RalroNor.Diagnostics;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;
using Debug = UnityEngine.Debug;

namespace RalroNor
{
    /// <summary>
    /// Shape of the JSON from the version service; fields missing from the response keep their
    /// defaults (null strings, 0, null updateMode).
    /// </summary>
    public class ResponseInfo
    {
        /// <summary>
        /// app版本号
        /// </summary>
        public string version;

        /// <summary>
        /// Null is read as 0, meaning no update by mode; 2 forces the update and any other non-zero
        /// value offers it as optional.
        /// </summary>
        public int? updateMode;
        
        /// <summary>
        /// 最低支持版本（低于此版本强制更新，无需再配 updateMode）
        /// </summary>
        public string minVersion;

        /// <summary>
        /// 强制升级版本（本地版本号 != 此值则强制更新，无需再配 updateMode）
        /// </summary>
        public string forceVersion;

        /// <summary>
        /// 推荐包：0不下载 1实时检测下载
        /// </summary>
        public int isLaunchDownloadRes;

        /// <summary>
        /// 推荐包参与检测的module 分割|开头
        /// </summary>
        public string moduleList;

        /// <summary>
        /// 新版本的场景Lable
        /// </summary>
        public string strLabelResNewRoom;
        public string strLabelBundleNewRoom;

        /// <summary>
        /// 其他场景lable
        /// </summary>
        public string strLabelResOther;
        public string strLabelBundleOther;
    }
    
    public class AppUpdate
    {  
        private const string exeAppFileName = "Norlatra3dInstaller_Update_"; //更新exe文件名
        private static string saveFile; //下载的exe安装包存放路径
        private static ResponseInfo responseInfo;
        
        public static bool hasNewAppVersion = false;
        public static bool isLaunchDownloadRes = false;
        public static bool isForceUpdate = false;
       
        
        /// <summary>
        /// Filled from moduleList split on '|' with empty pieces dropped, so "|a|b" gives ["a",
        /// "b"].
        /// </summary>
        public static List<string> moduleNameArray = new List<string>();
        
        /// <summary>
        /// 新场景的 资源组 lable
        /// </summary>
        public static List<string> listNewRoomResLabel = new List<string>();
        /// <summary>
        /// 新场景的 bundle lable
        /// </summary>
        public static List<string> listNewRoomBundleLabel = new List<string>();
        /// <summary>
        /// 其他场景的 资源组 lable
        /// </summary>
        public static List<string> listOtherResLabel = new List<string>();
        /// <summary>
        /// 其他场景的 bundle lable
        /// </summary>
        public static List<string> listOtherBundleLabel = new List<string>();

        /// <summary>
        /// True once a response was parsed and a decision reached, even when that decision is no
        /// update.
        /// </summary>
        public static bool s_CheckRemoteConfigSuccess = false;
        
        
        /// <summary>
        /// If the config fetch fails, hasNewAppVersion stays false and the coroutine ends without
        /// prompting.
        /// </summary>
        public static IEnumerator Check(InstallerEventDelegate.LoadProgress loadProgress, InstallerEventDelegate.LoadError loadError)
        {
            AppUpdate.isLaunchDownloadRes = false;
            isForceUpdate = false;
            hasNewAppVersion = false;
            
            saveFile = Global.GetReourceRoot() + "/" + exeAppFileName + Global.agentId + ".exe";
            yield return CheckRemoteConfig(); //检查远程配置文件
            // The download URL below ends with responseInfo.version, which CheckRemoteConfig
            // replaces with forceVersion when one is set.
            if (hasNewAppVersion == true)//如果有新版安装包
            {
                //下载链接
                string appURL = Global.GetLauncherSelfUpdateDownloadURL() + "/" + exeAppFileName + Global.agentId +
                               ".exe" + AppUpdate.responseInfo.version;
                Debug.Log($"新launch下载地址:{appURL}");

                long totalLength;
                // The HEAD request gives the size shown in the prompt and passed to the download;
                // a missing, unparsable or non-positive Content-Length fails just like an HTTP
                // error.
                using (UnityWebRequest headRequest = UnityWebRequest.Head(appURL))
                {
                    headRequest.timeout = 30;
                    yield return headRequest.SendWebRequest();
                    if (headRequest.result != UnityWebRequest.Result.Success ||
                        !long.TryParse(headRequest.GetResponseHeader("Content-Length"), out totalLength) ||
                        totalLength <= 0)
                    {
                        LauncherCrashSight.FinalFailure(
                            "UpdateDownloadHead",
                            string.Format("HTTP {0}: {1}",
                                headRequest.responseCode,
                                headRequest.error ?? "Invalid Content-Length"));
                        // After this failure only a forced update stays flagged, and it also gets
                        // the loadError message; an optional update is cleared as if none existed.
                        hasNewAppVersion = isForceUpdate;
                        if (isForceUpdate)
                        {
                            loadError?.Invoke("必须更新启动器，但未能获取更新包，请检查网络后重启重试");
                        }
                        yield break;
                    }
                }

                // Set by the alert callback, possibly in a later frame; the loop below polls it
                // once per frame.
                int waitType = 0; //等待的类型   0-等待操作 1-确认 2-取消
                
                string sizeText = MathUtil.ByteToString((ulong)totalLength);
                // Cancel is offered only for optional updates, but NO can still arrive when no
                // panel exists or another alert replaces this one.
                AlertPanel.Show($"检测到安装器有{sizeText}内容更新，下载完成后将会自动安装更新且重启程序!", (int type) =>
                {
                    if (type == AlertPanel.YES)
                    {
                        waitType = 1;
                    }
                    else if(type == AlertPanel.NO)
                    {
                        waitType = 2;
                    }
                }, !isForceUpdate);
                while (waitType == 0)
                {
                    yield return null;
                }

                // A NO from any source skips the update and clears hasNewAppVersion, even when
                // isForceUpdate is set.
                if (waitType == 2)//不更新
                {
                    hasNewAppVersion = false;
                }
                else //确认更新
                {
                    yield return LoadFile.Load(appURL, saveFile, loadProgress, loadError, totalLength);
                    if (LoadFile.isLoadError)
                    {
                        yield break;
                    }
                    
                    try
                    {
                        // If starting the installer throws, the failure is reported, loadError is
                        // called and the application does not quit.
                        var pid = Global.StartProcessByCmd(saveFile, 1, ProcessWindowStyle.Hidden);
                        Debug.Log($"[LauncherUpdate] handoff=started installer_pid={pid} remote_version={AppUpdate.responseInfo.version}");
                    }
                    catch (Exception ex)
                    {
                        LauncherCrashSight.FinalFailure("UpdateInstallerStart", ex.Message);
                        loadError?.Invoke("更新安装包未能启动，请重启启动器后重试");
                        yield break;
                    }
                    PreDownloadManger.StopExistingDownload();
                    Application.Quit();
                }
            }
        }
        
        /// <summary>
        /// 检测远程配置
        /// </summary>
        /// <returns></returns>
        private static IEnumerator CheckRemoteConfig()
        {
            //当agentid为空时 使用0做代替参与md5校验 因为后台没agentid 为空的配置
            string agentId = string.IsNullOrWhiteSpace(Global.agentId) ? "0" : Global.agentId;
            // The sign is the MD5 of the agent id followed by a fixed suffix; agent id and sign
            // are URL-escaped into the query.
            string sign = MD5Util.GetMD5String($"{agentId}{"YOUR_SIGN_SALT"}");
            string url = $"{Global.GetLauncherSelfUpdateInterfaceURL()}/version/getControlLaunchVersion.do?pid={Uri.EscapeDataString(agentId)}&sign={Uri.EscapeDataString(sign)}";

            Debug.Log($"请求接口版本控制信息：{url}");
            // Up to five attempts; each HTTP error or parse exception uses one, with no delay, and
            // a parsed response ends the loop.
            const int MAX_REQUEST_COUNT = 5; //请求次数
            int requestCount = 0; //当前请求次数
            s_CheckRemoteConfigSuccess = false;
            while (requestCount < MAX_REQUEST_COUNT && !s_CheckRemoteConfigSuccess)
            {
                using (WWW www = new WWW(url))
                {
                    yield return www;
                    // The body is URL-unescaped before JSON parsing.
                    if (string.IsNullOrEmpty(www.error))
                    {
                        try
                        {
                            //重设编码以免中文不显示
                            string remoteConfig = WWW.UnEscapeURL(www.text); 
                            // A body of "null" gives a null responseInfo, so the next line throws
                            // and the catch counts it as a failed attempt.
                            responseInfo = (ResponseInfo)JsonConvert.DeserializeObject(remoteConfig, typeof(ResponseInfo));
                            isLaunchDownloadRes = responseInfo.isLaunchDownloadRes == 1;
                            
                            Debug.Log("remote content::" + remoteConfig);
                            hasNewAppVersion = false;
                        
                            //解析需要热更的moduleList
                            moduleNameArray.Clear();
                            // Each list here and below is cleared first and then filled with the
                            // non-empty '|' pieces, so a missing field leaves it empty.
                            if (!string.IsNullOrEmpty(responseInfo.moduleList))
                            {
                                string[] parts = responseInfo.moduleList.Split('|');
                                foreach (var item in parts)
                                {
                                    if (!string.IsNullOrEmpty(item))
                                    {
                                        moduleNameArray.Add(item);
                                    }
                                }
                            }

                            //解析新场景包标识
                            listNewRoomResLabel.Clear();
                            if (!string.IsNullOrEmpty(responseInfo.strLabelResNewRoom))
                            {
                                string[] parts = responseInfo.strLabelResNewRoom.Split('|');
                                foreach (var item in parts)
                                {
                                    if (!string.IsNullOrEmpty(item))
                                    {
                                        listNewRoomResLabel.Add(item);
                                    }
                                }
                            }
                            listNewRoomBundleLabel.Clear();
                            if (!string.IsNullOrEmpty(responseInfo.strLabelBundleNewRoom))
                            {
                                string[] parts = responseInfo.strLabelBundleNewRoom.Split('|');
                                foreach (var item in parts)
                                {
                                    if (!string.IsNullOrEmpty(item))
                                    {
                                        listNewRoomBundleLabel.Add(item);
                                    }
                                }
                            }

                            //解析其他场景包标识
                            listOtherResLabel.Clear();
                            if (!string.IsNullOrEmpty(responseInfo.strLabelResOther))
                            {
                                string[] parts = responseInfo.strLabelResOther.Split('|');
                                foreach (var item in parts)
                                {
                                    if (!string.IsNullOrEmpty(item))
                                    {
                                        listOtherResLabel.Add(item);
                                    }
                                }
                            }
                            listOtherBundleLabel.Clear();
                            if (!string.IsNullOrEmpty(responseInfo.strLabelBundleOther))
                            {
                                string[] parts = responseInfo.strLabelBundleOther.Split('|');
                                foreach (var item in parts)
                                {
                                    if (!string.IsNullOrEmpty(item))
                                    {
                                        listOtherBundleLabel.Add(item);
                                    }
                                }
                            }

                            // Trimming keeps stray spaces from causing a mismatch; null stays
                            // null.
                            string localVersion = Global.LaunchVersion;
                            string remoteVersion = responseInfo.version;
                            string minVersion = responseInfo.minVersion;
                            string forceVersion = responseInfo.forceVersion;
                            if (!string.IsNullOrEmpty(localVersion)) localVersion = localVersion.Trim();
                            if (!string.IsNullOrEmpty(remoteVersion)) remoteVersion = remoteVersion.Trim();
                            if (!string.IsNullOrEmpty(minVersion)) minVersion = minVersion.Trim();
                            if (!string.IsNullOrEmpty(forceVersion)) forceVersion = forceVersion.Trim();
                            var updateMode = responseInfo.updateMode ?? 0;

                            // First rule, ahead of all others: any local version not exactly equal
                            // to forceVersion forces an update, even a newer one, so local "2.1"
                            // with force "2.0" moves to 2.0. An exact match ends the check with no
                            // update.
                            if (!string.IsNullOrEmpty(forceVersion))
                            {
                                responseInfo.version = forceVersion;
                                if (!string.Equals(localVersion, forceVersion, StringComparison.Ordinal))
                                {
                                    hasNewAppVersion = true;
                                    isForceUpdate = true;
                                    Debug.Log($"强制更新（forceVersion） local={localVersion}, force={forceVersion}");
                                }
                                s_CheckRemoteConfigSuccess = true;
                                break;
                            }

                            // Second rule: below minVersion, an update is forced only if the
                            // advertised version is newer than the local one and not below the
                            // minimum. Local 1.2, remote 1.5, min 1.3 forces 1.5; remote 1.2.5 is
                            // rejected and nothing updates, yet the check still succeeds.
                            if (!string.IsNullOrEmpty(minVersion) && CompareLaunchVersion(localVersion, minVersion) < 0)
                            {
                                // 下载链接会跟随 responseInfo.version 拼接，不能把最低版本盲目写进更新地址。
                                bool localBelowAdvertisedVersion = CompareLaunchVersion(localVersion, remoteVersion) < 0;
                                bool advertisedAtOrAboveMinimum = CompareLaunchVersion(remoteVersion, minVersion) >= 0;
                                if (localBelowAdvertisedVersion && advertisedAtOrAboveMinimum)
                                {
                                    hasNewAppVersion = true;
                                    isForceUpdate = true;
                                    Debug.Log($"强制更新（minVersion） local={localVersion}, remote={remoteVersion}, min={minVersion}");
                                }
                                else
                                {
                                    Debug.LogError($"最低版本配置无效，拒绝降级或无效更新 local={localVersion}, remote={remoteVersion}, min={minVersion}");
                                }
                                s_CheckRemoteConfigSuccess = true;
                                break;
                            }
                            
                            // Third rule: updateMode 0 or absent means no update.
                            if (updateMode == 0)
                            {
                                s_CheckRemoteConfigSuccess = true;
                                break;
                            }
                            
                            // 按 updateMode 区分普通/强制更新
                            int cmp = CompareLaunchVersion(localVersion, remoteVersion);
                            // Only a strictly newer remote version is offered; an older one is
                            // logged and ignored.
                            if (cmp < 0)
                            {
                                hasNewAppVersion = true;
                                if (updateMode == 2)
                                {
                                    isForceUpdate = true;
                                }
                                else
                                {
                                    isForceUpdate = false;
                                }
                                Debug.Log($"需要更新（updateMode） mode={updateMode}, local={localVersion}, remote={remoteVersion}");
                            }
                            else if (cmp > 0)
                            {
                                Debug.LogWarning($"远端版本低于本地版本，忽略普通更新以防止降级 mode={updateMode}, local={localVersion}, remote={remoteVersion}");
                            }
                            // cmp == 0 无需更新

                            s_CheckRemoteConfigSuccess = true;
                        }
                        catch (Exception e)
                        {
                            Debug.LogError($"解析异常: {e.Message}, 重试次数 {requestCount + 1}/{MAX_REQUEST_COUNT}");
                            requestCount++;
                        }
                    }
                    else
                    {
                        Debug.LogError($"请求失败: {www.error}, 重试次数 {requestCount + 1}/{MAX_REQUEST_COUNT}");
                        requestCount++;
                    }
                }
            }

            // Failure is never thrown to the caller; it shows only in the log and in
            // s_CheckRemoteConfigSuccess.
            if (!s_CheckRemoteConfigSuccess)
            {
                Debug.LogError("多次重试仍然失败");
            }
        }

        /// <summary>
        /// Returns negative, zero or positive as a is older than, equal to or newer than b. Null or
        /// empty sorts before any version, and two whole numbers compare numerically, so "20" is
        /// newer than "3".
        /// </summary>
        private static int CompareLaunchVersion(string a, string b)
        {
            if (string.IsNullOrEmpty(a) && string.IsNullOrEmpty(b)) return 0;
            if (string.IsNullOrEmpty(a)) return -1;
            if (string.IsNullOrEmpty(b)) return 1;
            long va, vb;
            if (long.TryParse(a.Trim(), out va) && long.TryParse(b.Trim(), out vb))
            {
                return va.CompareTo(vb);
            }
            // Dotted versions compare segment by segment, numerically where both segments are
            // numbers, so "1.2.10" is older than "1.3.0"; a missing segment counts as "0".
            string[] pa = a.Trim().Split('.'), pb = b.Trim().Split('.');
            for (int i = 0; i < pa.Length || i < pb.Length; i++)
            {
                string sa = i < pa.Length ? pa[i] : "0", sb = i < pb.Length ? pb[i] : "0";
                // Non-numeric segments compare by length, then ordinally, so "10a" is newer than
                // "9b"; a missing segment reads as "0", so "1.0" equals "1".
                int cmp = long.TryParse(sa, out va) && long.TryParse(sb, out vb) ? va.CompareTo(vb)
                    : sa.Length != sb.Length ? sa.Length.CompareTo(sb.Length) : string.CompareOrdinal(sa, sb);
                if (cmp != 0) return cmp;
            }
            return 0;
        }
    }
}
