/*
 * Drives the login scene. On Start it registers itself with the game manager, shows the lobby UI
 * and stacks its camera under the main URP camera. It then opens an HTTP message dispatch center
 * bound to the central server's web URL, with the login command attached. Update pumps the HTTP
 * request queue every frame. When OnLogicCommandLink is called, account info is loaded, the
 * first-login panel is shown for the self-support channel, and the loading screen is hidden
 * shortly after. OnDestroy removes the dispatcher by that same URL key.
 */
using Common.Util;
using RalroNor.GlobalVO;
using RalroNor.Lobby;
using RalroNor.UITool;
using Lobby.Net;
using New.PokerCommon.Net;
using New.PokerCommon.Net.HttpImpl;
using New.PokerCommon.Util;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace RalroNor.Login
{
    public class BY_LoginMain : MonoBehaviour
    {
        public Camera MainCamera;
        public GameObject m_loadingGo;
        [HideInInspector]
        public UILabel m_tips;
        [HideInInspector]
        public UILabel m_percent;
        [HideInInspector]
        public UITexture bg;
        [HideInInspector]
        public UITexture m_progress;
        [HideInInspector]
        public UISprite m_progress_light;
        [HideInInspector]
        public GameObject m_loadingPart;
        [HideInInspector]
        public GameObject version_tips;
        public GameObject lobbyRootLi; //大厅预制体
        private static string[] szOpenIds;
        // Use this for initialization
        protected void Start()
        {
            GameManager.Instance.Behaviour = this;
            SoundManager.Instance.Init();
            BY_GlobalMethod.Init();
            InitStart();
        }

        protected void SetMainUIGO(GameObject mainUIGo)
        {

            //把自己的摄像机加入 一个摄像机list列表中...渲染完成在一起渲染
            var uiCameraData = MainCamera.GetComponent<UniversalAdditionalCameraData>();
            // Requires the lobby root to have a direct child named "UICamera" with a Camera, and
            // the main camera to carry URP additional camera data; otherwise this line or the next
            // throws.
            var uiCamera = mainUIGo.transform.Find("UICamera").GetComponent<Camera>();
            uiCameraData.cameraStack.Add(uiCamera);
        }

        public void OnLogicCommandLink()
        {
            Debug.Log("消息处理器连接完成  OnLogicCommandLink\t" + BY_CenterServerManage.m_iRunType);
            Global.InitAccountInfo();

            EnterGame();
            // Invoke finds the method by its name string, so DelayClose must keep that exact name
            // for the loading screen to be hidden.
            Invoke("DelayClose", 0.02f);
        }

        private void DelayClose()
        {
            m_loadingGo.SetActive(false);
        }

        //进入游戏流程
        private void EnterGame()
        {
            //进游戏打开 POCO
            if (BY_CenterServerManage.m_iRunType == 2 && GameObject.Find("poco") == null)
            {
                // Created at most once: the Find check prevents a second poco object, and
                // DontDestroyOnLoad keeps this one across scene loads.
                var pocoGo = new GameObject("poco");
                pocoGo.AddComponent<PocoManager>();
                DontDestroyOnLoad(pocoGo);
            }

            if (ChannelUntil.IsSelfSupport())
            {
                BY_SingletonPanel<BY_FirstLoginPanel>.GetInstance().ShowPanel(() =>
                {
                    // The callback calls OnDestroy directly to remove this scene's dispatcher and
                    // stop the poco listener before launching the executable. Unity calls
                    // OnDestroy again if the component is later destroyed.
                    this.OnDestroy();
                    var runExePath = Global.GetReourceRoot() + "/Catchfish.run";
                    Debug.Log("runApp " + runExePath);
                    int iProcessID;
                    string error;
                    Global.RunExe(runExePath, out iProcessID, out error);
                    MonoSingleton<PreDownloadManger>.GetInstance().StartDownload();
                    if (MonoSingleton<PreDownloadManger>.GetInstance().IsSilentDownLoadZip)
                    {
                        UserFobidden.PlatformAPI_WIN32.HideMe();
                    }
                });
            }
            else
            {
                Debug.LogError("渠道错误！！！");
            }
        }

        void Update()
        {
            // Pumps the HTTP request queue once per frame while this component is enabled.
            BY_LbHttpMsgReq.Update();
        }

        private void InitStart()
        {
            InitAsset();
            InitMsgForwardCenter();
        }

        //初始化公共资源
        private void InitAsset()
        {
            var mainUIGo = lobbyRootLi;
            mainUIGo.SetActive(true);
            SetMainUIGO(mainUIGo);
        }

        private void InitMsgForwardCenter()
        {
            var center = gameObject.AddComponent<BY_SimpleMsgDispatchCenter>();

            // The dispatcher key and the primary URL are both the web URL. OnDestroy uses that
            // same key to find and destroy this dispatcher.
            DispatcherInitInfo initInfo = new DispatcherInitInfo
            {
                m_type = DispatcherInitInfo.DispathcerType.HTTP,
                m_dispatcherKey = BY_CenterServerManage.GetWebUrl(),
                m_aesDec = new BY_HttpAesDecMd5(),
                m_logicDataBale = new HttpLogicDataPackDefault(),
                m_httpDataPack = new HttpDataPackDefault(),
                m_strURL = BY_CenterServerManage.GetWebUrl(),
                m_strBakURL = BY_CenterServerManage.GetWebBackUrl()
            };

            center.Init(initInfo);
            // The login command receives this component and is added after Init and before
            // StartAction.
            center.AddCommand(new BY_LoginCommand(this));
            center.StartAction();
        }

        private void OnDestroy()
        {
            try
            {
                // Any failure here is logged and swallowed, so the poco cleanup below still runs.
                DispatcherUtil.DestorySocketDispatcher(BY_CenterServerManage.GetWebUrl());
            }
            catch (System.Exception e)
            {
                Debug.Log(e);
            }

            if (BY_CenterServerManage.m_iRunType == 2)
            {
                var poco = GameObject.Find("poco");
                if (poco != null)
                {
                    // Runs only in run type 2, the only case in which EnterGame creates the poco
                    // object.
                    poco.GetComponent<PocoManager>().stopListening();
                }
            }
        }
    }
}
