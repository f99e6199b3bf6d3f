using UnityEngine;

namespace RalroNor
{
    /// <summary>
    /// Holds the MonoBehaviour that code which is not a MonoBehaviour starts its coroutines on.
    /// </summary>
    public class GameManager
    {
        public static GameManager Instance { get; } = new GameManager();

        public MonoBehaviour Behaviour { get; set; }
    }

    public enum LaunchState
    {
        None,
        ResUpdate
    }

    /// <summary>
    /// The formal and the directed channel numbers of Global.CurrChannel.
    /// </summary>
    public static class CurrChannel
    {
        public const int RELEASE = 0;
        public const int HorizonMainMarket = 3;
    }

    /// <summary>
    /// The legacy test environments (itest, yytest, itest2); the values are the slot of each in
    /// the legacy channel numbers of LauncherTestEnvironment.
    /// </summary>
    public enum LauncherTestEnvironmentFamily
    {
        Product = 0,
        Operating = 1,
        ExtraSpare = 2
    }
}
