/*
 * Helpers shared by the test classes. They find the tests, stubs and program build folders from
 * where the test assembly runs, and they start the program on a config and collect its output.
 * They also make temporary folders, config files, seeded data files and sorted listings.
 * LocalServer starts a python3 module on a loopback port picked by FreePort, and its constructor
 * returns only once that port accepts connections.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace UnrealRSC.Tests
{
    // Runs the built program as its user does: in its build folder, with a config file, no standard input.
    static class TestRun
    {
        /// <summary>
        /// BaseDirectory ends in bin/&lt;configuration&gt;/&lt;framework&gt;/, so three levels up
        /// is the tests project folder.
        /// </summary>
        public static readonly string Tests = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../"));
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(Tests, "../stubs"));
        /// <summary>
        /// Repeats the test build's relative path under src: tests/bin/Debug/&lt;framework&gt;/
        /// maps to src/bin/Debug/&lt;framework&gt;/.
        /// </summary>
        public static readonly string BuildDir = Path.Combine(Tests, "../src", Path.GetRelativePath(Tests, AppContext.BaseDirectory));

        public static string Program(string config)
        {
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(BuildDir, "UnrealRSC"), config)
            {
                WorkingDirectory = BuildDir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            using Process p = Process.Start(info);
            // Closing input at once gives any read from standard input an end of stream instead of
            // a wait.
            p.StandardInput.Close();
            // Reading to the end before WaitForExit keeps the child from blocking on a full output
            // pipe.
            string output = p.StandardOutput.ReadToEnd();
            // Fails the test after two minutes, with the captured output as the message.
            Assert.True(p.WaitForExit(120000), output);
            return output;
        }

        public static string TempDir()
        {
            return Directory.CreateTempSubdirectory("unrealrsc").FullName;
        }

        // a config in inireader's format: name, then the value on the next line
        public static string Ini(string dir, params string[] settings)
        {
            StringBuilder ini = new StringBuilder();
            for (int i = 0; i < settings.Length; i += 2)
            {
                // Settings come as name/value pairs, so (Compress, false) becomes "[Compress]"
                // then "false". An odd count throws when settings[i + 1] is read.
                ini.Append('[').Append(settings[i]).Append("]\n").Append(settings[i + 1]).Append('\n');
            }
            // Always test.ini in dir, so a later call on the same folder replaces the earlier
            // file.
            string path = Path.Combine(dir, "test.ini");
            File.WriteAllText(path, ini.ToString());
            return path;
        }

        public static string Write(string dir, string name, int size)
        {
            string path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] data = new byte[size];
            // Seeded with the size, so files of equal size get equal bytes on every run.
            new Random(size).NextBytes(data);
            File.WriteAllBytes(path, data);
            return path;
        }

        public static string[] Files(string dir)
        {
            // Gives top-level names only, in ordinal order, so tests can compare them with fixed
            // arrays.
            return Directory.GetFiles(dir).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray();
        }

        public static byte[] Gunzip(string path)
        {
            using GZipStream zip = new GZipStream(File.OpenRead(path), CompressionMode.Decompress);
            using MemoryStream data = new MemoryStream();
            zip.CopyTo(data);
            return data.ToArray();
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port, and the listener is stopped so the
            // server can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    // A server of Debian's python3 on 127.0.0.1, stopped when disposed.
    sealed class LocalServer : IDisposable
    {
        readonly Process process;
        public readonly int Port = TestRun.FreePort();

        public LocalServer(string arguments)
        {
            // Port replaces {0} in the arguments.
            process = Process.Start(new ProcessStartInfo("/usr/bin/python3", string.Format(arguments, Port))
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            });
            // Both pipes are drained in the background, so the server does not stall on full
            // output.
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            // Tries to connect every 100 ms. The filter catches failures only while i < 100, so
            // the 101st refused attempt, about ten seconds in, throws out of the constructor.
            for (int i = 0; ; i++)
            {
                try { new TcpClient("127.0.0.1", Port).Dispose(); return; }
                catch (SocketException) when (i < 100) { Thread.Sleep(100); }
            }
        }

        public static LocalServer Ftp(string dir)
        {
            // -w allows writes and -d sets the root folder. The login ut3/secret matches the one
            // FtpTests puts in its config.
            return new LocalServer("-m pyftpdlib -i 127.0.0.1 -p {0} -w -d " + dir + " -u ut3 -P secret");
        }

        public void Dispose()
        {
            // Waiting after Kill makes sure the process has ended before the test goes on.
            process.Kill();
            process.WaitForExit();
        }
    }
}
