// Stand-in for edtFTPnet (EnterpriseDT.Net.Ftp), which no package registry serves.
// Only the members that UnrealRSC calls; the FTP work itself is handed on to FluentFTP.
using System;
using FluentFTP;

namespace EnterpriseDT.Net.Ftp
{
    public enum FTPConnectMode { ACTIVE, PASV }

    public enum FTPTransferType { BINARY }

    /// <summary>
    /// Carries no data in this stub, while edtFTPnet's event arguments report the byte count
    /// transferred.
    /// </summary>
    public class BytesTransferredEventArgs : EventArgs { }

    public delegate void BytesTransferredHandler(object sender, BytesTransferredEventArgs e);

    public class FTPFile
    {
        public string Name { get; set; }
        public bool Dir { get; set; }
        public long Size { get; set; }
    }

    public class FTPConnection
    {
        private FtpClient client;
        private FTPConnectMode connectMode = FTPConnectMode.PASV;
        private int timeout = 15000;
        private bool resume;

        public string ServerAddress { get; set; }
        public int ServerPort { get; set; } = 21;
        public string UserName { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Stored but never read in this stub. edtFTPnet uses it to decide whether server replies
        /// must match the expected codes exactly.
        /// </summary>
        public bool StrictReturnCodes { get; set; }
        /// <summary>
        /// Never read in this stub, so every transfer uses FluentFTP's default binary mode whatever
        /// is set here.
        /// </summary>
        public FTPTransferType TransferType { get; set; }
        public long TransferNotifyInterval { get; set; } = 4096;
        public event BytesTransferredHandler BytesTransferred;

        public bool IsConnected
        {
            get { return client != null && client.IsConnected; }
        }

        // applies to the data connections that follow, and to the next Connect
        public FTPConnectMode ConnectMode
        {
            get { return connectMode; }
            set { connectMode = value; Configure(); }
        }

        public int Timeout
        {
            get { return timeout; }
            set { timeout = value; Configure(); }
        }

        private void Configure()
        {
            if (client == null) return;
            client.Config.DataConnectionType = connectMode == FTPConnectMode.PASV ? FtpDataConnectionType.PASV : FtpDataConnectionType.PORT;
            client.Config.ConnectTimeout = timeout;
            client.Config.ReadTimeout = timeout;
            client.Config.DataConnectionConnectTimeout = timeout;
            client.Config.DataConnectionReadTimeout = timeout;
        }

        public void Connect()
        {
            Close();
            client = new FtpClient(ServerAddress, UserName, Password, ServerPort);
            Configure();
            client.Connect();
        }

        public void Close()
        {
            if (client == null) return;
            try { client.Disconnect(); } catch (Exception) { }
            client.Dispose();
            client = null;
        }

        public FTPFile[] GetFileInfos(string dir)
        {
            FtpListItem[] items = client.GetListing(dir);
            FTPFile[] files = new FTPFile[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                files[i] = new FTPFile { Name = items[i].Name, Dir = items[i].Type == FtpObjectType.Directory, Size = items[i].Size };
            }
            return files;
        }

        public long GetSize(string remoteFile)
        {
            return client.GetFileSize(remoteFile);
        }

        public void ChangeWorkingDirectory(string dir)
        {
            client.SetWorkingDirectory(dir);
        }

        // the next DownloadFile or UploadFile goes on from the partial file's length
        public void ResumeTransfer()
        {
            resume = true;
        }

        public void DownloadFile(string localPath, string remoteFile)
        {
            FtpLocalExists mode = resume ? FtpLocalExists.Resume : FtpLocalExists.Overwrite;
            resume = false;
            Check(client.DownloadFile(localPath, remoteFile, mode, FtpVerify.None, Progress()), remoteFile);
        }

        public void UploadFile(string localPath, string remoteFile)
        {
            FtpRemoteExists mode = resume ? FtpRemoteExists.Resume : FtpRemoteExists.Overwrite;
            resume = false;
            Check(client.UploadFile(localPath, remoteFile, mode, false, FtpVerify.None, Progress()), remoteFile);
        }

        private static void Check(FtpStatus status, string remoteFile)
        {
            if (status == FtpStatus.Failed) throw new Exception("Transfer of " + remoteFile + " failed");
        }

        // raises BytesTransferred once for each TransferNotifyInterval bytes moved
        private Action<FtpProgress> Progress()
        {
            long notified = 0;
            return p =>
            {
                while (TransferNotifyInterval > 0 && p.TransferredBytes - notified >= TransferNotifyInterval)
                {
                    notified += TransferNotifyInterval;
                    BytesTransferred?.Invoke(this, new BytesTransferredEventArgs());
                }
            };
        }
    }
}
