// Stand-in for the BytesRoad.Net.Ftp library (not served by any registry): only the members that
// CompanyInfo and WorkgroupInfo call, handing the FTP work on to FluentFTP.
using System;
using System.Linq;
using System.Net;
using Fluent = FluentFTP;

namespace BytesRoad.Net.Ftp
{
    public enum FtpItemType
    {
        File,
        Directory,
        Link
    }

    public class FtpItem
    {
        public string Name { get; internal set; }
        public FtpItemType ItemType { get; internal set; }
    }

    public class FtpClient
    {
        private Fluent.FtpClient client = null;
        private string host = null;
        private int port = 21;

        public bool PassiveMode { get; set; }

        public bool IsConnected
        {
            get { return client != null && client.IsConnected; }
        }

        /// <summary>
        /// Keeps the address; the control connection is opened by Login, which sends the
        /// credentials with it.
        /// </summary>
        public void Connect(int timeout, string host, int port)
        {
            Close();
            this.host = host;
            this.port = port;
        }

        public void Login(int timeout, string user, string password)
        {
            if (host == null)
                throw new InvalidOperationException("Connect was not called");
            Close();
            client = new Fluent.FtpClient(host, new NetworkCredential(user, password), port);
            client.Config.DataConnectionType = PassiveMode ? Fluent.FtpDataConnectionType.AutoPassive : Fluent.FtpDataConnectionType.AutoActive;
            client.Config.ConnectTimeout = timeout;
            client.Config.ReadTimeout = timeout;
            client.Config.DataConnectionConnectTimeout = timeout;
            client.Config.DataConnectionReadTimeout = timeout;
            try
            {
                client.Connect();
            }
            catch
            {
                Close();
                throw;
            }
        }

        /// <summary>
        /// The timeout argument is not used in this stub, whereas the library applies it to this
        /// call; the listing runs under the timeouts that Login set.
        /// </summary>
        public FtpItem[] GetDirectoryList(int timeout, string path)
        {
            return Client.GetListing(path).Select(i => new FtpItem
            {
                Name = i.Name,
                ItemType = i.Type == Fluent.FtpObjectType.Directory ? FtpItemType.Directory
                         : i.Type == Fluent.FtpObjectType.Link ? FtpItemType.Link : FtpItemType.File
            }).ToArray();
        }

        /// <summary>
        /// The timeout argument is unused here as well, unlike in the library.
        /// </summary>
        public void GetFile(int timeout, string localFile, string remoteFile)
        {
            var status = Client.DownloadFile(localFile, remoteFile, Fluent.FtpLocalExists.Overwrite);
            if (status != Fluent.FtpStatus.Success)
                throw new Exception(string.Format("{0}: download {1}", remoteFile, status));
        }

        private Fluent.FtpClient Client
        {
            get
            {
                if (!IsConnected)
                    throw new InvalidOperationException("Not connected");
                return client;
            }
        }

        private void Close()
        {
            if (client != null)
                client.Dispose();
            client = null;
        }
    }
}
