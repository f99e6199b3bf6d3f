using New.PokerCommon.Net;

namespace RalroNor.Login
{
    // The project's decoder of the lobby's encrypted HTTP responses, handed to the dispatcher.
    public class BY_HttpAesDecMd5 : IAesDecoder
    {
    }
}
