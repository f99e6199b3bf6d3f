using UnityEngine;

namespace RalroNor.UITool
{
    /// <summary>
    /// Where BY_PanelManager puts a panel among the shown ones: its normal place, above the others
    /// or below them.
    /// </summary>
    public enum ShowPanelInLayer
    {
        Normal,
        Top,
        Down
    }

    public class BY_BasePanelNew : MonoBehaviour
    {
        public ShowPanelInLayer showPanelInLayer = ShowPanelInLayer.Normal;
    }

    /// <summary>
    /// The scene's panel of type T, found once (active or not) and kept while it lives.
    /// </summary>
    public static class BY_SingletonPanel<T> where T : MonoBehaviour
    {
        private static T instance;

        public static T GetInstance()
        {
            if (instance == null)
            {
                instance = Object.FindObjectOfType<T>(true);
            }
            return instance;
        }
    }
}
