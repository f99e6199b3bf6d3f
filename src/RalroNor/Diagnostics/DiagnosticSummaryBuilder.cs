/*
 * Builds the plain-text support summary for a feedback package from a DiagnosticManifest, an
 * optional DiagnosticResourceState and the zip path. Build writes a fixed header, environment
 * lines, one line per resource item, the four list counts, up to eight missing items and advice
 * lines. It then passes the whole text through PrivacyRedactor.Redact once more, on top of the
 * per-field path and URL redaction. Small helpers put a placeholder in place of empty strings and
 * format byte counts.
 */
using System;
using System.Linq;
using System.Text;

namespace RalroNor.Diagnostics
{
    public static class DiagnosticSummaryBuilder
    {
        /// <summary>
        /// manifest is dereferenced without a null check, so it must be non-null. resourceState may
        /// be null; in that case the resource section says that nothing was collected.
        /// </summary>
        public static string Build(DiagnosticManifest manifest, DiagnosticResourceState resourceState, string zipPath)
        {
            var sb = new StringBuilder(2048);
            sb.AppendLine("猎鱼达人3D 问题反馈摘要");
            sb.AppendLine("----------------------------------------");
            sb.AppendLine("请联系在线客服，并把反馈包 zip 文件发送给客服。");
            sb.AppendLine();
            sb.AppendLine("反馈包编号: " + Safe(manifest.feedbackId));
            // Only the file name is shown here. The full path on the next line goes through
            // RedactPath first.
            sb.AppendLine("反馈包文件: " + System.IO.Path.GetFileName(zipPath));
            sb.AppendLine("反馈包路径: " + PrivacyRedactor.RedactPath(zipPath));
            sb.AppendLine("生成时间: " + Safe(manifest.createdLocalTime));
            sb.AppendLine("渠道 pid: " + Safe(manifest.pid));
            sb.AppendLine("LaunchVersion: " + Safe(manifest.launchVersion));
            sb.AppendLine("Unity: " + Safe(manifest.unityVersion));
            sb.AppendLine("系统: " + Safe(manifest.operatingSystem) + (manifest.is64BitOperatingSystem ? " / 64 位" : " / 32 位"));
            sb.AppendLine("安装目录: " + PrivacyRedactor.RedactPath(manifest.installPath));
            sb.AppendLine("安装目录状态: " + Safe(manifest.installPathStatus));
            sb.AppendLine("启动失败记录数: " + manifest.bootFailureCount);
            sb.AppendLine("资源分流: " + Safe(manifest.resDownloadFile));
            sb.AppendLine("接口地址: " + PrivacyRedactor.Redact(manifest.interfaceUrl));
            sb.AppendLine("资源地址: " + PrivacyRedactor.Redact(manifest.remoteUpdateUrl));
            sb.AppendLine();
            sb.AppendLine("关键资源状态:");
            if (resourceState != null && resourceState.items != null && resourceState.items.Count > 0)
            {
                foreach (var item in resourceState.items)
                {
                    // Relative paths are written as they are. They reach the redactor only through
                    // the final pass over the whole text.
                    sb.AppendLine("- " + item.relativePath + ": " + (item.exists ? "存在" : "缺失") + FormatBytesSuffix(item.bytes));
                }
            }
            else
            {
                sb.AppendLine("- 未采集到资源状态");
            }

            sb.AppendLine();
            sb.AppendLine("采集结果:");
            sb.AppendLine("- 已采集文件数: " + (manifest.collectedFiles == null ? 0 : manifest.collectedFiles.Count));
            sb.AppendLine("- 缺失项数: " + (manifest.missingItems == null ? 0 : manifest.missingItems.Count));
            sb.AppendLine("- 失败项数: " + (manifest.failures == null ? 0 : manifest.failures.Count));
            sb.AppendLine("- 跳过项数: " + (manifest.skippedItems == null ? 0 : manifest.skippedItems.Count));

            AppendTopMissingItems(sb, manifest);
            AppendAdvice(sb, manifest, resourceState);
            sb.AppendLine();
            sb.AppendLine("隐私说明: 反馈包已对 Windows 用户名、计算机名、用户目录、手机号、token、openId、openKey 等敏感字段做脱敏。");

            // The entire finished text goes through Redact. Lines written without their own
            // redaction call, such as resource paths and missing-item reasons, are therefore still
            // handed to it.
            return PrivacyRedactor.Redact(sb.ToString());
        }

        private static void AppendTopMissingItems(StringBuilder sb, DiagnosticManifest manifest)
        {
            if (manifest.missingItems == null || manifest.missingItems.Count == 0)
                return;

            sb.AppendLine();
            sb.AppendLine("关键缺失项:");
            // Take(8) keeps only the first eight entries in manifest order. Any further entries
            // still count in the totals above but are not listed.
            foreach (var item in manifest.missingItems.Take(8))
            {
                sb.AppendLine("- [" + item.category + "] " + PrivacyRedactor.RedactPath(item.path) + " / " + item.reason);
            }
        }

        private static void AppendAdvice(StringBuilder sb, DiagnosticManifest manifest, DiagnosticResourceState resourceState)
        {
            sb.AppendLine();
            sb.AppendLine("建议动作:");

            bool installMissing = !manifest.installPathExists;
            // A resource counts as missing only when it appears in the list, its relative path
            // matches exactly (ignoring case), and its exists flag is false. An item absent from
            // the list does not trigger the repair advice.
            bool catchfishMissing = resourceState != null && resourceState.items != null && resourceState.items.Any(i => string.Equals(i.relativePath, "Catchfish.run", StringComparison.OrdinalIgnoreCase) && !i.exists);
            bool catalogMissing = resourceState != null && resourceState.items != null && resourceState.items.Any(i => string.Equals(i.relativePath, "catalog.dat", StringComparison.OrdinalIgnoreCase) && !i.exists);
            bool hasNetworkFailures = manifest.failures != null && manifest.failures.Any(f => string.Equals(f.category, "network", StringComparison.OrdinalIgnoreCase));

            if (installMissing)
                sb.AppendLine("- 安装目录不可用，优先引导玩家重新选择安装目录或重新下载客户端。");
            if (catchfishMissing || catalogMissing)
                sb.AppendLine("- 关键资源缺失，优先引导玩家点击“修复/重新校验并修复游戏文件”。");
            if (hasNetworkFailures)
                sb.AppendLine("- 网络诊断命令失败或超时，建议技术支持检查本地网络、防火墙、代理或运营商链路。");
            // The all-clear line appears only when none of the four checks fired. The dump line
            // below is independent of it.
            if (!installMissing && !catchfishMissing && !catalogMissing && !hasNetworkFailures)
                sb.AppendLine("- 基础资源状态未发现明显缺失，请技术支持优先查看 Player.log、崩溃文件、DxDiag 和 network 目录。");
            // This match is case-sensitive and looks for a substring, so a reason containing
            // "Dump" with a capital letter adds no line.
            if (manifest.skippedItems != null && manifest.skippedItems.Any(i => i.reason != null && i.reason.Contains("dump")))
                sb.AppendLine("- 存在过大的 dump 未打入 zip，必要时可让玩家单独发送 manifest 中记录的对应文件。");
        }

        private static string Safe(string value)
        {
            return string.IsNullOrEmpty(value) ? "(空)" : value;
        }

        private static string FormatBytesSuffix(long bytes)
        {
            // Zero or negative sizes print nothing, so missing files get no size suffix.
            if (bytes <= 0) return "";
            return " / " + FormatBytes(bytes);
        }

        /// <summary>
        /// Picks the largest binary unit the value reaches and prints two decimals. For example,
        /// 1536 is at least 1024 but below 1048576, so it prints 1.50 KB, and 3221225472 prints
        /// 3.00 GB. Values under 1024 print as whole bytes, and the decimal separator follows the
        /// current culture.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes >= 1024L * 1024 * 1024)
                return (bytes / 1024.0 / 1024 / 1024).ToString("F2") + " GB";
            if (bytes >= 1024L * 1024)
                return (bytes / 1024.0 / 1024).ToString("F2") + " MB";
            if (bytes >= 1024L)
                return (bytes / 1024.0).ToString("F2") + " KB";
            return bytes + " B";
        }
    }
}
