using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using Ionic.Zip;

namespace Framework.Util
{
    public static class ZipUtil
    {
        /// <summary>
        /// The folder's drive has too little space for the archive's uncompressed content; the
        /// message is shown to the user.
        /// </summary>
        public class ExtractionSpaceException : Exception
        {
            public ExtractionSpaceException(string message) : base(message)
            {
            }
        }

        private const long FrameBudgetMilliseconds = 30;

        /// <summary>
        /// Coroutine: checks free space, then extracts every entry of the archive into the folder
        /// with the password, overwriting, reporting progress (0..1 by uncompressed bytes) and
        /// yielding between entries once a frame's time is used. Any failure, DotNetZip's own
        /// exceptions as they are, goes to error and ends the extraction. The archive is deleted
        /// after a good extraction when deleteArchive is true.
        /// </summary>
        public static IEnumerator ExtractPackage(string zipPath, string folder, string password, bool deleteArchive,
            Action<float> progress, Action<Exception> error)
        {
            ZipFile zip = null;
            long total = 0;
            Exception failure = Run(() =>
            {
                zip = ZipFile.Read(zipPath);
                foreach (ZipEntry entry in zip.Entries)
                {
                    total += entry.UncompressedSize;
                }

                string spaceError = DiskSpaceHelper.GetWriteSpaceError(folder,
                    total + DiskSpaceHelper.MinimumWriteReserve, "解压资源");
                if (spaceError != null)
                {
                    throw new ExtractionSpaceException(spaceError);
                }
            });

            try
            {
                if (failure != null)
                {
                    error?.Invoke(failure);
                    yield break;
                }

                long done = 0;
                var frame = Stopwatch.StartNew();
                foreach (ZipEntry entry in zip.Entries)
                {
                    failure = Run(() => entry.ExtractWithPassword(folder, ExtractExistingFileAction.OverwriteSilently, password));
                    if (failure != null)
                    {
                        error?.Invoke(failure);
                        yield break;
                    }

                    done += entry.UncompressedSize;
                    progress?.Invoke(total > 0 ? (float)((double)done / total) : 1f);
                    if (frame.ElapsedMilliseconds >= FrameBudgetMilliseconds)
                    {
                        yield return null;
                        frame.Restart();
                    }
                }
            }
            finally
            {
                zip?.Dispose();
            }

            if (deleteArchive)
            {
                failure = Run(() => File.Delete(zipPath));
                if (failure != null)
                {
                    error?.Invoke(failure);
                }
            }
        }

        private static Exception Run(Action step)
        {
            try
            {
                step();
                return null;
            }
            catch (Exception e)
            {
                return e;
            }
        }
    }
}
