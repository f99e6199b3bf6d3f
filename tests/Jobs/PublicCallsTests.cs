/*
 * Runs the public dialog, sound, preference, account and panel calls in this process against small
 * scenes built in code. Each test builds its scene inside Host.LoadScene, then drives the calls
 * and checks component state, captured console output or stored values. The constructor and
 * Dispose both call Host.Reset, so no scene or pending prompt carries over from one test to the
 * next. Dispose also restores Host.PlayerFolder, because the sound test points it at a temp
 * folder. Tests that change Global fields save them first and restore them in finally blocks for
 * the same reason.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RalroNor;
using Tests.Rules;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using static RalroNor.Common.HighwayNetWorking;

namespace Tests.Jobs
{
    // Jobs 23-27: the public calls and dialogs, in this process on a small scene.
    public class PublicCallsTests : TempHomeTest
    {
        /// <summary>
        /// Captured when the test object is built, before any test changes it, so Dispose can
        /// restore the player folder that Job 24 redirects into Temp.
        /// </summary>
        private readonly string previousPlayerFolder = Host.PlayerFolder;

        public PublicCallsTests()
        {
            // Starts every test from an empty host state; the dialog test relies on no panel
            // existing before its own scene loads.
            Host.Reset();
        }

        public override void Dispose()
        {
            // Clears the scene this test loaded, then restores the player folder before the base
            // cleanup runs.
            Host.Reset();
            Host.PlayerFolder = previousPlayerFolder;
            base.Dispose();
        }

        /// <summary>
        /// Creates a named child object; SetParent with false keeps the local position as given
        /// instead of preserving the world position.
        /// </summary>
        private static GameObject Node(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        // Job 23: each prompt is answered exactly once; a new prompt answers the pending one NO.
        [Theory]
        [InlineData(true, -155)]
        [InlineData(false, -100)]
        public void DialogAnswersEachPromptOnce(bool alert, float cancelX)
        {
            // Declared outside the lambda so the assertions below can reach the objects the scene
            // builder creates.
            GameObject panel = null, btn = null, close = null;
            UILabel txt = null;
            Host.LoadScene(() =>
            {
                panel = new GameObject(alert ? "AlertPanel" : "VersionPanel");
                txt = Node("txt", panel.transform).AddComponent<UILabel>();
                btn = Node("btn", panel.transform);
                close = Node("close", panel.transform);
                // Both panel types get the same btn, close and txt fields, so the two cases differ
                // only in which component receives them.
                if (alert)
                {
                    AlertPanel p = panel.AddComponent<AlertPanel>();
                    (p.btn, p.close, p.txt) = (btn, close, txt);
                }
                else
                {
                    VersionPanel p = panel.AddComponent<VersionPanel>();
                    (p.btn, p.close, p.txt) = (btn, close, txt);
                }
            });
            // Picks the static Show of the panel under test so one body checks both; the cast
            // gives the conditional a common delegate type.
            Action<string, InstallerEventDelegate.AlertCallBack, bool> show = alert
                ? (Action<string, InstallerEventDelegate.AlertCallBack, bool>)AlertPanel.Show
                : VersionPanel.Show;
            var answers = new List<string>();
            // Builds a callback that records prompt and answer type; for example, prompt 1
            // answered with 0 records "1=0".
            InstallerEventDelegate.AlertCallBack Answer(string prompt) => type => answers.Add(prompt + "=" + type);

            Assert.False(panel.activeSelf);
            show("第一", Answer("1"), true);
            Assert.True(panel.activeSelf && close.activeSelf);
            // With the close button shown, the confirm button sits at cancelX (-155 for the alert,
            // -100 for the version panel); without close it moves back to 0.
            Assert.Equal(cancelX, btn.transform.localPosition.x);
            // Opening a second prompt while the first is pending answers the first with 0, which
            // is why answers already holds "1=0" before any click.
            show("第二", Answer("2"), false);
            Assert.Equal(new[] { "1=0" }, answers);
            Assert.Equal("第二", txt.text);
            Assert.False(close.activeSelf);
            Assert.Equal(0f, btn.transform.localPosition.x);
            // Clicking the confirm button answers the pending prompt with 1 (recorded as "2=1")
            // and hides the panel.
            Assert.True(Host.Click(btn));
            Assert.False(panel.activeSelf);
            // An answer that opens the next prompt: that prompt's answer still arrives.
            show("第三", type => { answers.Add("3=" + type); show("第四", Answer("4"), false); }, true);
            // Close answers the third prompt with 0; its callback opens the fourth prompt, so the
            // panel is showing again for the next click.
            Assert.True(Host.Click(close));
            Assert.True(Host.Click(btn));
            // A second click finds no pending prompt, so Click reports false and no extra answer
            // is recorded.
            Assert.False(Host.Click(btn));
            Assert.Equal(new[] { "1=0", "2=1", "3=0", "4=1" }, answers);

            // After Reset no panel exists, yet the prompt still gets an immediate 0 answer instead
            // of being dropped.
            Host.Reset();
            show("无面板", Answer("5"), true);
            Assert.Equal("5=0", answers[4]);
        }

        // Job 24: a clip under Resources/Audio plays in a loop; an unknown name keeps it.
        [Fact]
        public void SoundManagerPlaysAClipFromResourcesAudio()
        {
            // Points the player folder into the test's temp home so the clip lookup under
            // Resources/Audio reads only the file written here.
            Host.PlayerFolder = Path.Combine(Temp, "player");
            string audio = Path.Combine(Host.PlayerFolder, "Resources", "Audio");
            Directory.CreateDirectory(audio);
            // Only the RIFF tag is written; the test checks the clip's name and loop flag, not its
            // sound data.
            File.WriteAllText(Path.Combine(audio, "bgm_login.wav"), "RIFF");
            AudioSource source = null;
            Host.LoadScene(() => source = new GameObject("SoundManager").AddComponent<AudioSource>());

            // Console output is redirected to a StringWriter to capture the play log line and is
            // restored in finally even if a call throws, so later tests still print normally.
            TextWriter console = Console.Out;
            var printed = new StringWriter();
            Console.SetOut(printed);
            try
            {
                SoundManager.Instance.Init();
                SoundManager.Instance.PlaySound("bgm_login");
                // An unknown name must leave the bgm_login clip in place, which the clip assertion
                // below checks after this call.
                SoundManager.Instance.PlaySound("missing");
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Equal("bgm_login", source.clip.name);
            Assert.True(source.loop);
            Assert.Contains("[AudioSource] 播放 bgm_login", printed.ToString());
        }

        // Job 25: a value the registry refuses (a name past its length limit) goes to the
        // obfuscated file and is read back from there.
        [Fact]
        public void MyPlayerPrefsFallsBackToTheObfuscatedFileWhenTheRegistryRefuses()
        {
            // The preference folder is a global, so it is redirected into Temp and restored in
            // finally.
            string previousFolder = Global.g_PlayerPrefsFolderPath;
            Global.g_PlayerPrefsFolderPath = Path.Combine(Temp, "prefs");
            try
            {
                // A key of over 17000 characters is longer than a registry value name may be, so
                // the value cannot be stored there and must go to the fallback file.
                string key = "job25_" + new string('k', 17000);
                MyPlayerPrefs.SetString(key, "线路:3");
                MyPlayerPrefs.SetInt(key + "n", 42);
                string file = File.ReadAllText(Path.Combine(Global.g_PlayerPrefsFolderPath, Global.g_PlayerPrefsFilePath));
                // The key text must not appear as written in the file, so keys are stored there in
                // some other form.
                Assert.DoesNotContain("job25_", file);
                // The defaults passed here differ from the stored values, so a match proves both
                // the string and the int were read back.
                Assert.Equal("线路:3", MyPlayerPrefs.GetString(key, "无"));
                Assert.Equal(42, MyPlayerPrefs.GetInt(key + "n", 0));
            }
            finally
            {
                Global.g_PlayerPrefsFolderPath = previousFolder;
            }
        }

        // Job 26: account values are kept per open id and read back by InitAccountInfo.
        [Fact]
        public void AccountInfoIsSavedPerOpenIdAndReadBack()
        {
            // Both globals feed the account save and are restored afterwards.
            string previousOpenId = Global.g_openId;
            int previousUser = Global.m_iUserId;
            try
            {
                Global.g_openId = "openA";
                Global.m_iUserId = 321;
                // The expected array below shows the union ID taken from m_iUserId (321) and the
                // union VIP as 9 from SaveAccountInfo(2, 9), not the 12 and 2 given here;
                // SaveAccountInfo(4, 5) leaves the seven checked values unchanged.
                Global.RefreshAccountInfo(new AppActiveResDef
                {
                    iQQUserID = 11, iQQUserVIP = 1, iUnionUserID = 12, iUnionUserVIP = 2, iQzoneUserID = 13, iQzoneUserVIP = 3,
                });
                Global.SaveAccountInfo(2, 9);
                Global.SaveAccountInfo(4, 5);
                // Zeroes several in-memory values so InitAccountInfo must bring them back from
                // what was saved.
                Global.g_qqUserID = Global.g_unionUserID = Global.g_unionUserVIP = Global.g_qzoneUserVIP = Global.g_accountRefreshDate = 0;
                Global.InitAccountInfo();
                // The refresh date is expected to be today's day of year.
                Assert.Equal(new[] { DateTime.Now.DayOfYear, 11, 1, 321, 9, 13, 3 }, Account());

                Global.g_openId = "openB";
                Global.InitAccountInfo();
                // A different open id has nothing saved, so every value comes back as its default,
                // with -1 for the refresh date.
                Assert.Equal(new[] { -1, 0, 0, 0, 0, 0, 0 }, Account());
            }
            finally
            {
                Global.g_openId = previousOpenId;
                Global.m_iUserId = previousUser;
            }
        }

        /// <summary>
        /// Gathers the seven account globals in a fixed order so each check compares a single
        /// array.
        /// </summary>
        private static int[] Account() => new[]
        {
            Global.g_accountRefreshDate, Global.g_qqUserID, Global.g_qqUserVIP, Global.g_unionUserID,
            Global.g_unionUserVIP, Global.g_qzoneUserID, Global.g_qzoneUserVIP,
        };

        // Job 27: as written, CheckScene() is false, so Check and Close leave every panel as it is.
        [Fact]
        public void PanelManagerCheckAndCloseChangeNothing()
        {
            UIPanel panel = null, child = null;
            Host.LoadScene(() =>
            {
                GameObject root = new GameObject("UIRoot");
                root.AddComponent<UIRoot>();
                Transform center = Node("CenterAnchor", root.transform).transform;
                Node("AutoPopAnchor", root.transform);
                panel = Node("Panel", center).AddComponent<UIPanel>();
                panel.depth = 5;
                child = Node("Child", panel.transform).AddComponent<UIPanel>();
                child.depth = 7;
            });
            // Clears the manager's state so earlier tests cannot affect what Check and Close do
            // here.
            BY_PanelManager.Reset();
            BY_PanelManager.Check(panel.transform, true);
            BY_PanelManager.Check(child.transform);
            BY_PanelManager.Close(panel.transform);
            // Depths 5 and 7 and a z of 0 are the values set when the scene was built, so any
            // change by Check or Close would fail here.
            Assert.Equal(new[] { 5, 7 }, new[] { panel.depth, child.depth });
            Assert.Equal(0f, panel.transform.localPosition.z);
        }
    }
}
