/*
 * Runs the built program with both sides on disk. The constructor builds a server folder with
 * stock files in CookedPC, and custom ones under Published/CookedPC with a readme and an already
 * compressed Old.u.uz3. It also builds a redirect that already holds DM-Custom.ut3.uz3. Run sets
 * the local paths and uses the stubs folder as UT3Bin, and each test appends switches such as
 * Compress or AutoUpload before checking the redirect and CompressPath listings.
 */
namespace UnrealRSC.Tests
{
    // jobs 4 to 7: a local game server and a local redirect, with stubs/ut3-bin as UT3's commandlet
    public class LocalTests
    {
        readonly string dir = TestRun.TempDir();
        readonly string redirect;
        readonly string compress;
        readonly string custom;

        public LocalTests()
        {
            redirect = Path.Combine(dir, "redirect");
            compress = Path.Combine(dir, "compress");
            TestRun.Write(dir, "server/CookedPC/Core.u", 100);
            TestRun.Write(dir, "server/CookedPC/Maps/DM-Deck.ut3", 200);
            TestRun.Write(dir, "server/Published/CookedPC/DM-Custom.ut3", 3000);
            custom = TestRun.Write(dir, "server/Published/CookedPC/Packages/MyPkg.u", 2000);
            TestRun.Write(dir, "server/Published/CookedPC/My Pkg.upk", 1000);
            TestRun.Write(dir, "server/Published/CookedPC/Old.u.uz3", 50);
            TestRun.Write(dir, "server/readme.txt", 10);
            TestRun.Write(dir, "redirect/DM-Custom.ut3.uz3", 40);
        }

        string Run(params string[] settings)
        {
            string[] local = { "UT3Bin", TestRun.Stubs, "GSQueryMode", "local", "UT3ServerPath", Path.Combine(dir, "server"),
                "RedirQueryMode", "local", "RedirectPath", redirect, "CompressPath", compress };
            return TestRun.Program(TestRun.Ini(dir, local.Concat(settings).ToArray()));
        }

        [Fact]
        public void MissingCustomPackagesAreCompressedOntoTheRedirect()
        {
            Run();
            // Only the two missing custom packages are added. Old.u.uz3, readme.txt and the stock
            // files are not carried over.
            Assert.Equal(new[] { "DM-Custom.ut3.uz3", "My Pkg.upk.uz3", "MyPkg.u.uz3" }, TestRun.Files(redirect));
            Assert.Equal(File.ReadAllBytes(custom), TestRun.Gunzip(Path.Combine(redirect, "MyPkg.u.uz3")));
            Assert.Empty(TestRun.Files(compress));
            // All seven files written under server are still there, so the run only reads from it.
            Assert.Equal(7, Directory.GetFiles(Path.Combine(dir, "server"), "*", SearchOption.AllDirectories).Length);
        }

        [Fact]
        public void WithoutCompressThePackagesAreCopiedAsTheyAre()
        {
            string output = Run("Compress", "false");
            // With Compress off, the DM-Custom.ut3.uz3 already on the redirect does not count for
            // DM-Custom.ut3, so the plain file is copied beside it.
            Assert.Equal(new[] { "DM-Custom.ut3", "DM-Custom.ut3.uz3", "My Pkg.upk", "MyPkg.u" }, TestRun.Files(redirect));
            Assert.Equal(File.ReadAllBytes(custom), File.ReadAllBytes(Path.Combine(redirect, "MyPkg.u")));
            Assert.Empty(TestRun.Files(compress));
            Assert.DoesNotContain("Compressing", output);
        }

        [Fact]
        public void NothingMissingOnTheRedirectStopsTheProgram()
        {
            TestRun.Write(dir, "redirect/MyPkg.u.uz3", 40);
            TestRun.Write(dir, "redirect/My Pkg.upk.uz3", 40);
            string output = Run();
            Assert.Contains("No files are missing on the redirect", output);
            // Three files: DM-Custom.ut3.uz3 and the two written above, with nothing added.
            Assert.Equal(3, TestRun.Files(redirect).Length);
            Assert.Empty(TestRun.Files(compress));
        }

        [Fact]
        public void WithoutAutoUploadTheFilesStayInCompressPath()
        {
            string output = Run("AutoUpload", "false");
            // The two missing packages are compressed but left here, and the redirect keeps only
            // the file it started with.
            Assert.Equal(new[] { "My Pkg.upk.uz3", "MyPkg.u.uz3" }, TestRun.Files(compress));
            Assert.Equal(new[] { "DM-Custom.ut3.uz3" }, TestRun.Files(redirect));
            Assert.Contains("transfer the files in " + compress + " to your redirect", output);
        }
    }
}
