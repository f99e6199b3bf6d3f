using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Common.Util;
using Framework.Util;
using Ionic.Zip;
using RalroNor;
using RalroNor.Common;
using Xunit;

namespace Tests.Rules
{
    public class HashAndFileHelperTests : TempHomeTest
    {
        [Fact]
        public void Md5IsOfUtf8AndCaseFollowsTheFlag()
        {
            string path = Path.Combine(Temp, "abc.txt");
            File.WriteAllText(path, "abc");
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", MD5Util.GetMd5String(Encoding.ASCII.GetBytes("abc"), false));
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", MD5Util.GetFileMd5(path));
            Assert.Equal("9562ffce3a65d37188499ec9aaeee216", MD5Util.GetMD5String("猎鱼"));
        }

        [Fact]
        public void AtomicWriteCreatesTheFolderAndReplacesTheFileLeavingNoTemporary()
        {
            string path = Path.Combine(Temp, "new", "deep", "catalog.dat");
            IOHelper.WriteFileAtomically(path, s => s.Write(new byte[] { 1, 2 }, 0, 2));
            IOHelper.WriteFileAtomically(path, s => s.WriteByte(9));
            Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(path));
            Assert.Equal(new[] { path }, Directory.GetFiles(Path.GetDirectoryName(path)));
        }

        [Fact]
        public void FailedAtomicWriteKeepsTheOldFile()
        {
            string path = Path.Combine(Temp, "catalog.dat");
            File.WriteAllText(path, "old");
            Assert.Throws<IOException>(() => IOHelper.WriteFileAtomically(path, s =>
            {
                s.WriteByte(1);
                throw new IOException("disk");
            }));
            Assert.Equal("old", File.ReadAllText(path));
            Assert.Single(Directory.GetFiles(Temp, "catalog.dat*"));
        }

        [Fact]
        public void ResetWriteReplacesTheTextOrReportsFailure()
        {
            string path = Path.Combine(Temp, "check_version_md5");
            File.WriteAllText(path, "a much longer old text");
            Assert.True(IOHelper.WriteFileReset(path, "new", 3));
            Assert.Equal("new", File.ReadAllText(path));
            Assert.False(IOHelper.WriteFileReset(Temp, "x", 2));
        }

        [Theory]
        [InlineData(1023UL, "1023B")]
        [InlineData(1572864UL, "1.50MB")]
        [InlineData(1125899906842624UL, "1024.00TB")]
        public void ByteCountsReadForPeople(ulong bytes, string text)
        {
            Assert.Equal(text, MathUtil.ByteToString(bytes));
        }

        [Theory]
        [InlineData("", "hello", 32)]
        [InlineData("k", "0123456789abcdef", 48)]
        [InlineData("a key that is far longer than thirty-two bytes", "中文", 32)]
        public void AesOutputIsBase64OfIvAndWholeBlocks(string key, string text, int bytes)
        {
            string first = AesEncryption.Encrypt(text, key);
            byte[] raw = Convert.FromBase64String(first);
            Assert.Equal(bytes, raw.Length);
            Assert.DoesNotContain(text, first);
            byte[] second = Convert.FromBase64String(AesEncryption.Encrypt(text, key));
            Assert.NotEqual(raw.Skip(16), second.Skip(16));
        }
    }

    public class ZipUtilTests : TempHomeTest
    {
        private string MakeZip(string password, string first = "a.txt")
        {
            string zipPath = Path.Combine(Temp, "package_202501010000.zip");
            using (var zip = new ZipFile())
            {
                zip.Password = password;
                zip.CompressionLevel = Ionic.Zlib.CompressionLevel.None;
                zip.AddEntry(first, "first file");
                zip.AddEntry("dir/b.txt", "second file");
                zip.Save(zipPath);
            }
            return zipPath;
        }

        // A stored archive whose 8000 entries each claim almost 4 GB, more than any disk here holds.
        private string MakeHugeClaimZip()
        {
            var local = new BinaryWriter(new MemoryStream());
            var central = new BinaryWriter(new MemoryStream());
            for (int i = 0; i < 8000; i++)
            {
                byte[] name = Encoding.ASCII.GetBytes("f" + i);
                // Signature, versions, flags, method, time, date, crc, sizes, name length, other lengths.
                central.Write(0x02014b50u);
                central.Write(new short[] { 20, 20, 0, 0, 0, 0x21, 0, 0, 0, 0, -16, -1, (short)name.Length, 0, 0, 0, 0, 0, 0 }
                    .SelectMany(BitConverter.GetBytes).ToArray());
                central.Write((uint)local.BaseStream.Position);
                central.Write(name);
                local.Write(0x04034b50u);
                local.Write(new short[] { 20, 0, 0, 0, 0x21, 0, 0, 0, 0, -16, -1, (short)name.Length, 0 }.SelectMany(BitConverter.GetBytes).ToArray());
                local.Write(name);
            }
            long size = central.BaseStream.Length;
            central.Write(0x06054b50u);
            central.Write(new short[] { 0, 0, 8000, 8000 }.SelectMany(BitConverter.GetBytes).ToArray());
            central.Write((uint)size);
            central.Write((uint)local.BaseStream.Length);
            central.Write((short)0);
            string path = Path.Combine(Temp, "huge.zip");
            File.WriteAllBytes(path, ((MemoryStream)local.BaseStream).ToArray().Concat(((MemoryStream)central.BaseStream).ToArray()).ToArray());
            return path;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PasswordArchiveIsExtractedOverExistingFiles(bool deleteArchive)
        {
            string zipPath = MakeZip("secret");
            string folder = Path.Combine(Temp, "out");
            Directory.CreateDirectory(Path.Combine(folder, "dir"));
            File.WriteAllText(Path.Combine(folder, "dir", "b.txt"), "old");
            var progress = new List<float>();
            Exception error = null;
            Frames.Drive(ZipUtil.ExtractPackage(zipPath, folder, "secret", deleteArchive, progress.Add, e => error = e));
            Assert.Null(error);
            Assert.Equal("first file", File.ReadAllText(Path.Combine(folder, "a.txt")));
            Assert.Equal("second file", File.ReadAllText(Path.Combine(folder, "dir", "b.txt")));
            Assert.Equal(1f, progress.Last());
            Assert.True(progress.SequenceEqual(progress.OrderBy(p => p)));
            Assert.Equal(!deleteArchive, File.Exists(zipPath));
        }

        [Theory]
        [InlineData("password", typeof(BadPasswordException), false)]
        [InlineData("crc", typeof(BadCrcException), true)]
        [InlineData("garbage", typeof(ZipException), true)]
        [InlineData("space", typeof(ZipUtil.ExtractionSpaceException), false)]
        [InlineData("escape", typeof(IOException), false)]
        public void FailureGoesToTheErrorCallbackAndKeepsTheArchive(string problem, Type errorType, bool damaged)
        {
            string zipPath = problem == "space" ? MakeHugeClaimZip()
                : MakeZip(problem == "password" ? "secret" : null, problem == "escape" ? "../evil.txt" : "a.txt");
            if (problem == "garbage")
            {
                File.WriteAllBytes(zipPath, Enumerable.Range(0, 4096).Select(i => (byte)(i * 31 + 7)).ToArray());
            }
            if (problem == "crc")
            {
                byte[] bytes = File.ReadAllBytes(zipPath);
                int at = Encoding.ASCII.GetString(bytes).IndexOf("first file", StringComparison.Ordinal);
                bytes[at] ^= 0xFF;
                File.WriteAllBytes(zipPath, bytes);
            }
            string folder = Path.Combine(Temp, "out");
            Exception error = null;
            int calls = 0;
            Frames.Drive(ZipUtil.ExtractPackage(zipPath, folder, problem == "password" ? "wrong" : null, true, null, e => { error = e; calls++; }));
            Assert.Equal(1, calls);
            Assert.IsType(errorType, error);
            Assert.True(File.Exists(zipPath));
            Assert.False(File.Exists(Path.Combine(Temp, "evil.txt")));
            Assert.Equal(damaged, (bool)Rx.Call(typeof(PreDownloadManger), "IsDamagedArchive", error));
            if (problem == "space")
            {
                Assert.StartsWith("解压资源空间不足。", error.Message);
                Assert.False(Directory.Exists(folder));
            }
        }
    }

    public class Win32ProcessTests : TempHomeTest
    {
        [Fact]
        public void StartingAMissingFileFailsWithAnError()
        {
            Assert.False(Win32Process.TryStartProcess(Path.Combine(Temp, "Catchfish.run"), "-x", out int pid, out string error));
            Assert.Equal(0, pid);
            Assert.StartsWith("启动进程失败：", error);
        }

        [Fact]
        public void ExecutablePathOfOwnProcessIsItsImage()
        {
            Assert.True(Win32Process.TryGetExecutablePath(Process.GetCurrentProcess().Id, out string path, out string error));
            Assert.Null(error);
            Assert.True(File.Exists(path), path);
            Assert.False(Win32Process.TryGetExecutablePath(int.MaxValue - 1, out path, out error));
            Assert.Null(path);
            Assert.Contains((int.MaxValue - 1).ToString(), error);
        }
    }
}
