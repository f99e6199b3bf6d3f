// Stand-in for Poco's PocoManager, the UI automation agent a test run attaches to the scene:
// it only keeps whether it is listening and prints when it starts and stops.
using System;
using UnityEngine;

public class PocoManager : MonoBehaviour
{
    private bool listening;

    private void Awake()
    {
        listening = true;
        Console.WriteLine("[Poco] listening");
    }

    public void stopListening()
    {
        if (!listening)
        {
            return;
        }
        listening = false;
        Console.WriteLine("[Poco] stopped listening");
    }
}
