using System;
using UnityEngine;

namespace RalroNor.Lobby
{
    // The first-login panel: shown once the lobby login is linked; its confirm button
    // ("btn_confirm") hides it and goes on into the game.
    public class BY_FirstLoginPanel : MonoBehaviour
    {
        private const string Tips = "登录成功，点击确定进入游戏";

        private Action m_onConfirm;

        public void ShowPanel(Action onConfirm)
        {
            m_onConfirm = onConfirm;
            transform.Find("lab_tips").GetComponent<UILabel>().text = Tips;
            var btn = transform.Find("btn_confirm").gameObject;
            UIEventListener.Get(btn).onClick = OnConfirmClick;
            gameObject.SetActive(true);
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
