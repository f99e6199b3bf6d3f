using New.PokerCommon.NetCommand;

namespace RalroNor.Login
{
    // The login scene's command: once the dispatcher is linked, the scene goes on to enter the
    // game.
    public class BY_LoginCommand : NetCommandBase
    {
        private readonly BY_LoginMain m_loginMain;

        public BY_LoginCommand(BY_LoginMain loginMain)
        {
            m_loginMain = loginMain;
        }

        public override void OnLink()
        {
            m_loginMain.OnLogicCommandLink();
        }
    }
}
