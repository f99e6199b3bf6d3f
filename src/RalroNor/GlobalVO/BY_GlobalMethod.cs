/*
 * Reads a JSON text asset from Resources once and copies its fields into static fields of
 * ChannelUntil and BY_CenterServerManage, where other code reads them. Init has to run before
 * those readers. If the asset is missing it only logs, and every static keeps its initial value:
 * false, 0, or an empty string for the two addresses.
 */
using System;
using UnityEngine;

namespace RalroNor.GlobalVO
{
    public static class BY_GlobalMethod
    {
        /// <summary>
        /// Resources.Load takes an asset path relative to a Resources folder and without its file
        /// extension.
        /// </summary>
        private const string ConfigName = "GlobalConfig";

        /// <summary>
        /// Loads Resources/GlobalConfig into the channel flags and the lobby's addresses.
        /// </summary>
        public static void Init()
        {
            TextAsset asset = Resources.Load<TextAsset>(ConfigName);
            if (asset == null)
            {
                Debug.LogError("[BY_GlobalMethod] 未找到 Resources/GlobalConfig.json");
                return;
            }

            // JsonUtility matches JSON keys to GlobalConfig field names. A key that is absent
            // leaves that field at its default, so a missing webUrl or webBackUrl becomes null and
            // replaces the empty-string initial value.
            GlobalConfig config = JsonUtility.FromJson<GlobalConfig>(asset.text);

            ChannelUntil.bIsSelfSupport = config.bIsSelfSupport;
            ChannelUntil.selfPid = config.selfPid;
            ChannelUntil.iIsPhoneLogin = config.iIsPhoneLogin;
            ChannelUntil.iIsNewLogin = config.iIsNewLogin;
            ChannelUntil.iIsShowPhone = config.iIsShowPhone;
            ChannelUntil.iIsWeiXinLogin = config.iIsWeiXinLogin;
            BY_CenterServerManage.m_iRunType = config.m_iRunType;
            BY_CenterServerManage.webUrl = config.webUrl;
            BY_CenterServerManage.webBackUrl = config.webBackUrl;
        }

        /// <summary>
        /// The field names here are the JSON keys the config file must use, because JsonUtility
        /// maps by exact name.
        /// </summary>
        [Serializable]
        private class GlobalConfig
        {
            public bool bIsSelfSupport;
            public int selfPid;
            public int iIsPhoneLogin;
            public int iIsNewLogin;
            public int iIsShowPhone;
            public int iIsWeiXinLogin;
            public int m_iRunType;
            public string webUrl;
            public string webBackUrl;
        }
    }

    /// <summary>
    /// The channel's login flags, passed on to the game.
    /// </summary>
    public static class ChannelUntil
    {
        public static bool bIsSelfSupport;
        public static int selfPid;
        public static int iIsPhoneLogin;
        public static int iIsNewLogin;
        public static int iIsShowPhone;
        public static int iIsWeiXinLogin;

        public static bool IsSelfSupport()
        {
            return bIsSelfSupport;
        }
    }

    /// <summary>
    /// The lobby's run type (2 turns on UI automation) and its web address and backup address.
    /// </summary>
    public static class BY_CenterServerManage
    {
        public static int m_iRunType;
        /// <summary>
        /// This field is written only by BY_GlobalMethod.Init in the code shown. Before Init runs,
        /// GetWebUrl returns an empty string rather than null.
        /// </summary>
        internal static string webUrl = string.Empty;
        internal static string webBackUrl = string.Empty;

        public static string GetWebUrl()
        {
            return webUrl;
        }

        public static string GetWebBackUrl()
        {
            return webBackUrl;
        }
    }
}
