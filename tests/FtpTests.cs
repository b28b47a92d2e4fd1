/*
 * Runs the built program against pyftpdlib servers on free ports, one rooted at the temporary gs
 * folder as the game server and one at the redirect folder. The constructor lays out two stock
 * packages and three custom ones under gs/Published, one of them in a nested folder and one with a
 * space in its name. Run adds the FTP logins and paths to each test's own settings and returns the
 * program's output. Each test leaves its using block, which stops the servers, before it checks
 * the redirect's ut3 folder, the gunzipped uploads and the emptied CompressPath.
 */
namespace UnrealRSC.Tests
{
    // jobs 8 to 10: an FTP game server, and an FTP or hybrid redirect, on 127.0.0.1
    public class FtpTests
    {
        readonly string dir = TestRun.TempDir();
        readonly string redirect;
        readonly string compress;
        readonly string custom;

        public FtpTests()
        {
            // RedirPath /ut3 on a server rooted at dir/redirect puts the uploads in this folder.
            redirect = Path.Combine(dir, "redirect", "ut3");
            compress = Path.Combine(dir, "compress");
            TestRun.Write(dir, "gs/Published/CookedPC/Core.u", 100);
            TestRun.Write(dir, "gs/Published/Maps/DM-Deck.ut3", 200);
            // Kept so the tests can compare an upload, once gunzipped, with this file's bytes.
            custom = TestRun.Write(dir, "gs/Published/Custom/DM-Custom.ut3", 30000);
            TestRun.Write(dir, "gs/Published/Custom/Deep/MyPkg.u", 20000);
            TestRun.Write(dir, "gs/Published/Custom/My Map.ut3", 10000);
        }

        /// <summary>
        /// The tests' own settings go after these, so each test chooses the redirect mode. The
        /// login on both sides matches the one LocalServer.Ftp gives its servers.
        /// </summary>
        string Run(LocalServer gs, LocalServer redir, params string[] settings)
        {
            string[] ftp = { "UT3Bin", TestRun.Stubs, "CompressPath", compress,
                "GSQueryMode", "ftp", "GSHost", "127.0.0.1", "GSPort", gs.Port.ToString(), "GSUser", "ut3", "GSPw", "secret", "GSPath", "/Published",
                "RedirHost", "127.0.0.1", "RedirPort", redir.Port.ToString(), "RedirUser", "ut3", "RedirPw", "secret", "RedirPath", "/ut3" };
            return TestRun.Program(TestRun.Ini(dir, ftp.Concat(settings).ToArray()));
        }

        [Fact]
        public void FtpGameServerToActiveFtpRedirect()
        {
            TestRun.Write(dir, "redirect/ut3/MyPkg.u.uz3", 40);
            Directory.CreateDirectory(compress);
            // Filled with zeros, while the server's copy holds random bytes of the same 10000-byte
            // size, so the gunzipped upload shows which copy was sent.
            File.WriteAllBytes(Path.Combine(compress, "My Map.ut3"), new byte[10000]);
            string output;
            using (LocalServer gs = LocalServer.Ftp(Path.Combine(dir, "gs")), redir = LocalServer.Ftp(Path.Combine(dir, "redirect")))
            {
                output = Run(gs, redir, "RedirQueryMode", "ftp", "RedirPassv", "false");
            }
            // MyPkg.u.uz3 from the nested Deep folder was written to the redirect in advance, and
            // the stock Core.u and DM-Deck.ut3 never arrive. Ordinal order puts "My Map" before
            // "MyPkg" because a space sorts below "P".
            Assert.Equal(new[] { "DM-Custom.ut3.uz3", "My Map.ut3.uz3", "MyPkg.u.uz3" }, TestRun.Files(redirect));
            Assert.Equal(File.ReadAllBytes(custom), TestRun.Gunzip(Path.Combine(redirect, "DM-Custom.ut3.uz3")));
            // a file already in CompressPath with the server's size is not downloaded again
            Assert.Contains("My Map.ut3: Skipping download, file exists.", output);
            Assert.Equal(new byte[10000], TestRun.Gunzip(Path.Combine(redirect, "My Map.ut3.uz3")));
            Assert.Empty(TestRun.Files(compress));
            Assert.Contains(new string('█', 80), output);
        }

        [Fact]
        public void UploadRefusedBeforeTheFileIsOnTheRedirectIsTriedAgain()
        {
            // Nothing is written under the redirect's ut3 folder in advance, so it must be created
            // for RedirPath /ut3 to exist.
            Directory.CreateDirectory(redirect);
            string output;
            using (LocalServer gs = LocalServer.Ftp(Path.Combine(dir, "gs")),
                redir = new LocalServer(Path.Combine(TestRun.Tests, "full_once_ftp.py") + " {0} " + Path.Combine(dir, "redirect")))
            {
                // The redirect here is run by full_once_ftp.py from the tests folder, given the
                // port and the redirect folder. All three files must still end up there whole.
                output = Run(gs, redir, "RedirQueryMode", "ftp");
            }
            Assert.Contains("Resuming upload...", output);
            Assert.Equal(new[] { "DM-Custom.ut3.uz3", "My Map.ut3.uz3", "MyPkg.u.uz3" }, TestRun.Files(redirect));
            Assert.Equal(File.ReadAllBytes(custom), TestRun.Gunzip(Path.Combine(redirect, "DM-Custom.ut3.uz3")));
            Assert.Empty(TestRun.Files(compress));
        }

        [Fact]
        public void HybridRedirectIsReadFromItsHtmlListing()
        {
            // This 40-byte file appears in the HTTP listing, so the program has to treat My Map as
            // already present.
            TestRun.Write(dir, "redirect/ut3/My Map.ut3.uz3", 40);
            string output;
            using (LocalServer gs = LocalServer.Ftp(Path.Combine(dir, "gs")), redir = LocalServer.Ftp(Path.Combine(dir, "redirect")),
                http = new LocalServer("-m http.server {0} --bind 127.0.0.1 --directory " + redirect))
            {
                // The list of what the redirect holds comes from the http.server page over the ut3
                // folder. The files still arrive through the FTP redirect, because http.server
                // only serves them.
                output = Run(gs, redir, "RedirQueryMode", "hybrid", "HybridHTML", "http://127.0.0.1:" + http.Port + "/");
            }
            Assert.Equal(new[] { "DM-Custom.ut3.uz3", "My Map.ut3.uz3", "MyPkg.u.uz3" }, TestRun.Files(redirect));
            // Still 40 bytes, so the file shown in the listing was not replaced.
            Assert.Equal(40, new FileInfo(Path.Combine(redirect, "My Map.ut3.uz3")).Length);
            Assert.Equal(File.ReadAllBytes(custom), TestRun.Gunzip(Path.Combine(redirect, "DM-Custom.ut3.uz3")));
            Assert.Empty(TestRun.Files(compress));
            Assert.Contains(new string('█', 80), output);
        }
    }
}
