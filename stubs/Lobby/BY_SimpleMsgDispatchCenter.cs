// Stand-in for the lobby network library's message dispatcher (Lobby.Net): holds the commands
// and links. The sign-in service is not rebuilt: an HTTP dispatcher links as soon as it starts
// and tells each added command that it is linked.
using System.Collections.Generic;
using New.PokerCommon.Net;
using New.PokerCommon.NetCommand;
using New.PokerCommon.Util;
using UnityEngine;

namespace Lobby.Net
{
    public class BY_SimpleMsgDispatchCenter : MonoBehaviour
    {
        private readonly List<NetCommandBase> m_commands = new List<NetCommandBase>();
        private DispatcherInitInfo m_info;

        public void Init(DispatcherInitInfo info)
        {
            m_info = info;
            DispatcherUtil.Register(info.m_dispatcherKey, this);
        }

        public void AddCommand(NetCommandBase cmd)
        {
            m_commands.Add(cmd);
        }

        public void StartAction()
        {
            Debug.Log("HTTP dispatcher linked: " + m_info.m_strURL);
            foreach (var cmd in m_commands)
            {
                cmd.OnLink();
            }
        }
    }
}
