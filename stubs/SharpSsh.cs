// Replacement for the SharpSSH library, which NuGet does not serve: the members that ClientFTP.cs calls, handed on to SSH.NET.
using System.IO;
using Renci.SshNet;

namespace Tamir.SharpSsh
{
}

namespace Tamir.SharpSsh.jsch
{
    public interface UserInfo
    {
        string getPassword();
        bool promptYesNo(string str);
    }

    public class JSch
    {
        public Session getSession(string user, string host, int port)
        {
            return new Session(user, host, port);
        }
    }

    public class Session
    {
        private string user;
        private string host;
        private int port;
        private UserInfo userInfo;
        internal SftpClient Client;

        internal Session(string user, string host, int port)
        {
            this.user = user;
            this.host = host;
            this.port = port;
        }

        public void setUserInfo(UserInfo ui)
        {
            userInfo = ui;
        }

        public void connect()
        {
            Client = new SftpClient(host, port, user, userInfo.getPassword());
            Client.HostKeyReceived += (sender, e) => e.CanTrust = userInfo.promptYesNo(string.Format("Accept host key {0} of {1}?", e.FingerPrintSHA256, host));
            Client.Connect();
        }

        public Channel openChannel(string type)
        {
            return new ChannelSftp(this);
        }

        public void disconnect()
        {
            Client.Dispose();
        }
    }

    public class Channel
    {
        // SSH.NET opens the sftp subsystem together with the session, in Session.connect
        public void connect()
        {
        }
    }

    public class ChannelSftp : Channel
    {
        private Session session;

        internal ChannelSftp(Session session)
        {
            this.session = session;
        }

        public void put(string src, string dst)
        {
            using (FileStream file = File.OpenRead(src))
            {
                session.Client.UploadFile(file, dst);
            }
        }
    }
}
