// Stand-in for the file-sending service's SDK and its server: sends are kept in a local store
// folder, YouSendItStore under the working directory, instead of being uploaded.
using System;
using System.IO;

namespace YouSendIt
{
    public class APIException : Exception
    {
        public APIException(string message) : base(message) { }
    }

    public class SendInfo
    {
        public string itemID;
        public string[] uploadURL;
    }

    public class UploadStatus
    {
        public string status;
        public long bytesReceived;
        public bool bytesReceivedSpecified;
    }

    public class YouSendItAPI
    {
        protected string Store;
        protected string Token;

        public YouSendItAPI(string server, string accessKey, string secretKey)
        {
            this.Store = Path.Combine(Environment.CurrentDirectory, "YouSendItStore");
        }

        public string login(string user, string pw)
        {
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pw))
                throw new APIException("Invalid user name or password");
            this.Token = Guid.NewGuid().ToString("N");
            return this.Token;
        }

        public SendInfo prepareSend(string rcpt, int count, string title, string msg,
                                    bool verify, bool receipt, string pw)
        {
            if (this.Token == null) throw new APIException("Not logged in");
            SendInfo send = new SendInfo { itemID = Guid.NewGuid().ToString("N"), uploadURL = new string[count] };
            Directory.CreateDirectory(Path.Combine(this.Store, send.itemID));
            for (int i = 0; i < count; i++)
                send.uploadURL[i] = new Uri(Path.Combine(this.Store, send.itemID, i.ToString())).AbsoluteUri;
            return send;
        }

        public void uploadFile(string itemID, string url, string localFile)
        {
            if (!File.Exists(localFile)) throw new APIException("No such file: " + localFile);
            File.Copy(localFile, new Uri(url).LocalPath, true);
        }

        public UploadStatus getUploadStatus(string url)
        {
            FileInfo stored = new FileInfo(new Uri(url).LocalPath);
            if (!stored.Exists) return new UploadStatus { status = "NOTFOUND" };
            return new UploadStatus { status = "COMPLETE", bytesReceived = stored.Length, bytesReceivedSpecified = true };
        }

        public string commitSend(string itemID)
        {
            string item = Path.Combine(this.Store, itemID);
            if (!Directory.Exists(item)) throw new APIException("No such item: " + itemID);
            return new Uri(item).AbsoluteUri;
        }
    }
}
