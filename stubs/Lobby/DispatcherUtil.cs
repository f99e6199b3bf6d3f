// Stand-in for the lobby network library's dispatcher registry (New.PokerCommon.Util): every
// initialised dispatcher is kept by its key until it is destroyed.
using System.Collections.Generic;
using Lobby.Net;

namespace New.PokerCommon.Util
{
    public static class DispatcherUtil
    {
        private static readonly Dictionary<string, BY_SimpleMsgDispatchCenter> s_dispatchers =
            new Dictionary<string, BY_SimpleMsgDispatchCenter>();

        internal static void Register(string key, BY_SimpleMsgDispatchCenter dispatcher)
        {
            s_dispatchers[key] = dispatcher;
        }

        // Removes the dispatcher kept under the key; an unknown key does nothing.
        public static void DestorySocketDispatcher(string key)
        {
            s_dispatchers.Remove(key);
        }
    }
}
