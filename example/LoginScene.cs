/*
 * Build makes the lobby login scene: a main camera with URP camera data, a LobbyRoot carrying a UI
 * camera, two anchors and a first-login panel, a LoginMain object whose BY_LoginMain is given the
 * camera, the lobby root and a loading node, and a SoundManager node holding an AudioSource.
 */
using RalroNor.Lobby;
using RalroNor.Login;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Player
{
    /// <summary>
    /// The lobby login scene: the main camera, the loading screen, the lobby root with its UI
    /// camera and first-login panel, and the "SoundManager" audio object.
    /// </summary>
    internal static class LoginScene
    {
        public static void Build()
        {
            GameObject mainCamera = Ui.Node("MainCamera", null);
            Camera camera = mainCamera.AddComponent<Camera>();
            mainCamera.AddComponent<UniversalAdditionalCameraData>();

            GameObject lobbyRoot = Ui.Node("LobbyRoot", null, false);
            lobbyRoot.AddComponent<UIRoot>();
            Ui.Node("UICamera", lobbyRoot.transform).AddComponent<Camera>();
            Transform center = Ui.Node("CenterAnchor", lobbyRoot.transform).AddComponent<UIAnchor>().transform;
            Ui.Node("AutoPopAnchor", lobbyRoot.transform).AddComponent<UIAnchor>();

            GameObject firstLogin = Ui.Node("FirstLoginPanel", center, false);
            firstLogin.AddComponent<UIPanel>();
            Ui.Label("lab_tips", firstLogin.transform, "");
            Ui.Button("btn_confirm", firstLogin.transform, "确定");
            // BY_FirstLoginPanel is added only after its tips label and confirm button have been
            // made.
            firstLogin.AddComponent<BY_FirstLoginPanel>();

            GameObject main = Ui.Node("LoginMain", null);
            BY_LoginMain login = main.AddComponent<BY_LoginMain>();
            // The Camera component and the LobbyRoot object made above are handed over here, so
            // both have to exist before this point.
            login.MainCamera = camera;
            login.lobbyRootLi = lobbyRoot;
            login.m_loadingGo = Ui.Node("Loading", main.transform);
            Ui.Label("lab_tips", login.m_loadingGo.transform, "正在登录大厅…");

            Ui.Node("SoundManager", null).AddComponent<AudioSource>();
        }
    }
}
