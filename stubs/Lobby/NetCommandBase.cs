// Stand-in for the lobby network library's command base class (New.PokerCommon.NetCommand):
// a command added to a dispatcher is told when the dispatcher is linked.
namespace New.PokerCommon.NetCommand
{
    public abstract class NetCommandBase
    {
        public abstract void OnLink();
    }
}
