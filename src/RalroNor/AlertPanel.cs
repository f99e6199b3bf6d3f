/*
 * Shows one modal message through a single scene instance and reports the user's choice to a
 * callback as YES or NO. Awake registers that instance and hides it. Until that has happened, or
 * when the scene has no panel, Show answers NO at once.
 */
using UnityEngine;

namespace RalroNor
{
    public class AlertPanel : MonoBehaviour
    {
        public const int NO = 0;
        public const int YES = 1;

        private static AlertPanel alertPanel;

        public GameObject close;
        public GameObject btn;
        public UILabel txt;

        private InstallerEventDelegate.AlertCallBack alertCallBack;

        public static void Show(string msg, InstallerEventDelegate.AlertCallBack alertCallBack, bool showCancel = false)
        {
            if (alertPanel == null)
            {
                if (alertCallBack != null)
                {
                    alertCallBack(NO);
                }
                return;
            }
            alertPanel.ShowPanel(msg, alertCallBack, showCancel);
        }
        
        private void Awake()
        {
            AlertPanel.alertPanel = this;
            base.gameObject.SetActive(false);
            UIEventListener.Get(btn).onClick = OnClick;
            UIEventListener.Get(close).onClick = OnClick;
        }

        private void ShowPanel(string msg, InstallerEventDelegate.AlertCallBack alertCallBack, bool showCancel)
        {
            // A new message replaces the pending one, so the old callback is answered NO first and
            // every callback gets exactly one answer.
            if (this.alertCallBack != null)
            {
                this.alertCallBack(NO);
            }
            this.alertCallBack = alertCallBack;
            txt.text = msg;
            var pos = btn.transform.localPosition;
            // With a cancel option, the confirm button moves left to share the row with close;
            // otherwise it is centred.
            pos.x = showCancel ? -155 : 0;
            btn.transform.localPosition = pos;
            close.SetActive(showCancel);
            base.gameObject.SetActive(true);
        }

        private void OnClick(GameObject go)
        {
            base.gameObject.SetActive(false);
            // Cleared before the call, so a callback that opens another alert is not answered NO
            // by ShowPanel.
            var callBack = alertCallBack;
            this.alertCallBack = null;
            if (callBack != null)
            {
                if (go == btn)
                {
                    callBack(YES);
                }
                else
                {
                    callBack(NO);
                }
            }
        }
    }
}
