// Stand-in for the lobby network library's HTTP request queue (Lobby.Net), whose Update, called
// every frame, moves queued requests on. The sign-in service is not rebuilt and the dispatcher
// stand-in links without a request, so the queue is always empty and Update has nothing to do.
namespace Lobby.Net
{
    public static class BY_LbHttpMsgReq
    {
        public static void Update()
        {
        }
    }
}
