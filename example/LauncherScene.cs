/*
 * Build makes the launcher's UI objects and stores them in the fields of the InstallerEntry that
 * it adds to the Launcher node, so every page, button, label and progress sprite those fields name
 * comes from here. The formal pages are made from the Formal node's transform and the tester's
 * screen from the ChannelTest node's transform, and each is handed over as a one-element panel
 * array. BuildChannelTest fills the tester's fields of the same entry. The alert dialog is made
 * from the AutoPopAnchor transform, and its button, close control and label are passed into a new
 * AlertPanel.
 */
using RalroNor;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// The launcher scene: the formal pages (install, custom install, loading), the tester's
    /// channel screen and the alert dialog, wired into InstallerEntry.
    /// </summary>
    internal static class LauncherScene
    {
        public static void Build()
        {
            // The root node is made with a null parent and carries the UIRoot; both anchors below
            // are given its transform.
            GameObject root = Ui.Node("UIRoot", null);
            root.AddComponent<UIRoot>();
            // The center anchor's transform receives the Launcher node; the pop anchor's transform
            // is used only for the alert dialog at the end.
            Transform center = Ui.Node("CenterAnchor", root.transform).AddComponent<UIAnchor>().transform;
            Transform pop = Ui.Node("AutoPopAnchor", root.transform).AddComponent<UIAnchor>().transform;

            GameObject launcher = Ui.Node("Launcher", center);
            launcher.AddComponent<UIPanel>();
            // InstallerEntry is added before any of its fields are set; every entry assignment
            // below points it at an object made in this method or in BuildChannelTest.
            InstallerEntry entry = launcher.AddComponent<InstallerEntry>();

            // Formal pages; exactly one page is shown once the start-up decision is made.
            GameObject formal = Ui.Node("Formal", launcher.transform);
            // One-element array holding Formal; BuildChannelTest gives TestEnvPanel the matching
            // one-element array holding ChannelTest.
            entry.FormalEnvPanel = new[] { formal };
            entry.m_MinimizeBtn = Ui.Button("btn_minimize", formal.transform, "最小化");
            entry.m_CloseBtn = Ui.Button("btn_close", formal.transform, "关闭");

            entry.m_Install = Ui.Node("Install", formal.transform, false);
            Ui.Label("lab_title", entry.m_Install.transform, "欢迎安装猎鱼达人3D");
            entry.m_InstallBtn = Ui.Button("btn_install", entry.m_Install.transform, "一键安装");
            entry.m_CustomInstallBtn = Ui.Button("btn_custom_install", entry.m_Install.transform, "自定义安装");

            entry.m_CustomInstall = Ui.Node("CustomInstall", formal.transform, false);
            Transform custom = entry.m_CustomInstall.transform;
            Ui.Label("lab_location_title", custom, "安装路径：");
            // For the location and free-space labels only the label's GameObject is stored, so
            // these two entry fields hold GameObjects and not UILabel components.
            entry.m_InstallationLocation = Ui.Label("lab_location", custom, "").gameObject;
            entry.m_BrowseBtn = Ui.Button("btn_browse", custom, "浏览");
            Ui.Label("lab_free_space_title", custom, "磁盘剩余空间：");
            entry.m_DiskFreeSpaceLabel = Ui.Label("lab_free_space", custom, "").gameObject;
            entry.m_InstallNowBtn = Ui.Button("btn_install_now", custom, "立即安装");
            entry.m_ReturnToInstallPageBtn = Ui.Button("btn_return", custom, "返回");

            entry.m_loading = Ui.Node("Loading", formal.transform, false);
            Transform loading = entry.m_loading.transform;
            // The fill sprite and progress_light are made from the background sprite's transform;
            // with widths 600 and 0 the bar starts empty against a 600-wide background.
            entry.m_progressBg = Ui.Node("progress_bg", loading).AddComponent<UISprite>();
            entry.m_progressBg.width = 600;
            entry.m_progress = Ui.Node("progress", entry.m_progressBg.transform).AddComponent<UISprite>();
            entry.m_progress.width = 0;
            entry.progressBarLight = Ui.Node("progress_light", entry.m_progressBg.transform);
            entry.m_percent = Ui.Label("lab_percent", loading, "");
            // The customer, repair and official-account buttons and the official texture all
            // belong to the Loading page, beside the progress bar.
            entry.btnCustomer = Ui.Button("btn_customer", loading, "在线客服");
            entry.btnFixed = Ui.Button("btn_fixed", loading, "修复");
            entry.btnOfficialAccount = Ui.Button("btn_official_account", loading, "官方公众号");
            entry.officialTexture = Ui.Node("official_texture", loading, false);
            Ui.Label("Label", entry.officialTexture.transform, "微信扫码关注官方公众号");

            // The tester's screen is made from the same Launcher transform as Formal and fills the
            // same entry.
            BuildChannelTest(launcher.transform, entry);

            // The three out values from Ui.Dialog go straight into the AlertPanel's btn, close and
            // txt fields; the dialog object itself is kept in entry.alertPanel.
            entry.alertPanel = Ui.Dialog("AlertPanel", pop, out GameObject btn, out GameObject close, out UILabel txt);
            AlertPanel alert = entry.alertPanel.AddComponent<AlertPanel>();
            alert.btn = btn;
            alert.close = close;
            alert.txt = txt;
        }

        /// <summary>
        /// The tester's screen ("ChannelTest" on the command line): the channel dropdown with its
        /// option templates 0, 3 and 4, the enter button and the test server and resource options.
        /// </summary>
        private static void BuildChannelTest(Transform parent, InstallerEntry entry)
        {
            // TestEnvPanel gets ChannelTest as its only element, mirroring FormalEnvPanel.
            GameObject channelTest = Ui.Node("ChannelTest", parent, false);
            entry.TestEnvPanel = new[] { channelTest };
            entry.btnQuit = Ui.Button("btn_quit", channelTest.transform, "退出");

            GameObject select = Ui.Node("SelectChannel", channelTest.transform, false);
            select.AddComponent<BoxCollider>();
            // objSelectChannel is the SelectChannel node, the only node in this method that is
            // given a BoxCollider.
            entry.objSelectChannel = select;
            Transform s = select.transform;
            Ui.Label("lab_channel", s, "正式");

            GameObject nodeSelect = Ui.Node("node_select", s, false);
            nodeSelect.AddComponent<UISprite>();
            // The toggle names 0, 3 and 4 are the channel option templates the summary mentions;
            // none of them is stored on the entry.
            Ui.Toggle("0", nodeSelect.transform, "正式");
            Ui.Toggle("3", nodeSelect.transform, "定向");
            Ui.Toggle("4", nodeSelect.transform, "线路");

            // The return value of the confirm button is not stored, unlike the quit button and the
            // server toggles and inputs.
            Ui.Button("btn_sure", s, "确认进入");
            entry.togServer = Ui.Toggle("tog_server", s, "指定服务器");
            entry.m_SpecifiedServerIpInputField = Ui.Input("Input_SpecifiedServerIp", s);
            entry.m_SpecifiedServerPortInputField = Ui.Input("Input_SpecifiedServerPort", s);
            entry.togLocal = Ui.Toggle("tog_local", s, "本地接口");
            entry.togTestGameServer = Ui.Toggle("tog_testGameServer", s, "测试游戏服A");
            entry.togTestGameServerB = Ui.Toggle("tog_testGameServerB", s, "测试游戏服B");

            // The resource-folder toggle's transform is handed to tog_A and to an input field, so
            // those two are made from it rather than from SelectChannel.
            UIToggle selectDownload = Ui.Toggle("tog_SelectDownload", s, "选择资源目录");
            Ui.Toggle("tog_A", selectDownload.transform, "资源A", true, false);
            Ui.Input("Input", selectDownload.transform);

            // The game-server version toggles and the custom game-server input are made but not
            // assigned to any entry field.
            Ui.Toggle("tog_testSelectGameServer", s, "指定游戏服版本");
            Ui.Toggle("tog_GameServerLow", s, "低版本", false, false);
            Ui.Toggle("tog_GameServerHigh", s, "高版本", false, false);
            Ui.Input("Input_CustomGameServer", s);
        }
    }
}
