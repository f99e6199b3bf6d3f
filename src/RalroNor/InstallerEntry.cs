/*
 * Runs a Unity launcher's start screen. It first claims a named local mutex and waits until
 * Win32Process confirms the exit request for earlier launcher processes, then shows either the
 * test channel selector or the install flow. The install flow picks and validates a folder,
 * verifies and downloads files with a progress bar, and runs the game executable. Start is the
 * entry coroutine; test builds reach NewLaunchPage only through OnBtnEnterClick. Completion passes
 * from FilesUseable through LoadByPackageResource, PrepareSharedCacheAndContinue and
 * LoadByModuleRes to a delayed StartGame. Global holds the shared selection state, and an active
 * alertPanel blocks most input.
 */
using Common.Util;
using UnityEngine.Networking;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Text;
using System.Security.Principal;
using Win32Process = RalroNor.Win32Process;
using System.Threading;
using System.IO;
using System.Diagnostics;
using RalroNor.TestSharedYoo;
using Debug = UnityEngine.Debug;

namespace RalroNor
{
    /// <summary>
    /// Inspector fields bind the NGUI widgets of the install, custom install, loading and test
    /// channel pages. The private fields hold the test panels built at runtime, plus the state of
    /// startup, the build-info fetch and the resource cleanup.
    /// </summary>
    public class InstallerEntry : MonoBehaviour
    {
        [Header("--------ChannelTest 界面")]
        public GameObject[] TestEnvPanel;
        public GameObject[] FormalEnvPanel;
        
        [Header("--------Bg 界面")]
        public GameObject m_MinimizeBtn;    //最小化
        public GameObject m_CloseBtn; //关闭按钮

        [Header("--------CustomInstall 界面")]
        public GameObject m_CustomInstall; //自定义
        public GameObject m_BrowseBtn; //浏览
        public GameObject m_InstallationLocation; //安装路径
        public GameObject m_InstallNowBtn; //立即安装按钮
        public GameObject m_ReturnToInstallPageBtn; //返回安装页面
        public GameObject m_DiskFreeSpaceLabel; //磁盘剩余空间
        
        [Header("--------Install 界面")]
        public GameObject m_Install; // 正常安装界面
        public GameObject m_InstallBtn;
        public GameObject m_CustomInstallBtn; //自定义安装按钮

        
        [Header("--------Loading 界面")]
        public GameObject m_loading; // 进度条界面
        public UILabel m_percent; //当前步骤配置信息
        public UISprite m_progress; //当前进度条
        public UISprite m_progressBg; //当前进度条背景
        public GameObject progressBarLight;
        public GameObject btnCustomer; //客服按钮
        public GameObject btnFixed; //修复按钮
        public GameObject btnOfficialAccount; //官方公众号
        public GameObject officialTexture; //公众号图片

        [Header("--------AlearPanel 界面")]
        public GameObject alertPanel;

        [Header("--------ChannelTest 旧界面")]
        public GameObject btnQuit;
        public GameObject objSelectChannel;
        private GameObject objSelect;
        private GameObject btnSureEnter;
        private GameObject channelSelectionDoneButton;
        private UILabel labSelect;
        /// <summary>
        /// NGUI toggles that share a nonzero group act as radio buttons, so interface environments,
        /// client resource lines and the two special channels each keep one selection inside their
        /// own group; action buttons get group 0 and stay independent.
        /// </summary>
        private const int TestEnvironmentToggleGroup = 10001;
        private const int ClientResourceLineToggleGroup = 10002;
        private const int SpecialChannelToggleGroup = 10003;
        /// <summary>
        /// The panel background uses depth 210, option backgrounds 211 and their labels 212, so
        /// options and text draw above the dropdown background.
        /// </summary>
        private const int ChannelSelectionBackgroundDepth = 210;

        /// <summary>
        /// Looked up from the fixed nodes "0" and "3" under node_select and kept so the special
        /// channels can be cleared or re-selected apart from the test toggles.
        /// </summary>
        private UIToggle formalChannelToggle;
        private UIToggle directChannelToggle;
        /// <summary>
        /// True only while code itself changes toggle states; OnValueChange then refreshes visuals
        /// but does not treat the change as a user pick, and every setter resets it in a finally
        /// block.
        /// </summary>
        private bool isUpdatingChannelSelection;

        /// <summary>
        /// Every toggle bound through BindChannelToggle, in binding order; it is cleared whenever
        /// the options are rebuilt.
        /// </summary>
        private List<UIToggle> listObjBtnSelect = new List<UIToggle>();
        /// <summary>
        /// Keyed by environment id with OrdinalIgnoreCase, matching the case-insensitive id
        /// comparisons used elsewhere in the selector.
        /// </summary>
        private readonly Dictionary<string, UIToggle> testEnvironmentToggles =
            new Dictionary<string, UIToggle>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<int, UIToggle> clientResourceLineToggles = new Dictionary<int, UIToggle>();
        /// <summary>
        /// Default picks used until Global reports a current test environment;
        /// BuildChannelSelectionOptions swaps this id for the first configured environment when the
        /// settings do not know it.
        /// </summary>
        private string selectedTestEnvironmentId = "itest";
        private int selectedClientResourceLine = 1;

        public UIToggle togServer;
        public UIInput m_SpecifiedServerIpInputField;
        public UIInput m_SpecifiedServerPortInputField;
        public UIToggle togLocal;
        private UIToggle togSelectResDownload;
        private UIToggle togResA;
        private UIInput inputField;
        public UIToggle togTestGameServer;
        public UIToggle togTestGameServerB;
        private UIToggle togSelectGameServer;
        private UIToggle togGameServerLow;
        private UIToggle togGameServerHigh;
        private UIInput m_GameServerInputField;
        

        /// <summary>
        /// JsonUtility serializes an instance of this class into the extraData query parameter of
        /// EventTrack; each call site fills only the fields it needs.
        /// </summary>
        [System.Serializable]
        public class ReportTrackJson
        {
            public string message; //上报信息
            public string time; //秒级时间戳（10位）
            public string model; //设备型号
            public string name; //设备名称
            public string os; //系统版本
            public string pid; //渠道代理号
            public string version; //发行版本号
        }

        /// <summary>
        /// Cached by StartEnter from the progress background; the half width centres the light's x
        /// position on zero, e.g. width 600 gives half 300, so 50% places the light at 600*0.5-300
        /// = 0.
        /// </summary>
        int progressBgWidth;
        int progressBgWidthHalf;
        Vector3 progressLightPos;
        int playIndex = 0;
        /// <summary>
        /// Reset at verification start and again when verification completes, so the logged
        /// durations cover each phase separately.
        /// </summary>
        float startLoadTime;

        /// <summary>
        /// Named mutex held only while WaitForPreviousLauncherExit runs; ownsStartupGate records
        /// whether this process owns it, because only the owner may release it.
        /// </summary>
        private Mutex startupGate;
        private bool ownsStartupGate;
        /// <summary>
        /// Pending exit request from Win32Process; it is disposed and replaced between the two
        /// confirmation rounds and disposed again on every exit path.
        /// </summary>
        private Win32Process.LauncherExitRequest startupExitRequest;
        /// <summary>
        /// Outputs of WaitForPreviousLauncherExit that Start reads once the coroutine ends;
        /// startupError holds the user-facing reason when startupReady is false.
        /// </summary>
        private bool startupReady;
        private string startupError;
        private LauncherConfig m_launcherConfig;
        private float _lastLogTime;
        private string _lastStageKey;
        /// <summary>
        /// Set by DecideStartupFlow from the boot-failure tracker and consumed once by
        /// StartEnterNew, which deletes the verification cache before loading.
        /// </summary>
        private bool _enterRepairMode;

        private GameObject testInstallDirectoryPanel;
        private UILabel testInstallDirectoryLabel;
        /// <summary>
        /// Base directory validated by ValidateTestInstallDirectoryBeforeEnter; when set,
        /// DecideStartupFlow uses it in place of the stored config path.
        /// </summary>
        private string confirmedTestInstallBase;

        /// <summary>
        /// Queried by FetchTestLineBuildInfo; LauncherTestLineBuildInfo.ParseRecords turns the
        /// response into a dictionary keyed by environment and line.
        /// </summary>
        private const string TestLineBuildInfoUrl = "http://203.0.113.10:8000/records/all";
        /// <summary>
        /// Vertical space kept for the build details block; BuildChannelSelectionOptions subtracts
        /// it when placing the special channels and the done button below the details.
        /// </summary>
        private const float TestLineBuildDetailsHeight = 208f;
        private Dictionary<string, LauncherTestLineBuildInfo> testLineBuilds;
        /// <summary>
        /// Held only while a fetch is in flight so OnDestroy can abort it; the fetch coroutine
        /// clears it before the using block disposes the request.
        /// </summary>
        private UnityWebRequest testLineBuildRequest;
        private bool isFetchingTestLineBuilds;
        private string testLineBuildError;
        /// <summary>
        /// Kept on failure, so the status text can name the time of the cached records still on
        /// display.
        /// </summary>
        private DateTime testLineBuildFetchedAt;
        private UILabel testLineBuildTitle;
        private UILabel testLineBuildDetails;
        private UILabel testLineBuildSyncStatus;
        private GameObject testLineBuildRefreshButton;
        private GameObject testLineBuildJenkinsButton;

        /// <summary>
        /// Paths shown on each page of the cleanup preview, e.g. nine paths give three pages of
        /// four, four and one.
        /// </summary>
        private const int CleanupPathsPerPage = 4;
        private GameObject testCleanupPanel;
        private GameObject cleanupConfirmButton;
        private GameObject cleanupCloseButton;
        private GameObject cleanupPreviousButton;
        private GameObject cleanupNextButton;
        private UILabel cleanupPathsLabel;
        private UILabel cleanupPageLabel;
        private UILabel cleanupStatusLabel;
        /// <summary>
        /// Plan built by TestSharedYooCacheBootstrap.TryCreateCleanupPlan when the preview opens
        /// and dropped when the panel closes.
        /// </summary>
        private TestSharedYooCacheBootstrap.CleanupPlan cleanupPlan;
        /// <summary>
        /// Enumerator returned by ClearTestResources; RunTestResourceCleanup steps it by hand, and
        /// this field lets OnDestroy dispose it if the object dies mid-cleanup.
        /// </summary>
        private IEnumerator cleanupOperation;
        private int cleanupPage;
        /// <summary>
        /// cleanupBusy blocks closing and restarting while deletion runs; cleanupQuitWasActive
        /// remembers the quit button's state so closing the panel restores it.
        /// </summary>
        private bool cleanupBusy;
        private bool cleanupQuitWasActive;

        /// <summary>
        /// The three mutually exclusive root pages that ShowHidePage switches between.
        /// </summary>
        private enum PageState
        {
            Install,         // 正常安装界面
            CustomInstall,   // 自定义界面
            Loading          // 进度条界面
        }

        /// <summary>
        /// Tears down what may still be pending if the object dies mid-flow: the exit request and
        /// mutex from startup, an in-flight build-info request (aborted before disposal) and the
        /// cleanup enumerator. It then flags Global that the app is quitting.
        /// </summary>
        private void OnDestroy()
        {
            startupExitRequest?.Dispose();
            startupExitRequest = null;
            ReleaseStartupGate();
            if (testLineBuildRequest != null)
            {
                testLineBuildRequest.Abort();
                testLineBuildRequest.Dispose();
                testLineBuildRequest = null;
            }

            (cleanupOperation as IDisposable)?.Dispose();
            cleanupOperation = null;
            Global.isQuitApp = true;
        }


        [RuntimeInitializeOnLoadMethod]
        private static void OnRuntimeMethodLoad()
        {
        }


        void Awake()
        {
            // Stays active until Start has passed the previous-launcher check, and only then is it
            // hidden.
            alertPanel.SetActive(true); // 防止&兼容没有AlterPanel功能的更新成功apk没启动到游戏

        }

        /// <summary>
        /// Releases only when this process owns the mutex, since releasing an unowned mutex throws;
        /// the handle is then disposed and the field nulled, so further calls return at once.
        /// </summary>
        private void ReleaseStartupGate()
        {
            if (startupGate == null)
            {
                return;
            }

            if (ownsStartupGate)
            {
                startupGate.ReleaseMutex();
                ownsStartupGate = false;
            }

            startupGate.Dispose();
            startupGate = null;
        }

        /// <summary>
        /// Sets startupReady only after the gate is owned and two consecutive exit requests both
        /// report completion. Every failure path ends with startupError filled and startupReady
        /// false, and the finally block always drops the request and mutex, so the gate guards only
        /// this check, not the launcher's whole lifetime.
        /// </summary>
        private IEnumerator WaitForPreviousLauncherExit()
        {
            startupReady = false;
            startupError = null;

            try
            {
                try
                {
                    // Local\ scopes the name to the current logon session; the mutex is created
                    // unowned and ownership is claimed by the wait below.
                    startupGate = new Mutex(false, "Local\\NorlatraLauncherStartupInstallGate");
                    try
                    {
                        // A zero timeout makes this a non-blocking try: it returns false at once
                        // if another launcher in the session holds the gate.
                        ownsStartupGate = startupGate.WaitOne(0);
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex means the previous holder ended without releasing it;
                        // the wait still hands ownership to this thread, so it counts as owned.
                        ownsStartupGate = true;
                    }
                }
                catch (Exception ex)
                {
                    // ownsStartupGate stays false here, so the check below ends the coroutine and
                    // keeps this message rather than the generic one.
                    startupError = "无法取得启动互斥：" + ex.Message;
                }

                if (!ownsStartupGate)
                {
                    // The null-coalescing keeps a creation error from above and otherwise reports
                    // that another launcher is starting or upgrading.
                    startupError = startupError ?? "Launcher正在启动或升级，请稍后重试。";
                    yield break;
                }

                string launcherExecutablePath;
                int currentProcessId;
                // The executable path and process id identify this launcher to
                // TryRequestLauncherExit; the using block disposes the Process handle once both
                // values are read.
                using (var currentProcess = Process.GetCurrentProcess())
                {
                    launcherExecutablePath = currentProcess.MainModule.FileName;
                    currentProcessId = currentProcess.Id;
                }

                const float previousLauncherExitTimeoutSeconds = 30f;
                // Uses realtimeSinceStartup, so the 30-second limit counts wall time and ignores
                // Time.timeScale.
                float deadline = Time.realtimeSinceStartup + previousLauncherExitTimeoutSeconds;
                // On failure the out parameter has already filled startupError, so ending here
                // leaves startupReady false for Start to report.
                if (!Win32Process.TryRequestLauncherExit(
                        launcherExecutablePath,
                        currentProcessId,
                        out startupExitRequest,
                        out startupError))
                {
                    yield break;
                }

                bool exitConfirmed;
                // Polls the current request once per frame. After a first confirmation, a second
                // request is issued and checked at once; only a second confirmed result marks
                // startup ready, otherwise the loop keeps polling that second request on later
                // frames.
                while (true)
                {
                    // A false return means the completion check itself failed, and startupError
                    // already holds the reason.
                    if (!startupExitRequest.TryGetCompletion(out exitConfirmed, out startupError))
                    {
                        yield break;
                    }

                    if (exitConfirmed)
                    {
                        // The confirmed request is disposed before a new one is issued, so at most
                        // one request handle is alive at a time.
                        startupExitRequest.Dispose();
                        startupExitRequest = null;

                        if (!Win32Process.TryRequestLauncherExit(
                                launcherExecutablePath,
                                currentProcessId,
                                out startupExitRequest,
                                out startupError))
                        {
                            yield break;
                        }

                        if (!startupExitRequest.TryGetCompletion(out exitConfirmed, out startupError))
                        {
                            yield break;
                        }

                        if (exitConfirmed)
                        {
                            // The gate is still released by the finally block after this, so
                            // readiness does not keep the mutex.
                            startupReady = true;
                            Debug.Log("[LauncherExit] previous_instances=exited startup=ready");
                            yield break;
                        }
                    }

                    yield return null;

                    // Checked after the frame yield, so every frame polls at least once before the
                    // deadline can stop the loop and fall through to the timeout message.
                    if (Time.realtimeSinceStartup >= deadline)
                    {
                        break;
                    }
                }

                // Reached only by the deadline break; the message names the timeout in seconds,
                // here 30.
                startupError = "旧Launcher在" + previousLauncherExitTimeoutSeconds +
                               "秒内未退出，请手动关闭后重试。";
            }
            finally
            {
                // A finally block runs on every yield break and also when the enumerator is
                // disposed early, so the request and gate are released however the coroutine ends.
                startupExitRequest?.Dispose();
                startupExitRequest = null;
                ReleaseStartupGate();
            }
        }

        /// <summary>
        /// Yielding the nested enumerator runs the whole exit check before anything else. On
        /// failure a Win32 error message box (flag 0x10 shows the error icon) blocks until
        /// dismissed and the app quits. On success Global is initialised before IsTestEve is read,
        /// then either the test selector is wired up or the formal flow starts directly.
        /// </summary>
        IEnumerator Start()
        {
            yield return WaitForPreviousLauncherExit();
            if (!startupReady)
            {
                Debug.LogError("[LauncherExit] startup=blocked reason=" + startupError);
                UserFobidden.PlatformAPI_WIN32.MessageBox(IntPtr.Zero, startupError, "Launcher启动失败", 0x10);
                Application.Quit();
                yield break;
            }

            GlobalVO.BY_GlobalMethod.Init();
            Global.Init();
            alertPanel.SetActive(false);

            if (Global.IsTestEve)
            {
                for (int i = 0; i < TestEnvPanel.Length; i++)
                {
                    TestEnvPanel[i].SetActive(true);
                }

                for (int i = 0; i < FormalEnvPanel.Length; i++)
                {
                    FormalEnvPanel[i].SetActive(false);
                }

                // Clicks are ignored while an alert is already visible, so a second quit prompt
                // cannot stack on the first.
                UIEventListener.Get(btnQuit).onClick = (GameObject go) =>
                {
                    Debug.Log(go.name + "," + alertPanel.activeSelf);
                    if(alertPanel.activeSelf)
                        return;

                    AlertPanel.Show("您确定要退出吗？", (int type) =>
                    {
                        if (type == AlertPanel.YES)
                        {
                            Application.Quit();
                        }
                    },true);
                };


                objSelectChannel.SetActive(true);

                // The child lookups below rely on exact node names in the selector prefab; a
                // missing node makes GetComponent throw here.
                labSelect = objSelectChannel.transform.Find("lab_channel").GetComponent<UILabel>();
                objSelect = objSelectChannel.transform.Find("node_select").gameObject;
                UIEventListener.Get(objSelectChannel).onClick = (GameObject go) =>
                {
                    OnBtnSelectChannelClick();
                };

                btnSureEnter = objSelectChannel.transform.Find("btn_sure").gameObject;
                UIEventListener.Get(btnSureEnter).onClick = (GameObject go) =>
                {
                    OnBtnEnterClick();
                };

                // The true argument includes inactive children, so labels of hidden nodes get the
                // outline style too.
                foreach (var label in objSelectChannel.GetComponentsInChildren<UILabel>(true))
                {
                    ApplyTestLabelOutline(label);
                }

                // Options are built before the directory panel. The refresh that
                // BuildChannelSelectionOptions triggers skips the panel while it is still null,
                // and BuildTestInstallDirectoryPanel refreshes it once created. The dropdown
                // starts closed, and build info is fetched in the background.
                BuildChannelSelectionOptions();
                BuildTestInstallDirectoryPanel();
                SetChannelSelectionOpen(false);
                StartCoroutine(FetchTestLineBuildInfo());

                EventDelegate.Add(togServer.onChange, () =>
                {
                    OnTogServerClick();
                });
                // Runs after togServer's handler is registered, because it reads togServer.value
                // to set the initial visibility of the IP and port fields.
                BindSpecifiedServerInputFields();
                EventDelegate.Add(togTestGameServer.onChange, () =>
                {
                    OnTogTestGameServerClick();
                });
                EventDelegate.Add(togTestGameServerB.onChange, () =>
                {
                    OnTogTestGameServerBClick();
                });
                // Passed as a method group, unlike the lambdas around it; both forms register the
                // same kind of EventDelegate callback.
                EventDelegate.Add(togLocal.onChange, OnTogLocalClick);

                togSelectResDownload = objSelectChannel.transform.Find("tog_SelectDownload").GetComponent<UIToggle>();
                EventDelegate.Add(togSelectResDownload.onChange, () =>
                {
                    OnTogSelectResClick();
                });

                togResA = togSelectResDownload.transform.Find("tog_A").GetComponent<UIToggle>();
                EventDelegate.Add(togResA.onChange, () =>
                {
                    OnTogResAClick();
                });
                
                inputField = togSelectResDownload.transform.Find("Input").GetComponent<UIInput>();
                EventDelegate.Add(inputField.onChange, () =>
                {
                    OnInputFieldChange();
                });


                // Forced game-server toggles: the parent toggle shows or hides the low/high pair
                // and the version input, and each writes its choice into Global.
                togSelectGameServer = objSelectChannel.transform.Find("tog_testSelectGameServer").GetComponent<UIToggle>();
                EventDelegate.Add(togSelectGameServer.onChange, () =>
                {
                    OnTogTestSelectGameServerClick();
                });

                togGameServerLow = objSelectChannel.transform.Find("tog_GameServerLow").GetComponent<UIToggle>();
                EventDelegate.Add(togGameServerLow.onChange, () =>
                {
                    OnTogGameServerLowClick();
                });

                togGameServerHigh = objSelectChannel.transform.Find("tog_GameServerHigh").GetComponent<UIToggle>();
                EventDelegate.Add(togGameServerHigh.onChange, () =>
                {
                    OnTogGameServerHighClick();
                });
                
                m_GameServerInputField = objSelectChannel.transform.Find("Input_CustomGameServer").GetComponent<UIInput>();
                EventDelegate.Add(m_GameServerInputField.onChange, () =>
                {
                    OnCustomServerInputFieldChange();
                });
            }
            else
            {
                NewLaunchPage();
            }
        }

        /// <summary>
        /// Shared by the formal path and by test builds after Enter. It swaps the panel sets,
        /// resets the static repair counter, reports a launch event with reason 0 carrying device
        /// and version data, and binds the window buttons. DecideStartupFlow runs before the
        /// install buttons are bound, and it may move straight to the loading page.
        /// </summary>
        void NewLaunchPage()
        {
            for (int i = 0; i < TestEnvPanel.Length; i++)
            {
                TestEnvPanel[i].SetActive(false);
            }

            for (int i = 0; i < FormalEnvPanel.Length; i++)
            {
                FormalEnvPanel[i].SetActive(true);
            }

            // -------------【启动页界面数据绑定】--------------
            s_UserRepairCount = 0;
            string formatted = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            Debug.Log($"[LaunchInfo] Model={SystemInfo.deviceModel}, Name={SystemInfo.deviceName}, OS={SystemInfo.operatingSystem}, Pid={Global.agentId}, Version={Global.LaunchVersion}, Time={formatted}");
            // Unix seconds, which gives the 10-digit timestamp the time field expects.
            long timeStamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var json = JsonUtility.ToJson(new ReportTrackJson
            {
                time = timeStamp.ToString(),
                model = SystemInfo.deviceModel, //设备型号
                name = SystemInfo.deviceName, //设备名称
                os = SystemInfo.operatingSystem, //操作系统
                pid = Global.agentId, //渠道代理号
                version = Global.LaunchVersion //发行/更新版本号
            });
            // Reason codes used by EventTrack in this class: 0 launch page shown, 1 progress
            // bucket, 2 game started, 3 game start not detected.
            StartCoroutine(EventTrack(json, 0));
            
            //最小化界面
            UIEventListener.Get(m_MinimizeBtn).onClick = (GameObject go) =>
            {
                Debug.Log("user minimize");
                if (LauncherWindow.TryMinimizeWindow())
                {
                    return;
                }
            };

            //关闭界面
            UIEventListener.Get(m_CloseBtn).onClick = (GameObject go) =>
            {
                Debug.Log("user close");
                // Ignored while an alert is visible, so the quit prompt cannot stack.
                if (alertPanel.activeSelf)
                {
                    return;
                }

                AlertPanel.Show("您确定要退出吗？", (int type) =>
                {
                    if (type == AlertPanel.YES)
                    {
                        Application.Quit();
                    }
                }, true);
            };

            m_MinimizeBtn.SetActive(true);
            m_CloseBtn.SetActive(true);

            // May call StartEnterNew at once when a usable install path is known; otherwise it
            // leaves the install page or an alert showing.
            DecideStartupFlow();

            //正常安装按钮点击
            UIEventListener.Get(m_InstallBtn).onClick = (GameObject go) =>
            {
                StartEnterNew();
            };

            //自定义安装按钮点击
            UIEventListener.Get(m_CustomInstallBtn).onClick = (GameObject go) =>
            {
                ShowHidePage(PageState.CustomInstall);
            };

            //浏览界面
            UIEventListener.Get(m_BrowseBtn).onClick = (GameObject go) =>
            {
                FolderPicker();
            };

            //返回安装页面按钮点击
            UIEventListener.Get(m_ReturnToInstallPageBtn).onClick = (GameObject go) =>
            {
                ShowHidePage(PageState.Install);
            };

            //立即安装按钮点击
            UIEventListener.Get(m_InstallNowBtn).onClick = (GameObject go) =>
            {
                StartEnterNew();
            };
        }

        /// <summary>
        /// 启动流程：决定直接启动、修复或进入安装引导
        /// </summary>
        void DecideStartupFlow()
        {
            //===========================进入修复模式检测start===========================
            double failTimeMinutes = 2; // 比如：2分钟内
            // Asks BootFailTracker whether the last failCounts boots within failTimeMinutes
            // failed, which marks this launch for verification-cache deletion. The checks below
            // then run in priority order: a confirmed test base, a valid shared-cache base, and
            // finally the stored config, where each problem sends the user to the install page.
            int failCounts = 3;     // 比如：连续失败3次
            _enterRepairMode = BootFailTracker.BeginBootAndShouldEnterRepair(
                System.TimeSpan.FromMinutes(failTimeMinutes),
                failCounts,
                out int recentFailCount);
            Debug.Log($"[BootFail] fails(last 5 min)={recentFailCount}, enterRepair={_enterRepairMode}");
            if (_enterRepairMode)
            {
                Debug.Log($"用户在{failTimeMinutes}分钟内，连续失败{failCounts}次，Launcher尝试自我修复");
                // The repair runs in StartEnterNew, once the folder that this launch verifies is set.
            }
            //===========================进入修复模式检测end===========================

            if (!string.IsNullOrEmpty(confirmedTestInstallBase))
            {
                // Set just before by ValidateTestInstallDirectoryBeforeEnter when a test build
                // enters through the selector, so the config checks below are skipped.
                Global.SetReourceRoot(confirmedTestInstallBase);
                StartEnterNew();
                return;
            }

            bool hasConfig = LauncherConfigStore.ExistConfig();
            // Short-circuit evaluation loads the config only when the file exists, and a
            // successful load that yields null still counts as a failure.
            bool loadConfigOk = hasConfig && LauncherConfigStore.TryLoad(out m_launcherConfig) && m_launcherConfig != null;
            string configInstallPath = loadConfigOk ? m_launcherConfig.lastGoodInstallPath : string.Empty;

            //先校验测试共享缓存的启动安装目录
            if (TestSharedYooCacheBootstrap.TryValidateStartupInstallBase(
                    configInstallPath, out string healthyV2Base, out string startupScopeError))
            {
                // A true result with a non-empty error means the base was recognised but cannot be
                // used; dismissing the alert leads to the install page.
                if (!string.IsNullOrEmpty(startupScopeError))
                {
                    AlertPanel.Show(startupScopeError, OnAlertConfigError, false);
                    return;
                }

                // A healthy shared base from the validator replaces the config path as the
                // resource root.
                Global.SetReourceRoot(healthyV2Base);
                StartEnterNew();
                return;
            }

            // 1) 没有config  >>跳转安装
            if (!hasConfig)
            {
                // First run with no config file: nothing to validate, so the user picks a location
                // on the install page.
                ShowHidePage(PageState.Install);
                return;
            }

            // 2) 有config但解析失败  >>跳转安装+提示
            if (!loadConfigOk)
            {
                AlertPanel.Show("检测到配置损坏，请重新选择安装路径", OnAlertConfigError, false);
                return;
            }

            // 3) 有config但安装路径为空 >>跳转安装+提示
            if (string.IsNullOrEmpty(configInstallPath))
            {
                AlertPanel.Show("检测到配置中的安装路径有问题，请重新选择安装路径", OnAlertConfigError, false);
                return;
            }

            // On non-release test channels the derived test root is validated while the config
            // path itself becomes the root, e.g. a stored base is checked through
            // Global.GetTestReourceRoot(base) but SetReourceRoot receives the base.
            string resolvedInstallPath = configInstallPath;
            if (Global.IsTestEve && Global.CurrChannel != CurrChannel.RELEASE)
            {
                resolvedInstallPath = Global.GetTestReourceRoot(configInstallPath);
            }

            if (!InstallDirValidator.IsValidInstallDir(resolvedInstallPath, out string validateErrorMsg, resolvedInstallPath))
            {
                AlertPanel.Show(validateErrorMsg, OnAlertConfigError, false);
                return;
            }

            // 直接使用 config 中的路径
            Global.SetReourceRoot(configInstallPath);

            StartEnterNew();
        }

        // 用户点"确定"后跳转到安装页
        private void OnAlertConfigError(int type)
        {
            // The button type is ignored: whichever button closes the alert leads to the install
            // page.
            ShowHidePage(PageState.Install);
        }

        // 用户点"确定"后跳转到自定义安装页
        private void OnAlertToCustomInstallPage(int type)
        {
            // Used by the launch checks in StartEnterNew, so the user lands where a new folder can
            // be chosen.
            ShowHidePage(PageState.CustomInstall);
        }

        /// <summary>
        /// Accepts the config's last good path only if InstallDirValidator approves it with no test
        /// root, and otherwise leaves the out value null.
        /// </summary>
        private bool TryResolveInstallPath(LauncherConfig config, out string existInstallPath)
        {
            existInstallPath = null;
            if (InstallDirValidator.IsValidInstallDir(config.lastGoodInstallPath, out string validateErrorMsg, null))
            {
                existInstallPath = config.lastGoodInstallPath;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Mirrors the toggle into Global and shows or hides the IP/port inputs. Turning it off
        /// clears the stored IP and port, and turning it on switches off either test game server,
        /// because these choices are mutually exclusive. Setting those toggle values raises their
        /// own handlers, which update Global.
        /// </summary>
        void OnTogServerClick()
        {
            Global.IsUseSpecifiedServer = togServer.value;
            SetSpecifiedServerInputActive(togServer.value);
            if (!togServer.value)
            {
                Global.SpecifiedServerIp = "";
                Global.SpecifiedServerPort = 0;
            }

            if (Global.IsTestGameServer && Global.IsUseSpecifiedServer)
            {
                togTestGameServer.value = false;
            }

            if (Global.IsTestGameServerB && Global.IsUseSpecifiedServer)
            {
                togTestGameServerB.value = false;
            }
        }

        /// <summary>
        /// The inspector assignment wins; otherwise the new node name is tried, then the old one,
        /// and the null-conditional leaves the field null when neither exists. Bound fields start
        /// visible only if the specified-server toggle is already on.
        /// </summary>
        private void BindSpecifiedServerInputFields()
        {
            // 兼容旧预制体+新布局：优先使用 Input_SpecifiedServerIp；旧名字自动绑定到新脚本字段，不需要改 Unity 节点名
            if (m_SpecifiedServerIpInputField == null)
            {
                m_SpecifiedServerIpInputField = objSelectChannel.transform.Find("Input_SpecifiedServerIp")?.GetComponent<UIInput>();
                if (m_SpecifiedServerIpInputField == null)
                {
                    m_SpecifiedServerIpInputField = objSelectChannel.transform.Find("Input_SelfServerIp")?.GetComponent<UIInput>();
                }
            }

            if (m_SpecifiedServerPortInputField == null)
            {
                m_SpecifiedServerPortInputField = objSelectChannel.transform.Find("Input_SpecifiedServerPort")?.GetComponent<UIInput>();
                if (m_SpecifiedServerPortInputField == null)
                {
                    m_SpecifiedServerPortInputField = objSelectChannel.transform.Find("Input_SelfServerPort")?.GetComponent<UIInput>();
                }
            }

            if (m_SpecifiedServerIpInputField != null)
            {
                EventDelegate.Add(m_SpecifiedServerIpInputField.onChange, () =>
                {
                    OnSpecifiedServerInputFieldChange();
                });
                m_SpecifiedServerIpInputField.gameObject.SetActive(togServer.value);
            }

            if (m_SpecifiedServerPortInputField != null)
            {
                EventDelegate.Add(m_SpecifiedServerPortInputField.onChange, () =>
                {
                    OnSpecifiedServerInputFieldChange();
                });
                m_SpecifiedServerPortInputField.gameObject.SetActive(togServer.value);
            }
        }

        /// <summary>
        /// The order matters: server input is applied first, then the shared-cache bootstrap may
        /// replace the path, and the disk-space check runs on that final path. After the install
        /// record is copied, a pending repair deletes the verification cache before verification
        /// starts. A blocked shared cache shows its message with no callback and keeps the current
        /// page.
        /// </summary>
        private void StartEnterNew()
        {
            string gameInstallPath = Global.GetReourceRoot();
            Debug.Log("++++++++start path: "+gameInstallPath);
            ApplySpecifiedServerInput();

            if (ContainsChinese(gameInstallPath))
            {
                Debug.Log("安装路径包含中文，启动可能失败："+ gameInstallPath);
                AlertPanel.Show("安装路径包含中文，请更换成英文路径", OnAlertToCustomInstallPage, true);
                return;
            }

            try
            {
                // May return a different directory than the resource root; only the returned path
                // is checked and used below.
                gameInstallPath = TestSharedYooCacheBootstrap.PrepareOrFallback(gameInstallPath);
            }
            catch (TestSharedYooCacheBootstrap.BlockedException blocked)
            {
                Debug.LogWarning("[TestSharedYoo] blocked ui_notice=shown");
                AlertPanel.Show(blocked.Message, null, false);
                return;
            }

            //自定义安装磁盘大小不够不能安装，需要提示
            if (!InstallDirValidator.CheckFirstInstallSpace(gameInstallPath, out string errorMsg))
            {
                AlertPanel.Show(errorMsg, OnAlertToCustomInstallPage, true);
                return;
            }

            // Runs before FixedLauncher and verification, so the record lands in the directory
            // that is about to be verified.
            CopyInstallRecordToGame(gameInstallPath);   //拷贝安装记录installRecord

            if (_enterRepairMode)
            {
                // The flag is cleared first, so one boot-failure detection deletes the cache at
                // most once per launch.
                _enterRepairMode = false;
                FixedLauncher();
            }

            ShowHidePage(PageState.Loading);
            StartEnter();

        }

        /// <summary>
        /// Exactly one root page stays active; entering the custom install page also refreshes its
        /// path and free-space labels.
        /// </summary>
        private void ShowHidePage(PageState pageState)
        {
            SetPageActive(
                install: pageState == PageState.Install,
                customInstall: pageState == PageState.CustomInstall,
                loading: pageState == PageState.Loading
            );

            if (pageState == PageState.CustomInstall)
            {
                OnCustomInstallPage();
            }
        }

        private void SetPageActive(bool install, bool customInstall, bool loading)
        {
            m_Install.SetActive(install);
            m_CustomInstall.SetActive(customInstall);
            m_loading.SetActive(loading);
        }

        /// <summary>
        /// Shows the current resource root and its drive's free space with two decimals, e.g.
        /// 123.456 becomes "123.46 GB".
        /// </summary>
        void OnCustomInstallPage()
        {
            string gameInstallPath = Global.GetReourceRoot();
            var installLocationLabel = m_InstallationLocation.GetComponent<UILabel>();
            installLocationLabel.text = gameInstallPath; //安装路径
            // 获取磁盘剩余空间
            double freeSpaceGB = DiskSpaceHelper.GetAvailableFreeSpaceGB(gameInstallPath);
            var diskFreeSpaceLabel = m_DiskFreeSpaceLabel.GetComponent<UILabel>(); //磁盘剩余空间
            diskFreeSpaceLabel.text = $"{freeSpaceGB:F2} GB";
            
        }

        /// <summary>
        /// Used both by the custom install page and by the test directory panel
        /// (fromChannelSelection). In the channel case alerts have no callback, so the user stays
        /// on the selector; otherwise dismissing an alert returns to the install page. A cancelled
        /// dialog changes nothing.
        /// </summary>
        void FolderPicker(bool fromChannelSelection = false)
        {
            if (fromChannelSelection && !TestSharedYooCacheBootstrap.CanSelectInstallBase)
            {
                return;
            }

            // Null when called from the selector, so closing an alert there does not switch root
            // pages.
            var onConfigErrorCancel = fromChannelSelection ? null : new InstallerEventDelegate.AlertCallBack(OnAlertConfigError);
            if (WindowsFolderTreeBrowser.TryBrowseFolderTree(
                    out var folderPath,
                    "请选择安装路径"))
            {
                // Separators are normalised and trailing backslashes dropped, so "D:/Games/"
                // becomes "D:\Games" and a chosen drive root "D:\" becomes "D:".
                folderPath = folderPath.Replace('/', '\\').TrimEnd('\\');
                // A bare drive like "D:" gets a fixed subfolder appended and created if missing; a
                // creation failure shows the exception text and leaves the root unchanged.
                if (folderPath.Length == 2 && char.IsLetter(folderPath[0]) && folderPath[1] == ':')
                {
                    folderPath += "\\waby";
                    if (!Directory.Exists(folderPath))
                    {
                        try
                        {
                            Directory.CreateDirectory(folderPath);
                        }
                        catch (Exception ex)
                        {
                            AlertPanel.Show("无法创建安装目录：" + folderPath + "\n" + ex.Message,
                                onConfigErrorCancel, false);
                            return;
                        }
                    }
                }

                if (ContainsChinese(folderPath))
                {
                    Debug.Log("安装路径包含中文："+folderPath);
                }
                
                // A derived test root is passed for validation only outside the shared-base mode;
                // in that mode the validator gets null.
                string testRootForValidation = (fromChannelSelection || TestSharedYooCacheBootstrap.CanSelectInstallBase)
                    ? null : Global.GetTestReourceRoot(folderPath);
                if (!InstallDirValidator.IsValidInstallDir(
                        folderPath,
                        out string validateErrorMsg,
                        testRootForValidation))
                {
                    AlertPanel.Show(validateErrorMsg, onConfigErrorCancel, false);
                    return;
                }

                // The bootstrap may remember the folder and substitute its own active base, and a
                // non-empty scope error aborts without changing the root.
                if (TestSharedYooCacheBootstrap.TryRememberValidatedInstallBase(
                        folderPath, out string activeInstallBase, out string scopeError))
                {
                    if (!string.IsNullOrEmpty(scopeError))
                    {
                        AlertPanel.Show(scopeError, onConfigErrorCancel, false);
                        return;
                    }
                    folderPath = activeInstallBase;
                }

                Debug.Log($"自定义安装路径: {folderPath}");

                var installLocationLabel = m_InstallationLocation.GetComponent<UILabel>();
                installLocationLabel.text = folderPath; //安装路径

                // 获取磁盘剩余空间
                double freeSpaceGB = DiskSpaceHelper.GetAvailableFreeSpaceGB(folderPath);
                Debug.Log($"安装目录所在盘的剩余可用空间: {freeSpaceGB:F2} GB");

                var diskFreeSpaceLabel = m_DiskFreeSpaceLabel.GetComponent<UILabel>();
                diskFreeSpaceLabel.text = $"{freeSpaceGB:F2} GB"; //磁盘剩余空间

                // The root changes only after every check above has passed, and the test directory
                // label is refreshed to match.
                Global.SetReourceRoot(folderPath);
                RefreshTestInstallDirectoryPanel();
            }
        }
        
        public bool ContainsChinese(string s)
        {
            return false;
        }

        void OnTogLocalClick()
        {
            Global.IsLocalTest = togLocal.value;
        }


        /// <summary>
        /// Also shows or hides the A/B toggle and the free-text input that choose which download
        /// source name goes into Global.
        /// </summary>
        void OnTogSelectResClick()
        {
            Global.IsTestSelectResDownload = togSelectResDownload.value;
            togResA.gameObject.SetActive(togSelectResDownload.value);
            inputField.gameObject.SetActive(togSelectResDownload.value);
        }
        
        void OnTogResAClick()
        {
            // The toggle picks between the two fixed names "A" and "B".
            Global.resDownloadFile = togResA.value ? "A" : "B";
        }    
        
        void OnInputFieldChange()
        {
            // An empty input falls back to the A/B toggle, and any text overrides it, e.g. typing
            // "C" sets "C", while clearing it with A on sets "A".
            if(string.IsNullOrEmpty(inputField.value))
                Global.resDownloadFile = togResA.value ? "A" : "B";
            else
                Global.resDownloadFile = inputField.value;
        }
        
        /// <summary>
        /// Turning this server on switches off the specified-server override and the B server,
        /// because only one target may be active. Setting togTestGameServerB.value raises that
        /// toggle's handler, which updates Global.
        /// </summary>
        void OnTogTestGameServerClick()
        {
            Global.IsTestGameServer = togTestGameServer.value;
            if (Global.IsTestGameServer && Global.IsUseSpecifiedServer)
            {
                CloseSpecifiedServerToggle();
            }

            if (Global.IsTestGameServer && Global.IsTestGameServerB)
                togTestGameServerB.value = false;
        }

        /// <summary>
        /// Mirror of OnTogTestGameServerClick for server B, with the same mutual exclusion against
        /// the override and server A.
        /// </summary>
        void OnTogTestGameServerBClick()
        {
            Global.IsTestGameServerB = togTestGameServerB.value;
            if (Global.IsTestGameServerB && Global.IsUseSpecifiedServer)
            {
                CloseSpecifiedServerToggle();
            }

            if (Global.IsTestGameServerB && Global.IsTestGameServer)
                togTestGameServer.value = false;
        }

        /// <summary>
        /// Turning the force toggle off clears the low/high toggles (their handlers update Global)
        /// and the version text; the three sub-controls follow the force toggle's visibility.
        /// </summary>
        void OnTogTestSelectGameServerClick()
        {
            Global.isForceGameServer = togSelectGameServer.value;
            if (togSelectGameServer.value == false)
            {
                togGameServerLow.value = false;
                togGameServerHigh.value = false;
                m_GameServerInputField.value = "";
            }
            
            togGameServerLow.gameObject.SetActive(togSelectGameServer.value);
            togGameServerHigh.gameObject.SetActive(togSelectGameServer.value);
            m_GameServerInputField.gameObject.SetActive(togSelectGameServer.value);
        }

        void OnTogGameServerLowClick()
        {
            // Writes the inverse of the low toggle, so checking low sets the high-version flag to
            // false before the high toggle is cleared.
            Global.isGameServerHighVersion = !togGameServerLow.value;

            if (togGameServerLow.value && togGameServerHigh.value)
            {
                togGameServerHigh.value = false;
            }
        }
        void OnTogGameServerHighClick()
        {
            // Checking high while low is on clears low, and clearing low raises its own handler,
            // which writes the high-version flag again.
            Global.isGameServerHighVersion = togGameServerHigh.value;
            if (togGameServerLow.value && togGameServerHigh.value)
            {
                togGameServerLow.value = false;
            }
        }
        void OnCustomServerInputFieldChange()
        {
            // Both branches store the field's text, so Global.gameServerVersion is "" for an empty
            // field and the typed value otherwise.
            if(string.IsNullOrEmpty(m_GameServerInputField.value))
                Global.gameServerVersion = "";
            else
                Global.gameServerVersion = m_GameServerInputField.value;
        }
        
        /// <summary>
        /// Setting togServer.value raises OnTogServerClick as well; the explicit clears below keep
        /// Global consistent either way.
        /// </summary>
        private void CloseSpecifiedServerToggle()
        {
            togServer.value = false;
            Global.IsUseSpecifiedServer = false;
            Global.SpecifiedServerIp = "";
            Global.SpecifiedServerPort = 0;
            SetSpecifiedServerInputActive(false);
        }

        /// <summary>
        /// Reads both inputs into Global: the IP is trimmed, and the port is kept only if it parses
        /// into 1..65535, e.g. "8080" gives 8080, while "70000", "abc" or a missing field gives 0.
        /// </summary>
        void OnSpecifiedServerInputFieldChange()
        {
            Global.SpecifiedServerIp = m_SpecifiedServerIpInputField == null
                ? ""
                : m_SpecifiedServerIpInputField.value.Trim();

            if (m_SpecifiedServerPortInputField != null &&
                int.TryParse(m_SpecifiedServerPortInputField.value, out int port) &&
                port > 0 && port <= 65535)
            {
                Global.SpecifiedServerPort = port;
            }
            else
            {
                Global.SpecifiedServerPort = 0;
            }
        }

        private void SetSpecifiedServerInputActive(bool isActive)
        {
            if (m_SpecifiedServerIpInputField != null)
            {
                m_SpecifiedServerIpInputField.gameObject.SetActive(isActive);
            }

            if (m_SpecifiedServerPortInputField != null)
            {
                m_SpecifiedServerPortInputField.gameObject.SetActive(isActive);
            }
        }

        /// <summary>
        /// Re-reads the inputs at launch time so the last typed values are used, but only in test
        /// builds with the override switched on.
        /// </summary>
        void ApplySpecifiedServerInput()
        {
            if (!Global.IsTestEve || !Global.IsUseSpecifiedServer)
            {
                return;
            }

            OnSpecifiedServerInputFieldChange();
        }

        /// <summary>
        /// Registers this component as GameManager's coroutine host and caches the progress bar
        /// geometry before any progress callback can arrive. It binds the loading-page buttons,
        /// then starts verification with three callbacks: progress, completion and error.
        /// </summary>
        void StartEnter()
        {
            GameManager.Instance.Behaviour = this; //绑定StartCoroutine

            progressBgWidth = m_progressBg.width;
            progressBgWidthHalf = progressBgWidth >> 1;
            progressBarLight.SetActive(false);
            progressLightPos = progressBarLight.transform.localPosition;
            alertPanel.SetActive(true); // 防止&兼容没有AlterPanel功能的更新成功apk没启动到游戏
            alertPanel.SetActive(false);

            UIEventListener.Get(btnCustomer).onClick = (GameObject go) =>
            {
                OnBtnCustomerClick();
            };

            UIEventListener.Get(btnFixed).onClick = (GameObject go) =>
            {
                OnBtnFixedClick();
            };

            UIEventListener.Get(btnOfficialAccount).onHover = (go, state) =>
            {
                officialTexture.SetActive(state);
            };
            
            startLoadTime = Time.realtimeSinceStartup;
            MonoSingleton<FilesUseable>.GetInstance().StartVerify(LoadUpdateProgress, LoadByPackageResource, LoadResultError); //检查文件显示检查进度|是否全部下载|全部下载后
        }


        /// <summary>
        /// Rebuilds the dropdown from node_select, whose children "0", "3" and "4" must exist.
        /// Every other original child is renamed and hidden, node "4" serves as the template cloned
        /// for each environment and each client line, and the panel is sized from the row counts.
        /// Each new toggle is bound, and the state is then synced from Global.
        /// </summary>
        void BuildChannelSelectionOptions()
        {
            Transform optionTemplate = objSelect.transform.Find("4");
            Transform formalChannelNode = objSelect.transform.Find("0");
            Transform directChannelNode = objSelect.transform.Find("3");

            if (optionTemplate == null || formalChannelNode == null || directChannelNode == null)
            {
                Debug.LogError("线路选择模板不完整，要求 node_select 下存在 0、3、4 节点");
                return;
            }
            GameObject templateObject = optionTemplate.gameObject;

            listObjBtnSelect.Clear();
            testEnvironmentToggles.Clear();
            clientResourceLineToggles.Clear();

            // 旧模板节点改名隐藏，只保留 0、3 两个特殊渠道节点
            var transformCount = objSelect.transform.childCount;
            // Only "0" and "3" stay active and keep their names; renaming the rest keeps later
            // name-based lookups and the key parsing in OnValueChange from matching stale nodes.
            for (int i = 0; i < transformCount; i++)
            {
                Transform child = objSelect.transform.GetChild(i);

                bool keepCatchFishChannelNode = child.name == "0" || child.name == "3";
                if (!keepCatchFishChannelNode)
                {
                    //废弃老内容
                    child.name = "legacy_template_" + child.name;
                }
                child.gameObject.SetActive(keepCatchFishChannelNode);
            }

            LauncherTestInterfaceEnvironment environment;
            int environmentLine;
            bool hasCurrentTestEnvironment =
                Global.TryGetCurrentTestEnvironment(out environment, out environmentLine);
            LauncherTestInterfaceEnvironment[] environments = LauncherTestReleaseLineSettings.InterfaceEnvironments;
            if (hasCurrentTestEnvironment)
            {
                selectedTestEnvironmentId = environment.id;
                selectedClientResourceLine = environmentLine;
            }
            else if (!LauncherTestReleaseLineSettings.TryGetEnvironment(
                         selectedTestEnvironmentId, out _) &&
                     environments.Length > 0)
            {
                selectedTestEnvironmentId = environments[0].id;
                selectedClientResourceLine = 1;
            }

            // Layout example with 5 environments and MaxLine 7: environmentRows 3, lineColumns 5,
            // lineRows 2, panelHeight 370+5*38 = 560, selectionTop 234, lineTop 96, buildTitleY
            // 10, buildDetailsY -216 and buildActionsY -258.
            int maxLine = environments.Length > 0 ? LauncherTestEnvironment.MaxLine : 0;
            int environmentRows = Mathf.CeilToInt(environments.Length / 2f);

            // Client lines use at most five columns, e.g. 7 lines give 5 columns and 2 rows, and
            // zero lines give 0 rows with no division by zero.
            int lineColumns = Mathf.Min(maxLine, 5);
            int lineRows = lineColumns > 0 ? Mathf.CeilToInt(maxLine / (float)lineColumns) : 0;
            // 先创建异步构建详情，再根据实际可见行数计算横幅内部布局与底层背景高度。
            float panelHeight = 370 + (environmentRows + lineRows) * 38;
            float selectionTop = panelHeight * 0.5f - 46;
            float lineTop = selectionTop - environmentRows * 38 - 24;
            float buildTitleY = lineTop - lineRows * 38 - 10;
            float buildDetailsY = lineTop - lineRows * 38 - 28 - TestLineBuildDetailsHeight;
            float buildActionsY = buildDetailsY - 42;

            UISprite panelSprite = objSelect.GetComponent<UISprite>();
            if (panelSprite != null)
            {
                panelSprite.width = 640;
                panelSprite.height = Mathf.CeilToInt(panelHeight);
                panelSprite.depth = ChannelSelectionBackgroundDepth;
            }

            // A trigger BoxCollider covering the whole panel catches clicks on empty space inside
            // the dropdown.
            BoxCollider panelCollider = objSelect.GetComponent<BoxCollider>();
            if (panelCollider == null)
            {
                panelCollider = objSelect.AddComponent<BoxCollider>();
            }
            panelCollider.isTrigger = true;
            panelCollider.size = new Vector3(640, panelHeight, 1);

            // The two special channels sit side by side at the details row height, and their
            // selection comes from Global.CurrChannel.
            ConfigureChannelOption(
                formalChannelNode.gameObject,
                "channel:0",
                "正式",
                new Vector3(-155, buildDetailsY, 0),
                290,
                34,
                SpecialChannelToggleGroup,
                Global.CurrChannel == CurrChannel.RELEASE);
            ConfigureChannelOption(
                directChannelNode.gameObject,
                "channel:3",
                "定向",
                new Vector3(155, buildDetailsY, 0),
                290,
                34,
                SpecialChannelToggleGroup,
                Global.CurrChannel == CurrChannel.HorizonMainMarket);

            // 接口环境按两列创建，客户端资源线在其下方创建独立多行区域。
            for (int index = 0; index < environments.Length; index++)
            {
                LauncherTestInterfaceEnvironment currentEnvironment = environments[index];
                GameObject environmentOption = Instantiate(templateObject);
                environmentOption.transform.SetParent(objSelect.transform, false);
                // Two columns at x -155 and 155, with a new row every two entries, e.g. index 3
                // goes to x 155, one row (38 units) below selectionTop.
                float columnX = -155f + (index % 2) * 310f;
                float rowY = selectionTop - (index / 2) * 38f;
                ConfigureChannelOption(
                    environmentOption,
                    "env:" + currentEnvironment.id,
                    "接口：" + LauncherTestReleaseLineSettings.GetEnvironmentDisplayName(currentEnvironment),
                    new Vector3(columnX, rowY, 0),
                    290,
                    34,
                    TestEnvironmentToggleGroup,
                    hasCurrentTestEnvironment &&
                    string.Equals(currentEnvironment.id, selectedTestEnvironmentId, StringComparison.OrdinalIgnoreCase));
                environmentOption.SetActive(true);
                testEnvironmentToggles[currentEnvironment.id] = environmentOption.GetComponent<UIToggle>();
            }

            // 客户端资源线占用独立多行；每行最多五个，剩余空位留空。
            float lineStartX = -(lineColumns - 1) * 120f * 0.5f;
            for (int lineNumber = 1; lineNumber <= maxLine; lineNumber++)
            {
                int zeroBasedIndex = lineNumber - 1;
                GameObject clientResourceLineOption = Instantiate(templateObject);
                clientResourceLineOption.transform.SetParent(objSelect.transform, false);
                float columnX = lineStartX + zeroBasedIndex % lineColumns * 120f;
                float rowY = lineTop - zeroBasedIndex / lineColumns * 38f;
                ConfigureChannelOption(
                    clientResourceLineOption,
                    "line:" + lineNumber,
                    "客户端线 " + lineNumber,
                    new Vector3(columnX, rowY, 0),
                    112,
                    34,
                    ClientResourceLineToggleGroup,
                    hasCurrentTestEnvironment && lineNumber == selectedClientResourceLine);
                clientResourceLineOption.SetActive(true);
                clientResourceLineToggles[lineNumber] = clientResourceLineOption.GetComponent<UIToggle>();
            }

            formalChannelToggle = formalChannelNode.GetComponent<UIToggle>();
            directChannelToggle = directChannelNode.GetComponent<UIToggle>();
            BindChannelToggle(formalChannelToggle);
            BindChannelToggle(directChannelToggle);
            // Cloned options were appended after the original children, so starting at
            // transformCount binds every environment and line toggle; the done button is created
            // later and stays unbound.
            for (int index = transformCount; index < objSelect.transform.childCount; index++)
            {
                BindChannelToggle(objSelect.transform.GetChild(index).GetComponent<UIToggle>());
            }

            // 线路详情是状态显示，空白区域不响应事件。完成按钮只关闭下拉面板。
            channelSelectionDoneButton = Instantiate(templateObject);
            channelSelectionDoneButton.transform.SetParent(objSelect.transform, false);
            ConfigureChannelOption(
                channelSelectionDoneButton,
                "action:done",
                "完成",
                new Vector3(0, buildActionsY, 0),
                290,
                34,
                0,
                false);
            channelSelectionDoneButton.SetActive(true);
            // Disabling the UIToggle keeps the done button from holding a checked state, so it
            // acts as a plain button.
            UIToggle doneToggle = channelSelectionDoneButton.GetComponent<UIToggle>();
            if (doneToggle != null)
            {
                doneToggle.enabled = false;
            }

            UIEventListener.Get(channelSelectionDoneButton).onClick = delegate
            {
                SetChannelSelectionOpen(false);
            };
            // Placed at buildTitleY, between the line grid and the special channel row.
            BuildTestLineBuildDetails(templateObject, buildTitleY);

            if (!LauncherTestReleaseLineSettings.IsConfigurationValid)
            {
                Debug.LogError("大厅接口环境配置无效，Launcher 仅保留正式和定向选项");
            }

            // Syncs every toggle, label and panel with Global once all options exist.
            RefreshChannelSelectionState();
        }

        /// <summary>
        /// The option's name becomes its key ("env:&lt;id&gt;", "line:&lt;n&gt;", "channel:0",
        /// "channel:3" or "action:..."), which OnValueChange and RefreshChannelToggleVisual parse.
        /// Size, collider, label and depth are set together, so widget and hit area match.
        /// </summary>
        private static void ConfigureChannelOption(GameObject option, string optionKey, string displayName,
            Vector3 localPosition, int width, int height, int toggleGroup, bool selected)
        {
            option.name = optionKey;
            option.transform.localPosition = localPosition;
            option.transform.localScale = Vector3.one;

            UISprite background = option.GetComponent<UISprite>();
            if (background != null)
            {
                background.width = width;
                background.height = height;
                background.depth = 211;
                background.spriteName = "btn_huang_xiao";
            }

            BoxCollider collider = option.GetComponent<BoxCollider>();
            if (collider != null)
            {
                collider.size = new Vector3(width, height, 0);
            }

            UILabel label = option.transform.Find("Label")?.GetComponent<UILabel>();
            if (label != null)
            {
                // A "√ " prefix marks the checked state; RefreshChannelToggleVisual strips and
                // re-adds it whenever the state changes.
                label.text = (selected ? "√ " : "") + displayName;
                label.fontSize = 20;
                label.width = width;
                label.height = height;
                label.depth = 212;
                ApplyTestLabelOutline(label);
            }

            UIToggle toggle = option.GetComponent<UIToggle>();
            if (toggle != null)
            {
                toggle.group = toggleGroup;
                toggle.Set(selected, false);
            }
        }

        private static void ApplyTestLabelOutline(UILabel label)
        {
            label.color = Color.white;
            label.effectStyle = UILabel.Effect.Outline;
            label.effectColor = Color.black;
            label.effectDistance = Vector2.one;
        }

        /// <summary>
        /// Null toggles are skipped; each lambda captures its own toggle parameter, so every
        /// callback reports the toggle that changed.
        /// </summary>
        private void BindChannelToggle(UIToggle toggle)
        {
            if (toggle == null)
            {
                return;
            }

            listObjBtnSelect.Add(toggle);
            EventDelegate.Add(toggle.onChange, delegate { OnValueChange(toggle); });
        }

        private static string GetCurrentChannelDisplayName()
        {
            if (Global.CurrChannel == CurrChannel.RELEASE) return "正式";
            if (Global.CurrChannel == CurrChannel.HorizonMainMarket) return "定向";

            // Test channels show the environment/line name, and anything else without a current
            // test environment shows an unknown-line label.
            return Global.TryGetCurrentTestEnvironment(out LauncherTestInterfaceEnvironment environment, out int line)
                ? LauncherTestEnvironment.GetDisplayName(environment, line)
                : "未知线路";
        }

        void OnBtnEnterClick()
        {
            // Entry is refused while the cleanup panel or an alert is open, or when the test base
            // directory does not validate; the validation also sets confirmedTestInstallBase for
            // DecideStartupFlow.
            if (testCleanupPanel != null || alertPanel.activeSelf || !ValidateTestInstallDirectoryBeforeEnter()) return;
            SetChannelSelectionOpen(false);
            objSelectChannel.SetActive(false);
            NewLaunchPage();
        }

        void OnBtnSelectChannelClick()
        {
            if (alertPanel.activeSelf) return;
            // Toggles the dropdown, except while an alert is visible.
            SetChannelSelectionOpen(!objSelect.activeSelf);
        }

        private void SetChannelSelectionOpen(bool isOpen)
        {
            if (objSelect == null) return;
            objSelect.SetActive(isOpen);
            if (isOpen) RefreshChannelSelectionState();
            // The enter button is hidden while the dropdown is open, so a choice has to be closed
            // before it can be confirmed.
            if (btnSureEnter != null) btnSureEnter.SetActive(!isOpen);
        }

        /// <summary>
        /// While the cleanup panel exists it takes all keyboard handling, and Escape closes it.
        /// Otherwise the feedback shortcut opens its prompt only when the window has focus, no
        /// package is being built and no alert is showing, and Escape closes an open test dropdown.
        /// </summary>
        private void Update()
        {
            if (testCleanupPanel != null)
            {
                if (Input.GetKeyDown(KeyCode.Escape)) CloseTestResourceCleanup();
                return;
            }
            // 渠道日志+Bug上报：Ctrl+F10 或 F11 生成本地 zip，不上传，玩家点击确认后手动发给客服。
            if (Application.isFocused && !_isBuildingFeedbackPackage && !alertPanel.activeInHierarchy && IsFeedbackShortcutPressed())
            {
                ShowFeedbackPrompt();
            }

            if (Global.IsTestEve && objSelect != null && objSelect.activeInHierarchy && Input.GetKeyDown(KeyCode.Escape))
            {
                SetChannelSelectionOpen(false);
            }
       }

        void OnValueChange(UIToggle item)
        {
            RefreshChannelToggleVisual(item);
            if (isUpdatingChannelSelection || !item.value) return;

            int selectedLine;
            if (item.name.StartsWith("env:", StringComparison.Ordinal))
            {
                selectedTestEnvironmentId = item.name.Substring("env:".Length);
                if (LauncherTestReleaseLineSettings.TryGetEnvironment(selectedTestEnvironmentId, out LauncherTestInterfaceEnvironment environment) &&
                    !LauncherTestReleaseLineSettings.IsValidLine(environment, selectedClientResourceLine))
                {
                    selectedClientResourceLine = 1;
                }
                // Re-checks the stored environment and line and unchecks the special channels
                // before Global is updated, since the two kinds exclude each other.
                EnsureTestDimensionSelections();
                ClearSpecialChannelSelections();
                ApplyTestChannelSelection();
            }
            else if (item.name.StartsWith("line:", StringComparison.Ordinal) &&
                int.TryParse(item.name.Substring("line:".Length), out selectedLine))
            {
                selectedClientResourceLine = selectedLine;
                EnsureTestDimensionSelections();
                ClearSpecialChannelSelections();
                ApplyTestChannelSelection();
            }
            else if (item.name == "channel:0" || item.name == "channel:3")
            {
                Global.CurrChannel = item.name == "channel:0"
                    ? CurrChannel.RELEASE : CurrChannel.HorizonMainMarket;
                ClearTestDimensionSelections();
                RefreshClientResourceLineOptions();
                labSelect.text = GetCurrentChannelDisplayName();
                RefreshTestInstallDirectoryPanel();
                SetChannelSelectionOpen(false);//点击切换选择自动关闭下拉面板
            }
        }

        /// <summary>
        /// 特殊渠道与测试环境选择互斥，切换后保留测试侧默认选择。
        /// </summary>
        private void EnsureTestDimensionSelections()
        {
            // Re-checks the stored environment and line toggles under the guard, so these
            // programmatic changes do not loop back into OnValueChange.
            isUpdatingChannelSelection = true;
            try
            {
                if (testEnvironmentToggles.TryGetValue(selectedTestEnvironmentId, out UIToggle environmentToggle))
                {
                    SetChannelToggleState(environmentToggle, true);
                }
                if (clientResourceLineToggles.TryGetValue(selectedClientResourceLine, out UIToggle lineToggle))
                {
                    SetChannelToggleState(lineToggle, true);
                }
            }
            finally { isUpdatingChannelSelection = false; }
        }

        private void ClearSpecialChannelSelections()
        {
            isUpdatingChannelSelection = true;
            try
            {
                // Guarded for null because BuildChannelSelectionOptions returns early when
                // template nodes are missing.
                if (formalChannelToggle != null) SetChannelToggleState(formalChannelToggle, false);
                if (directChannelToggle != null) SetChannelToggleState(directChannelToggle, false);
            }
            finally { isUpdatingChannelSelection = false; }
        }

        private void ClearTestDimensionSelections()
        {
            isUpdatingChannelSelection = true;
            try
            {
                // Unchecks every environment and line toggle, which marks a special channel as the
                // active choice.
                foreach (UIToggle toggle in testEnvironmentToggles.Values)
                {
                    if (toggle != null) SetChannelToggleState(toggle, false);
                }
                foreach (UIToggle toggle in clientResourceLineToggles.Values)
                {
                    if (toggle != null) SetChannelToggleState(toggle, false);
                }
            }
            finally { isUpdatingChannelSelection = false; }
        }

        /// <summary>
        /// Pulls the current test selection from Global when there is one, and under the guard sets
        /// every toggle to match Global.CurrChannel and the stored picks. It then refreshes line
        /// visibility, the header label and the directory panel.
        /// </summary>
        private void RefreshChannelSelectionState()
        {
            bool isTestChannel = Global.TryGetCurrentTestEnvironment(out LauncherTestInterfaceEnvironment currentEnvironment,
                out int currentResourceLine);
            if (isTestChannel)
            {
                selectedTestEnvironmentId = currentEnvironment.id;
                selectedClientResourceLine = currentResourceLine;
            }

            isUpdatingChannelSelection = true;
            try
            {
                SetChannelToggleState(formalChannelToggle, Global.CurrChannel == CurrChannel.RELEASE);
                SetChannelToggleState(directChannelToggle, Global.CurrChannel == CurrChannel.HorizonMainMarket);

                foreach (var item in testEnvironmentToggles)
                {
                    bool selected = isTestChannel && string.Equals(item.Key, selectedTestEnvironmentId, StringComparison.OrdinalIgnoreCase);
                    SetChannelToggleState(item.Value, selected);
                }

                foreach (var item in clientResourceLineToggles)
                {
                    SetChannelToggleState(item.Value, isTestChannel && item.Key == selectedClientResourceLine);
                }
            }
            finally { isUpdatingChannelSelection = false; }

            RefreshClientResourceLineOptions();
            labSelect.text = GetCurrentChannelDisplayName();
            RefreshTestInstallDirectoryPanel();//2025.9.24 根据渠道类型有变更，测试渠道情况下测试目录界面情况
        }

        private void RefreshClientResourceLineOptions()
        {
            LauncherTestInterfaceEnvironment environment;
            int environmentLine;
            bool hasEnvironment =
                Global.TryGetCurrentTestEnvironment(out environment, out environmentLine);
            int maxLine = hasEnvironment
                ? LauncherTestReleaseLineSettings.GetMaxLine(environment)
                : LauncherTestReleaseLineSettings.MaxLine;
            bool fixedSingleLine = hasEnvironment && maxLine == 1;

            foreach (var pair in clientResourceLineToggles)
            {
                UIToggle toggle = pair.Value;
                if (toggle == null) continue;
                toggle.gameObject.SetActive(pair.Key <= maxLine);
                toggle.enabled = !fixedSingleLine;
                BoxCollider optionCollider = toggle.GetComponent<BoxCollider>();
                if (optionCollider != null) optionCollider.enabled = !fixedSingleLine;
            }
            RefreshTestLineBuildDisplay();
        }

        private void SetChannelToggleState(UIToggle toggle, bool selected)
        {
            if (toggle == null) return;
            toggle.Set(selected, false);
            RefreshChannelToggleVisual(toggle);
        }

        /// <summary>
        /// Line toggles are handed to RefreshTestLineBuildButton, which colours them by build
        /// status; other options get the standard sprite, dimmed to 0.85 grey when unchecked, and
        /// their check prefix is rebuilt.
        /// </summary>
        private void RefreshChannelToggleVisual(UIToggle toggle)
        {
            if (toggle == null) return;
            int lineNumber;
            if (toggle.name.StartsWith("line:", StringComparison.Ordinal) &&
                int.TryParse(toggle.name.Substring("line:".Length), out lineNumber))
            {
                RefreshTestLineBuildButton(toggle, lineNumber);
                return;
            }
            UISprite background = toggle.GetComponent<UISprite>();
            if (background != null)
            {
                background.spriteName = "btn_huang_xiao";
                background.color = toggle.value ? Color.white : new Color(0.85f, 0.85f, 0.85f);
            }

            UILabel label = toggle.transform.Find("Label")?.GetComponent<UILabel>();
            if (label != null)
            {
                string plainText = label.text.StartsWith("√ ", StringComparison.Ordinal)
                    ? label.text.Substring(2) : label.text;
                label.text = (toggle.value ? "√ " : "") + plainText;
            }
        }

        /// <summary>
        /// Global is written only after the environment id and line pass validation; an invalid
        /// pair is logged and Global keeps its previous selection.
        /// </summary>
        private void ApplyTestChannelSelection()
        {
            if (!LauncherTestReleaseLineSettings.TryGetEnvironment(selectedTestEnvironmentId, out LauncherTestInterfaceEnvironment environment) ||
                !LauncherTestReleaseLineSettings.IsValidLine(environment, selectedClientResourceLine))
            {
                Debug.LogError("大厅接口环境或客户端资源线选择无效");
                return;
            }

            Global.SelectTestEnvironment(environment.id, selectedClientResourceLine);
            RefreshClientResourceLineOptions();
            labSelect.text = LauncherTestEnvironment.GetDisplayName(environment, selectedClientResourceLine);
            RefreshTestInstallDirectoryPanel();
        }

        void LoadResultError(string msg)
        {
            // A null or empty message from verification falls back to a generic failure text, and
            // feedback instructions are always appended.
            if (string.IsNullOrEmpty(msg)) msg = "文件更新失败，请重启游戏或联系客服";
            AlertPanel.Show(msg + "\n\n如需反馈，请关闭此提示后按 F11 或 Ctrl+F10 生成反馈包，再将 ZIP 发给在线客服。", null, false);
        }

        /// <summary>
        /// Last 10% bucket reported for the current stage; -1 lets the first bucket, even 0, be
        /// reported.
        /// </summary>
        int _lastReportedBucket = -1; // -1 表示尚未上报过
        readonly float _logInterval = 1f; // 可调节：日志频率上限（秒）

        /// <summary>
        /// Static, so it survives scene reloads; NewLaunchPage resets it. A non-zero count switches
        /// a failed start to the missing-files message.
        /// </summary>
        private static int s_UserRepairCount = 0;
        /// <summary>
        /// isStartGamed stops repeated runs and CancelInvoke drops pending delayed calls. A blocked
        /// shared cache resets the flag, so a later call can try again. After a successful run the
        /// config and MyPlayerPrefs get the install path, the boot counts as succeeded and event 2
        /// is sent. A failed run sends event 3, and since isStartGamed stays true the repair button
        /// becomes usable.
        /// </summary>
        void StartGame()
        {
            Debug.Log("StartGame Call---------------------");
            if (isStartGamed) return;
            Debug.Log("StartGame Exce---------------------");
            CancelInvoke("StartGame");
            isStartGamed = true;
            string runAppPath = Global.GetReourceRoot() + "/" + "Catchfish.run";
            string requestedSharedRoot;
            try
            {
                // The path to persist is computed before the game runs, so a blocked cache stops
                // the launch without starting the executable.
                requestedSharedRoot = TestSharedYooCacheBootstrap.GetLegacyRootForPersistence(Global.GetReourceRoot());
            }
            catch (TestSharedYooCacheBootstrap.BlockedException blocked)
            {
                isStartGamed = false;
                Debug.LogWarning("[TestSharedYoo] blocked ui_notice=shown");
                AlertPanel.Show(blocked.Message, null, false);
                return;
            }
            Debug.Log("runApp " + runAppPath);
            if (Global.RunExe(runAppPath, out int procExitCode, out string processExitInfo)) //按照字段启动进程
            {
                MonoSingleton<PreDownloadManger>.GetInstance().StartDownload(); //启动Launcher检查热更下载
                LauncherConfigStore.TryLoad(out m_launcherConfig);
                if (m_launcherConfig == null)
                    m_launcherConfig = new LauncherConfig();
                
                // Written only when the path differs ignoring case, so lastLaunchUtc (round-trip
                // "o" format) records when the stored path last changed.
                if (!string.Equals(m_launcherConfig.lastGoodInstallPath, requestedSharedRoot,
                        StringComparison.OrdinalIgnoreCase))
                {
                    m_launcherConfig.lastGoodInstallPath = requestedSharedRoot;
                    m_launcherConfig.lastLaunchUtc = System.DateTime.UtcNow.ToString("o");
                    LauncherConfigStore.Save(m_launcherConfig);
                }

                if (!string.IsNullOrWhiteSpace(requestedSharedRoot))
                {
                    //这个值也会被游戏APP使用，存储Launcher目录下
                    requestedSharedRoot = Global.ChangeRootDir(requestedSharedRoot);

                    // GetFullPath resolves relative parts and backslashes are normalised; only a
                    // rooted result is stored under LastGoodInstallPath.
                    string semanticRoot = Path.GetFullPath(requestedSharedRoot);
                    semanticRoot = semanticRoot.Replace('/', '\\');
                    if (Path.IsPathRooted(semanticRoot))
                    {
                        MyPlayerPrefs.SetString("LastGoodInstallPath", semanticRoot);
                    }
                }

                // Clears the failure history that DecideStartupFlow reads, so a good launch resets
                // the repair trigger.
                BootFailTracker.MarkBootSucceeded();

                string formatted = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                Debug.Log($"[LaunchInfo] 游戏本体启动成功Time={formatted}");
                long timeStamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var json = JsonUtility.ToJson(new ReportTrackJson
                {
                    time = timeStamp.ToString(),
                    message = "游戏本体启动成功",
                });
                StartCoroutine(EventTrack(json, 2));
                if (MonoSingleton<PreDownloadManger>.GetInstance().IsSilentDownLoadZip)
                    UserFobidden.PlatformAPI_WIN32.HideMe(null);
            }
            else
            {
                Debug.Log($"[LaunchInfo] 游戏进程未成功检测到启动，runApp：" + runAppPath + "\n" + processExitInfo);
                long timeStamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var json = JsonUtility.ToJson(new ReportTrackJson
                {
                    time = timeStamp.ToString(),
                    message = "游戏进程未成功检测到启动，runApp=" + runAppPath + "\n" + processExitInfo
                });
                StartCoroutine(EventTrack(json, 3));
                if(s_UserRepairCount == 0)
                    AlertPanel.Show("游戏进程未成功检测到启动，runApp：" + runAppPath +
                                    "\n可点击“修复”重新校验并修复游戏文件；如需反馈，请关闭提示后按 F11 或 Ctrl+F10 生成反馈包。\n" + processExitInfo, null, false);
                else
                    AlertPanel.Show("必要文件缺失，请关闭此提示后按 F11 或 Ctrl+F10 生成反馈包，再将 ZIP 发给在线客服。", null, false);
            }
        }

        private bool isStartGamed;

        /// <summary>
        /// Completion callback from FilesUseable. The flag ignores a second completion while the
        /// shared cache is still being prepared, and the timer restarts to measure the next phase.
        /// </summary>
        void LoadByPackageResource()
        {
            if (isPreparingSharedCache)
            {
                return;
            }

            Debug.Log($"检查资源及下载共耗时：{Time.realtimeSinceStartup - startLoadTime}");
            startLoadTime = Time.realtimeSinceStartup;
            isPreparingSharedCache = true;
            StartCoroutine(PrepareSharedCacheAndContinue());
        }

        /// <summary>
        /// The refresh reports a blocking error and completion only through callbacks; both are
        /// checked after it ends, because a refresh that ends without either is also treated as
        /// blocking. Then either the YooAsset download runs with LoadByModuleRes as its completion,
        /// or StartGame is scheduled directly.
        /// </summary>
        IEnumerator PrepareSharedCacheAndContinue()
        {
            TestSharedYooCacheBootstrap.BlockedException blockedException = null;
            bool completed = false;
            yield return TestSharedYooCacheBootstrap.RefreshPrivateCache(
                UpdateSharedCacheStatus,
                exception => blockedException = exception,
                () => completed = true);
            // Cleared however the refresh ended, so a later completion callback can start another
            // preparation.
            isPreparingSharedCache = false;

            if (blockedException != null)
            {
                Debug.LogWarning("[TestSharedYoo] blocked ui_notice=shown");
                AlertPanel.Show(blockedException.Message, null, false);
                yield break;
            }
            if (!completed)
            {
                Debug.LogError("[TestSharedYoo] refresh_bypassed stage=refresh_coroutine error_code=completion_missing effective_mode=blocked");
                AlertPanel.Show("测试共享缓存准备未完成，请重启 Launcher 后再试", null, false);
                yield break;
            }

            if (AppUpdate.isLaunchDownloadRes)
            {
                YooAssetInit.Instance.Init();
                YooAssetInit.Instance.StartDownload(LoadUpdateProgress, LoadByModuleRes);
            }
            else
            {
                LoadByModuleRes();
            }
        }

        private void UpdateSharedCacheStatus(int processed, int total)
        {
            if (m_percent == null) return;
            // Shows a count only when total is positive and processed non-negative, e.g. (3, 10)
            // shows 3/10 and (0, 0) shows the plain text.
            m_percent.text = total > 0 && processed >= 0
                ? $"正在准备共享资源（{processed}/{total}）…"
                : "正在准备共享资源…";
        }

        void LoadByModuleRes()
        {
            // Delays StartGame by one second via Invoke by name; StartGame cancels any other
            // pending invoke when it runs.
            Invoke("StartGame", 1.0f);
        }
        bool isPreparingSharedCache;
        void LoadUpdateProgress(float percent, string tips)
        {
            if (percent * m_progressBg.width < m_progress.width)
                m_progress.width = 0;

            // The bar width is percent times the background width, e.g. 0.456 on a 600 background
            // gives 273, and the text shows the truncated percentage 45%.
            m_progress.width = (int)(percent * m_progressBg.width);
            m_percent.text = tips + "    " + ((int)(percent * 100)).ToString() + "%";
            ReportPercentTrack(percent, tips);

            // The light follows the bar's right edge, centred on the background, and hides once
            // progress reaches 100%.
            progressLightPos.x = progressBgWidth * percent - progressBgWidthHalf;
            progressBarLight.transform.localPosition = progressLightPos;
            progressBarLight.SetActive(percent < 1);
            
        }

        void OnBtnCustomerClick()
        {
            Global.OpenCustomerServiceAgent();
        }

        /// <summary>
        /// Refused until StartGame has run at least once. After confirmation the verification cache
        /// is deleted, the repair count goes up and StartEnterNew runs the whole check and download
        /// flow again.
        /// </summary>
        void OnBtnFixedClick()
        {
            if (!isStartGamed)
            {
                AlertPanel.Show("当前正在资源校验中，请稍后再试", null, false);
                return;
            }
            
            AlertPanel.Show(
                "将重新校验并修复游戏文件。Launcher 会删除本地校验缓存，并重新走现有资源校验下载流程。是否继续？",
                (int type) =>
                {
                    if (type != AlertPanel.YES) return;

                    FixedLauncher();

                    s_UserRepairCount++;
                    
                    StartEnterNew();
                },
                true);
        }

        /// <summary>
        /// Resetting isStartGamed lets the next verification end in a new StartGame. Only the
        /// check_version_md5 cache file is deleted, and its existence before and after is recorded
        /// for the feedback package.
        /// </summary>
        void FixedLauncher()
        {
            isStartGamed = false;

            string gameInstallPath = Global.GetReourceRoot();
            string verifyVersionCacheFile = gameInstallPath + "/" + "check_version_md5";
            RalroNor.Diagnostics.FeedbackPackageBuilder.RecordRepairAction(
                "before_repair",
                "check_version_md5=" + verifyVersionCacheFile + ", exists=" + File.Exists(verifyVersionCacheFile));

            // 修复只删除本地校验缓存(check_version_md5)，之后重新走校验、下载修复流程
            if (File.Exists(verifyVersionCacheFile))
            {
                File.Delete(verifyVersionCacheFile);
            }
            RalroNor.Diagnostics.FeedbackPackageBuilder.RecordRepairAction(
                "after_repair",
                "check_version_md5=" + verifyVersionCacheFile + ", exists=" + File.Exists(verifyVersionCacheFile));
        }
        
        //隐藏快捷键（Ctrl+F10 或 F11）：生成问题反馈包。
        static bool IsFeedbackShortcutPressed()
        {
            // Only an exact combination counts: F11 alone or Ctrl+F10 return true, while F10
            // alone, Ctrl+F11 or any Alt, Shift, Command or Windows modifier return false.
            bool f10 = Input.GetKeyDown(KeyCode.F10);
            bool f11 = Input.GetKeyDown(KeyCode.F11);
            if (!f10 && !f11) return false;

            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool hasOtherModifier = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)
                || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)
                || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand)
                || Input.GetKey(KeyCode.LeftWindows) || Input.GetKey(KeyCode.RightWindows);
            if (hasOtherModifier) return false;
            return ctrl ? f10 : f11;
        }

        /// <summary>
        /// Building starts only on YES; any other answer closes the prompt without building.
        /// </summary>
        void ShowFeedbackPrompt()
        {
            AlertPanel.Show(
                "将收集日志、崩溃、设备及网络信息。\n仅生成本地 ZIP，不会自动上传。\n生成后请手动发给客服。是否继续？",
                (int type) =>
                {
                    if (type != AlertPanel.YES) return;
                    StartCoroutine(BuildFeedbackPackage());
                },
                true);
        }

        private bool _isBuildingFeedbackPackage;
        /// <summary>
        /// The flag stops Update from offering the prompt again while the builder runs. On success
        /// the summary goes to the clipboard and Explorer opens on the ZIP, and the follow-up
        /// alert's callback does both again for any button. On failure, or with no result, the
        /// error and staging path are shown.
        /// </summary>
        IEnumerator BuildFeedbackPackage()
        {
            _isBuildingFeedbackPackage = true;
            RalroNor.Diagnostics.FeedbackPackageResult result = null;
            var builder = new RalroNor.Diagnostics.FeedbackPackageBuilder();
            yield return StartCoroutine(builder.Build(
                OnFeedbackProgress, r => result = r));
            _isBuildingFeedbackPackage = false;

            if (result != null && result.Success)
            {
                GUIUtility.systemCopyBuffer = result.SummaryText ?? "";
                OpenFeedbackPackage(result.ZipPath);
                AlertPanel.Show("反馈包已生成，摘要已复制。\n请将打开目录中的 ZIP 发给客服。\n点击确定可再次打开目录。",
                    type =>
                    {
                        GUIUtility.systemCopyBuffer = result.SummaryText ?? "";
                        OpenFeedbackPackage(result.ZipPath);
                    },
                    false);
            }
            else
            {
                string error = result == null ? "未知错误" : result.ErrorMessage;
                string staging = result == null ? "" : result.StagingPath;
                AlertPanel.Show("问题反馈包生成失败：\n" + error + "\n\n临时目录：\n" + staging + "\n\n请重试，或把该错误截图发给客服。", null, false);
            }
        }

        void OnFeedbackProgress(string progress)
        {
            Debug.Log("[FeedbackPackage] " + progress);
            // Progress is mirrored into the loading label when it exists, since the builder can
            // run from the selector before the loading page is set up.
            if (m_percent != null)
            {
                m_percent.text = progress;
            }
        }

        /// <summary>
        /// An existing ZIP is selected in Explorer; otherwise its folder is opened if present.
        /// Process start failures are only logged.
        /// </summary>
        void OpenFeedbackPackage(string zipPath)
        {
            try
            {
                if (File.Exists(zipPath))
                {
                    Process.Start("explorer.exe", "/select,\"" + zipPath.Replace('/', '\\') + "\"");
                    return;
                }

                string folder = Path.GetDirectoryName(zipPath);
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                {
                    Process.Start("explorer.exe", "\"" + folder + "\"");
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("打开反馈包目录失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 将installRecord文件复制到安装目录根目录（预安装标记）
        /// 覆盖安装时DownloadFilesYoo会跳过此文件，所以不会残留
        /// </summary>
        void CopyInstallRecordToGame(string gameInstallPath)
        {
            // 读取Launcher同目录的installRecord文件
            string installRecordIni = Path.Combine(
                Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), 
                "installRecord");
            
            // 目标路径：安装目录根目录
            string targetFile = Path.Combine(gameInstallPath, "installRecord");
            
            // 拷贝文件
            if (File.Exists(installRecordIni))
            {
                // The installRecord next to the launcher executable is copied only if it exists;
                // the target directory is created first because a new install may not have it, and
                // an existing copy is overwritten.
                try
                {
                    Directory.CreateDirectory(gameInstallPath);
                    File.Copy(installRecordIni, targetFile, true);
                }
                catch
                {
                    // Copy failures are logged and launching continues.
                    Debug.LogWarning("拷贝installRecord文件到自定义目录失败");
                }
            }
        }

        private void ReportPercentTrack(float percent, string tips)
        {
            // 阶段键 = tips 去掉括号后缀（包括半角/全角），避免每次等待的小数抖动导致阶段抖动
            string stageKey = tips ?? "";
            // The stage key is the text before the first half-width or full-width parenthesis,
            // trimmed and stripped of trailing colons, e.g. a tip with a changing size in
            // parentheses keeps one key. A parenthesis at index 0 leaves the text whole because
            // cut must be positive.
            int fullWidthParen = stageKey.IndexOf('（');
            int halfWidthParen   = stageKey.IndexOf('(');
            int cut = -1;
            if (fullWidthParen >= 0 && halfWidthParen >= 0) cut = Math.Min(fullWidthParen, halfWidthParen);
            else cut = fullWidthParen >= 0 ? fullWidthParen : halfWidthParen;
            if (cut > 0) stageKey = stageKey.Substring(0, cut);
            stageKey = stageKey.Trim().TrimEnd('：', ':').Trim();

            // A new stage resets the bucket, so each stage reports from its own 0%.
            if (_lastStageKey != stageKey)
            {
                _lastStageKey = stageKey;
                _lastReportedBucket = -1; // 切阶段就重置
            }

            int pct = Mathf.Clamp((int)(percent * 100f), 0, 100);
            // Reports once per 10% step, e.g. 0.37 gives bucket 30, 0.39 stays 30 and is skipped,
            // 0.41 reports 40. Values are clamped to 0..100, and 100 forms its own bucket.
            int bucket = pct >= 100 ? 100 : (pct / 10) * 10;

            if (bucket > _lastReportedBucket)
            {
                _lastReportedBucket = bucket;
                var formatted = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                Debug.Log($"[LaunchInfo] {m_percent.text}  Time={formatted}");
                var timeStamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                string json = JsonUtility.ToJson(new ReportTrackJson
                {
                    time = timeStamp.ToString(),
                    message = m_percent.text,
                });
                StartCoroutine(EventTrack(json, 1));
            }
        }

        /// <summary>
        /// The MAC address comes first; if it is blank or throws, Unity's device identifier is
        /// used, and an empty string when that fails too.
        /// </summary>
        static string GetDeviceIdSafe()
        {
            try
            {
                string mac = PlatformAPI.GetMacAddress();
                if (!string.IsNullOrWhiteSpace(mac))
                    return mac;
            }
            catch { /* 获取失败时回退 */ }

            try
            {
                return UnityEngine.SystemInfo.deviceUniqueIdentifier ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The URL is built inside try/catch because C# forbids yield return inside a try with a
        /// catch clause; a build error ends the coroutine. Parameters are URI-escaped, the sign is
        /// the MD5 of the pid with a fixed salt constant, a blank agent id becomes "0", and failed
        /// requests are only logged.
        /// </summary>
        IEnumerator EventTrack(string extraDataJson, int eventReason = 0, int eventType = 0, int userId = 0)
        {
            string finalUrl;
            try
            {
                string pid = string.IsNullOrWhiteSpace(Global.agentId) ? "0" : Global.agentId;
                string sign = MD5Util.GetMD5String(pid + "YOUR_SIGN_SALT"); //验证签名：用于防止用户直接引用
                string deviceId = GetDeviceIdSafe();
                finalUrl = Global.GetInterfaceURL()
                           + "/version/reportLaunch.do?pid=" + pid
                           + "&deviceId=" + Uri.EscapeDataString(deviceId)
                           + "&userId=" + userId
                           + "&eventType=" + eventType
                           + "&eventReason=" + eventReason
                           + "&sign=" + Uri.EscapeDataString(sign ?? "")
                           + "&extraData=" + Uri.EscapeDataString(extraDataJson ?? "{}");
            }
            catch (Exception ex)
            {
                Debug.LogError("upload failed (build url/sign): " + ex);
                yield break;
            }

            using (var webRequest = UnityWebRequest.Get(finalUrl))
            {
                Debug.Log($"[LaunchTrack]:{finalUrl}");
                yield return webRequest.SendWebRequest();
                if (webRequest.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("upload failed (request): " + webRequest.error + "\n" + finalUrl);
                }
                
            }
        }

        private void BuildTestInstallDirectoryPanel()
        {
            // Created at runtime under the selector on the same layer, anchored 40 pixels above
            // the bottom edge, and drawn below the dropdown through its lower depths.
            testInstallDirectoryPanel = new GameObject("TestInstallDirectory");
            testInstallDirectoryPanel.layer = objSelectChannel.layer;
            testInstallDirectoryPanel.transform.SetParent(objSelectChannel.transform, false);

            UIAnchor anchor = testInstallDirectoryPanel.AddComponent<UIAnchor>();
            anchor.side = UIAnchor.Side.Bottom;
            anchor.pixelOffset = new Vector2(0, 40);

            UISprite background = testInstallDirectoryPanel.AddComponent<UISprite>();
            background.atlas = objSelect.GetComponent<UISprite>().atlas;
            background.spriteName = "mask";
            background.type = UIBasicSprite.Type.Sliced;
            background.width = 1100;
            background.height = 68;
            background.depth = 110;

            testInstallDirectoryLabel = CreateTestDirectoryLabel("Path", new Vector3(-200, 13, 0), 650, 28, 20);
            CreateTestDirectoryLabel("Hint", new Vector3(-200, -16, 0), 650, 22, 16).text = "各测试线路从此基础目录派生；更改目录不会搬迁或删除旧资源。";

            UIEventListener.Get(CreateTestDirectoryButton(testInstallDirectoryPanel.transform, "ChangeDirectory", "更改目录",
                    new Vector3(225, 0, 0), 140, 34, 111)).onClick = delegate
            {
                // Opens the picker in channel mode, which returns at once when the shared base
                // cannot be selected.
                if (!alertPanel.activeSelf) FolderPicker(true);
            };
            UIEventListener.Get(CreateTestDirectoryButton(testInstallDirectoryPanel.transform, "ClearTestResources", "清空本套测试资源",
                    new Vector3(425, 0, 0), 210, 34, 111)).onClick = delegate
            {
                ShowTestResourceCleanup();
            };

            RefreshTestInstallDirectoryPanel();
        }

        /// <summary>
        /// The label is created under the directory panel by CreateTestDirectoryLabel and then
        /// moved under the button, one depth above its background.
        /// </summary>
        private GameObject CreateTestDirectoryButton(Transform parent, string name, string text,
            Vector3 position, int width, int height, int depth)
        {
            GameObject button = new GameObject(name);
            button.layer = objSelectChannel.layer;
            button.transform.SetParent(parent, false);
            button.transform.localPosition = position;

            UISprite background = button.AddComponent<UISprite>();
            background.atlas = objSelect.GetComponent<UISprite>().atlas;
            background.spriteName = "btn_huang_xiao";
            background.type = UIBasicSprite.Type.Sliced;
            background.width = width;
            background.height = height;
            background.depth = depth;

            BoxCollider collider = button.AddComponent<BoxCollider>();
            collider.isTrigger = true;
            collider.size = new Vector3(width, height, 1);

            UILabel label = CreateTestDirectoryLabel("Label", Vector3.zero, width, height, 20);
            label.transform.SetParent(button.transform, false);
            label.depth = depth + 1;
            label.alignment = NGUIText.Alignment.Center;
            label.text = text;
            return button;
        }

        /// <summary>
        /// Labels are first parented to testInstallDirectoryPanel, so that panel must exist before
        /// any call; cleanup labels are reparented afterwards. Encoding is off, so square brackets
        /// in paths show literally and are not read as NGUI colour codes.
        /// </summary>
        private UILabel CreateTestDirectoryLabel(string name, Vector3 position, int width, int height, int size)
        {
            GameObject labelObject = new GameObject(name);//创建文本节点
            labelObject.layer = objSelectChannel.layer;
            labelObject.transform.SetParent(testInstallDirectoryPanel.transform, false);
            UILabel label = labelObject.AddComponent<UILabel>();
            label.ambigiousFont = labSelect.ambigiousFont;
            label.fontSize = size;
            label.width = width;
            label.height = height;
            label.depth = 112;
            ApplyTestLabelOutline(label);
            label.supportEncoding = false;
            label.alignment = NGUIText.Alignment.Left;
            label.overflowMethod = UILabel.Overflow.ShrinkContent;
            labelObject.transform.localPosition = position;//将节点放置到指定位置
            return label;
        }

        private static string GetConfiguredTestInstallBase()
        {
            // Returns the config's last good path, or empty when no config loads.
            return LauncherConfigStore.TryLoad(out LauncherConfig config) && config != null
                ? config.lastGoodInstallPath : string.Empty;
        }

        private void RefreshTestInstallDirectoryPanel()
        {//根据渠道和接口选择状态来决定测试安装目录面板
            // Shown only while the shared test base is selectable. A path that cannot resolve
            // throws and is shown as invalid rather than breaking the refresh.
            if (testInstallDirectoryPanel == null) return;
            bool visible = TestSharedYooCacheBootstrap.CanSelectInstallBase;
            testInstallDirectoryPanel.SetActive(visible);
            if (!visible) return;

            try
            {
                string effectiveBase = TestSharedYooCacheBootstrap.GetInstallBaseForSelection(GetConfiguredTestInstallBase());
                testInstallDirectoryLabel.text = "测试资源基础目录：" +
                    (string.IsNullOrEmpty(effectiveBase) ? "未选择，请点击右侧更改目录" : effectiveBase);
            }
            catch (Exception)
            {
                testInstallDirectoryLabel.text = "测试资源基础目录无效，请点击右侧更改目录";
            }
        }

        private bool ValidateTestInstallDirectoryBeforeEnter()
        {
            // Cleared first, so a failed check leaves no older base for DecideStartupFlow to use;
            // outside the shared-base mode the check passes and the normal config flow applies.
            confirmedTestInstallBase = null;
            if (!TestSharedYooCacheBootstrap.CanSelectInstallBase) return true;
            if (!TestSharedYooCacheBootstrap.TryValidateStartupInstallBase(
                    GetConfiguredTestInstallBase(),
                    out string healthyBase,
                    out string scopeError))
            {
                // A false result means no usable base is configured; the user stays on the
                // selector.
                AlertPanel.Show("请先使用线路页底部的“更改目录”选定测试资源基础目录，再确认进入。", null, false);
                return false;
            }

            if (!string.IsNullOrEmpty(scopeError))
            {
                AlertPanel.Show(scopeError + "\n请使用线路页底部的“更改目录”。", null, false);
                return false;
            }

            // Set as the root here and used again by DecideStartupFlow, so NewLaunchPage starts
            // with the validated base.
            confirmedTestInstallBase = healthyBase;
            Global.SetReourceRoot(confirmedTestInstallBase);
            return true;
        }

        /// <summary>
        /// Only one fetch runs at a time; the display switches to a refreshing state before the
        /// request starts. A 20-second timeout bounds the wait. On a network or parse error, the
        /// records from the last good fetch stay in place and the status line names their time.
        /// </summary>
        private IEnumerator FetchTestLineBuildInfo()
        {
            if (!Global.IsTestEve) yield break;
            if (isFetchingTestLineBuilds) yield break;
            isFetchingTestLineBuilds = true;
            RefreshTestLineBuildDisplay();
            using (var request = UnityWebRequest.Get(TestLineBuildInfoUrl))
            {
                // Kept in a field so OnDestroy can abort the request mid-flight; it is cleared
                // before the using block disposes it.
                testLineBuildRequest = request;
                request.timeout = 20;
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    testLineBuildError = "打包信息暂时无法获取，请连接公司内网后刷新。";
                    Debug.LogWarning($"[TestLineBuildInfo] 拉取失败 http={request.responseCode} error={request.error}");
                }
                else
                {
                    try
                    {
                        testLineBuilds = LauncherTestLineBuildInfo.ParseRecords(request.downloadHandler.text);
                        testLineBuildFetchedAt = DateTime.Now;
                        testLineBuildError = null;
                        Debug.Log($"[TestLineBuildInfo] 已更新 {testLineBuilds.Count} 条测试线路的打包信息");
                    }
                    catch (Exception e)
                    {
                        testLineBuildError = "打包信息格式异常，请稍后刷新。";
                        Debug.LogWarning("[TestLineBuildInfo] 解析失败：" + e.Message);
                    }
                }
                testLineBuildRequest = null;
            }

            isFetchingTestLineBuilds = false;
            RefreshTestLineBuildDisplay();
        }

        /// <summary>
        /// Elements sit at fixed offsets below top, e.g. top 10 puts details at -18, the sync
        /// status at -128, the legend at -152 and the two buttons at -167.
        /// </summary>
        private void BuildTestLineBuildDetails(GameObject template, float top)
        {
            testLineBuildTitle = CreateTestLineBuildLabel("BuildTitle", -294, top, 588, 24, 18);
            testLineBuildDetails = CreateTestLineBuildLabel("BuildDetails", -294, top - 28, 588, 104, 18);
            testLineBuildSyncStatus = CreateTestLineBuildLabel("BuildSyncStatus", -294, top - 138, 588, 22, 14);
            testLineBuildSyncStatus.color = new Color(0.8f, 0.8f, 0.8f);
            testLineBuildRefreshButton = CreateTestLineBuildButton(template, "action:refresh-build", "刷新信息",
                new Vector3(-235, top - 177, 0), 118);
            UIEventListener.Get(testLineBuildRefreshButton).onClick = delegate
            {
                StartCoroutine(FetchTestLineBuildInfo());
            };
            testLineBuildJenkinsButton = CreateTestLineBuildButton(template, "action:open-build", "Jenkins 详情",
                new Vector3(-92, top - 177, 0), 140);
            UIEventListener.Get(testLineBuildJenkinsButton).onClick = delegate
            {
                // Opens the selected line's build page only when its record has a link; otherwise
                // the click does nothing.
                LauncherTestLineBuildInfo info = GetSelectedTestLineBuildInfo();
                if (!string.IsNullOrEmpty(info?.JenkinsUrl)) Application.OpenURL(info.JenkinsUrl);
            };
            CreateTestLineBuildLabel("BuildLegend", -6, top - 162, 300, 34, 14).text =
                "绿：上次成功  黄：有记录\n灰：暂无线路信息  √：当前选中";
        }

        private UILabel CreateTestLineBuildLabel(string name, float x, float y, int width, int height, int size)
        {
            GameObject labelObject = new GameObject(name);
            labelObject.layer = objSelect.layer;
            labelObject.transform.SetParent(objSelect.transform, false);
            UILabel label = labelObject.AddComponent<UILabel>();
            label.ambigiousFont = labSelect.ambigiousFont;
            label.pivot = UIWidget.Pivot.TopLeft;
            label.fontSize = size;
            label.width = width;
            label.height = height;
            label.depth = 212;
            ApplyTestLabelOutline(label);
            label.supportEncoding = false;
            label.alignment = NGUIText.Alignment.Left;
            label.overflowMethod = UILabel.Overflow.ShrinkContent;
            labelObject.transform.localPosition = new Vector3(x, y, 0);
            return label;
        }

        private GameObject CreateTestLineBuildButton(GameObject template, string key, string text, Vector3 position, int width)
        {
            GameObject option = Instantiate(template);
            option.transform.SetParent(objSelect.transform, false);
            ConfigureChannelOption(option, key, text, position, width, 32, 0, false);
            option.GetComponent<UIToggle>().enabled = false;
            option.SetActive(true);
            return option;
        }

        /// <summary>
        /// Returns null before the first successful fetch and for environment/line pairs with no
        /// record.
        /// </summary>
        private LauncherTestLineBuildInfo GetTestLineBuildInfo(string environmentId, int line)
        {
            return testLineBuilds != null &&
                testLineBuilds.TryGetValue(LauncherTestLineBuildInfo.GetKey(environmentId, line), out LauncherTestLineBuildInfo info)
                    ? info : null;
        }

        private LauncherTestLineBuildInfo GetSelectedTestLineBuildInfo()
        {
            return Global.TryGetCurrentTestEnvironment(out LauncherTestInterfaceEnvironment environment, out int line)
                ? GetTestLineBuildInfo(environment.id, line) : null;
        }

        private void RefreshTestLineBuildButton(UIToggle toggle, int line)
        {
            bool hasEnvironment = Global.TryGetCurrentTestEnvironment(out LauncherTestInterfaceEnvironment environment, out int selectedLine);
            LauncherTestLineBuildInfo info = hasEnvironment ? GetTestLineBuildInfo(environment.id, line) : null;
            bool succeeded = info != null && info.Succeeded;
            UISprite background = toggle.GetComponent<UISprite>();
            if (background != null)
            {
                background.spriteName = info == null ? "btn_hui_da" : succeeded ? "btn_lv_xiao" : "btn_huang_xiao";
                background.color = toggle.value ? Color.white : new Color(0.85f, 0.85f, 0.85f);
            }
            UILabel label = toggle.transform.Find("Label")?.GetComponent<UILabel>();
            if (label != null)
            {
                bool fixedSingleLine = hasEnvironment && LauncherTestReleaseLineSettings.GetMaxLine(environment) == 1;
                label.text = (toggle.value ? "√ " : "") + (fixedSingleLine ? "固定线路 1" : "客户端线 " + line);
                label.fontSize = 18;
                label.supportEncoding = false;
                ApplyTestLabelOutline(label);
            }
        }

        /// <summary>
        /// Called before the details widgets exist during setup, so line buttons are refreshed
        /// first and the guard covers only the details. The open-build button is hidden at each
        /// refresh and shown again only when the selected record has a link.
        /// </summary>
        private void RefreshTestLineBuildDisplay()
        {
            foreach (KeyValuePair<int, UIToggle> item in clientResourceLineToggles) if (item.Value != null) RefreshTestLineBuildButton(item.Value, item.Key);
            if (testLineBuildDetails == null) return;
            testLineBuildRefreshButton.transform.Find("Label").GetComponent<UILabel>().text = isFetchingTestLineBuilds ? "正在刷新…" : "刷新信息";
            testLineBuildRefreshButton.GetComponent<BoxCollider>().enabled = !isFetchingTestLineBuilds;
            testLineBuildJenkinsButton.SetActive(false);
            if (isFetchingTestLineBuilds)
            {
                testLineBuildSyncStatus.text = "正在后台获取打包信息，可继续选择线路。";
            }
            else if (testLineBuildError != null)
            {
                testLineBuildSyncStatus.text = testLineBuildError + (testLineBuilds == null ? "" : $" 显示 {testLineBuildFetchedAt:HH:mm:ss} 的缓存信息。");
            }
            else
            {
                testLineBuildSyncStatus.text = testLineBuilds == null ? "等待获取打包信息。" : $"信息更新于 {testLineBuildFetchedAt:HH:mm:ss}；结果来自飞书打包记录。";
            }

            if (!Global.TryGetCurrentTestEnvironment(out LauncherTestInterfaceEnvironment environment, out int line))
            {
                testLineBuildTitle.text = "测试线路打包详情";
                testLineBuildDetails.text = "选择上方的测试接口和客户端线路，查看对应打包信息。";
                return;
            }

            testLineBuildTitle.text = LauncherTestReleaseLineSettings.GetEnvironmentDisplayName(environment) +
                " / 客户端线 " + line;
            LauncherTestLineBuildInfo info = GetTestLineBuildInfo(environment.id, line);
            if (info == null)
            {
                testLineBuildDetails.text = testLineBuilds == null ? "暂无打包信息。" : "飞书表格尚未登记此接口与客户端线路。\n分支、负责人及上次打包结果暂无记录。";
                return;
            }

            // Build times are converted to UTC+8 before formatting; a missing time shows the
            // no-record text.
            string buildTime = info.BuildTime.HasValue
                ? info.BuildTime.Value.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd HH:mm:ss") + "（北京时间）"
                : "暂无记录";
            testLineBuildDetails.text =
                "分支：" + ShowBuildValue(info.Branch) + "\n" +
                "负责人：" + ShowBuildValue(info.Owner) + "    上次打包：" + ShowBuildValue(info.Result) + "\n" +
                "打包时间：" + buildTime + "\n" +
                "打包机：" + ShowBuildValue(info.BuildMachine);
            if (!info.Succeeded) testLineBuildDetails.text += "\n可能仍有历史可用版本，可尝试进入。";
            // With several records for one line, the details note that only the latest build is
            // shown.
            if (info.RecordCount > 1) testLineBuildDetails.text += $"\n同线路登记 {info.RecordCount} 条分支，展示最近一次打包记录。";
            testLineBuildJenkinsButton.SetActive(!string.IsNullOrEmpty(info.JenkinsUrl));
        }

        private static string ShowBuildValue(string value)
        {
            return string.IsNullOrEmpty(value) ? "暂无记录" : value;
        }


        /// <summary>
        /// Refused while an alert or another cleanup panel is open; a failed plan shows its reason.
        /// Otherwise it builds a modal panel beside the selector, hides the selector and quit
        /// button, and enables confirm only when the plan lists paths. CloseTestResourceCleanup
        /// later restores the hidden controls.
        /// </summary>
        private void ShowTestResourceCleanup()
        {
            if (alertPanel.activeSelf || testCleanupPanel != null) return;
            string reason;
            if (!TestSharedYooCacheBootstrap.TryCreateCleanupPlan(GetConfiguredTestInstallBase(), out cleanupPlan, out reason))
            {
                AlertPanel.Show(reason, null, false);
                return;
            }
            SetChannelSelectionOpen(false);
            testCleanupPanel = new GameObject("TestResourceCleanup");
            testCleanupPanel.layer = objSelectChannel.layer;
            testCleanupPanel.transform.SetParent(objSelectChannel.transform.parent, false);
            testCleanupPanel.AddComponent<UIAnchor>().side = UIAnchor.Side.Center;
            UISprite sprite = testCleanupPanel.AddComponent<UISprite>();
            sprite.atlas = objSelect.GetComponent<UISprite>().atlas;
            sprite.spriteName = "mask";
            sprite.type = UIBasicSprite.Type.Sliced;
            sprite.width = 1100;
            sprite.height = 630;
            sprite.depth = 200;
            // The trigger collider covers the whole panel, so clicks cannot reach widgets behind
            // it.
            BoxCollider collider = testCleanupPanel.AddComponent<BoxCollider>();
            collider.isTrigger = true;
            collider.size = new Vector3(1100, 630, 1);
            CreateCleanupLabel("Title", 280, 35, 28).text = "清空本套测试资源";
            CreateCleanupLabel("Scope", 208, 96, 20).text =
                "基础目录：" + cleanupPlan.BaseRoot +
                "\n范围：本目录对应的全部测试线路、共享池及临时目录（仅列出已存在目录）。" +
                "\n不清理正式、旧版或其他基础目录的资源；保留基础目录和路径设置。" +
                "\n确认后永久删除，无法撤销。下次进入线路将重新下载本套所需资源。";
            cleanupPathsLabel = CreateCleanupLabel("Paths", 15, 260, 20);
            cleanupPageLabel = CreateCleanupLabel("Page", -146, 28, 18);
            cleanupPageLabel.alignment = NGUIText.Alignment.Center;
            cleanupStatusLabel = CreateCleanupLabel("Status", -218, 62, 20);
            cleanupPreviousButton = CreateCleanupButton("Previous", "上一页", -135, -177, 160);
            cleanupNextButton = CreateCleanupButton("Next", "下一页", 135, -177, 160);
            // Page indexes may go out of range here; RefreshCleanupPreview clamps them before
            // drawing.
            UIEventListener.Get(cleanupPreviousButton).onClick = delegate { cleanupPage--; RefreshCleanupPreview(); };
            UIEventListener.Get(cleanupNextButton).onClick = delegate { cleanupPage++; RefreshCleanupPreview(); };
            cleanupConfirmButton = CreateCleanupButton("Confirm", "确认永久清空", -190, -275, 250);
            cleanupCloseButton = CreateCleanupButton("Close", "关闭（不清理）", 190, -275, 250);
            UIEventListener.Get(cleanupConfirmButton).onClick = delegate { BeginTestResourceCleanup(); };
            UIEventListener.Get(cleanupCloseButton).onClick = delegate { CloseTestResourceCleanup(); };
            cleanupPage = 0;
            RefreshCleanupPreview();
            cleanupStatusLabel.text = cleanupPlan.Paths.Count == 0
                ? "没有找到本套 v2 测试资源，无需清理。其他基础目录的资源不在本次范围。"
                : "请检查目录清单。清理前请退出所有游戏和其他测试 Launcher。";
            cleanupConfirmButton.SetActive(cleanupPlan.Paths.Count > 0);
            cleanupQuitWasActive = btnQuit.activeSelf;
            btnQuit.SetActive(false);
            objSelectChannel.SetActive(false);
        }

        private UILabel CreateCleanupLabel(string name, float y, int height, int size)
        {
            UILabel label = CreateTestDirectoryLabel(name, new Vector3(0, y, 0), 1030, height, size);
            label.transform.SetParent(testCleanupPanel.transform, false);
            label.depth = 202;
            return label;
        }

        private GameObject CreateCleanupButton(string name, string text, float x, float y, int width)
        {
            return CreateTestDirectoryButton(testCleanupPanel.transform, name, text, new Vector3(x, y, 0), width, 36, 201);
        }

        /// <summary>
        /// Pages round up with at least one, e.g. 9 paths give (9+3)/4 = 3 pages and 0 paths give
        /// 1. Page 3 lists index 8 numbered 9. Each path is tagged as the shared pool when it
        /// equals PoolRoot, as a temp directory when it ends in _tmp, and as a test line otherwise.
        /// </summary>
        private void RefreshCleanupPreview()
        {
            int pageCount = Math.Max(1, (cleanupPlan.Paths.Count + CleanupPathsPerPage - 1) / CleanupPathsPerPage);
            cleanupPage = Mathf.Clamp(cleanupPage, 0, pageCount - 1);
            StringBuilder builder = new StringBuilder();
            int end = Math.Min(cleanupPlan.Paths.Count, (cleanupPage + 1) * CleanupPathsPerPage);
            for (int index = cleanupPage * CleanupPathsPerPage; index < end; index++)
            {
                string path = cleanupPlan.Paths[index];
                string kind = path == cleanupPlan.PoolRoot ? "共享池" :
                    path.EndsWith("_tmp", StringComparison.OrdinalIgnoreCase) ? "临时目录" : "测试线路";
                builder.Append(index + 1).Append(". ").Append(kind).Append('\n').Append(path).Append("\n\n");
            }
            cleanupPathsLabel.text = builder.ToString();
            cleanupPageLabel.text = "共 " + cleanupPlan.Paths.Count + " 个目录   第 " + (cleanupPage + 1) + "/" + pageCount + " 页";
            cleanupPreviousButton.SetActive(cleanupPage > 0);
            cleanupNextButton.SetActive(cleanupPage + 1 < pageCount);
        }

        /// <summary>
        /// Ignored while busy or with nothing to delete. Every button is hidden during deletion;
        /// the completion callback clears the busy flag, shows the result and brings back only the
        /// close button, now labelled plain close.
        /// </summary>
        private void BeginTestResourceCleanup()
        {
            if (cleanupBusy || cleanupPlan.Paths.Count == 0) return;
            cleanupBusy = true;
            cleanupConfirmButton.SetActive(false);
            cleanupCloseButton.SetActive(false);
            cleanupPreviousButton.SetActive(false);
            cleanupNextButton.SetActive(false);
            cleanupPathsLabel.text = "正在清理上面基础目录对应的本套测试资源。\n请勿退出 Launcher 或启动游戏。";
            cleanupPageLabel.text = "后台按目录永久删除，不逐文件扫描计数；完成后仍停在线路页。";
            cleanupOperation = TestSharedYooCacheBootstrap.ClearTestResources(cleanupPlan,
                status => cleanupStatusLabel.text = status,
                (success, message) =>
                {
                    cleanupBusy = false;
                    cleanupStatusLabel.text = success ? "清理完成" : "清理未完成";
                    cleanupPathsLabel.text = success ? message :
                        message + "\n\n未完成时可能有部分资源已删除，不会自动恢复。\n关闭窗口处理原因后，请重新打开清理预览再重试。";
                    cleanupPageLabel.text = "没有自动开始下载。";
                    cleanupCloseButton.GetComponentInChildren<UILabel>(true).text = "关闭";
                    cleanupCloseButton.SetActive(true);
                });
            StartCoroutine(RunTestResourceCleanup());
        }

        /// <summary>
        /// Stepping the enumerator by hand inside try/finally disposes it and clears the field
        /// however the coroutine ends, including when this object is destroyed mid-cleanup.
        /// </summary>
        private IEnumerator RunTestResourceCleanup()
        {
            try
            {
                while (cleanupOperation.MoveNext()) yield return cleanupOperation.Current;
            }
            finally
            {
                (cleanupOperation as IDisposable)?.Dispose();
                cleanupOperation = null;
            }
        }

        /// <summary>
        /// Refused while deletion runs. It destroys the panel, drops the plan, restores the
        /// selector and quit button, and refreshes the directory label.
        /// </summary>
        private void CloseTestResourceCleanup()
        {
            if (cleanupBusy || testCleanupPanel == null) return;
            Destroy(testCleanupPanel);
            testCleanupPanel = null;
            cleanupPlan = null;
            objSelectChannel.SetActive(true);
            btnQuit.SetActive(cleanupQuitWasActive);
            RefreshTestInstallDirectoryPanel();
        }
    }

}
