/*
 * Loads and saves LauncherConfig as JSON in the persistent data folder, passing
 * lastGoodInstallPath through Global.ChangeRootDir on both load and save. Failures are logged, not
 * thrown.
 */
using System;
using System.IO;
using RalroNor;
using UnityEngine;
/*
 * 加载保存配置文件
 */
public static class LauncherConfigStore
{
    public const string FileName = "launcher_config.json";

    public static string ConfigPath => Path.Combine(Application.persistentDataPath, FileName);

    public static bool ExistConfig()
    {
        return File.Exists(ConfigPath);
    }

    // 尝试读配置文件
    public static bool TryLoad(out LauncherConfig cfg)
    {
        // Returns false with cfg set to null when the file is missing, is blank, parses to null,
        // or any step throws.
        cfg = null;
        try
        {
            var p = ConfigPath;
            if (!File.Exists(p)) return false;

            var json = File.ReadAllText(p);
            if (string.IsNullOrWhiteSpace(json)) return false;

            cfg = JsonUtility.FromJson<LauncherConfig>(json);
            if (cfg == null) return false;
            
            cfg. lastGoodInstallPath = Global.ChangeRootDir(cfg.lastGoodInstallPath);
            
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning("TryLoad config failed: " + e);
            cfg = null;
            return false;
        }
    }

    // 保存配置文件
    public static void Save(LauncherConfig cfg)
    {
        if (cfg == null)
        {
            Debug.LogError("LauncherConfig is null, can not save config");
            return;
        }

        try
        {
            var dir = Application.persistentDataPath;
            // Creates the persistent data folder if it is absent, so that WriteAllText does not
            // fail on a missing directory.
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            // 先调用Global.ChangeRootDir矫正路径
            // installPath 需要把rootdir修正一下，再赋值回去
            cfg.lastGoodInstallPath = Global.ChangeRootDir(cfg.lastGoodInstallPath);
            
            // The caller's cfg object was modified in place just above, so the corrected path
            // remains in it after Save returns.
            var json = JsonUtility.ToJson(cfg, true);
            File.WriteAllText(ConfigPath, json);
        }
        catch (Exception e)
        {
            Debug.LogError("Save config failed: " + e);
        }
    }
}
