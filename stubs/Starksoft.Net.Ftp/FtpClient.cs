// Stand-in for the Starksoft.Net.Ftp library, which no package registry serves: only the members
// that the KMS client calls, doing real FTP by handing on to the FluentFTP package.
using System.IO;
using System.Net;
using FluentFTP;

namespace Starksoft.Net.Ftp
{
    public enum FtpSecurityProtocol { None }

    public enum TransferMode { Passive }

    public enum TransferType { Binary }

    public class FtpClient
    {
        private readonly FluentFTP.FtpClient client;

        public FtpClient(string host, int port, FtpSecurityProtocol securityProtocol)
        {
            client = new FluentFTP.FtpClient(host, port);
        }

        public TransferMode DataTransferMode
        {
            set { client.Config.DataConnectionType = FtpDataConnectionType.PASV; }
        }

        public TransferType FileTransferType
        {
            set { client.Config.DownloadDataType = FtpDataType.Binary; }
        }

        public bool IsConnected
        {
            get { return client.IsConnected; }
        }

        public void Open(string user, string password)
        {
            client.Credentials = new NetworkCredential(user, password);
            client.Connect();
        }

        public void Reopen()
        {
            client.Connect();
        }

        public void Quote(string command)
        {
            client.Execute(command);
        }

        public void ChangeDirectoryMultiPath(string path)
        {
            client.SetWorkingDirectory(path);
        }

        public void GetFile(string remoteFile, Stream outStream, bool restart)
        {
            if (!client.DownloadStream(outStream, remoteFile, restart ? outStream.Position : 0))
                throw new IOException("FTP download failed: " + remoteFile);
        }

        public void Close()
        {
            client.Disconnect();
        }
    }
}
