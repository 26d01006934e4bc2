/*
 * Tests HASPService against the services that stubs/run starts, with every address, folder and
 * login taken from HASP_ environment variables. Service builds a client pointed at those services,
 * and the drive folder named by HASP_DRIVE is filled directly on disk before each download.
 * DownloadImages returns nothing to await, so the tests poll the images folder or the log table
 * with WaitFor, or sleep for a fixed time before checking that nothing happened. LogRows reads the
 * log table straight from the SQLite file through python3.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace HASPLibrary.Tests
{
    // The Graph and log tests run inside stubs/run, which starts the stand-ins and sets HASP_….
    public class HASPServiceTests
    {
        private static string Setting(string name) => Environment.GetEnvironmentVariable(name);

        private static HASPService Service(string imagesPath = "")
        {
            var service = new HASPService { imagesPath = imagesPath, spSiteName = Setting("HASP_SITE") };
            service.graphClient.RequestAdapter.BaseUrl = Setting("HASP_GRAPH");
            return service;
        }

        private static string NewFolder()
        {
            return Directory.CreateTempSubdirectory().FullName;
        }

        /// <summary>
        /// Polls every 100 ms for up to 30 seconds, then asserts the condition once more, so a
        /// timeout fails the test instead of passing silently.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(30))
                Thread.Sleep(100);
            Assert.True(condition());
        }

        private static string[] LogRows()
        {
            // Each printed line holds FullName and MyCell joined by '|', which later tests split
            // back apart.
            var python = Process.Start(new ProcessStartInfo("python3", new[] { "-c",
                "import sqlite3,sys\nfor r in sqlite3.connect(sys.argv[1]).execute('SELECT FullName, MyCell FROM [S查询]'): print(*r, sep='|')",
                Setting("HASP_SQL_FILE") }) { RedirectStandardOutput = true });
            // Standard output is read to the end before WaitForExit, so a full pipe cannot block
            // the child. Empty entries are dropped, so the trailing newline adds no row.
            var rows = python.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            python.WaitForExit();
            return rows;
        }

        [Fact]
        public void FromHexReadsHexPairs()
        {
            // Reading goes pair by pair: "0A1" gives one byte and the odd last digit is dropped.
            Assert.Equal(new byte[] { 0x0A }, HASPService.FromHex("0A1"));
            // The exception's message has to name the text that failed to parse.
            Assert.Contains("ZZ", Assert.Throws<FormatException>(() => HASPService.FromHex("ZZ")).Message);
            Assert.Null(HASPService.FromHex(null));
            Assert.Null(HASPService.FromHex(""));
        }

        [Fact]
        public async Task GetSiteIdThenGetDriveIdGiveTheStandInsIds()
        {
            var service = Service();
            var siteId = await service.GetSiteId(service.spSiteName);
            Assert.Equal("site-" + service.spSiteName, siteId);
            // An empty second argument still resolves to the site's drive.
            Assert.Equal("drive-" + service.spSiteName, await service.GetDriveId(siteId, ""));
            Assert.Equal("", await service.GetSiteId("no such site"));
        }

        [Fact]
        public async Task GetFolderByFolderNameFindsOrCreatesEachLevel()
        {
            var service = Service();
            var driveId = await service.GetDriveId(await service.GetSiteId(service.spSiteName), "");
            var folder = await service.GetFolderByFolderName(driveId, "A\\B");
            Assert.True(Directory.Exists(Path.Combine(Setting("HASP_DRIVE"), "A", "B")));
            // A second call with the same path must return the same Id, so existing levels are
            // found rather than created again.
            Assert.Equal(folder.Id, (await service.GetFolderByFolderName(driveId, "A\\B")).Id);
        }

        [Fact]
        public void DownloadImagesSavesThePhotosModifiedSinceTheLastSync()
        {
            var photos = Directory.CreateDirectory(Path.Combine(Setting("HASP_DRIVE"), "Фотографии")).FullName;
            File.WriteAllText(Path.Combine(photos, "1-old.jpg"), "old");
            File.SetLastWriteTimeUtc(Path.Combine(photos, "1-old.jpg"), new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            File.WriteAllText(Path.Combine(photos, "2-new.jpg"), "new");
            File.SetLastWriteTimeUtc(Path.Combine(photos, "2-new.jpg"), new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc));

            var all = NewFolder();
            Service(all).DownloadImages(null);
            WaitFor(() => File.Exists(Path.Combine(all, "1-old.jpg")) && File.Exists(Path.Combine(all, "2-new.jpg")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(all, "1-old.jpg")));

            // Items come sorted by name, so the old photo would come first if the filter let it through.
            var newer = NewFolder();
            // The cutoff falls between the two write times (2020 and 2024), so only 2-new.jpg is
            // newer.
            Service(newer).DownloadImages(new DateTime(2022, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            WaitFor(() => File.Exists(Path.Combine(newer, "2-new.jpg")));
            Assert.False(File.Exists(Path.Combine(newer, "1-old.jpg")));

            var none = NewFolder();
            var service = Service(none);
            // An empty site name must lead to no downloads at all.
            service.spSiteName = "";
            service.DownloadImages(null);
            // No file can be awaited here, so absence is checked only after a fixed wait.
            Thread.Sleep(2000);
            Assert.Empty(Directory.GetFiles(none));
        }

        [Fact]
        public void DownloadImagesLogsAFailureIntoTheTable()
        {
            // The stand-in has no content for a folder, so downloading this one fails.
            Directory.CreateDirectory(Path.Combine(Setting("HASP_DRIVE"), "Фотографии", "sub"));
            var before = LogRows().Length;
            var refused = Service(NewFolder());
            // With a password other than HASP_SQL_PASSWORD, the failure must leave the table
            // unchanged.
            refused.CreateConnString(Setting("HASP_SQL_SERVER"), Setting("HASP_SQL_DB"), Setting("HASP_SQL_LOGIN"), "00112233445566778899AABBCCDDEEFF");
            refused.DownloadImages(null);
            Thread.Sleep(3000);
            Assert.Equal(before, LogRows().Length);

            var service = Service(NewFolder());
            service.CreateConnString(Setting("HASP_SQL_SERVER"), Setting("HASP_SQL_DB"), Setting("HASP_SQL_LOGIN"), Setting("HASP_SQL_PASSWORD"));
            // Starting one second early keeps a time stored to whole seconds from falling before
            // start.
            var start = DateTime.UtcNow.AddSeconds(-1);
            service.DownloadImages(null);
            WaitFor(() => LogRows().Length == before + 1);
            var row = LogRows()[before].Split('|');
            // FullName holds the failure time, and MyCell holds the message.
            Assert.InRange(DateTime.Parse(row[0], null, System.Globalization.DateTimeStyles.AdjustToUniversal), start, DateTime.UtcNow);
            Assert.Equal("sub is a folder and has no content", row[1]);
        }
    }
}
