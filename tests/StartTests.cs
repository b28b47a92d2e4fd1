/*
 * Checks what the built program does before any transfer: it writes a new config, reads settings
 * from a hand-made file, and stops early on bad settings. Each test passes a config path as the
 * program's only argument and checks just the printed output and the files on disk.
 */
namespace UnrealRSC.Tests
{
    // jobs 1 to 3: first run, settings, checks before work
    public class StartTests
    {
        [Fact]
        public void FirstRunWritesTheNamedConfigFromDefaultIniAndStops()
        {
            string config = Path.Combine(TestRun.TempDir(), "my.ini");
            // This path names a file that does not exist yet. The program must fill it with the
            // build folder's Default.ini and stop before it loads its exception list.
            string output = TestRun.Program(config);
            Assert.Contains("not found, we'll create it for you", output);
            Assert.DoesNotContain("Loading exception list", output);
            Assert.Equal(File.ReadAllText(Path.Combine(TestRun.BuildDir, "Default.ini")), File.ReadAllText(config));
        }

        [Fact]
        public void SettingsAreReadPastCommentLinesAndMissingValuesAndAMissingCompressPathIsCreated()
        {
            string dir = TestRun.TempDir();
            TestRun.Write(dir, "server/CookedPC/Core.u", 10);
            // Two levels deep and not yet created, so the run has to create both folders.
            string compress = Path.Combine(dir, "compress", "new");
            // [RedirPw] and [HybridHTML] have no value line: the one followed by a header, the other last in the file
            string output = TestRun.Program(TestRun.Ini(dir, "Verbose", "// list every file\n//\nfalse\n[RedirPw]", "Compress", "// copy only\nfalse",
                "CompressPath", compress, "GSQueryMode", "// local or ftp\nlocal", "UT3ServerPath", Path.Combine(dir, "server") + "\n[HybridHTML]"));
            Assert.True(Directory.Exists(compress));
            // Verbose is read as false even with two comment lines in front of it, so no per-file
            // parsing lines appear.
            Assert.DoesNotContain("Parsing", output);
            // Only the stock Core.u was written, so the listing counts one file and finds nothing
            // custom.
            Assert.Contains("Loaded file listing.  Number of files: 1", output);
            Assert.Contains("This is no custom content on your server", output);
        }

        [Fact]
        public void ChecksBeforeWorkStopTheProgramWithTheirMessage()
        {
            string dir = TestRun.TempDir();
            string missing = Path.Combine(dir, "missing");
            (string[] settings, string message)[] cases =
            {
                (new[] { "UT3Bin", dir, "Compress", "true" }, "Could not find UT3 binary"),
                (new[] { "Compress", "false", "GSQueryMode", "local", "UT3ServerPath", missing }, "Path for [UT3ServerPath] does not exist"),
                (new[] { "Compress", "false", "RedirQueryMode", "local", "RedirectPath", missing }, "Path for [RedirectPath] does not exist"),
                (new[] { "Compress", "false", "GSQueryMode", "http" }, "An unhandled error has occurred.  Please report this error to us at www.samplelabs.example\nUnknown query mode"),
            };
            // All cases share dir, and Ini overwrites the same test.ini each time. The http case
            // expects the unhandled-error text with "Unknown query mode" on the next line.
            foreach ((string[] settings, string message) in cases)
            {
                string output = TestRun.Program(TestRun.Ini(dir, settings));
                Assert.Contains(message, output);
                // Each check must stop the run before it looks for custom files.
                Assert.DoesNotContain("Custom files found", output);
            }
        }
    }
}
