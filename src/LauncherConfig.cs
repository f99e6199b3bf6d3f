/*
 * Holds the launcher settings that LauncherConfigStore reads and writes as JSON.
 */
using System;
using RalroNor;
using UnityEngine;

[Serializable]
public class LauncherConfig
{
    public int configVersion = 1;

    public string lastGoodInstallPath;

    public string installId;

    public string lastLaunchUtc;
}
