// Replacement for the SharpSSH library, which NuGet does not serve: the members that ClientFTP.cs calls, handed on to SSH.NET.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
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
        private string knownHosts;

        public void setKnownHosts(string filename)
        {
            knownHosts = filename;
        }

        public Session getSession(string user, string host, int port)
        {
            return new Session(user, host, port, knownHosts);
        }
    }

    public class Session
    {
        private string user;
        private string host;
        private int port;
        private string knownHosts;
        private UserInfo userInfo;
        internal SftpClient Client;

        internal Session(string user, string host, int port, string knownHosts)
        {
            this.user = user;
            this.host = host;
            this.port = port;
            this.knownHosts = knownHosts;
        }

        public void setUserInfo(UserInfo ui)
        {
            userInfo = ui;
        }

        public void connect()
        {
            Client = new SftpClient(host, port, user, userInfo.getPassword());
            Client.HostKeyReceived += (sender, e) => e.CanTrust = IsKnownHost(e.HostKey) || userInfo.promptYesNo(string.Format("The authenticity of host '{0}' can't be established; its key fingerprint is {1}. Are you sure you want to continue connecting?", host, e.FingerPrintSHA256));
            Client.Connect();
        }

        // Looks the key up in an OpenSSH known_hosts file: "names keytype key [comment]", the names plain or hashed as |1|salt|hash
        private bool IsKnownHost(byte[] hostKey)
        {
            string name = port == 22 ? host : string.Format("[{0}]:{1}", host, port);
            string key = Convert.ToBase64String(hostKey);
            if (knownHosts == null || File.Exists(knownHosts) == false)
            {
                return false;
            }
            foreach (string line in File.ReadAllLines(knownHosts))
            {
                string[] fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length >= 3 && fields[2] == key && Array.Exists(fields[0].Split(','), pattern => IsHostName(pattern, name)))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsHostName(string pattern, string name)
        {
            if (pattern.StartsWith("|1|"))
            {
                string[] parts = pattern.Split('|');
                using (HMACSHA1 hmac = new HMACSHA1(Convert.FromBase64String(parts[2])))
                {
                    return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(name))) == parts[3];
                }
            }
            return pattern == name;
        }

        public Channel openChannel(string type)
        {
            // Every type string yields an sftp channel in this stub, unlike SharpSSH, which picks
            // the channel class by the type, such as shell or exec.
            return new ChannelSftp(this);
        }

        public void disconnect()
        {
            if (Client != null)
            {
                Client.Dispose();
            }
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
