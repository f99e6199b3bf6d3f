// Stand-in for the lobby network library's dispatcher set-up (New.PokerCommon.Net): the
// settings a dispatcher is initialised with and the response decoder it is handed.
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
        public New.PokerCommon.Net.HttpImpl.HttpLogicDataPackDefault m_logicDataBale;
        public New.PokerCommon.Net.HttpImpl.HttpDataPackDefault m_httpDataPack;
        public string m_strURL;
        public string m_strBakURL;
    }

    // The decoder of encrypted responses; the sign-in service is not rebuilt, so no response is
    // ever decoded and the library calls none of its members.
    public interface IAesDecoder
    {
    }
}
