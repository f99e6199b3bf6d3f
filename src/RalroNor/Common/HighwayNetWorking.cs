namespace RalroNor.Common
{
    public static class HighwayNetWorking
    {
        /// <summary>
        /// The lobby's answer with the account's linked QQ, union and qzone user ids and VIP levels.
        /// </summary>
        public class AppActiveResDef
        {
            public int iQQUserID;
            public int iQQUserVIP;
            public int iUnionUserID;
            public int iUnionUserVIP;
            public int iQzoneUserID;
            public int iQzoneUserVIP;
        }
    }
}
