using System;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace CyvaTor.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void LoadSkipsCommentsMatchesKeysIgnoringCaseAndKeepsDefaultsForAbsentKeys()
        {
            string path = Path.GetTempFileName();
            // One line for each parsing rule: lines starting with # or ; are skipped, keys match
            // in any case with spaces trimmed, values split at the first = so the query string
            // survives, an unparsable port keeps 7171, yes counts as true, and a line with an
            // empty key is ignored.
            File.WriteAllText(path, "# ServerHost=commented\n; WebsiteUrl=commented\n  SERVERHOST = game.local \nmanifestURL=http://a/m.txt?x=1\nServerPort=abc\nAutoCheck=yes\n=orphan\n");
            LauncherConfig config = LauncherConfig.Load(path);
            Assert.Equal("game.local", config.ServerHost);
            Assert.Equal("http://a/m.txt?x=1", config.ManifestUrl);
            Assert.Equal("", config.WebsiteUrl);
            Assert.Equal(7171, config.ServerPort);
            Assert.True(config.AutoCheck);
            Assert.Equal("otclient_gl_x64.exe", config.OpenGLExecutable);
        }

        [Theory]
        [InlineData("OpenGLExecutable=missing.exe", typeof(FileNotFoundException))]
        [InlineData("ServerPort=65536", typeof(InvalidDataException))]
        [InlineData("WineExecutable=../otclient_gl_x64_wine.exe", typeof(InvalidDataException))]
        public void ValidateRejectsMissingClientBadPortAndPathOutsideRoot(string line, Type error)
        {
            // The Wine path points above the root, and the expected error is InvalidDataException,
            // not FileNotFoundException, so leaving the root is reported as invalid data rather
            // than as a missing file.
            string root = Helpers.Root(line);
            Assert.Throws(error, () => LauncherConfig.Load(Path.Combine(root, "launcher.ini")).Validate(root));
        }
    }

    public class UpdateTests
    {
        static string Sha(string text)
        {
            // Lowercase hex with no dashes, the form in which parsed manifest hashes are compared.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>A root with data/a.txt installed as "old", and a file:// update folder serving "new!" under the given manifest lines.</summary>
        static UpdateResult Run(string root, string fileLine, bool fullScan)
        {
            string server = root + "-server";
            Directory.CreateDirectory(Path.Combine(server, "data"));
            File.WriteAllText(Path.Combine(server, "data", "a.txt"), "new!");
            File.WriteAllText(Path.Combine(server, "manifest.txt"), "NORVITEC-MANIFEST-1\nversion|2026.12.01\n" + fileLine + "\n");
            LauncherConfig config = new LauncherConfig { ManifestUrl = new Uri(Path.Combine(server, "manifest.txt")).AbsoluteUri };
            // ReportProgress throws unless WorkerReportsProgress is set; Run executes
            // synchronously on the test thread and returns the counts or throws on a rejected
            // manifest or file.
            return new UpdateEngine(root, config).Run(new BackgroundWorker { WorkerReportsProgress = true }, fullScan);
        }

        static string InstalledRoot()
        {
            string root = Helpers.Root("");
            Directory.CreateDirectory(Path.Combine(root, "data"));
            File.WriteAllText(Path.Combine(root, "data", "a.txt"), "old");
            return root;
        }

        [Theory]
        [InlineData("NORVITEC-MANIFEST-2\nversion|2026.12.01")]
        [InlineData("NORVITEC-MANIFEST-1\nfile|abc|3|a.txt")]
        [InlineData("NORVITEC-MANIFEST-1\nfile|0000000000000000000000000000000000000000000000000000000000000000| 3|a.txt")]
        [InlineData("NORVITEC-MANIFEST-1\nfile|0000000000000000000000000000000000000000000000000000000000000000|-1|a.txt")]
        public void ParseRejectsWrongHeaderBadHashAndBadSize(string text)
        {
            // The rows fail on the header version, a hash that is too short, a size with a leading
            // space and a negative size.
            Assert.Throws<InvalidDataException>(() => UpdateManifest.Parse(text));
        }

        [Fact]
        public void ParseReadsCrlfTextSkipsCommentsAndNormalizesEntries()
        {
            // CRLF line endings, a comment, an uppercase hash and a backslash path: the parsed
            // entry must come out with a lowercase hash and a forward-slash path.
            UpdateManifest manifest = UpdateManifest.Parse("NORVITEC-MANIFEST-1\r\n# note\r\nversion|2026.12.01\r\nbaseUrl|http://h/files/\r\nfile|" + Sha("x").ToUpperInvariant() + "|1|data\\x.txt\r\n");
            Assert.Equal("2026.12.01", manifest.Version);
            Assert.Equal("http://h/files/", manifest.BaseUrl);
            Assert.Equal("data/x.txt", Assert.Single(manifest.Files).RelativePath);
            Assert.Equal(Sha("x"), manifest.Files[0].Sha256);
        }

        [Fact]
        public void ManifestPathEscapingTheRootIsRejected()
        {
            string root = InstalledRoot();
            // Hash and size match the served text of four bytes, so only the ../ path causes the
            // rejection, and no file appears beside the root.
            Assert.Throws<InvalidDataException>(() => Run(root, "file|" + Sha("new!") + "|4|../escaped.txt", true));
            Assert.False(File.Exists(Path.Combine(root, "..", "escaped.txt")));
        }

        [Theory]
        [InlineData(5, false)]
        [InlineData(4, true)]
        public void SizeOrHashMismatchLeavesInstalledFileAndReportsError(int size, bool wrongHash)
        {
            string root = InstalledRoot();
            // new! is 4 bytes, so the first row has the right hash but size 5 and the second the
            // right size but another text's hash; both errors must name the path.
            Exception error = Assert.Throws<InvalidDataException>(() => Run(root, "file|" + Sha(wrongHash ? "other" : "new!") + "|" + size + "|data/a.txt", true));
            Assert.Contains("data/a.txt", error.Message);
            Assert.Equal("old", File.ReadAllText(Path.Combine(root, "data", "a.txt")));
            // Only a.txt is left in data, so a failed download leaves no other file beside it, and
            // no version file is written.
            Assert.Equal(new[] { "a.txt" }, Array.ConvertAll(Directory.GetFiles(Path.Combine(root, "data")), Path.GetFileName));
            Assert.False(File.Exists(Path.Combine(root, ".norvitec-version")));
        }

        [Fact]
        public void MatchingVersionTrustsSizesUntilAFullScan()
        {
            string root = InstalledRoot();
            // old! has the same 4 bytes as new!, and the version file holds the manifest's
            // version, so a normal run accepts the file by size and downloads nothing; only the
            // full scan hashes it and replaces it.
            File.WriteAllText(Path.Combine(root, "data", "a.txt"), "old!");
            File.WriteAllText(Path.Combine(root, ".norvitec-version"), "2026.12.01");
            string line = "file|" + Sha("new!") + "|4|data/a.txt";
            Assert.Equal(0, Run(root, line, false).DownloadedFiles);
            Assert.Equal(1, Run(root, line, true).DownloadedFiles);
            Assert.Equal("new!", File.ReadAllText(Path.Combine(root, "data", "a.txt")));
        }
    }
}
