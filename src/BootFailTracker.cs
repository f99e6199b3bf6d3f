/*
 * Keeps a persisted JSON list of recent boot attempts and decides whether the launcher should
 * enter repair mode. Each boot calls BeginBootAndShouldEnterRepair first, which prunes old
 * entries, appends a record marked failed and counts failures. Once startup succeeds,
 * MarkBootSucceeded flips the newest failed record to success, so a boot that never reaches that
 * call stays counted as a failure. Load and Save share one file and swallow all errors, so an
 * unreadable or unwritable file behaves as an empty history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

/// <summary>
/// 启动失败历史记录
/// 任意时间段内失败次数达到阈值时触发修复流程
/// </summary>
public static class BootFailTracker
{
    /// <summary>
    /// Cap on stored records, successes included; when it is exceeded the oldest entries, at the
    /// front of the list, are dropped first.
    /// </summary>
    const int MaxRecords = 50;

    
    [Serializable]
    private class BootHistory
    {
        public List<BootRecord> records = new List<BootRecord>();
    }

    [Serializable]
    private class BootRecord
    {
        public long utcMs;   // UTC 时间戳（毫秒）
        public bool success; // 是否成功
    }

    static string FilePath =>
        System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, "boot_history.json");

    static long NowUtcMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    static BootHistory Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new BootHistory();
            var json = File.ReadAllText(FilePath, Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(json)) return new BootHistory();
            return JsonConvert.DeserializeObject<BootHistory>(json) ?? new BootHistory();
        }
        catch
        {
            // 解析失败视为无历史记录
            return new BootHistory();
        }
    }

    static void Save(BootHistory h)
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var json = JsonConvert.SerializeObject(h, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(FilePath, json, Encoding.UTF8);
        }
        catch
        {
            // 写文件失败时忽略失败历史记录
        }
    }

    /// <summary>
    /// 返回时间区间内启动失败次数达到阈值时触发修复
    /// </summary>
    public static bool BeginBootAndShouldEnterRepair(
    TimeSpan window,
    int threshold,
    out int failCountInWindow)
    {
        var h = Load();
        long now = NowUtcMs();
        // Records more than windowMs old are removed in the next step, but one exactly windowMs
        // old is kept: with a 10-minute window, an entry 10 minutes old still counts.
        long windowMs = (long)window.TotalMilliseconds;

        // 清理过期记录
        h.records.RemoveAll(r => now - r.utcMs > windowMs);

        // 写入新的日志为失败状态
        // 如果成功启动的情况下，MarkBootSucceeded 方法会把最新的一条记录标记为成功
        h.records.Add(new BootRecord { utcMs = now, success = false });

        // 裁剪记录
        if (h.records.Count > MaxRecords)
            h.records.RemoveRange(0, h.records.Count - MaxRecords);

        // 统计失败次数
        int fail = 0;
        // The count includes the record just added, so it is at least 1. With threshold 3, two
        // earlier unmarked failures in the window plus this boot give 3, and the method returns
        // true.
        for (int i = 0; i < h.records.Count; i++)
            if (!h.records[i].success) fail++;

        Save(h);

        failCountInWindow = fail;
        return fail >= threshold;
    }
    
    // 如果成功启动的情况下，MarkBootSucceeded 方法会把最新的一条记录标记为成功
    public static void MarkBootSucceeded()
    {
        var h = Load();
        // 从最新的记录往前找，找到最新的那条失败记录并标记为成功
        for (int i = h.records.Count - 1; i >= 0; i--)
        {
            // Marks whichever failed record is newest; if the current boot's record is already a
            // success, an older failure in the list gets marked instead.
            if (!h.records[i].success)
            {
                h.records[i].success = true;
                Save(h);
                break;
            }
        }
    }
    
    // 清理历史记录
    public static void Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
    }
}
