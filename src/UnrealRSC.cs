/*
 * Finds custom Unreal package files on a game server that a fast-download redirect lacks, and
 * stages them for upload. start reads the ini settings into the gs* and redir* fields and its
 * locals, then lists the server from local disk or over FTP. It keeps files whose extension starts
 * with .u, other than .uz3, and whose name is not in Unreal.rsc. It then lists the redirect from
 * local disk, a flat FTP listing or the links on an HTML page. Missing files are compressed to
 * .uz3 by the game's compress commandlet, or plainly copied, into compressPath, and may then be
 * uploaded. The FTP reconnect paths read the connection fields, so start must fill them first.
 */
using System;
using System.Text;
using System.Collections;
using System.IO;
using System.Threading;
using System.Diagnostics;
using EnterpriseDT.Net.Ftp;
using System.Net;
using System.Reflection;
using System.Web;
namespace UnrealRSC
{
    /// <summary>
    /// Keeps the connection settings for both endpoints in fields, so the FTP helpers can reconnect
    /// in the middle of an operation without being passed credentials.
    /// </summary>
    class UnrealRSC
    {
         //gameserver vars
        string gsHost = "";
        /// <summary>
        /// These defaults stay in effect for any setting the ini file leaves out; 21 is the
        /// standard FTP control port and "/" the remote root.
        /// </summary>
        int gsPort = 21;
        string gsPath = "/";
        string gsUser = "";
        string gsPw = "";
        Boolean gsPassv = true;

        //redirect vars
        string redirHost = "";
        /// <summary>
        /// Redirect defaults work the same way; these fields are also used for uploading when the
        /// redirect was listed in hybrid mode.
        /// </summary>
        int redirPort = 21;
        string redirPath = "/";
        string redirUser = "";
        string redirPw = "";
        Boolean redirPassv = true;

        public UnrealRSC()
        {
            
        }

        //code that runs the app, called by Main
        public void start(string cfgfile)
        {
            //variables
            Boolean debug = true; //display verbose output, helps with debugging
            // Filled by inireader.get_settings as parallel arrays of equal length:
            // settingvalues[i] belongs to settingnames[i], and is an empty string when that
            // setting had no value line.
            String[] settingnames = new string[0]; //ini config file setting names
            String[] settingvalues = new string[0]; //ini config file setting values
            String ut3bin = ""; //path to ut3 node directory (or equiv)
            // Executable name looked for inside ut3bin; the Unix check below swaps in the Linux
            // binary name.
            String utbin = "ut3.com"; //use this if windows is detected
            String ut3ServerPath = ""; //local path to server, if using local queries
            String redirectPath = ""; //local path to redirect, if using local queries
            String gsQueryMode = "";
            String redirQueryMode = "";
            String hybridhtml = "";
            String compressPath = "";
            Boolean autoupload = true;
            Boolean compress = true;
            
            // Lists flow in this order: ourfiles holds every server file, compressfiles the custom
            // packages among them, redirfiles the names the redirect already has, and upfiles the
            // custom packages the redirect is missing.
            ArrayList ourfiles = new ArrayList(); 
            ArrayList compressfiles = new ArrayList();
            ArrayList redirfiles = new ArrayList();
            ArrayList upfiles = new ArrayList();

            // Both connections are created here but connected only when a mode needs them; start
            // and the helpers open and close them step by step.
            FTPConnection gsFtp = new FTPConnection();
            FTPConnection redirFtp = new FTPConnection();
            // One handler serves both connections and draws a progress block each time the library
            // reports another TransferNotifyInterval bytes moved.
            gsFtp.BytesTransferred += new BytesTransferredHandler(ftp_BytesTransferred);
            redirFtp.BytesTransferred += new BytesTransferredHandler(ftp_BytesTransferred);

            //check for win or unix
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                utbin = "ut3-bin";
            }

            // A missing config is seeded from Default.ini and the run ends so the user can edit
            // it; if Default.ini is absent too, File.Copy throws and Main's handler reports it.
            if (!File.Exists(cfgfile))
            {
                File.Copy("Default.ini", cfgfile);
                Console.WriteLine("Config file ( " + cfgfile + ") not found, we'll create it for you.  Please edit it and run me again.\nPress enter to exit.");
                Console.ReadLine();
                return;
            }

            inireader reader = new inireader(cfgfile);
            reader.get_settings(ref settingnames, ref settingvalues);


            // Names are matched case-insensitively and unknown names are ignored; a name that
            // appears twice keeps its last value. Convert.ToInt32 and Convert.ToBoolean throw on
            // values such as "yes" or "21a", which ends the run through Main's handler.
            for (int i = 0; i < settingnames.GetLength(0); i++)
            {
                if (settingnames[i].ToLower() == "ut3bin") { ut3bin = settingvalues[i]; }
                if (settingnames[i].ToLower() == "ut3serverpath") { ut3ServerPath = settingvalues[i]; }
                if (settingnames[i].ToLower() == "compresspath") { 
                    //check our compress path
                    compressPath = settingvalues[i];
                    // The folder is created as soon as the setting is read, before any other
                    // check, so it exists even if a later check stops the run.
                    if(!Directory.Exists(compressPath)){
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("Your compress path doesn't exist, we'll attempt to create it");
                        Console.ResetColor();
                        Directory.CreateDirectory(compressPath);
                    }
                }
                // Query modes are lowercased so "FTP" or "Local" in the ini match the lowercase
                // switch cases further down.
                if (settingnames[i].ToLower() == "gsquerymode") { gsQueryMode = settingvalues[i].ToLower(); }
                if (settingnames[i].ToLower() == "redirquerymode") { redirQueryMode = settingvalues[i].ToLower(); }
                if (settingnames[i].ToLower() == "redirectpath") { redirectPath = settingvalues[i]; }
                if (settingnames[i].ToLower() == "verbose") { debug = Convert.ToBoolean(settingvalues[i]); }
                if (settingnames[i].ToLower() == "gshost") { gsHost = settingvalues[i]; }
                if (settingnames[i].ToLower() == "gsport") { gsPort = Convert.ToInt32(settingvalues[i]); }
                if (settingnames[i].ToLower() == "gsuser") { gsUser = settingvalues[i]; }
                if (settingnames[i].ToLower() == "gspw") { gsPw = settingvalues[i]; }
                if (settingnames[i].ToLower() == "gspath") { gsPath = settingvalues[i]; }
                if (settingnames[i].ToLower() == "gspassv") { gsPassv = Convert.ToBoolean(settingvalues[i]); }

                if (settingnames[i].ToLower() == "redirhost") { redirHost = settingvalues[i]; }
                if (settingnames[i].ToLower() == "redirport") { redirPort = Convert.ToInt32(settingvalues[i]); }
                if (settingnames[i].ToLower() == "rediruser") { redirUser = settingvalues[i]; }
                if (settingnames[i].ToLower() == "redirpw") { redirPw = settingvalues[i]; }
                if (settingnames[i].ToLower() == "redirpath") { redirPath = settingvalues[i]; }
                if (settingnames[i].ToLower() == "redirpassv") { redirPassv = Convert.ToBoolean(settingvalues[i]); }

                if (settingnames[i].ToLower() == "hybridhtml") { hybridhtml = settingvalues[i]; }
                if (settingnames[i].ToLower() == "autoupload") { autoupload = Convert.ToBoolean(settingvalues[i]); }
                if (settingnames[i].ToLower() == "compress") { compress = Convert.ToBoolean(settingvalues[i]); }
            }

           
            //headers
            Console.Title = "UnrealRSC by Sample Labs  |  www.samplelabs.example";
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("UnrealRSC v1.06 by Sample Labs | www.samplelabs.example | support <at> samplelabs , example");
            Console.WriteLine("\n");
            Console.ForegroundColor = ConsoleColor.Gray;

            //check for given stuff, ie if server admin can compress, see if path exists, see if ut3.com exists
            if (!File.Exists(Path.Combine(ut3bin,utbin)) & compress == true )
            {
                Console.WriteLine("Could not find UT3 binary, check your ut3bin path in the config file");
                Console.WriteLine("Press enter to quit");
                Console.ReadLine();
                return;
            }

            // Local modes need their directories to exist before any work starts; FTP and hybrid
            // modes skip these checks.
            if(gsQueryMode == "local" & !Directory.Exists(ut3ServerPath))
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Path for [UT3ServerPath] does not exist");
                Console.ResetColor();
                Console.WriteLine("Press enter to exit");
                Console.ReadLine();
                return;
            }

            if (redirQueryMode == "local" & !Directory.Exists(redirectPath) )
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Path for [RedirectPath] does not exist");
                Console.ResetColor();
                Console.WriteLine("Press enter to exit");
                Console.ReadLine();
                return;
            }

            //read the exceptionlist
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("Loading exception list...");
            Console.ForegroundColor = ConsoleColor.Gray;
            // Unreal.rsc is opened relative to the current directory and holds one stock file name
            // per line; these names are later matched exactly, with case, against bare file names.
            TextReader PackageReader = new StreamReader("Unreal.rsc");
            String tmp = "";
            ArrayList Packages = new ArrayList();
            while ((tmp = PackageReader.ReadLine()) != null) Packages.Add(tmp);
            PackageReader.Close();
            Console.WriteLine("Loaded exception list.  Number of entries: "+Packages.Count );

            //get the file list on the game server
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("\nGetting file listing for server...");
            Console.ForegroundColor = ConsoleColor.Gray;
            // Only local and ftp are accepted for the game server; anything else, hybrid included,
            // throws here, so the later switch on gsQueryMode needs no default.
            switch (gsQueryMode)
            {
                case "local":
                    // keepPath true keeps full local paths, which compress_local needs to compress
                    // each file where it lies.
                    localFileList(ref ourfiles, ut3ServerPath, true, ref debug);
                    break;
                case "ftp":
                    // The connection is closed once listing is done; compress_ftp reopens it with
                    // the same fields before downloading.
                    Boolean success = ftpconnect(ref gsFtp, gsHost, gsPort, gsUser, gsPw, gsPassv);
                    if (!success)
                    {
                        Console.WriteLine("Press enter to exit");
                        Console.ReadLine();
                        return;
                    }
                    // Entries are remote paths joined with "/" from gsPath down, so they can be
                    // handed straight back to the FTP size and download calls.
                    ftpRecurFlist(ref gsFtp, ref ourfiles, gsPath, ref debug);
                    gsFtp.Close();
                    break;
                default:
                    throw new Exception("Unknown query mode, please review ini");
            }



            //Line break if we left the cursor in the middle of a line;
            if (Console.CursorLeft != 0)
            {
                Console.Write("\n");
            }
            Console.WriteLine("Loaded file listing.  Number of files: " + ourfiles.Count);
            
            //now check for content
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("\nFinding custom content...");
            Console.ForegroundColor = ConsoleColor.Gray;

            //look for files that do not appear in the exception list, but have an appropriate extension
            foreach (String i in ourfiles)
            {
                // The non-short-circuit & evaluates every test. For example, "/maps/DM-Foo.ut3"
                // gives the name "DM-Foo.ut3" and the extension ".ut3", so it counts as custom
                // unless that name is in Unreal.rsc; ".upk" also qualifies, while ".uz3" and
                // ".ini" do not.
                if (Packages.IndexOf(Path.GetFileName(i)) == -1 & Path.GetExtension(i).StartsWith(".u") & Path.GetExtension(i) != ".uz3")
                {
                    compressfiles.Add(i);
                    if (debug) { Console.WriteLine("Custom: " + i); }
                }
            }
            Console.WriteLine("Custom files found on server:  " + compressfiles.Count);
            // With no custom files there is nothing to upload, so the redirect is never contacted.
            if (compressfiles.Count == 0)
            {
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine("\nThis is no custom content on your server, press enter to exit.");
                Console.ReadLine();
                return;
            }

            //get the files on the redirect to see if we are missing any
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("\nGetting redirect file listing...");
            Console.ForegroundColor = ConsoleColor.Gray;
            switch (redirQueryMode)
            {
                case "local":
                    // keepPath false stores bare names, because the redirect is compared by file
                    // name only.
                    localFileList(ref redirfiles, redirectPath, false, ref debug);
                    break;
                case "ftp":
                    Boolean success = ftpconnect(ref redirFtp, redirHost, redirPort, redirUser, redirPw, redirPassv);
                    if (!success)
                    {
                        Console.WriteLine("Press enter to exit");
                        Console.ReadLine();
                        return;
                    }
                    // Only files directly inside redirPath are listed; subfolders are not
                    // searched.
                    ftpNonRecurFlist(ref redirFtp, ref redirfiles, redirPath, ref debug);
                    redirFtp.Close();
                    break;
                case "hybrid":
                    // Hybrid takes the names from the links on an HTML listing page and opens no
                    // redirect connection until upload.
                    hybrid(ref redirfiles, hybridhtml);
                    break;
                default:
                    throw new Exception("Unknown query mode, please review ini");
            }

            //Line break if we left the cursor in the middle of a line;
            if (Console.CursorLeft != 0)
            {
                Console.Write("\n");
            }
            Console.WriteLine("Loaded file listing.  Number of files: " + redirfiles.Count);
            Console.WriteLine("Looking for files missing from redirect");
            // The name the redirect should hold: when compressing, "DM-Foo.ut3" must appear there
            // as "DM-Foo.ut3.uz3"; without compression, under the same name as on the server.
            String Extension = ".uz3";
            if (compress == false) { Extension = ""; }
            foreach (String i in compressfiles)
            {
                if (redirfiles.IndexOf(Path.GetFileName(i) + Extension) == -1)
                {
                    if (debug) { Console.WriteLine("Missing: " + i); }
                    upfiles.Add(i);   
                }
            }
            Console.WriteLine("Files missing on redirect:  " + upfiles.Count);
            if (upfiles.Count == 0)
            {
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine("\nNo files are missing on the redirect, press enter to exit.");
                Console.ReadLine();
                return;
            }

            //compress or copy items
            Console.ForegroundColor = ConsoleColor.Yellow;
            if (compress == true)
            {
                if(gsQueryMode == "local"){
                    Console.WriteLine("\nCompressing files...");
                }else{
                    Console.WriteLine("Downloading and compressing files...");
                }
            }
            else
            {
                if (gsQueryMode == "local")
                {
                    Console.WriteLine("\nCopying files...");
                }
                else
                {
                    Console.WriteLine("Downloading files...");
                }
            }
            Console.ForegroundColor = ConsoleColor.Gray;
            // Every upfiles entry is compressed or copied into compressPath, which is the staging
            // folder the upload step reads from.
            switch (gsQueryMode)
            {
                case "local":
                    compress_local(ref upfiles, compressPath, ut3bin, utbin, compress);
                    break;
                case "ftp":
                    compress_ftp(ref upfiles, compressPath, ut3bin, utbin, ref gsFtp, compress);
                    break;
            }


            //time to transfer the files to the redirect
            if (autoupload == true)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("\nTransferring files to redirect...");
                Console.ForegroundColor = ConsoleColor.Gray;
                // Unknown redirect modes already threw during listing, so no default case is
                // needed here.
                switch (redirQueryMode)
                {
                    case "local":
                        copyto_local(compressPath, redirectPath, compress);
                        break;
                    case "ftp":
                        copyto_ftp(ref redirFtp, compressPath, redirPath, compress);
                        break;
                    // Hybrid uploads over FTP with the redir* settings, so those must be filled in
                    // even though the listing came over HTTP.
                    case "hybrid":
                        copyto_ftp(ref redirFtp, compressPath, redirPath, compress);
                        break;
                }   
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("\nAuto upload is disabled, transfer the files in " + compressPath + " to your redirect");
                Console.ForegroundColor = ConsoleColor.Gray;
            }


            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("\nDone.  Press enter to exit.");
            Console.ReadLine();
        }

        //ftp bytestransferred event handler, for the game server and the redirect
        private void ftp_BytesTransferred(object sender, BytesTransferredEventArgs e)
        {
            // Drawn once per TransferNotifyInterval bytes; callers set the interval to a file's
            // size divided by 80, so a 1,000,000-byte file draws a block every 12,500 bytes, about
            // 80 in all.
            Console.ForegroundColor = ConsoleColor.DarkRed;
            Console.Write("█");
            Console.ResetColor();
        }

        //query the local filesystem for a list of files
        private void localFileList(ref ArrayList flist, string path, Boolean keepPath, ref Boolean debug)
        {
            // Depth-first: every subdirectory is listed before the files of path itself, so a
            // folder's files come after those of its subfolders.
            string[] dirList = Directory.GetDirectories(path);
            foreach (String i in dirList)
            {
                localFileList(ref flist, i, keepPath, ref debug);
            }

            string[] fileList = Directory.GetFiles(path);
            if (debug == true) { Console.WriteLine("Parsing " + path);}
            foreach (String i in fileList)
            {
                if (keepPath)
                {
                    flist.Add(i);
                }
                else
                {
                    flist.Add(Path.GetFileName(i));
                }
            }
        }

        //connect to a ftp server, self explaintory
        private Boolean ftpconnect(ref FTPConnection ftp, string host, int port, string user, string pw, Boolean passv)
        {
            // Makes at most five attempts and stops early once connected; it returns whether the
            // connection is up instead of throwing, leaving callers to decide whether to exit or
            // throw.
            Console.Write("Connecting to ftp server....");
            ftp.ServerAddress = host;
            ftp.ServerPort = port;
            ftp.UserName = user;
            ftp.Password = pw;
            ftp.StrictReturnCodes = false;
            int retries = 0;
            while (retries < 5 & !ftp.IsConnected)
            {
                retries++;
                try
                {
                    ftp.Connect();
                    // Connect mode, binary transfer type and timeout are set after each successful
                    // Connect; binary type keeps package bytes unchanged in transit.
                    if (passv == true)
                    {
                        ftp.ConnectMode = EnterpriseDT.Net.Ftp.FTPConnectMode.PASV;
                    }
                    else
                    {
                        ftp.ConnectMode = EnterpriseDT.Net.Ftp.FTPConnectMode.ACTIVE;
                    }
                    ftp.TransferType = EnterpriseDT.Net.Ftp.FTPTransferType.BINARY;
                    ftp.Timeout = 30000;
                }
                catch (Exception e)
                {
                   Console.WriteLine("Error connecting ("+e.Message+")..retrying..");
                   // A half-open connection is closed so the loop condition sees it as down and
                   // tries again.
                   if (ftp.IsConnected) { ftp.Close(); }   
                }
            }

            if (ftp.IsConnected)
            {
                Console.WriteLine("Connected!");
            }
            else
            {
                Console.WriteLine("Unable to connect");
            }
            return ftp.IsConnected;
        }

        //recusive ftp directory fetch, self explainatory
        //of couse this doesnt always work on batshit wizekid sharedhosting FTPS draconian process managers
        private void ftpRecurFlist(ref FTPConnection ftp, ref ArrayList flist, string name, ref Boolean debug)
        {
            // A listing error while still connected is rethrown keeping only its message; a
            // dropped connection leads to a reconnect with the game-server fields, and the listing
            // is then tried again.
            FTPFile[] remote;

            do
            {
                try
                {
                    remote = ftp.GetFileInfos(name);
                    break;
                }
                catch (Exception e)
                {
                    if (ftp.IsConnected)
                    {
                        throw new Exception(e.Message);
                    }

                    //give it one effort to connect...
                    if (!ftpconnect(ref ftp, gsHost, gsPort, gsUser, gsPw, gsPassv))
                    {
                        throw new Exception("Unable to connect");
                    }
                }
            } while (true);

            for (int i = 0; i < remote.Length; i++)
            {

                if (remote[i].Dir)
                {
                    // "." and ".." are skipped, since recursing into them would list the same
                    // folders again without end.
                    if (remote[i].Name != "." & remote[i].Name != "..")
                    {
                        // Without verbose output, an underscore marks each folder so the user
                        // still sees progress.
                        if (debug == true) { Console.WriteLine("Parsing " + name + "/" + remote[i].Name); }
                        else { Console.Write("_"); }
                        ftpRecurFlist(ref ftp, ref flist, name + "/" + remote[i].Name, ref debug);
                    }
                }
                else
                {
                    // For example, name "/ut3/Maps" and entry "DM-Foo.ut3" give
                    // "/ut3/Maps/DM-Foo.ut3".
                    flist.Add(name + "/" + remote[i].Name);
                }
            }
        }

        //nonrecursive ftp get file list, self explaintory
        //if you are using ftp queries this is the most reccomended option, it also means the redirect does not need to be ftp
        private void ftpNonRecurFlist(ref FTPConnection ftp, ref ArrayList flist, string name, ref Boolean debug)
        {
            // Uses the same retry rule as ftpRecurFlist, except that a reconnect uses the redirect
            // fields.
            FTPFile[] remote;
            do
            {
                try
                {
                    remote = ftp.GetFileInfos(name);
                    break;
                }
                catch (Exception e)
                {
                    if (ftp.IsConnected)
                    {
                        throw new Exception(e.Message);
                    }

                    //give it one effort to connect...
                    if (!ftpconnect(ref ftp, redirHost, redirPort, redirUser, redirPw, redirPassv))
                    {
                        throw new Exception("Unable to connect");
                    }
                }
            } while (true);

            for (int i = 0; i < remote.Length; i++)
            {
                // Only bare file names are kept and folders are dropped, because start compares
                // the redirect by name at the top level only.
                if (remote[i].Dir == false)
                {
                    flist.Add(remote[i].Name);
                }
            }
        }

        //get files listing by sniffing http browse links from http://game-server:7778/ut3/
        private void hybrid(ref ArrayList flist, string httpUrl)
        {
            // The page is downloaded whole and read as ASCII, and each href="..." value on it is
            // taken as one file name.
            WebClient client = new WebClient();
            byte[] dat = client.DownloadData(httpUrl);
            String r = System.Text.Encoding.ASCII.GetString(dat);
            int spos = 0;
            int s = 0;
            int e = 0;
            String pr = "href=\"";
            String fix = "\"";

            while (true)
            {
                s = r.IndexOf(pr, spos);
                if (s == -1){ return; }

                // The closing quote is searched from one character past the opening quote. For
                // example, href="DM%20Foo.ut3.uz3" gives the URL-decoded name "DM Foo.ut3.uz3".
                e = r.IndexOf(fix, s + pr.Length + 1);
                // Every link is added, folders and parent links included; extra entries do no harm
                // because the list is only searched for exact names.
                flist.Add(HttpUtility.UrlDecode(r.Substring(s + pr.Length, e - s - pr.Length)));
                // Moves past this prefix so the next IndexOf finds the following link; the loop
                // returns when none is left.
                spos = s + pr.Length + 1;
            }
        }

        //compress the custom files we found on the server using the compress commandlet
        //this will then generate a .uz3 which we then strip of the original file.
        private void compress_local(ref ArrayList flist, string compressPath, string binloc, string bin, Boolean compress)
        {
            // 32767 is the Windows command-line length limit; on Unix no limit is applied, so all
            // files go into one batch.
            Int32 maxchars = 32767;
            // The fixed prefix "compress -nohomedir " is 20 characters long, which the length > 20
            // test below relies on to tell whether any file was added.
            string cmdline = "compress -nohomedir ";
            string line = "";
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                maxchars = Int32.MaxValue;
            }

            //go through all the files now and generate our command
            for (int i=0;i < flist.Count; i++)
            {
                // A stale .uz3 beside the source is removed first, so the existence check after
                // compressing only sees output from this run.
                if (File.Exists(flist[i] + ".uz3"))
                {
                    File.Delete(flist[i] + ".uz3");
                }

                // Paths with spaces are quoted so the commandlet takes each as one argument; every
                // entry ends with a space separator.
                if (flist[i].ToString().Contains(" "))
                {
                    line = "\"" + flist[i] + "\" ";
                }
                else
                {
                    line = flist[i] + " ";
                }

                //look to see if adding another line will put us over the dos maximum
                //if so, run the command with the apps we have so far
                if ((cmdline.Length + line.Length) > maxchars & compress == true)
                {
                    Console.WriteLine("Compressing a batch of files...this may take a while...");
                    RunCompressCommandlet(binloc, bin, cmdline);
                    cmdline = "compress -nohomedir " + line;
                }
                else
                {
                    cmdline = cmdline + line;
                }
            }

            // A length above 20 means at least one file after the prefix has not been sent yet.
            if(cmdline.Length > 20 & compress == true){
                Console.WriteLine("Compressing...this may take a while");
                RunCompressCommandlet(binloc, bin,cmdline);
            }


            //move our compressed items to our compress folder if we compressed
            if (compress == true)
            {
                Console.WriteLine("Done compressing.  Checking for and moving compressed files");
                foreach (String i in flist)
                {
                    // The commandlet writes name.uz3 beside each source; it is copied into
                    // compressPath with overwrite and then removed from beside the source, which
                    // leaves the server folder as it was.
                    Console.Write(Path.GetFileName(i) + ".uz3: ");
                    if (File.Exists(i+".uz3"))
                    {
                        Console.Write("Exists.  Copying..");
                        File.Copy(i+".uz3",Path.Combine(compressPath,Path.GetFileName(i)+".uz3"),true);
                        File.Delete(i + ".uz3");
                        Console.WriteLine("OK");
                    }
                    else
                    {
                        Console.WriteLine("Does not exist...skipping");
                    }
                }
            }
            else
            {
                //copy files to the compress folder if we aren't compressing
                foreach (String i in flist)
                {
                    // Without compression, the original packages are copied into compressPath,
                    // replacing any copies already there.
                    File.Copy(i,Path.Combine(compressPath,Path.GetFileName(i)),true);
                }
            }
        }

        //easy commandlet run
        private void RunCompressCommandlet(String binloc, String bin, String cmdline)
        {
            // Runs bin from binloc with the given arguments, without a window, and blocks until it
            // exits; the exit code is not read, so success is judged afterwards by whether .uz3
            // files appeared.
            Process pProcess = new Process();
            pProcess.StartInfo.UseShellExecute = false;
            pProcess.StartInfo.WorkingDirectory = binloc;
            // This also changes the whole process's current directory, so any relative path used
            // afterwards, compressPath included, resolves against binloc.
            Directory.SetCurrentDirectory(binloc);
            pProcess.StartInfo.Arguments = cmdline;
            pProcess.StartInfo.CreateNoWindow = true;
            pProcess.StartInfo.FileName = bin;
            pProcess.Start();
            pProcess.WaitForExit();
            
        }

        //compress files on a remote server
        private void compress_ftp(ref ArrayList flist, string compressPath, string binloc, string bin, ref FTPConnection gsFtp, Boolean compress)
        {
            Int32 maxchars = 32767;
            string cmdline = "compress -nohomedir ";
            string line = "";
            string local = "";
            Boolean dl;
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                maxchars = Int32.MaxValue;
            }

            //try to rejoin the server we were last connected to
            Boolean success = ftpconnect(ref gsFtp, gsHost, gsPort, gsUser, gsPw, gsPassv);
            if (!success)
            {
                throw new Exception("Unable to connect, exiting");
            }

            for (int i = 0; i < flist.Count; i++)
            {
                dl = true;
                // Downloads land flat in compressPath under the bare file name, so two server
                // files with the same name in different folders map to one local file.
                local = Path.Combine(compressPath, Path.GetFileName(flist[i].ToString()));
                // A local copy the same size as the remote file is treated as complete and reused;
                // a copy of any other size is deleted and downloaded again.
                if (File.Exists(local))
                {
                    FileInfo fileReader = new FileInfo(local);
                    if (gsFtp.GetSize(flist[i].ToString()) == fileReader.Length)
                    {
                        dl = false;
                        Console.WriteLine(Path.GetFileName(flist[i].ToString()) + ": Skipping download, file exists.");
                    }
                    else
                    {
                        dl = true;
                        File.Delete(local);
                    }
                }

                //check to see if we have this compressed
                if (File.Exists(local + ".uz3") == true & compress == true)
                {
                    if (Console.CursorLeft != 0)
                    {
                        Console.Write("\n");
                    }

                    Console.WriteLine(Path.GetFileName(flist[i].ToString()) + ": Skipping download, uz3 exists.");
                    flist[i] = "";
                }
                else
                {
                    //download the file from ftp
                    if (dl) 
                    {
                        if (Console.CursorLeft != 0)
                        {
                            Console.Write("\n");
                        }


                        Console.WriteLine("Downloading " + flist[i]);

                         do
                         {
                             try
                             {
                                 // The progress interval is 1/80 of the remote size, giving about
                                 // 80 blocks per file.
                                 gsFtp.TransferNotifyInterval = gsFtp.GetSize(flist[i].ToString()) / 80;
                                 gsFtp.DownloadFile(local, flist[i].ToString());
                                 break;
                             }
                             catch (Exception e)
                             {
                                 if (Console.CursorLeft != 0)
                                 {
                                     Console.Write("\n");
                                 }

                                 Console.WriteLine(e.Message);
                                 Console.WriteLine("Resuming download...");
                                 // On failure the connection is closed and reopened, and
                                 // ResumeTransfer is called so the next DownloadFile pass
                                 // continues the partial local file instead of starting over.
                                 if (gsFtp.IsConnected) { gsFtp.Close(); }
                                 //reconnect and resume the transfer
                                 success = ftpconnect(ref gsFtp, gsHost, gsPort, gsUser, gsPw, gsPassv);
                                 if (!success)
                                 {
                                     throw new Exception("Unable to connect");
                                 }
                                 gsFtp.ResumeTransfer();
                             }
                         } while (true);
                    }

                    // From here on the entry holds the local path, which the commandlet and the
                    // cleanup below work on.
                    flist[i] = local;
                }

                
                // Paths with spaces are quoted, as in compress_local, so the commandlet reads each
                // as one argument.
                if (local.Contains(" "))
                {
                    line = "\"" + local + "\" ";
                }
                else
                {
                    if (flist[i].ToString() != "")
                    {
                        line = local + " ";
                    }
                }

                //look to see if adding another line will put us over the maximum commandline length
                //if so, run the command with the apps we have so far
                if ((cmdline.Length + line.Length) > maxchars & compress == true)
                {
                    //Line break if we left the cursor in the middle of a line;
                    if (Console.CursorLeft != 0)
                    {
                        Console.Write("\n");
                    }

                    Console.WriteLine("Compressing...this may take a while...");
                    RunCompressCommandlet(binloc, bin, cmdline);
                    cmdline = "compress -nohomedir " + line;
                }
                else
                {
                    cmdline = cmdline + line;
                }
            }

            // All downloads are finished, so the server connection is closed before the possibly
            // long compress run.
            gsFtp.Close();

            if (cmdline.Length > 20 & compress == true)
            {
                //Line break if we left the cursor in the middle of a line;
                if (Console.CursorLeft != 0)
                {
                    Console.Write("\n");
                }

                Console.WriteLine("Compressing...this may take a while...");
                RunCompressCommandlet(binloc, bin, cmdline);
            }

            //remove files that have been compressed
            if (compress == true)
            {
                Console.WriteLine("Done compressing.  Checking for compressed files");
                // Where the commandlet produced name.uz3, the downloaded original is deleted so
                // only the .uz3 stays in compressPath for upload; where none appeared, the
                // original is kept.
                foreach (String i in flist)
                {
                    if (i != "") { Console.Write(Path.GetFileName(i) + ".uz3: "); }
                    if (File.Exists(i + ".uz3"))
                    {
                        Console.Write("Exists.  ");
                        File.Delete(i);
                        Console.WriteLine("OK");
                    }
                    else
                    {
                        if (i != "") { Console.WriteLine("Does not exist...skipping"); }
                    }
                }
            }
        }

        //self explainatory
        private void copyto_local(string compressPath, string rPath, Boolean compress)
        {
            // Moves staged files from the top level of compressPath into rPath: each is copied
            // with overwrite, then deleted. Without compression, the *.u* pattern picks up the
            // original packages instead of .uz3 files.
            String searchpat = "*.uz3";
            if (compress == false) { searchpat = "*.u*"; }
            string[] packages = Directory.GetFiles(compressPath, searchpat, SearchOption.TopDirectoryOnly);
            foreach (String i in packages)
            {
                Console.WriteLine("Copying " + Path.GetFileName(i));
                File.Copy(i, Path.Combine(rPath, Path.GetFileName(i)),true);
                File.Delete(i);
            }
        }

        //please kindly upload our files
        private void copyto_ftp(ref FTPConnection redirFTP, string compressPath, string redirPath, Boolean compress)
        {
            // Uploads each staged file and deletes the local copy only once the upload has
            // succeeded or the remote size matches.
            String searchpat = "*.uz3";
            if (compress == false) { searchpat = "*.u*"; }
            string[] packages = Directory.GetFiles(compressPath, searchpat, SearchOption.TopDirectoryOnly);
            ftpconnect(ref redirFTP, redirHost, redirPort, redirUser, redirPw, redirPassv);
            Console.WriteLine(packages.GetLength(0) + " files to upload");


            foreach(string i in packages)
            {
                if (Console.CursorLeft != 0)
                {
                    Console.Write("\n");
                }

                Console.WriteLine("Uploading " + Path.GetFileName(i));
                
                // A failed put leads to a reconnect and a listing of redirPath; if a remote file
                // of the same name already has the local size, the upload counts as done.
                // Otherwise ResumeTransfer is called and ftp_put runs again to continue the
                // partial upload.
                do
                {
                    if (ftp_put(ref redirFTP, i, redirPath))
                    {
                        break;
                    }
                    else
                    {
                        if (redirFTP.IsConnected) { redirFTP.Close(); }
                        if (!redirFTP.IsConnected)
                        {
                            if (!ftpconnect(ref redirFTP, redirHost, redirPort, redirUser, redirPw, redirPassv))
                            {
                                throw new Exception("Unable to connect");
                            }
                        } 
                        
                        FileInfo file = new FileInfo(i);
                        FTPFile[] remote = redirFTP.GetFileInfos(redirPath);
                        int j = 0;
                        for (j = 0; j < remote.Length; j++)
                        {
                            if (remote[j].Name == Path.GetFileName(i))
                            {
                                break;
                            }
                        }

                        // j equals remote.Length when no name matched, and the && keeps remote[j]
                        // from being read in that case.
                        if (j < remote.Length && remote[j].Size == file.Length)
                        {
                            Console.WriteLine("Uploaded ok, file size matches; moving on.");
                            break;
                        }
                        Console.WriteLine("Resuming upload...");
                        redirFTP.ResumeTransfer();
                    }
                    
                } while (true);
                File.Delete(i);
            }
        }

        //easy new put
        private Boolean ftp_put(ref FTPConnection ftp, string source, string dest)
        {
            try
            {
                // Returns false instead of throwing, so copyto_ftp can take its
                // reconnect-and-resume path.
                FileInfo fileReader = new FileInfo(source);
                ftp.TransferNotifyInterval = fileReader.Length / 80; //one progress mark per 1/80 of the file
                // The directory is changed on every call because a fresh connection after a
                // reconnect starts back in the login directory.
                ftp.ChangeWorkingDirectory(dest);
                // The remote file gets the bare local file name inside dest.
                ftp.UploadFile(source, Path.GetFileName(source));
            }
            catch (Exception e)
            {
                if (Console.CursorLeft != 0)
                {
                    Console.Write("\n");
                }

                Console.WriteLine(e.Message);
                return false;
            }
            return true;
         
        }
    }
}
