using System;
using UnityEngine;

namespace RalroNor.Lobby
{
    // The first-login panel: shown once the lobby login is linked; its confirm button
    // ("btn_confirm") hides it and goes on into the game.
    public class BY_FirstLoginPanel : MonoBehaviour
    {
        private const string Tips = "登录成功，点击确定进入游戏";
        private const string ConfirmText = "确定";

        private Action m_onConfirm;

        public void ShowPanel(Action onConfirm)
        {
            m_onConfirm = onConfirm;
            SetLabel(transform.Find("lab_tips"), Tips);
            var btn = transform.Find("btn_confirm").gameObject;
            SetLabel(btn.transform.Find("Label"), ConfirmText);
            UIEventListener.Get(btn).onClick = OnConfirmClick;
            gameObject.SetActive(true);
        }

        private static void SetLabel(Transform node, string text)
        {
            var label = node != null ? node.GetComponent<UILabel>() : null;
            if (label != null)
            {
                label.text = text;
            }
        }

        private void OnConfirmClick(GameObject go)
        {
            gameObject.SetActive(false);
            var onConfirm = m_onConfirm;
            m_onConfirm = null;
            if (onConfirm != null)
            {
                onConfirm();
            }
        }
    }
}
