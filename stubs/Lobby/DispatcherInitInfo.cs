// Stand-in for the lobby network library's dispatcher set-up (New.PokerCommon.Net): the
// settings a dispatcher is initialised with and the response decoder it is handed.
using New.PokerCommon.Net.HttpImpl;

namespace New.PokerCommon.Net
{
    public class DispatcherInitInfo
    {
        public enum DispathcerType
        {
            HTTP
        }

        public DispathcerType m_type;
        public string m_dispatcherKey;
        public IAesDecoder m_aesDec;
        public HttpLogicDataPackDefault m_logicDataBale;
        public HttpDataPackDefault m_httpDataPack;
        public string m_strURL;
        public string m_strBakURL;
    }

    // The decoder of encrypted responses; the sign-in service is not rebuilt, so no response is
    // ever decoded and the library calls none of its members.
    public interface IAesDecoder
    {
    }
}
