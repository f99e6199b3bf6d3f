// Stand-in for the lobby network library's default HTTP packers (New.PokerCommon.Net.HttpImpl):
// the logic-data and HTTP-data packers a dispatcher is initialised with.
namespace New.PokerCommon.Net.HttpImpl
{
    public class HttpLogicDataPackDefault
    {
    }

    public class HttpDataPackDefault
    {
    }
}
