/*
 * Covers the test-line model. This includes mapping an interface environment and line to a channel
 * number and back, deriving the launcher marker and install-folder suffix from a channel, and
 * scanning the client assembly for protocol support. It also covers loading and validating the
 * release-line configuration from the player's Resources folder, and parsing build records into
 * per-line build info. Most tests load the shipped configuration first; the configuration tests
 * write their own file and reload, and their Dispose puts the shipped one back. The build-info
 * parser is private and is reached through reflection.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RalroNor;
using Xunit;
using Env = RalroNor.LauncherTestEnvironment;
using Settings = RalroNor.LauncherTestReleaseLineSettings;

namespace Tests.Rules
{
    public class LauncherTestEnvironmentTests : TempHomeTest
    {
        private const int Itest3Line2 = (1 << 30) | (4 << 16) | 2;
        private const int Itest3Line3 = (1 << 30) | (4 << 16) | 3;

        public LauncherTestEnvironmentTests()
        {
            LineSettings.Shipped();
        }

        [Theory]
        [InlineData("itest", 1, 4)]
        [InlineData("yytest", 1, 2)]
        [InlineData("itest2", 1, 1)]
        [InlineData("itest", 2, 7)]
        [InlineData("yytest", 4, 12)]
        [InlineData("itest3", 3, Itest3Line3)]
        public void ChannelAndSelectionAreInverse(string environmentId, int line, int channel)
        {
            // Each case checks both directions: GetChannel gives the channel, and TryGetSelection
            // recovers the same environment id and line from it.
            Assert.Equal(channel, Env.GetChannel(environmentId, line));
            Assert.True(Env.TryGetSelection(channel, out LauncherTestInterfaceEnvironment environment, out int back));
            Assert.Equal(environmentId, environment.id);
            Assert.Equal(line, back);
        }

        [Theory]
        [InlineData(3)]
        [InlineData(29)]
        [InlineData((1 << 30) | (4 << 16) | 4)]
        [InlineData((1 << 30) | 1)]
        [InlineData((1 << 30) | (9 << 16) | 1)]
        public void OtherChannelsAreNoTestSelection(int channel)
        {
            Assert.False(Env.TryGetSelection(channel, out LauncherTestInterfaceEnvironment environment, out int line));
            Assert.Null(environment);
            Assert.Equal(0, line);
            Assert.False(Env.IsTestChannel(channel));
        }

        [Fact]
        public void UnknownEnvironmentHasNoChannel()
        {
            var error = Assert.Throws<ArgumentException>(() => Env.GetChannel("nosuch", 1));
            Assert.Equal("environmentId", error.ParamName);
        }

        [Theory]
        [InlineData("itest", 0)]
        [InlineData("itest", 10)]
        [InlineData("itest3", 4)]
        public void LineOutsideEnvironmentHasNoChannel(string environmentId, int line)
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => Env.GetChannel(environmentId, line));
        }

        [Fact]
        public void OnlyLegacyEnvironmentsHaveAFamily()
        {
            Assert.True(Env.TryGetEnvironment(12, out LauncherTestEnvironmentFamily family, out int line));
            Assert.Equal((LauncherTestEnvironmentFamily.Operating, 4), (family, line));
            Assert.True(Env.IsTestChannel(Itest3Line2));
            Assert.False(Env.TryGetEnvironment(Itest3Line2, out _, out line));
            Assert.Equal(0, line);
        }

        [Theory]
        [InlineData(3, "DIRECT=TRUE")]
        [InlineData(4, "LYDR_INTERFACE_ENV=itest-LYDR_CLIENT_LINE=1-DEBUG=TRUE")]
        [InlineData(6, "LYDR_INTERFACE_ENV=yytest-LYDR_CLIENT_LINE=2-DEBUGYUNYING2=TRUE")]
        [InlineData(Itest3Line2, "LYDR_INTERFACE_ENV=itest3-LYDR_CLIENT_LINE=2")]
        [InlineData(0, "")]
        public void LauncherMarkerNamesTheLine(int channel, string marker)
        {
            // Legacy lines carry a family flag in the marker, while newer environments carry only
            // the environment and line. Channel 0 gives an empty marker.
            Assert.Equal(marker, Env.GetLauncherMarker(channel));
        }

        [Theory]
        [InlineData(3, "_direct")]
        [InlineData(4, "_debug")]
        [InlineData(7, "_debug2")]
        [InlineData(Itest3Line3, "_itest3_r3")]
        [InlineData(0, "")]
        public void InstallSuffixNamesTheLine(int channel, string suffix)
        {
            // The suffix names a line's install folder: _direct, _debug or _debug2 for legacy
            // channels, _itest3_r plus the line for newer ones, and nothing for channel 0.
            Assert.Equal(suffix, Env.GetInstallSuffix(channel));
        }

        [Theory]
        [InlineData("waby_direct", true, "waby")]
        [InlineData("waby_DEBUG2", true, "waby")]
        [InlineData("waby_itest3_r2", true, "waby")]
        [InlineData("waby_itest3_r4", false, "waby_itest3_r4")]
        [InlineData(null, false, "")]
        public void StripInstallSuffixKnowsEveryLineSuffix(string folder, bool stripped, string baseName)
        {
            Assert.Equal(stripped, Env.TryStripInstallSuffix(folder, out string result));
            Assert.Equal(baseName, result);
        }

        [Theory]
        [InlineData(null, false, "缺少")]
        [InlineData("none", false, "不支持")]
        [InlineData("utf16", true, "")]
        [InlineData("split", true, "")]
        public void NewEnvironmentNeedsAClientThatKnowsTheProtocol(string assembly, bool ok, string errorPart)
        {
            // The executable is never created; only the assembly under Catchfish_Data/Managed
            // beside it is read.
            string exe = Path.Combine(Temp, "game", "Catchfish.run");
            string dll = Path.Combine(Temp, "game", "Catchfish_Data", "Managed", "Assembly-CSharp.dll");
            if (assembly != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dll));
                byte[] token = assembly == "utf16" ? Encoding.Unicode.GetBytes("LYDR_INTERFACE_ENV") : Encoding.ASCII.GetBytes("LYDR_INTERFACE_ENV");
                byte[] content = new byte[70000];
                if (assembly != "none")
                {
                    // The token is placed at offset 100 as ASCII or UTF-16, or as ASCII starting 5
                    // bytes before offset 65536 so that it crosses that mark. All three placements
                    // must be found. A file without the token is unsupported, and a missing file
                    // is reported as missing.
                    Buffer.BlockCopy(token, 0, content, assembly == "split" ? 65536 - 5 : 100, token.Length);
                }
                File.WriteAllBytes(dll, content);
            }
            Assert.Equal(ok, Env.TryValidateClientCompatibility(Itest3Line2, exe, out string error));
            if (ok)
            {
                Assert.Equal("", error);
            }
            else
            {
                Assert.Contains(errorPart, error);
            }
        }
    }

    public class LauncherTestReleaseLineSettingsTests : TempHomeTest
    {
        /// <summary>
        /// Single-quoted JSON is accepted by the Newtonsoft parser. This valid entry comes first so
        /// that errors can be shown to come from the second entry.
        /// </summary>
        private const string Good = "{'id':'a','displayName':'A','interfaceUrl':'http://a.example/i','resourceRoot':'ra'}";

        public override void Dispose()
        {
            LineSettings.Shipped();
            base.Dispose();
        }

        /// <summary>
        /// A null json leaves the Resources folder without the file, which the loader reports as
        /// not found.
        /// </summary>
        private void Load(string json)
        {
            string folder = Path.Combine(Temp, "player");
            Directory.CreateDirectory(Path.Combine(folder, "Resources"));
            if (json != null)
            {
                File.WriteAllText(Path.Combine(folder, "Resources", "NorlatraTestReleaseLines.json"), json);
            }
            LineSettings.Reload(folder);
        }

        [Fact]
        public void CompatibleMaxLineAndTrimmedValuesAreAccepted()
        {
            Load("{'maxLine':5,'interfaceEnvironments':[{'id':' b ','displayName':'B','interfaceUrl':' https://b.example/i/ ',"
                + "'resourceRoot':'rb','updateUrl':'https://u.example/up//','backendConfigSvn':'新大厅接口配置x'}]}");
            Assert.True(Settings.IsConfigurationValid);
            Assert.Equal(5, Settings.MaxLine);
            Assert.True(Settings.TryGetEnvironment("B", out LauncherTestInterfaceEnvironment b));
            Assert.Equal("https://b.example/i/", b.interfaceUrl);
            Assert.Equal("https://u.example/up", Env.GetRemoteUpdateUrl(b, 5));
            Assert.Equal("B", Settings.GetEnvironmentDisplayName(b));
            Assert.False(Settings.IsValidLine(b, 6));
        }

        [Theory]
        [InlineData(null, null, "未找到")]
        [InlineData("{not json", null, "读取配置失败")]
        [InlineData("'maxClientLine':9,'maxLine':12", null, "不一致")]
        [InlineData("'maxClientLine':70000", null, "maxClientLine 无效")]
        [InlineData("{'maxClientLine':9,'interfaceEnvironments':[]}", null, "未登记大厅接口环境")]
        [InlineData("", "{'id':'b c'}", "无效或重复：b c")]
        [InlineData("", "{'displayName':' '}", "无效或重复：b")]
        [InlineData("", "{'resourceRoot':'r/b'}", "无效或重复：b")]
        [InlineData("", "{'maxClientLine':10}", "无效或重复：b")]
        [InlineData("", "{'interfaceUrl':'ftp://b.example/'}", "无效或重复：b")]
        [InlineData("", "{'downloadUrl':'nohost'}", "无效或重复：b")]
        [InlineData("", "{'id':'A'}", "无效或重复：A")]
        [InlineData("", "{'resourceRoot':'RA'}", "无效或重复：b")]
        public void InvalidConfigurationDisablesEveryEnvironment(string top, string second, string reason)
        {
            var environment = JObject.Parse("{'id':'b','displayName':'B','interfaceUrl':'http://b.example/','resourceRoot':'rb'}");
            environment.Merge(JObject.Parse(second ?? "{}"));
            // A null top writes no file, and a top starting with { is used as the whole file.
            // Otherwise the top-level fields, maxClientLine 9 by default, are wrapped around two
            // environments: the valid one, and one built from a valid base with second merged over
            // it.
            Load(top == null || top.StartsWith("{") ? top
                : "{" + (top == "" ? "\"maxClientLine\":9" : top) + ",\"interfaceEnvironments\":[" + Good + "," + environment + "]}");
            // One bad entry invalidates the whole configuration. Besides bad top-level fields, the
            // second entry fails for a space in its id, a blank display name, a slash in its
            // resource root, or a max line above the top-level one. It also fails for a non-HTTP
            // interface URL, a download URL without a host, or an id or resource root that equals
            // the first entry's apart from case. The reason is written to Player.log.
            Assert.False(Settings.IsConfigurationValid);
            Assert.Empty(Settings.InterfaceEnvironments);
            Assert.Contains(reason, PlayerLog);
        }
    }

    public class LauncherTestLineBuildInfoTests : TempHomeTest
    {
        /// <summary>
        /// The type is not public, so it is loaded by name and its parser is called through
        /// reflection. The result maps keys of the form environment/line to info objects.
        /// </summary>
        private static readonly Type Info = Rx.Type("RalroNor.LauncherTestLineBuildInfo");

        public LauncherTestLineBuildInfoTests()
        {
            LineSettings.Shipped();
        }

        private static IDictionary Parse(string json) => (IDictionary)Rx.Call(Info, "ParseRecords", json);

        /// <summary>
        /// Each argument becomes one record's fields object, which is the shape the parser expects.
        /// </summary>
        private static string Records(params object[] fields)
        {
            return JsonConvert.SerializeObject(new { records = fields.Select(f => new { fields = f }) });
        }

        [Theory]
        [InlineData("{'has_more':true,'records':[]}")]
        [InlineData("{'count':2,'records':[{'fields':{}}]}")]
        [InlineData("{'items':[]}")]
        [InlineData("{'records':[{'id':1}]}")]
        public void IncompleteAnswerIsAnError(string json)
        {
            // An answer is rejected as a whole with JsonException if it says more pages follow, if
            // its count differs from the records given, if it lacks records, or if a record lacks
            // fields.
            Assert.Throws<JsonException>(() => Parse(json));
        }

        [Fact]
        public void RecordsOutsideTheRegisteredLinesAreSkipped()
        {
            var result = Parse(Records(
                new Hashtable { ["接口服务器"] = "nosuch", ["客户端线路"] = "1" },
                new Hashtable { ["接口服务器"] = "itest", ["客户端线路"] = "一" },
                new Hashtable { ["接口服务器"] = "itest3", ["客户端线路"] = "4" },
                new Hashtable { ["接口服务器"] = new[] { "itest3（新）" }, ["客户端线路"] = "3" }));
            Assert.Equal(new[] { "itest3/3" }, result.Keys.Cast<string>());
        }

        [Fact]
        public void FieldsAreReadFromLinksArraysAndFallbacks()
        {
            // Server names match ignoring case and any bracketed note, and the line may be an
            // array. The branch is the link text of a Markdown link and JenkinsUrl is its URL. The
            // build machine is kept with （配置） appended, and the build time keeps its offset.
            object info = Parse(Records(new Hashtable
            {
                ["接口服务器"] = "YYTest（运营）", ["客户端线路"] = new[] { "2" }, ["分支名"] = "[release/1.2](http://git.example/b)",
                ["Jenkins 打包链接"] = "[打包](https://ci.example/job/7)", ["打包机"] = "pc-1",
                ["最后打包时间"] = "2025-01-02T03:04:05+08:00",
            }))["yytest/2"];
            Assert.Equal("release/1.2", Rx.Get(info, "Branch"));
            Assert.Equal("https://ci.example/job/7", Rx.Get(info, "JenkinsUrl"));
            Assert.Equal("pc-1（配置）", Rx.Get(info, "BuildMachine"));
            Assert.Equal(new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.FromHours(8)), Rx.Get(info, "BuildTime"));
            object other = Parse(Records(new Hashtable
            {
                ["接口服务器"] = "itest", ["客户端线路"] = "1", ["Jenkins 打包链接"] = "ftp://ci.example/x",
            }))["itest/1"];
            // A link that is not http or https becomes an empty JenkinsUrl.
            Assert.Equal("", Rx.Get(other, "JenkinsUrl"));
        }

        [Theory]
        [InlineData("2025-01-01", "2025-01-02", "", "", "second")]
        [InlineData("2025-01-01", "2025-01-01", "2025-02-01", "2025-03-01", "second")]
        [InlineData("2025-01-01", "2025-01-01", "", "", "first")]
        public void LaterBuildWinsAndEveryRecordIsCounted(string build1, string build2, string updated1, string updated2, string kept)
        {
            Hashtable Record(string branch, string build, string updated) => new Hashtable
            {
                ["接口服务器"] = "itest", ["客户端线路"] = "1", ["分支名"] = branch, ["最后打包时间"] = build, ["最后更新时间"] = updated,
            };
            object info = Parse(Records(Record("first", build1, updated1), Record("second", build2, updated2)))["itest/1"];
            Assert.Equal(kept, Rx.Get(info, "Branch"));
            Assert.Equal(2, Rx.Get(info, "RecordCount"));
        }
    }
}
