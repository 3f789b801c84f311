/*
 * Checks that Logger writes one timestamped, formatted line as a UTF-16 file. It does so both to a
 * path it is given and, when none is given, to a dated file under the current directory. Both
 * tests share one random temporary folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using mxOsdServiceNew;
using Xunit;

namespace Tests
{
    public class LoggerTests
    {
        private static readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        private static void AssertOneLine(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            // The file must start with the UTF-16 little-endian byte order mark. The rest must be
            // exactly one line: a yyyy/MM/dd HH:mm:ss stamp, then "{0} done" filled with 3.
            Assert.Equal(new byte[] { 0xFF, 0xFE }, bytes.Take(2));
            string text = Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
            Assert.Matches(@"^\d{4}/\d{2}/\d{2} \d{2}:\d{2}:\d{2} 3 done" + Environment.NewLine + "$", text);
        }

        [Fact]
        public void LineIsAppendedToThePathSet()
        {
            string path = Path.Combine(folder, "set.txt");
            Logger logger = new Logger();
            logger.SetLogPath(path);
            logger.LogEvent("{0} done", 3);
            AssertOneLine(path);
        }

        [Fact]
        public void WithNoPathSetTheLineLandsInTodaysFile()
        {
            string current = Directory.GetCurrentDirectory();
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            try
            {
                DateTime now = DateTime.Now;
                new Logger().LogEvent("{0} done", 3);
                AssertOneLine(Path.Combine(folder, now.ToString("yyyy"), now.ToString("MM"), now.ToString("yyyy-MM-dd") + ".txt"));
            }
            finally
            {
                // The current directory is process-wide, so it is restored even when the assertion
                // fails.
                Directory.SetCurrentDirectory(current);
            }
        }
    }
}
