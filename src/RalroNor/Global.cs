/*
 * Holds the launcher's process-wide state: the channel, the selected test interface environment
 * and resource line, and the login and account values. It derives the remote URLs and the local
 * install root from that state and caches them, and both caches are cleared whenever the channel
 * or the test selection changes. Init must run first: it reads the process command line, keeps the
 * text after the executable as a template, and fills agentId and LaunchVersion from saved prefs or
 * from the arguments. RunExe rebuilds the command line from that template, appends test flags, and
 * adds an encrypted JSON snapshot of the login state. It then starts the game and checks that the
 * process stays alive and runs the expected file. Account values are kept in PlayerPrefs under
 * keys that end with g_openId.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;
using RalroNor.GlobalVO;
using Newtonsoft.Json;
using RalroNor.Common;
using static RalroNor.Common.HighwayNetWorking;
namespace RalroNor
{

    /// <summary>
    /// Every member is static, so the selection, caches and login values form one shared state for
    /// the whole process.
    /// </summary>
    public class Global
    {
        public static LaunchState CurrLaunchState;
        public static bool isQuitApp = false;

        public static bool IsFirstInstallGame = false;
        public static bool IsDownloadAll = false;
        /// <summary>
        /// These two properties are set only by the CurrChannel setter and by
        /// SelectTestEnvironment, so they always change together and are followed by a cache reset.
        /// </summary>
        public static int CurrentClientResourceLine { get; private set; }
        public static string CurrentInterfaceEnvironmentId { get; private set; } = string.Empty;
        public static string LaunchVersion;

        private static int currChannel;
        public static int CurrChannel
        {
            get { return currChannel; }
            set
            {
                // Assigning the current channel again keeps the selection, the cached URLs and the
                // resource root as they are; only a real change recomputes them.
                if (currChannel == value) return;
                currChannel = value;
                if (LauncherTestEnvironment.TryGetSelection(value, out LauncherTestInterfaceEnvironment environment,
                    out int resourceLine))
                {
                    CurrentInterfaceEnvironmentId = environment.id;
                    CurrentClientResourceLine = resourceLine;
                }
                else
                {
                    CurrentInterfaceEnvironmentId = string.Empty;
                    CurrentClientResourceLine = 0;
                }
                // Without this reset, the URLs and install folder built for the previous channel
                // would stay cached and be returned after the switch.
                ResetEnvironmentSelectionCaches();
            }
        }

        /// <summary>
        /// Validates the environment id and the line before touching any state, so an invalid pair
        /// throws ArgumentException and leaves the old selection in place. It writes currChannel
        /// directly, which skips the setter's lookup and early return, and derives the channel from
        /// the pair. It resets the caches even when the same pair is chosen again.
        /// </summary>
        public static void SelectTestEnvironment(string environmentId, int clientResourceLine)
        {
            if (!LauncherTestReleaseLineSettings.TryGetEnvironment(environmentId, out LauncherTestInterfaceEnvironment environment) ||
                !LauncherTestReleaseLineSettings.IsValidLine(environment, clientResourceLine))
                throw new ArgumentException("大厅接口环境或客户端资源线无效");
            currChannel = LauncherTestEnvironment.GetChannel(environment.id, clientResourceLine);
            CurrentInterfaceEnvironmentId = environment.id;
            CurrentClientResourceLine = clientResourceLine;
            ResetEnvironmentSelectionCaches();
        }

        /// <summary>
        /// Checks the line on its own first, so a bad line returns false with a null environment
        /// and no lookup. Otherwise both the id lookup and the per-environment line check must
        /// pass. Because the URL and suffix builders call this, the selection is re-validated on
        /// each use rather than trusted once.
        /// </summary>
        public static bool TryGetCurrentTestEnvironment(
            out LauncherTestInterfaceEnvironment environment, out int clientResourceLine)
        {
            clientResourceLine = CurrentClientResourceLine;
            if (!LauncherTestReleaseLineSettings.IsValidLine(clientResourceLine))
            {
                environment = null;
                return false;
            }
            return LauncherTestReleaseLineSettings.TryGetEnvironment(CurrentInterfaceEnvironmentId, out environment) &&
                LauncherTestReleaseLineSettings.IsValidLine(environment, clientResourceLine);
        }

        /// <summary>
        /// A custom root set through SetReourceRoot is dropped here too, so after a selection
        /// change GetReourceRoot searches the drives again.
        /// </summary>
        private static void ResetEnvironmentSelectionCaches()
        {
            ResetRemoteUrlCache();
            resourceRoot = string.Empty;
        }
        /// <summary>
        /// Requires the exact "ChannelTest" token, unlike Init's isTest, which uses Contains:
        /// "10000-12-ChannelTestX" sets isTest but leaves this false.
        /// </summary>
        private static bool IsChannelTestLauncher => ContainsExactLauncherCommandLineToken("ChannelTest");

        /// <summary>
        /// All five conditions must hold: the exact ChannelTest token, not a local test, not the
        /// direct channel, agentId exactly "10000" compared ordinally, and a valid test selection.
        /// </summary>
        public static bool ShouldUseFixedTestLauncherSelfUpdate =>
            IsChannelTestLauncher &&
            !IsLocalTest &&
            !IsDirect &&
            string.Equals(agentId, "10000", StringComparison.Ordinal) &&
            HasTestEnvironmentSelection;

        /// <summary>
        /// Splits the saved template on '-' and trims each piece before comparing. For example,
        /// "10000-12- ChannelTest " yields "10000", "12" and "ChannelTest", so it matches. A null
        /// or blank template or token returns false.
        /// </summary>
        private static bool ContainsExactLauncherCommandLineToken(string expectedToken)
        {
            if (string.IsNullOrWhiteSpace(launcherCommandLineTemplate) || string.IsNullOrWhiteSpace(expectedToken))
                return false;
            foreach (string token in launcherCommandLineTemplate.Split('-'))
            {
                if (string.Equals(token.Trim(), expectedToken, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// After Init, this holds the arguments that follow the executable name. RunExe rebuilds it
        /// from launcherCommandLineTemplate and appends flags, so after a launch it no longer
        /// equals what Init read.
        /// </summary>
        public static string cmdline = "";
        private static string launcherCommandLineTemplate = "";
        public static bool IsLocalTest = false;
        /// <summary>
        /// Each of these flags is true only when a valid test selection exists and its id matches
        /// case-insensitively.
        /// </summary>
        public static bool IsDebug => IsCurrentInterfaceEnvironment("itest");
        public static bool IsDebugYunYing => IsCurrentInterfaceEnvironment("yytest");
        public static bool IsDebugYoo => IsCurrentInterfaceEnvironment("itest2");

        public static bool HasTestEnvironmentSelection =>
            TryGetCurrentTestEnvironment(out _, out _);

        private static bool IsCurrentInterfaceEnvironment(string environmentId) =>
            HasTestEnvironmentSelection &&
            string.Equals(CurrentInterfaceEnvironmentId, environmentId, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Fully qualified, because the CurrChannel property inside this class hides the
        /// RalroNor.CurrChannel type.
        /// </summary>
        public static bool IsDirect => CurrChannel == RalroNor.CurrChannel.HorizonMainMarket;

        private static string pid;//渠道包
        /// <summary>
        /// Wraps pid. Init fills it from the saved pref, or on the first run from the command line.
        /// </summary>
        public static string agentId
        {
            get { return pid; }
            set { pid = value; }
        }
        public static bool Is64Bit => Environment.Is64BitOperatingSystem;
        public static string m_szServerVerserNum = "1320";
        /// <summary>
        /// RunExe encrypts the launch payload with this key, so the receiving side has to use the
        /// same key to decrypt it.
        /// </summary>
        public static readonly string AESKey = "YOUR_AES_KEY"; // AES密钥
        #region Test Server
        //打包期间保持false命令行传入，测试下注服用
        private static bool isTest;
        /// <summary>
        /// Set only by Init, using a substring check for "ChannelTest". Every test flag RunExe
        /// appends, and the specified-server flag in SendInfoToGame, require it.
        /// </summary>
        public static bool IsTestEve => isTest;
        #endregion

        //新增的数据
        public static int g_accountRefreshDate = -1;
        /// <summary>
        /// Loaded from PlayerPrefs by InitAccountInfo and replaced by RefreshAccountInfo.
        /// g_accountRefreshDate stays -1 until a refresh stores the day of the year.
        /// </summary>
        public static int g_qqUserID = 0;
        public static int g_qqUserVIP = 0;
        public static int g_unionUserID = 0;
        public static int g_unionUserVIP = 0;
        public static int g_qzoneUserID = 0;
        public static int g_qzoneUserVIP = 0;
        public static string g_openId = "";
        public static string g_openKey = "";
        public static int m_iUserId = 0;
        public static bool m_bCallAuthenRes = false;
        public static string m_szUserToken = "";
        public static int m_identityType = 0;
        public static int samePhone = -1;
        public static bool secondPwdOver = false;
        public static string forceBindPhone = "";
        public static bool g_bIsNewer = false; //是否是新手状态
        public static bool g_bIsLoadRes = true;
        public static bool g_bCheckRes = false;
        public static bool g_bIsShowMatchStart = false;//显示比赛开始
        public static bool g_bIsSkipGuid = false;//跳过新手场捕鱼
        public static bool showUserId = false; //setting
        public static bool g_bFromDDZ = false;   //从斗地主到捕鱼的
        public static long g_bIsNewRoomMaxMoney = 1500000000;    //新手场 剩余金币
        public static long g_bIsNewRoomMaxBet = 30;   //新手场
        public static string g_iDirectChannel = "100";
        public static string loginPhoneNumber;       //登录的手机号 验证没有注册后的手机号，上次输入的手机号
        public static string smscode;                //登录的验证码
        public static int m_loginType;       // 登录方式
        public static string loginwxCodeOther;        // 微信登陆code
        public static string loginwxCode20;               //微信公众号服登陆
        public static string m_agentName;                //代理名字
        /// <summary>
        /// The server override reaches the game only when IsTestEve is also true: RunExe adds
        /// "-IsServer" and SendInfoToGame sets isUseSpecifiedServer.
        /// </summary>
        public static bool IsUseSpecifiedServer = false;//指定游戏服测试
        public static string SpecifiedServerIp = "";
        public static int SpecifiedServerPort = 0;

        /// <summary>
        /// RunExe turns these flags into command-line switches only when IsTestEve is true.
        /// </summary>
        public static bool IsTestGameServer = false;//内网等手动测试 {A:正式服 B:测试服(个人的Ip)}
        public static bool IsTestGameServerB = false;//内网等手动测试 {A:正式服 B:测试服(个人的Ip)}
        public static bool IsTestSelectResDownload = false;//资源选择
        public static string resDownloadFile = "A"; //资源窗口的文件夹

        public static bool isForceGameServer = false;//是否强制更新游戏服资源
        public static bool isGameServerHighVersion = false;//是否强制内包游戏服更新
        /// <summary>
        /// An empty value sends no version. A value containing '-' is skipped too, because '-'
        /// separates the launch arguments.
        /// </summary>
        public static string gameServerVersion = "";//游戏服版本 留空等于最新版

        /// <summary>
        /// Goes two directory levels above Unity's persistentDataPath, then descends into two fixed
        /// folder names.
        /// </summary>
        public static string g_PlayerPrefsFolderPath = Path.Combine(
            Directory.GetParent(Directory.GetParent(Application.persistentDataPath).FullName).FullName,
            "ExampleCompany", "猎鱼达人3D");
        public static string g_PlayerPrefsFilePath = "tempRegistry.txt";
        /// <summary>
        /// The "Local\" prefix places the named mutex in the current Windows session's namespace.
        /// </summary>
        public const string StartupInstallMutexName = "Local\\LydrLauncherStartupInstallGate";

        /// <summary>
        /// Prefers LaunchVersion, then an existing pref read without creating it, then a fresh
        /// parse of the raw command line. Unlike Init, it never writes prefs. For example,
        /// arguments "10000-12" give "12", and a blank result becomes "0".
        /// </summary>
        internal static string ReadDiagnosticLaunchVersion()
        {
            string launchVersion = LaunchVersion ?? MyPlayerPrefs.GetExistingString("LieYuLaunchVersion", "");
            if (string.IsNullOrEmpty(launchVersion))
            {
                var commandLine = GetLaunchArguments(UserFobidden.PlatformAPI_WIN32.GetCmdline());
                launchVersion = VersionFromArguments(commandLine.Split('-'));
            }
            return string.IsNullOrWhiteSpace(launchVersion) ? "0" : launchVersion;
        }

        /// <summary>
        /// The constructor copies the current Global and ChannelUntil values, so the payload
        /// reflects the state at the moment RunExe builds it. Json.NET writes the public fields
        /// under their own names, so renaming a field changes the key the game receives.
        /// </summary>
        class SendInfoToGame
        {
            public int g_accountRefreshDate = -1;
            public int g_qqUserID;
            public int g_qqUserVIP;
            public int g_unionUserID;
            public int g_unionUserVIP;
            public int g_qzoneUserID;
            public int g_qzoneUserVIP;

            public string g_openId = "";
            public string g_openKey = "";
            public int m_iUserId;
            public bool m_bCallAuthenRes;
            public string loginPhoneNumber;
            public string smscode;
            public int m_loginType;
            public string loginwxCodeOther;
            public string loginwxCode20;
            public string m_agentName;
            public string m_szUserToken = "";
            public int m_identityType;
            public int samePhone = -1;
            public bool secondPwdOver;
            public string forceBindPhone = "";

            public bool g_bIsNewer;
            public bool g_bIsLoadRes = true;
            public bool g_bCheckRes;
            public bool g_bIsShowMatchStart;
            public bool g_bIsSkipGuid;
            public bool showUserId;
            public bool g_bFromDDZ;
            public long g_bIsNewRoomMaxMoney = 1500000000;    //新手场 剩余金币
            public long g_bIsNewRoomMaxBet = 30;   //新手场

            public bool bIsSelfSupport;
            public int selfPid;
            public int iIsPhoneLogin;
            public int iIsNewLogin;
            public int iIsShowPhone;
            public int iIsWeiXinLogin;

            /// <summary>
            /// Always true in the payload, whatever the launcher state.
            /// </summary>
            public bool isDontUseLaunchLogin;
            public bool isFirstInstallGame;
            public string pid;
            public string launchVersion;

            /// <summary>
            /// Seconds since the Unix epoch (UTC), truncated, when the snapshot is taken.
            /// </summary>
            public int creatTime;
            public string resDownloadFile;

            public bool isUseSpecifiedServer;
            public string specifiedServerIp;
            public int specifiedServerPort;
            public SendInfoToGame()
            {
                
                g_accountRefreshDate = Global.g_accountRefreshDate;
                g_qqUserID = Global.g_qqUserID;
                g_qqUserVIP = Global.g_qqUserVIP;
                g_unionUserID = Global.g_unionUserID;
                g_unionUserVIP = Global.g_unionUserVIP;
                g_qzoneUserID = Global.g_qzoneUserID;
                g_qzoneUserVIP = Global.g_qzoneUserVIP;

                g_openId = Global.g_openId;
                g_openKey = Global.g_openKey;
                m_iUserId = Global.m_iUserId;
                m_bCallAuthenRes = Global.m_bCallAuthenRes;
                loginPhoneNumber = Global.loginPhoneNumber;
                smscode = Global.smscode;
                m_loginType = Global.m_loginType;
                loginwxCodeOther = Global.loginwxCodeOther;
                loginwxCode20 = Global.loginwxCode20;
                m_agentName = Global.m_agentName;
                m_szUserToken = Global.m_szUserToken;
                m_identityType = Global.m_identityType;
                samePhone = Global.samePhone;
                secondPwdOver = Global.secondPwdOver;
                forceBindPhone = Global.forceBindPhone;

                g_bIsNewer = Global.g_bIsNewer;
                g_bIsLoadRes = Global.g_bIsLoadRes;
                g_bCheckRes = Global.g_bCheckRes;
                g_bIsShowMatchStart = Global.g_bIsShowMatchStart;
                g_bIsSkipGuid = Global.g_bIsSkipGuid;
                showUserId = Global.showUserId;
                g_bFromDDZ = Global.g_bFromDDZ;
                g_bIsNewRoomMaxMoney = Global.g_bIsNewRoomMaxMoney;
                g_bIsNewRoomMaxBet = Global.g_bIsNewRoomMaxBet;

                bIsSelfSupport = ChannelUntil.bIsSelfSupport;
                selfPid = ChannelUntil.selfPid;
                iIsPhoneLogin = ChannelUntil.iIsPhoneLogin;
                iIsNewLogin = ChannelUntil.iIsNewLogin;
                iIsShowPhone = ChannelUntil.iIsShowPhone;
                iIsWeiXinLogin = ChannelUntil.iIsWeiXinLogin;

                isDontUseLaunchLogin = true;
                isFirstInstallGame = Global.IsFirstInstallGame;
                pid = Global.agentId;
                launchVersion = Global.LaunchVersion;

                creatTime = Global.GetCurrTime();
                resDownloadFile = Global.resDownloadFile;

                // The server IP and port are copied regardless; only this flag is gated on
                // IsTestEve.
                isUseSpecifiedServer = Global.IsTestEve && Global.IsUseSpecifiedServer;
                specifiedServerIp = Global.SpecifiedServerIp;
                specifiedServerPort = Global.SpecifiedServerPort;
            }
        }

        /// <summary>
        /// Lazily builds both the download and interface URLs; a non-empty remoteDownloadURL means
        /// both are already set. The order is a valid test selection, then the direct channel, then
        /// the default. IsLocalTest swaps only the interface URL, and only inside the test branch.
        /// </summary>
        static void InitRemoteURL()
        {
            if (!string.IsNullOrEmpty(remoteDownloadURL)) return;

            if (TryGetCurrentTestEnvironment(out LauncherTestInterfaceEnvironment environment,
                out int resourceLine))
            {
                remoteDownloadURL = LauncherTestEnvironment.GetRemoteDownloadUrl(environment);
                interfaceURL = IsLocalTest
                    ? "http://localhost:8080/lydr"
                    : LauncherTestEnvironment.GetInterfaceUrl(environment);
            }
            else if (IsDirect)
            {
                remoteDownloadURL = "https://dl.fishgame.example/download";
                interfaceURL = "http://idxcz.fishgame.example";
            }
            else
            {
                remoteDownloadURL = "https://dl.fishgame.example/download";
                interfaceURL = "http://interface.fishgame.example";
            }
        }

        static void InitRemoteUpdateURL()
        {
            // The cached URL holds the resource folder, so it is built again when that folder changes.
            if (!string.IsNullOrEmpty(remoteUpdateURL) && remoteUpdateURLResFile == resDownloadFile) return;
            // The folder is recorded before building, so the next call compares against the folder
            // this URL was built for.
            remoteUpdateURLResFile = resDownloadFile;

            if (TryGetCurrentTestEnvironment(out LauncherTestInterfaceEnvironment environment,
                out int resourceLine))
            {
                // Only the test branch uses the resource line; the other two branches ignore it.
                remoteUpdateURL = LauncherTestEnvironment.GetRemoteUpdateUrl(environment, resourceLine);
            }
            else if (IsDirect)
            {
                remoteUpdateURL = "https://update.fishgame.example/update";
            }
            else
            {
                remoteUpdateURL = "https://update.fishgame.example/update";
            }
            // Folder "A" adds nothing. Any other folder name is appended to the base with no
            // separator, so "B" gives the base URL followed directly by "B".
            remoteUpdateURL += resDownloadFile == "A" ? "" : resDownloadFile;
            Debug.Log("remoteUpdateURL:" + remoteUpdateURL);
        }

        static string remoteDownloadURL;
        /// <summary>
        /// Both getters share InitRemoteURL, so the first call to either fills the download and
        /// interface URLs together.
        /// </summary>
        public static string GetRemoteDownloadURL()
        {
            InitRemoteURL();
            return remoteDownloadURL;
        }

        /// <summary>
        /// Returns the same value as GetRemoteDownloadURL, so it follows the current environment
        /// selection and cache.
        /// </summary>
        public static string GetLauncherSelfUpdateDownloadURL()
        {
            // 启动盘自更新下载文件名和路径由升级清单控制，这里只返回引擎域名。
            return GetRemoteDownloadURL();
        }


        static string remoteUpdateURL;
        static string remoteUpdateURLResFile;
        /// <summary>
        /// Rebuilt whenever resDownloadFile has changed since the last build, even without a cache
        /// reset.
        /// </summary>
        public static string GetRemoteUpdateURL()
        {
            InitRemoteUpdateURL();
            return remoteUpdateURL;
        }

        static string interfaceURL;
        public static string GetInterfaceURL()
        {
            InitRemoteURL();
            return interfaceURL;
        }

        // LauncherSelfUpdate 的远端 API 跟随大厅环境选择。
        public static string GetLauncherSelfUpdateInterfaceURL()
        {
            return GetInterfaceURL();
        }


        /// <summary>
        /// Finds the first ".exe" (case-sensitive) and skips 5 characters, covering ".exe" plus the
        /// quote or space after it; the clamp avoids overrunning a string that ends there. It then
        /// removes "-popupWindow" and leading spaces. For example, a quoted launcher path followed
        /// by " 10000-12-ChannelTest" yields "10000-12-ChannelTest". With no ".exe", or with ".exe"
        /// at index 0, the input is returned unchanged.
        /// </summary>
        private static string GetLaunchArguments(string commandLine)
        {
            int exeIndex = commandLine.IndexOf(".exe");

            if (exeIndex > 0)
            {
                return commandLine.Substring(Math.Min(exeIndex + 5, commandLine.Length))
                    .Replace("-popupWindow", "")
                    .TrimStart(' ');
            }

            return commandLine;
        }

        /// <summary>
        /// The second '-' piece is the version: "10000-12" gives "12", and a single piece gives
        /// "0".
        /// </summary>
        private static string VersionFromArguments(string[] arguments)
        {
            return arguments.Length > 1 ? arguments[1] : "0";
        }

        /// <summary>
        /// The saved template must be set before any token check or RunExe call uses it. The pid
        /// and version come from prefs first; only when a pref is empty are they taken from the
        /// arguments and saved. This means later launches with different arguments keep the first
        /// stored values.
        /// </summary>
        public static void Init()
        {
            cmdline = UserFobidden.PlatformAPI_WIN32.GetCmdline();
            Debug.Log("cmdline----原始>>>> " + cmdline);
            cmdline = GetLaunchArguments(cmdline);
            Debug.Log("cmdline----截取>>>> " + cmdline);
            launcherCommandLineTemplate = cmdline;
            pid = MyPlayerPrefs.GetString("LieYuChannelNum", "");
            LaunchVersion = MyPlayerPrefs.GetString("LieYuLaunchVersion", "");
            string[] commands = cmdline.Split('-');
            // The first piece becomes the pid only when there are at least two pieces, so
            // "10000-12" gives "10000". A bare or empty command line falls back to "10000".
            if (string.IsNullOrEmpty(pid))
            {
                if (commands.Length > 1)
                    pid = commands[0];
                else
                    pid = "10000";
                MyPlayerPrefs.SetString("LieYuChannelNum", pid);
            }

            if (string.IsNullOrEmpty(LaunchVersion))
            {
                LaunchVersion = VersionFromArguments(commands);
                MyPlayerPrefs.SetString("LieYuLaunchVersion", LaunchVersion);
            }

            isTest = cmdline.Contains("ChannelTest");
        }

        /// <summary>
        /// Requires the file to exist, then starts it through the shell with its own folder as the
        /// working directory and returns the new process id. Disposing the Process object on return
        /// releases the handle but leaves the started installer running.
        /// </summary>
        public static int StartProcessByCmd(string appFile,
            int delayTime = 1, ProcessWindowStyle WindowStyle = ProcessWindowStyle.Hidden)
        {
            if (!File.Exists(appFile))
                throw new FileNotFoundException("更新安装包不存在", appFile);
            string fullPath = Path.GetFullPath(appFile);
            using (var process = new Process())
            {
                process.StartInfo = new ProcessStartInfo(fullPath)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(fullPath)
                };
                if (!process.Start())
                    throw new InvalidOperationException("更新安装包进程未启动");
                int processId = process.Id;
                Debug.Log(string.Format("[LauncherUpdate] installer_created pid={0} path={1}",
                    processId, fullPath));
                return processId;
            }
        }

        /// <summary>
        /// Returns true only after four steps succeed: the compatibility check, a start, at least
        /// five seconds of survival, and a path match. Otherwise it returns false with processId 0
        /// and an error message. The confirmation wait blocks the caller for at least five seconds
        /// on success.
        /// </summary>
        public static bool RunExe(string exeFile, out int processId, out string error)
        {
            processId = 0;
            if (!LauncherTestEnvironment.TryValidateClientCompatibility(CurrChannel, exeFile, out error))
                return false;

            //内网测试
            cmdline = launcherCommandLineTemplate;

            string launcherMarker = GetCurrentLauncherMarker();
            if (!string.IsNullOrEmpty(launcherMarker))
            {
                // The direct channel puts "DIRECT=TRUE" in place of every "ChannelTest"; a test
                // selection uses its own marker, and an empty marker keeps the token.
                cmdline = cmdline.Replace("ChannelTest", launcherMarker);
            }

            if (IsTestEve && IsUseSpecifiedServer)
            {
                cmdline += "-IsServer";
            }
            if (IsTestEve && IsTestGameServer)
            {
                cmdline += "-IsTestServer";
            }

            if (IsTestEve && IsTestGameServerB)
            {
                cmdline += "-IsTestBServer";
            }

            if (IsTestEve && isForceGameServer)
            {
                cmdline += "-IsTestForceGameServer";
            }

            if (IsTestEve && isGameServerHighVersion)
            {
                cmdline += "-IsTestGameServerHighVersion";
            }

            // Appends the version with a trailing '+', so "1.2.3" becomes
            // "-TestGameServerVersion=1.2.3+".
            if (IsTestEve && !string.IsNullOrEmpty(gameServerVersion) && !gameServerVersion.Contains("-"))
            {
                cmdline += "-TestGameServerVersion=" +
                           gameServerVersion + "+";
            }

            // 加密发送信息
            string JsonStr = JsonConvert.SerializeObject(new SendInfoToGame());
            JsonStr = AesEncryption.Encrypt(JsonStr, AESKey);
            // The result has this shape: " -10000-12-DIRECT=TRUE
            // NEWINSTALLER-LaunchToClient==<encrypted JSON>".
            var arg = " -" +
                cmdline + " NEWINSTALLER-LaunchToClient==" + JsonStr;
            // Without braces, this condition governs only the log line: only non-RELEASE channels
            // log the full arguments, including the encrypted payload.
            if (CurrChannel != RalroNor.CurrChannel.RELEASE)
            Debug.Log("Arguments---->>>> " + arg);
            // If the direct Win32 start fails, a shell start is tried. The first error is kept so
            // that a double failure reports both causes.
            if (!Win32Process.TryStartProcess(exeFile, arg, out processId, out error))
            {
                string directStartError = error;
                try
                {
                    var processStartInfo = new ProcessStartInfo(exeFile, arg)
                    {
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(exeFile))
                    };
                    using (var process = Process.Start(processStartInfo))
                    {
                        if (process == null)
                            throw new InvalidOperationException("未取得游戏进程，无法确认启动结果");
                        processId = process.Id;
                    }
                }
                catch (Exception exception)
                {
                    processId = 0;
                    error = directStartError + "; Shell启动失败：" + exception.Message;
                    return false;
                }
            }

            try
            {
                // GetProcessById throws if the process is already gone, and that exception is
                // caught below. WaitForExit returns true when the process exited within 5000 ms,
                // which counts as a failed start. The started path must then equal exeFile,
                // case-insensitively, after both are made full paths.
                using (Process process = Process.GetProcessById(processId))
                {
                    if (process.WaitForExit(5000))
                        throw new InvalidOperationException("游戏进程在启动确认期内退出");
                    string startedPath;
                    string pathError;
                    if (!Win32Process.TryGetExecutablePath(processId, out startedPath, out pathError))
                        throw new InvalidOperationException(pathError);
                    if (!string.Equals(Path.GetFullPath(startedPath), Path.GetFullPath(exeFile),
                        StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("启动的进程路径与游戏文件不一致：" + startedPath);
                }
                error = null;
                return true;
            }
            catch (Exception exception)
            {
                error = "游戏进程确认失败：" + exception.Message;
                processId = 0;
                return false;
            }
        }

        /// <summary>
        /// The direct channel takes precedence over any test selection; with neither, the result is
        /// empty and "ChannelTest" stays in the arguments.
        /// </summary>
        private static string GetCurrentLauncherMarker()
        {
            if (IsDirect)
                return "DIRECT=TRUE";
            if (!TryGetCurrentTestEnvironment(out LauncherTestInterfaceEnvironment environment,
                out int resourceLine))
                return string.Empty;
            return LauncherTestEnvironment.GetLauncherMarker(environment, resourceLine);
        }

        /// <summary>
        /// Rounds to the nearest second through Convert.ToInt64, while GetCurrTime truncates, so
        /// the two can differ by one.
        /// </summary>
        public static long GetTotalSeconds()
        {
            DateTime epochTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            return Convert.ToInt64((DateTime.UtcNow - epochTime).TotalSeconds);
        }
        public static bool ResourceRootHasValue()
        {
            return !string.IsNullOrEmpty(resourceRoot);
        }

        /// <summary>
        /// An empty path is ignored and the current root is kept. This does not change
        /// IsFirstInstallGame.
        /// </summary>
        public static void SetReourceRoot(string customInstallPath)
        {
            if (!string.IsNullOrEmpty(customInstallPath))
            {
                resourceRoot = AppendCurrentInstallSuffix(customInstallPath);
            }
        }

        /// <summary>
        /// Applies the same suffix rule as SetReourceRoot but returns the result without storing
        /// it.
        /// </summary>
        public static string GetTestReourceRoot(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                path = AppendCurrentInstallSuffix(path);
            }

            return path;
        }

        /// <summary>
        /// Compares only the last folder name. For example, "D:/waby" with the suffix "_direct"
        /// becomes "D:/waby_direct", while "D:/waby_direct" stays as it is. An empty suffix returns
        /// the path unchanged.
        /// </summary>
        private static string AppendCurrentInstallSuffix(string path)
        {
            var endString = GetCurrentInstallSuffix();
            if (string.IsNullOrEmpty(endString))
            {
                return path;
            }

            DirectoryInfo dir = new DirectoryInfo(path);
            if (!dir.Name.EndsWith(endString, StringComparison.OrdinalIgnoreCase))
            {
                path += endString;
            }

            return path;
        }

        private static string resourceRoot = "";
        public static string GetReourceRoot()
        {
            if (string.IsNullOrEmpty(resourceRoot))
            {
                // The folder name gets the channel or test suffix, so each environment installs
                // beside the others: "waby" alone when no suffix applies.
                var installFolderName = "waby" + GetCurrentInstallSuffix();

                List<string> paths = new List<string>();
                paths.Add("D:/");
                paths.Add("E:/");
                paths.Add("F:/");
                paths.Add("G:/");
                paths.Add("H:/");
                paths.Add("I:/");
                paths.Add("C:/");

                string installSpaceError;
                foreach (var path in paths)
                {
                    if (Directory.Exists(path + installFolderName) &&
                        InstallDirValidator.CheckFirstInstallSpace(path + installFolderName, out installSpaceError))
                    {
                        IsFirstInstallGame = false;
                        resourceRoot = path + installFolderName;
                        break;
                    }
                }

                if (string.IsNullOrEmpty(resourceRoot))
                {
                    List<DriveInfo> reserveList = new List<DriveInfo>();
                    DriveInfo systemDisk = null;//有点硬盘没任何分区是空白，这里用于保存这部分系统盘
                    var drives = System.IO.DriveInfo.GetDrives();
                    for (int i = 0; i < drives.Length; i++)
                    {
                        if (drives[i].DriveType == DriveType.Fixed)
                        {
                            // The drive whose name contains "c:" is held back and added last, so
                            // other fixed drives are preferred.
                            if (drives[i].Name.ToLower().Contains("c:"))
                            {
                                systemDisk = drives[i];
                                continue;
                            }

                            reserveList.Add(drives[i]);

                        }
                    }

                    if (systemDisk != null)
                        reserveList.Add(systemDisk);

                    foreach (var drive in reserveList)
                    {
                        if (Directory.Exists(drive.Name + installFolderName))
                        {
                            if (InstallDirValidator.CheckFirstInstallSpace(drive.Name + installFolderName,
                                out installSpaceError))
                            {
                                IsFirstInstallGame = false;
                                resourceRoot = drive.Name + installFolderName;
                                break;
                            }
                        }
                    }

                    // With no existing install, the first ready drive that passes
                    // HasFirstInstallSpace wins. If none qualifies, the C drive, or the first
                    // listed drive, is used anyway.
                    if (string.IsNullOrEmpty(resourceRoot))
                    {
                        //所有分区盘都没有安装过
                        foreach (var drive in reserveList)
                        {
                            // For a first install the first ready drive with enough free space wins;
                            // with none, the system disk (or the first drive) is used anyway.
                            if (drive.IsReady && InstallDirValidator.HasFirstInstallSpace(drive.AvailableFreeSpace))
                            {
                                resourceRoot = drive.Name + installFolderName;
                                break;
                            }
                        }

                        if (string.IsNullOrEmpty(resourceRoot))
                        {
                            resourceRoot = (systemDisk ?? reserveList[0]).Name + installFolderName;
                        }

                        // Saves only the first two characters, the drive letter and colon such as
                        // "D:", and marks this run as a first install.
                        MyPlayerPrefs.SetString("LieYuInstallDic", resourceRoot.Substring(0, 2));
                        IsFirstInstallGame = true;
                    }
                }

                Debug.Log(Global.Is64Bit ? "系统是64位" : "系统是32位");
            }

            return resourceRoot;

        }

        /// <summary>
        /// Only non-RELEASE channels strip the install suffix from the last folder name. A path
        /// with no parent is combined with an empty string, which leaves just the stripped name.
        /// </summary>
        public static string ChangeRootDir(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;

            if (CurrChannel != RalroNor.CurrChannel.RELEASE)
            {
                DirectoryInfo dir = new DirectoryInfo(path);
                if (LauncherTestEnvironment.TryStripInstallSuffix(dir.Name, out string normalDir))
                    return Path.Combine(dir.Parent?.FullName ?? "", normalDir);
            }
            return path;
        }

        /// <summary>
        /// Test and direct installs use a sibling folder such as "D:\waby_direct_tmp/", while other
        /// channels use the folder above the root.
        /// </summary>
        public static string GetFullPackageDir()
        {
            string root = GetReourceRoot();

            if (HasTestEnvironmentSelection || IsDirect)
            {
                return root + "_tmp/";
            }
            
            return root + "/../";
        }

        private static void ResetRemoteUrlCache()
        {
            remoteDownloadURL = null;
            remoteUpdateURL = null;
            interfaceURL = null;
        }

        /// <summary>
        /// The direct channel returns "_direct" even when a test selection exists. With neither,
        /// the result is empty, so the plain "waby" folder is used.
        /// </summary>
        private static string GetCurrentInstallSuffix()
        {
            if (IsDirect)
                return "_direct";

            if (!TryGetCurrentTestEnvironment(out LauncherTestInterfaceEnvironment environment,
                out int resourceLine))
                return string.Empty;
            return LauncherTestEnvironment.GetInstallSuffix(environment, resourceLine);
        }
        public static void OpenCustomerServiceAgent()
        {
            // The userId is a random number from 100000 to 999998, because Range's upper bound is
            // exclusive for ints; a new one is picked on every call.
            Application.OpenURL("https://helpdesk.example/im_client/?web_plugin_id=YOUR_PLUGIN_ID" + "&userId=" + UnityEngine.Random.Range(100000, 999999).ToString());
        }

        /// <summary>
        /// Whole seconds since the Unix epoch in UTC, truncated by the int cast.
        /// </summary>
        public static int GetCurrTime()
        {
            DateTime d1 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            TimeSpan ts = System.DateTime.UtcNow - d1;
            return (int)ts.TotalSeconds;
        }


        /// <summary>
        /// Keys end with g_openId, so the values read depend on the openId set at call time.
        /// Missing keys give -1 for the refresh date and 0 for the others.
        /// </summary>
        public static void InitAccountInfo()
        {
            g_accountRefreshDate = PlayerPrefs.GetInt("account_refresh_date_" + g_openId, -1); 
            g_qqUserID = PlayerPrefs.GetInt("account_qq_user_id_" + g_openId, 0);
            g_qqUserVIP = PlayerPrefs.GetInt("account_qq_user_vip_" + g_openId, 0);
            g_unionUserID = PlayerPrefs.GetInt("account_union_user_id_" + g_openId, 0);
            g_unionUserVIP = PlayerPrefs.GetInt("account_union_user_vip_" + g_openId, 0);
            g_qzoneUserID = PlayerPrefs.GetInt("account_qzone_user_id_" + g_openId, 0);
            g_qzoneUserVIP = PlayerPrefs.GetInt("account_qzone_user_vip_" + g_openId, 0);
        }

        /// <summary>
        /// The refresh date is the local day of the year (1 to 366), and each value is stored both
        /// in memory and in PlayerPrefs.
        /// </summary>
        public static void RefreshAccountInfo(AppActiveResDef msg)
        {
            g_accountRefreshDate = DateTime.Now.DayOfYear;
            g_qqUserID = msg.iQQUserID;
            g_qqUserVIP = msg.iQQUserVIP;
            g_unionUserID = msg.iUnionUserID;
            g_unionUserVIP = msg.iUnionUserVIP;
            g_qzoneUserID = msg.iQzoneUserID;
            g_qzoneUserVIP = msg.iQzoneUserVIP;

            PlayerPrefs.SetInt("account_refresh_date_" + g_openId, DateTime.Now.DayOfYear);
            PlayerPrefs.SetInt("account_qq_user_id_" + g_openId, msg.iQQUserID);
            PlayerPrefs.SetInt("account_qq_user_vip_" + g_openId, msg.iQQUserVIP);
            PlayerPrefs.SetInt("account_union_user_id_" + g_openId, msg.iUnionUserID);
            PlayerPrefs.SetInt("account_union_user_vip_" + g_openId, msg.iUnionUserVIP);
            PlayerPrefs.SetInt("account_qzone_user_id_" + g_openId, msg.iQzoneUserID);
            PlayerPrefs.SetInt("account_qzone_user_vip_" + g_openId, msg.iQzoneUserVIP);
            Debug.Log("g_qqUserID:" + g_qqUserID.ToString() + ", g_unionUserID:" + g_unionUserID.ToString() + ", g_qzoneUserID:" + g_qzoneUserID.ToString());
        }

        /// <summary>
        /// Area 1 writes the QQ keys, 2 the union keys and 3 the qzone keys; any other value writes
        /// nothing. It stores m_iUserId as the id and updates only PlayerPrefs, leaving the
        /// in-memory fields and the refresh date untouched.
        /// </summary>
        public static void SaveAccountInfo(int iAreaID,int iVip)
        {
            switch(iAreaID)
            {
                case 1:
                    PlayerPrefs.SetInt("account_qq_user_id_" + g_openId, Global.m_iUserId);
                    PlayerPrefs.SetInt("account_qq_user_vip_" + g_openId, iVip);
                    break;
                case 2:
                    PlayerPrefs.SetInt("account_union_user_id_" + g_openId, Global.m_iUserId);
                    PlayerPrefs.SetInt("account_union_user_vip_" + g_openId, iVip);
                    break;
                case 3:
                    PlayerPrefs.SetInt("account_qzone_user_id_" + g_openId, Global.m_iUserId);
                    PlayerPrefs.SetInt("account_qzone_user_vip_" + g_openId, iVip);
                    break;
            }
        }
    }

}
