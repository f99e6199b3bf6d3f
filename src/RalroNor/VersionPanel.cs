/*
 * A single on-screen prompt with a confirm button and an optional close button, reached through
 * the static Show. Awake registers the instance and hides it. Each click hides the panel and
 * reports YES for the confirm button or NO for close to the pending callback.
 */
using UnityEngine;

namespace RalroNor
{
    public class VersionPanel : MonoBehaviour
    {
        private static VersionPanel versionPanel;
        public const int NO = 0;
        public const int YES = 1;
        public GameObject close;
        public GameObject btn;
        public UILabel txt;
        private InstallerEventDelegate.AlertCallBack alertCallBack;

        /// <summary>
        /// When no panel is registered, the callback immediately receives NO and nothing is shown.
        /// </summary>
        public static void Show(string msg, InstallerEventDelegate.AlertCallBack alertCallBack, bool showCancel = false)
        {
            if (versionPanel == null)
            {
                if (alertCallBack != null)
                {
                    alertCallBack(VersionPanel.NO);
                }
                return;
            }
            versionPanel.ShowPanel(msg, alertCallBack, showCancel);
        }

        private void Awake()
        {
            versionPanel = this;
            gameObject.SetActive(false);
            UIEventListener.Get(btn).onClick = OnClick;
            UIEventListener.Get(close).onClick = OnClick;
        }

        private void ShowPanel(string msg, InstallerEventDelegate.AlertCallBack alertCallBack, bool showCancel)
        {
            // A prompt that is still waiting when another is shown gets NO before its callback is
            // replaced.
            if (this.alertCallBack != null)
            {
                this.alertCallBack(VersionPanel.NO);
            }
            this.alertCallBack = alertCallBack;
            txt.text = msg;
            Vector3 v = btn.transform.localPosition;
            // With a cancel option the confirm button shifts left to make room for close;
            // otherwise it is centered.
            v.x = showCancel ? -100 : 0;
            btn.transform.localPosition = v;
            close.SetActive(showCancel);
            gameObject.SetActive(true);
        }

        private void OnClick(GameObject go)
        {
            gameObject.SetActive(false);
            // Cleared before use so that a ShowPanel from inside the callback neither fires it a
            // second time nor loses the new prompt's callback.
            var callBack = alertCallBack;
            alertCallBack = null;
            if (callBack != null)
            {
                if (go == btn)
                {
                    callBack(VersionPanel.YES);
                }
                else
                {
                    callBack(VersionPanel.NO);
                }
            }

        }
    }
}
