using UnityEngine;

namespace Player
{
    /// <summary>
    /// Makes scene nodes as the scene file would hold them: buttons carry a collider and a child
    /// "Label" with their caption, toggles are buttons with a UIToggle.
    /// </summary>
    internal static class Ui
    {
        public static GameObject Node(string name, Transform parent, bool active = true)
        {
            var go = new GameObject(name);
            if (parent != null)
            {
                go.transform.SetParent(parent, false);
            }
            if (!active)
            {
                go.SetActive(false);
            }
            return go;
        }

        public static UILabel Label(string name, Transform parent, string text)
        {
            UILabel label = Node(name, parent).AddComponent<UILabel>();
            label.text = text;
            return label;
        }

        public static GameObject Button(string name, Transform parent, string caption, bool active = true)
        {
            GameObject go = Node(name, parent, active);
            go.AddComponent<UISprite>();
            go.AddComponent<BoxCollider>();
            Label("Label", go.transform, caption);
            return go;
        }

        public static UIToggle Toggle(string name, Transform parent, string caption, bool on = false, bool active = true)
        {
            UIToggle toggle = Button(name, parent, caption, active).AddComponent<UIToggle>();
            toggle.Set(on, false);
            return toggle;
        }

        // Inputs start hidden; the launcher shows them with their options.
        public static UIInput Input(string name, Transform parent)
        {
            return Node(name, parent, false).AddComponent<UIInput>();
        }

        /// <summary>A panel with a message label "txt", a confirm button "btn" and a cancel button "close".</summary>
        public static GameObject Dialog(string name, Transform parent, out GameObject btn, out GameObject close, out UILabel txt)
        {
            GameObject panel = Node(name, parent);
            panel.AddComponent<UIPanel>();
            txt = Label("txt", panel.transform, "");
            btn = Button("btn", panel.transform, "确定");
            close = Button("close", panel.transform, "取消");
            return panel;
        }
    }
}
