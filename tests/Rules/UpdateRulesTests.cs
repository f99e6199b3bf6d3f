/*
 * Tests the app update check, the test-launcher self-update validators and the resumable package
 * writer against a local TinyServer that gives every request the same canned answer. The AppUpdate
 * tests point UNITY_STANDIN_WEB at the server, set Global.LaunchVersion, run CheckRemoteConfig to
 * completion and then read the static results it leaves. The self-update tests pass argument
 * arrays to the validators and read their outputs back from later slots. The writer test seeds a
 * partial file, resumes against a 200 or 206 answer and checks what is left on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using RalroNor;
using RalroNor.TestLauncherUpdate;
using UnityEngine.Networking;
using Xunit;

namespace Tests.Rules
{
    public class AppUpdateTests : TempHomeTest
    {
        /// <summary>
        /// These two values are captured per test so that Dispose can restore the process-wide
        /// settings that the tests overwrite.
        /// </summary>
        private readonly string previousWeb = Environment.GetEnvironmentVariable("UNITY_STANDIN_WEB");
        private readonly string previousVersion = Global.LaunchVersion;

        public AppUpdateTests()
        {
            // The update flags are static, so they are reset here and again in Dispose to keep one
            // theory row from affecting the next.
            Global.CurrChannel = 0;
            AppUpdate.hasNewAppVersion = false;
            AppUpdate.isForceUpdate = false;
        }

        public override void Dispose()
        {
            Environment.SetEnvironmentVariable("UNITY_STANDIN_WEB", previousWeb);
            Global.LaunchVersion = previousVersion;
            AppUpdate.hasNewAppVersion = false;
            AppUpdate.isForceUpdate = false;
            base.Dispose();
        }

        /// <summary>
        /// Runs one whole remote-config check synchronously: the server answers every request with
        /// status and body, and Frames.Drive steps the returned enumerator until it ends. The
        /// server is returned so that callers can inspect its request log.
        /// </summary>
        private TinyServer CheckAgainst(string local, string status, string body)
        {
            var server = new TinyServer(() => TinyServer.Response(status, Encoding.UTF8.GetBytes(body)));
            Environment.SetEnvironmentVariable("UNITY_STANDIN_WEB", server.Url);
            Global.LaunchVersion = local;
            Frames.Drive((System.Collections.IEnumerator)Rx.Call(typeof(AppUpdate), "CheckRemoteConfig"));
            server.Dispose();
            return server;
        }

        /// <summary>
        /// The last column is the value stored in responseInfo.version. It is forceVersion when
        /// that field is present, so row two stores 202401010000 even though version is higher. In
        /// the updateMode 2 rows, a remote 300 over a local 100 sets both flags, but the reverse
        /// sets neither.
        /// </summary>
        [Theory]
        [InlineData("202501010000", "{'forceVersion':'202501010000','version':'202601010000','updateMode':2}", false, false, "202501010000")]
        [InlineData("202501010000", "{'forceVersion':'202401010000','version':'202601010000'}", true, true, "202401010000")]
        [InlineData("100", "{'minVersion':'200','version':'300'}", true, true, "300")]
        [InlineData("100", "{'minVersion':'200','version':'150','updateMode':1}", false, false, "150")]
        [InlineData("100", "{'version':'300','updateMode':2}", true, true, "300")]
        [InlineData("300", "{'version':'100','updateMode':2}", false, false, "100")]
        [InlineData("1.2.10", "{'version':'1.3.0','updateMode':2}", true, true, "1.3.0")]
        public void VersionAnswerDecidesTheUpdate(string local, string answer, bool update, bool force, string version)
        {
            CheckAgainst(local, "200 OK", answer);
            Assert.True(AppUpdate.s_CheckRemoteConfigSuccess);
            Assert.Equal((update, force), (AppUpdate.hasNewAppVersion, AppUpdate.isForceUpdate));
            Assert.Equal(version, ((ResponseInfo)Rx.Get(typeof(AppUpdate), "responseInfo")).version);
        }

        /// <summary>
        /// A 404 and an unparsable 200 body both count as failures. The check asks five times and
        /// then gives up with no update flagged.
        /// </summary>
        [Theory]
        [InlineData("404 Not Found", "{}")]
        [InlineData("200 OK", "not json")]
        public void FailedAnswerIsRetriedFiveTimes(string status, string body)
        {
            TinyServer server = CheckAgainst("1", status, body);
            Assert.False(AppUpdate.s_CheckRemoteConfigSuccess);
            Assert.False(AppUpdate.hasNewAppVersion);
            Assert.Equal(5, server.Requests.Count);
        }

        /// <summary>
        /// The rows show the rule. 9 is below 10 numerically. 1.2.10 is above 1.2.9 because it is
        /// longer. 1.2.a and 1.2.b have equal length and fall back to text order. Null compares
        /// like the empty string.
        /// </summary>
        [Theory]
        [InlineData("9", "10", -1)]
        [InlineData("1.2.10", "1.2.9", 1)]
        [InlineData("1.2.a", "1.2.b", -1)]
        [InlineData("", "1", -1)]
        [InlineData("1", null, 1)]
        [InlineData("", null, 0)]
        public void LaunchVersionsCompareAsNumbersElseByLengthThenText(string a, string b, int sign)
        {
            Assert.Equal(sign, Math.Sign((int)Rx.Call(typeof(AppUpdate), "CompareLaunchVersion", a, b)));
        }
    }

    public class TestLauncherSelfUpdateTests : TempHomeTest
    {
        private static readonly Type Service = typeof(TestLauncherSelfUpdateService);
        /// <summary>
        /// 64 hex characters in mixed case; appending one more character makes it invalid in the
        /// sha256 row.
        /// </summary>
        private const string Sha = "ABCDEF0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789";

        /// <summary>
        /// Each row breaks one field of an otherwise valid manifest, and the expected code is the
        /// one for that field. The version value is one digit short, and the packageFile value
        /// lacks the version suffix. The star rows replace the whole text with null or truncated
        /// JSON.
        /// </summary>
        [Theory]
        [InlineData("schemaVersion", "2", "manifest_schema_invalid")]
        [InlineData("channel", "'10001'", "manifest_channel_invalid")]
        [InlineData("version", "'20240101000'", "manifest_version_invalid")]
        [InlineData("packageFile", "'Lydr3dInstaller_Update_10000.exe'", "manifest_package_name_invalid")]
        [InlineData("size", "0", "manifest_size_invalid")]
        [InlineData("sha256", "'" + Sha + "0'", "manifest_sha256_invalid")]
        [InlineData("*", "null", "manifest_json_invalid")]
        [InlineData("*", "{", "manifest_json_invalid")]
        public void ManifestIsCheckedInOrder(string key, string value, string code)
        {
            var manifest = JObject.Parse("{'schemaVersion':1,'channel':'10000','version':'202401010000',"
                + "'packageFile':'Lydr3dInstaller_Update_10000.exe202401010000','size':10,'sha256':'" + Sha + "'}");
            if (key != "*")
            {
                manifest[key] = JToken.Parse(value);
            }
            // Slot 0 is the manifest text; slot 2 receives the error code.
            object[] args = { key == "*" ? value : manifest.ToString(), null, null };
            Assert.False((bool)Rx.Call(Service, "TryParseAndValidateManifest", args));
            Assert.Equal(code, args[2]);
        }

        /// <summary>
        /// An empty local version compares below the remote and still succeeds, and surrounding
        /// spaces are accepted. A leading plus sign or a dot makes that side invalid, and the
        /// comparison stays 0.
        /// </summary>
        [Theory]
        [InlineData("", "202401010000", -1, "")]
        [InlineData(" 202401010000 ", "202401010000", 0, "")]
        [InlineData("+1", "202401010000", 0, "local_version_invalid")]
        [InlineData("1", "1.0", 0, "remote_version_invalid")]
        public void VersionsCompareAsPlainIntegers(string local, string remote, int comparison, string code)
        {
            object[] args = { local, remote, null, null };
            Assert.Equal(code == "", (bool)Rx.Call(Service, "TryCompareVersions", args));
            Assert.Equal(comparison, Math.Sign((int)args[2]));
            Assert.Equal(code, args[3]);
        }

        /// <summary>
        /// The rows cover a missing file, a 5-byte file where 6 are expected, and a hash taken from
        /// a single zero byte instead of the data.
        /// </summary>
        [Theory]
        [InlineData(false, 5, true, "package_missing")]
        [InlineData(true, 6, true, "package_size_mismatch")]
        [InlineData(true, 5, false, "package_sha256_mismatch")]
        public void PackageMustMatchSizeAndHash(bool present, long size, bool rightHash, string code)
        {
            string path = Path.Combine(Temp, "package.exe");
            byte[] data = Encoding.ASCII.GetBytes("hello");
            if (present)
            {
                File.WriteAllBytes(path, data);
            }
            // Lowercase hex with the dashes removed, the same form as a sha256 manifest value.
            string hash = BitConverter.ToString(SHA256.Create().ComputeHash(rightHash ? data : new byte[1])).Replace("-", "").ToLowerInvariant();
            object[] args = { path, size, hash, 0L, null };
            Assert.False((bool)Rx.Call(Service, "TryVerifyPackage", args));
            Assert.Equal(code, args[4]);
        }
    }

    public class PackageWriterTests : TempHomeTest
    {
        /// <summary>
        /// i*7 wraps modulo 256, so the bytes vary and a range written at the wrong offset changes
        /// the file content.
        /// </summary>
        private static readonly byte[] Content = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();

        private static byte[] Slice(int from, int to) => Content.Skip(from).Take(to - from).ToArray();

        /// <summary>
        /// A file longer than the package, 1200 bytes, is discarded and refilled from a full 200. A
        /// 206 starting at byte 0 instead of 400 leaves the 400 bytes untouched. A 206 carrying
        /// only bytes 400-699 leaves 700. A 999-byte 200 leaves nothing.
        /// </summary>
        [Theory]
        [InlineData(400, "200", true, 1000)]
        [InlineData(1200, "200", true, 1000)]
        [InlineData(400, "206 wrong range", false, 400)]
        [InlineData(400, "206 short", false, 700)]
        [InlineData(0, "200 short", false, 0)]
        public void ResumeAcceptsOnlyTheRemainingRangeOrTheWholePackage(int existing, string answer, bool complete, int fileLength)
        {
            string path = Path.Combine(Temp, "package_202501010000");
            File.WriteAllBytes(path, existing > Content.Length ? new byte[existing] : Slice(0, existing));
            using (var server = new TinyServer(() => answer.StartsWith("206")
                ? TinyServer.Response("206 Partial Content", answer == "206 wrong range" ? Content : Slice(400, 700),
                    answer == "206 wrong range" ? "Content-Range: bytes 0-999/1000" : "Content-Range: bytes 400-999/1000")
                : TinyServer.Response("200 OK", Slice(0, answer == "200" ? 1000 : 999))))
            {
                var request = new UnityWebRequest(server.Url + "/package.zip", "GET");
                Type type = Rx.Type("PreDownloadManger+PackageWriter");
                // The arguments are the request, the target path, the expected total of 1000 bytes
                // and a 256-byte buffer.
                var writer = (DownloadHandler)Activator.CreateInstance(type, request, path, 1000L, new byte[256]);
                request.downloadHandler = writer;
                // Read before sending, this is the resume point taken from the existing file; the
                // last assertion expects 0 when the file exceeded the expected size.
                long offset = (long)Rx.Get(writer, "Offset");
                request.SendWebRequest();
                Assert.True(SpinWait.SpinUntil(() => request.isDone, 10000));
                if (complete)
                {
                    // A complete download reports 999 here, one less than the 1000-byte total.
                    Assert.Equal(999L, Rx.Get(writer, "SavedLength"));
                }
                Assert.Equal(complete, (bool)type.GetMethod("Finish").Invoke(writer, null));
                request.Dispose();
                Assert.Equal(existing > Content.Length ? 0 : existing, offset);
            }
            byte[] saved = File.ReadAllBytes(path);
            Assert.Equal(fileLength, saved.Length);
            // Comparing against the prefix proves every byte landed at its own offset, not just
            // that the length is right.
            Assert.Equal(Slice(0, fileLength), saved);
        }
    }
}
