/*
 * Queries free space on the drive holding a path through DriveInfo, returning either a user-facing
 * shortfall message or a raw byte or GiB figure. GetAvailableFreeSpace returns 0 for every
 * failure, so its callers cannot tell a lookup error from a full disk.
 */
using System;
using System.IO;
using UnityEngine;

public class DiskSpaceHelper
{
    internal const long MinimumWriteReserve = 64L * 1024 * 1024;

    /// <summary>
    /// Returns null when the available space on the path's root covers requiredBytes, and otherwise
    /// a message; all three catch blocks return the same unreadable-drive text.
    /// </summary>
    internal static string GetWriteSpaceError(string path, decimal requiredBytes, string operation)
    {
        var fullPath = Path.GetFullPath(path);
        var root = Path.GetPathRoot(fullPath);
        long available;

        try
        {
            var drive = new DriveInfo(root);
            available = drive.AvailableFreeSpace;
        }
        catch (IOException)
        {
            return $"无法读取 {root} 的可用空间，请检查游戏目录后重启启动器。";
        }
        catch (UnauthorizedAccessException)
        {
            return $"无法读取 {root} 的可用空间，请检查游戏目录后重启启动器。";
        }
        catch (System.ArgumentException)
        {
            return $"无法读取 {root} 的可用空间，请检查游戏目录后重启启动器。";
        }

        if (available >= requiredBytes)
        {
            return null;
        }

        // Rounds the shortfall up to the next 0.01 GiB: missing 1 byte still reports 0.01, and
        // missing exactly 0.5 GiB reports 0.50.
        var shortfallGb = decimal.Ceiling((requiredBytes - available) * 100m / 1024m / 1024m / 1024m) / 100m;
        return $"{operation}空间不足。{root} 需要 {requiredBytes / 1024m / 1024m / 1024m:F2} GB，当前可用 {available / 1024m / 1024m / 1024m:F2} GB，请再释放 {shortfallGb:F2} GB 后重启启动器。";
    }

    public static  long GetAvailableFreeSpace(string path)
    {
        // 1. 验证路径是否有效
        if (string.IsNullOrEmpty(path))
        {
            Debug.LogError("path 不能为空");
            return 0;
        }

        // 2. 获取路径的根目录
        string rootPath = Path.GetPathRoot(path);
        // A relative path such as "data\x" has an empty root and ends here with 0.
        if (string.IsNullOrEmpty(rootPath))
        {
            Debug.LogError("无法从路径中解析根目录: " + path);
            return 0;
        }

        try
        {
            // 3. 使用 System.IO.DriveInfo 获取磁盘信息
            DriveInfo drive = new DriveInfo(rootPath);

            // 获取可用空间（字节）
            return drive.AvailableFreeSpace;
        }
        catch
        {
            return 0;
        }
    }
    /// <summary>
    /// 获取可用空间的 GB 单位
    /// </summary>
    public static double GetAvailableFreeSpaceGB(string path)
    {
        long bytes = GetAvailableFreeSpace(path);
        return bytes / 1024.0 / 1024.0 / 1024.0;
    }
} 
