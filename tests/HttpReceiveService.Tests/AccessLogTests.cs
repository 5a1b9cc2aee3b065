/*
 * Drives AccessLog through its static settings. With output off the folder must stay uncreated;
 * then 100 writes with a 1-KByte limit and three kept files must roll over and prune.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace HttpReceiveService.Tests
{
    public class AccessLogTests
    {
        [Fact]
        public void Rolls_over_at_the_size_limit_and_keeps_the_newest_files()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
            AccessLog.LogPathName = dir;
            AccessLog.EachFileSize = 1;
            AccessLog.MaxRecentLogCnt = 3;
            AccessLog.EnableOutput = false;
            AccessLog.Write("127.0.0.1", "-", "GET", "/off", 200);
            Assert.False(Directory.Exists(dir));

            AccessLog.EnableOutput = true;
            // Each line is about 53 bytes (54 with CRLF), so a file holds 19 or 18 lines. 100
            // lines make six files, of which the last three remain.
            for (int i = 0; i < 100; i++)
            {
                AccessLog.Write("127.0.0.1", "alice", "GET", "/" + i.ToString("D3"), 200);
            }

            string[] files = Directory.GetFiles(dir).OrderBy(f => f).ToArray();
            Assert.Equal(3, files.Length);
            // A file is closed when the next line would pass 1 KByte.
            Assert.All(files.Take(2), f => Assert.InRange(new FileInfo(f).Length, 1024 - 60, 1024));
            // The oldest files went; the last line is in the newest file.
            Assert.DoesNotContain("/000", File.ReadAllText(files[0]));
            Assert.Contains("alice GET /099 200", File.ReadAllText(files[2]));
            Directory.Delete(dir, true);
        }
    }
}
