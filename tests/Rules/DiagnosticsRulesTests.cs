/*
 * Pins the output of the privacy redactor and the diagnostic summary builder against fixed inputs.
 * The redactor must swap phone numbers, URL credentials, selected query and JSON values, and
 * machine identities for placeholders, and leave the rest of the text as it was. The summary must
 * pick its advice from the manifest and resource state, cap the list of missing items, and run its
 * own text through the same redaction.
 */
using System;
using System.IO;
using System.Linq;
using RalroNor.Diagnostics;
using Xunit;

namespace Tests.Rules
{
    public class PrivacyRedactorTests
    {
        /// <summary>
        /// The twelve-digit case shows that a longer run of digits is not taken for a phone number.
        /// The query case shows that only the value up to the next &amp; is replaced. A null input
        /// comes back as null.
        /// </summary>
        [Theory]
        [InlineData("call 13812345678 now", "call <PHONE> now")]
        [InlineData("id 113812345678", "id 113812345678")]
        [InlineData("https://bob:pw@host.example/p", "https://<redacted>@host.example/p")]
        [InlineData("x?openId=abc&page=2#top", "x?openId=<redacted>&page=2#top")]
        [InlineData("NEWINSTALLER-LaunchToClient==QUJD+/= tail", "NEWINSTALLER-LaunchToClient==<redacted> tail")]
        [InlineData("{\"Password\": \"hunter2\", \"n\": 1}", "{\"Password\": \"<redacted>\", \"n\": 1}")]
        [InlineData(null, null)]
        public void SecretsArePlaceholdersAndTheRestStays(string text, string redacted)
        {
            Assert.Equal(redacted, PrivacyRedactor.Redact(text));
        }

        [Fact]
        public void ProfileFolderGoesBeforeUserAndComputerName()
        {
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The profile path itself contains the user name, so the expected text only holds if
            // the profile folder is replaced before the user name is. Both entry points must give
            // the same result.
            string text = Path.Combine(profile, "AppData") + " by " + Environment.UserName + "@" + Environment.MachineName;
            string expected = "%USERPROFILE%" + Path.DirectorySeparatorChar + "AppData by <WINDOWS_USER>@<COMPUTER_NAME>";
            Assert.Equal(expected, PrivacyRedactor.RedactPath(text));
            Assert.Equal(expected, PrivacyRedactor.Redact(text));
        }
    }

    public class DiagnosticSummaryBuilderTests
    {
        private const string Generic = "基础资源状态未发现明显缺失";

        [Theory]
        [InlineData("install", "安装目录不可用")]
        [InlineData("resource", "关键资源缺失")]
        [InlineData("network", "网络诊断命令失败或超时")]
        [InlineData("dxdiag", Generic)]
        [InlineData("dump", "存在过大的 dump 未打入 zip")]
        public void AdviceFollowsWhatIsMissing(string problem, string advice)
        {
            // Each case breaks exactly one input: a missing install path, a missing Catchfish.run
            // entry, a failure whose category is NETWORK, or a skipped dump. A dxdiag failure is
            // not a network failure, so that case still gets the generic line.
            var manifest = new DiagnosticManifest { installPathExists = problem != "install" };
            var state = new DiagnosticResourceState();
            state.items.Add(new DiagnosticResourceItem { relativePath = "Catchfish.run", exists = problem != "resource" });
            if (problem == "network" || problem == "dxdiag")
            {
                manifest.failures.Add(new DiagnosticFailureItem { category = problem == "network" ? "NETWORK" : "dxdiag" });
            }
            if (problem == "dump")
            {
                manifest.skippedItems.Add(new DiagnosticSkippedItem { reason = "dump over the size cap" });
            }
            string summary = DiagnosticSummaryBuilder.Build(manifest, state, "/tmp/feedback.zip");
            Assert.Contains(advice, summary);
            // The generic all-clear line appears only when nothing blocking was found. A skipped
            // dump adds its own advice but does not suppress the generic line.
            Assert.Equal(advice == Generic || problem == "dump", summary.Contains(Generic));
        }

        [Fact]
        public void SummaryCountsCapsMissingItemsAndIsRedacted()
        {
            var manifest = new DiagnosticManifest { feedbackId = "13812345678", installPathExists = true };
            for (int i = 0; i < 10; i++)
            {
                manifest.missingItems.Add(new DiagnosticMissingItem { category = "log", path = "p" + i, reason = "absent" });
            }
            // A null resource state is allowed and produces its own line. All ten missing items
            // are counted, but only eight are listed, and the feedback id passes through the
            // redactor.
            string summary = DiagnosticSummaryBuilder.Build(manifest, null, "/tmp/feedback.zip");
            Assert.Contains("反馈包编号: <PHONE>", summary);
            Assert.Contains("渠道 pid: (空)", summary);
            Assert.Contains("- 未采集到资源状态", summary);
            Assert.Contains("- 缺失项数: 10", summary);
            Assert.Equal(8, summary.Split('\n').Count(line => line.StartsWith("- [log] p")));
        }
    }
}
