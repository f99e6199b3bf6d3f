/*
 * Validates a chosen install directory: the path must be non-empty and must exist, a first install
 * needs 40 GiB free, and the drive must be a fixed disk with more than 10 GiB free.
 * IsValidInstallDir runs these checks in that order and stops at the first failure, leaving that
 * check's message in reason. CheckFirstInstallSpace runs only when a gameRoot is supplied.
 */
using System;
using System.IO;
using System.Linq;

public static class InstallDirValidator
{
    // 首次安装 + 下载 + 解压的预留空间阈值（40 GB）
    private const int FirstInstallGiB = 40;
    private const long BytesPerGiB = 1024L * 1024 * 1024;
    public const string SentinelFileName = "catchfish.install.json";

    internal static bool HasFirstInstallSpace(long availableBytes)
    {
        // The int is promoted to long, so the threshold is 40 × 1,073,741,824 = 42,949,672,960
        // bytes, with no overflow.
        return availableBytes >= FirstInstallGiB * BytesPerGiB;
    }

    internal static bool CheckFirstInstallSpace(string gameRoot, out string reason)
    {
        reason = null;
        // 已装过 marker 视为非首次安装，跳过检查
        if (File.Exists(Path.Combine(gameRoot, "Catchfish.run")))
            return true;

        // A failed lookup yields 0, which fails the check and reports 0.00 GB.
        long available = DiskSpaceHelper.GetAvailableFreeSpace(gameRoot);
        if (HasFirstInstallSpace(available))
            return true;

        reason = $"首次安装需要至少 {FirstInstallGiB} GB 可用空间，当前剩余 {(double)available / BytesPerGiB:F2} GB。请释放空间或重新选择安装路径";
        return false;
    }

    public static string DefaultInstallPath
    {
        get { return @"D:\cybevo"; }
    }

    //验证给定的安装路径信息
    // 第三个参数进一步进判断磁盘空间，默认为null不检查
    public static bool IsValidInstallDir(string installDir, out string reason, string gameRoot = null)
    {
        reason = null;
        if (string.IsNullOrWhiteSpace(installDir))
        {   
            reason = "检测到安装路径是空，请重新选择安装路径";
            return false;
        }
        
        // Slashes are turned into backslashes before the existence check, and the disk-space check
        // uses this normalized path.
        installDir = installDir.Replace('/', '\\').Trim();
        if (!Directory.Exists(installDir))
        {
            reason = "检测到安装路径不存在: " + installDir + "，请重新选择安装路径";
            return false;
        }

        // 首次安装需要预留 40GB 给下载 + 解压。marker 已存在说明已装过，跳过
        if (gameRoot != null && !CheckFirstInstallSpace(gameRoot, out reason))
        {
            return false;
        }
        
        // 获取磁盘空间
        if (!HasEnoughDiskSpace(installDir, out reason))
        {
            return false;
        }

        return true;
    }
    
    public static bool HasEnoughDiskSpace(string installDir, out string reason)
    {
        if (string.IsNullOrWhiteSpace(installDir))
        {
            reason = "检测到安装路径是空，请重新选择安装路径";
            return false;
        }

        var installFullPath = string.Empty;
        try
        {
            installFullPath = Path.GetFullPath(installDir);
        }
        catch (Exception)
        {
            reason = $"检测到安装路径非法: " + installDir + "，请重新选择安装路径";
            return false;
        }
        
        var installDirRootDrive = Path.GetPathRoot(installFullPath);
        if (string.IsNullOrEmpty(installDirRootDrive))
        {
            reason = "检测到硬盘根目录丢失: " + installDir + "，请重新选择安装路径";
            return false;
        }

        // Only fixed drives qualify. The drive name is compared case-insensitively with the root,
        // so a root of "d:\" matches a drive named "D:\".
        var curDrive = DriveInfo.GetDrives().FirstOrDefault(drive => drive.DriveType == DriveType.Fixed && string.Equals(drive.Name,installDirRootDrive, StringComparison.OrdinalIgnoreCase));
        if (curDrive is null)
        {
            reason = "未找到对应的磁盘: " + installDirRootDrive + "，请重新选择安装路径";
            return false;
        }
        
        // Uses TotalFreeSpace rather than the per-user available amount; exactly 10 GiB free is
        // rejected.
        if (curDrive.TotalFreeSpace <= 10 * BytesPerGiB)
        {
            reason = "对应的硬盘的可用空间已不足10GB，请重新选择安装路径";
            return false;
        }

        reason = "";
        return true;
    }
}
