/*
 * Uploads a compressed backup archive for each database to every server listed in FTPServers.xml,
 * using either an FTPS client or SFTP. PutFiles walks the database names from Common.GetDBNames
 * and calls PutFile for each one. PutFile builds the archive name, reads each Server element and
 * picks a transport from its SSL and SFTP flags. The archive must already be in
 * Common.GetTempDir(). For SFTP the password reaches the SSH library through the static SFTP_PWD
 * field, which MyUserInfo reads back during the connect, so it must be set before session.connect.
 */
using System;
using System.Net;
using System.Xml;
using System.Data;
using System.Xml.XPath;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Net.Security;
using Tamir.SharpSsh;
using Tamir.SharpSsh.jsch;
using AlexPilotti.FTPS.Client;

namespace BLL
{
    public static class ClientFTP
    {
        /// <summary>
        /// Holds the password of the SFTP server currently being uploaded to; PutFile overwrites it
        /// for each server and MyUserInfo.getPassword returns it.
        /// </summary>
        static public string SFTP_PWD = null;

        public static void PutFiles()
        {
            using (DataTable tableDBName = Common.GetDBNames())
            {
                foreach (DataRow rowDBName in tableDBName.Rows)
                {
                    PutFile(rowDBName[0].ToString());
                }
            }
        }

        public static void PutFile(string DBName)
        {
            // The archive name is the database name, then the timestamp, then ".7z". For example,
            // database "Sales" with stamp S gives "SalesS.7z", and the same name is used locally
            // and under RemoteFolder.
            string fileName = string.Format("{0}{1}.7z", DBName, Common.GetTimeStamp());

            XmlDocument xDoc = new XmlDocument();
            xDoc.Load("FTPServers.xml");
            XmlElement root = xDoc.DocumentElement;

            XmlNodeList nodes = root.SelectNodes("/XMLDocument/Server");

            foreach (XmlNode node in nodes)
            {
                string Host = null;
                int Port = 0;
                string User = null;
                string Pass = null;
                string RemoteFolder = null;
                bool SSL = false;
                bool SFTP = false;

                if (node["Host"] != null)
                {
                    Host = node["Host"].InnerText;
                }

                // Port, SSL and SFTP are parsed outside the try below. A non-numeric port, or a
                // flag that is not true or false, throws out of PutFile, and the remaining servers
                // and databases are not attempted.
                if (node["Port"] != null)
                {
                    Port = Int32.Parse(node["Port"].InnerText);
                }

                if (node["User"] != null)
                {
                    User = node["User"].InnerText;
                }

                if (node["Pass"] != null)
                {
                    Pass = node["Pass"].InnerText;
                }

                if (node["RemoteFolder"] != null)
                {
                    RemoteFolder = node["RemoteFolder"].InnerText;
                }

                if (node["SSL"] != null)
                {
                    SSL = Boolean.Parse(node["SSL"].InnerText);
                }

                if (node["SFTP"] != null)
                {
                    SFTP = Boolean.Parse(node["SFTP"].InnerText);
                }

                try
                {
                    Log.Msg(string.Format("FTP server {0} file {1} begin", Host, DBName), false);
                    Common.ShowProgress(true);

                    if (SFTP == false)
                    {
                        FTPSClient Client = new FTPSClient();
                        using (Client)
                        {
                            // With SSL the default port is 990 and encryption is required on both
                            // the control and data channels; without SSL the default is 21. Both
                            // calls use passive data mode and the timeout from
                            // Common.GetFTPTimeOut.
                            if (SSL == true)
                            {
                                if (Port == 0)
                                {
                                    Port = 990;
                                }
                                                                
                                Client.Connect(Host, Port, new NetworkCredential(User, Pass), ESSLSupportMode.ControlAndDataChannelsRequired, ValidateServerCertificate, new X509Certificate(), 0, 0, 0, Common.GetFTPTimeOut(), true, EDataConnectionMode.Passive);                                 
                            }
                            else
                            {
                                if (Port == 0)
                                {
                                    Port = 21;
                                }                                
                                                               
                                Client.Connect(Host, Port, new NetworkCredential(User, Pass), (ESSLSupportMode)9, ValidateServerCertificate, new X509Certificate(), 0, 0, 0, Common.GetFTPTimeOut(), true, EDataConnectionMode.Passive);
                            }                            
                          
                            // The remote path is RemoteFolder concatenated directly with the file
                            // name, so RemoteFolder has to carry its own trailing separator.
                            Client.PutFile(Common.GetTempDir().Replace(@"\", @"\\") + fileName, RemoteFolder + fileName);
                            Client.Close();                            
                       }
                    }

                    if (SFTP == true)
                    {
                        if (Port == 0)
                        {
                            Port = 22;
                        }

                        SFTP_PWD = Pass;
                        JSch jsch = new JSch();
                        // Host keys are loaded from a known_hosts file relative to the process
                        // working directory.
                        jsch.setKnownHosts("known_hosts");
                        Session session = jsch.getSession(User, Host, Port);
                        UserInfo ui = new MyUserInfo();
                        session.setUserInfo(ui);

                        try
                        {
                            session.connect();

                            Channel channel = session.openChannel("sftp");
                            channel.connect();
                            ChannelSftp sftpChannel = (ChannelSftp)channel;
                            sftpChannel.put(Common.GetTempDir().Replace(@"\", @"\\") + fileName, RemoteFolder + fileName);
                        }
                        finally
                        {
                            // Disconnect runs in finally, so the session is closed even when
                            // connect, channel setup or put throws; the exception then reaches the
                            // outer catch.
                            session.disconnect();
                        }
                    }

                    Common.ShowProgress(false);
                    Log.Msg(string.Format("FTP server {0} file {1} end", Host, DBName), false);
                }
                catch (System.Exception ex)
                {
                    // A failure is logged with the full exception and the loop continues with the
                    // next server. ShowProgress(false) and the end message are skipped for that
                    // server.
                    Log.Msg(string.Format("FTP server {0} file {1} failed", Host, DBName), true);
                    Log.Msg(ex.ToString(), true);
                }                
            }
        }

        /// <summary>
        /// Certificate callback for the FTPS connection: it accepts the server certificate only
        /// when the TLS stack reported no policy errors, so a name mismatch or an untrusted chain
        /// fails the connect.
        /// </summary>
        private static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Answers the SSH library's prompts without user interaction. It agrees to password
        /// prompts and returns SFTP_PWD, offers no passphrase, and returns false to every yes/no
        /// question.
        /// </summary>
        public class MyUserInfo : UserInfo
        {
            public String getPassword() { return ClientFTP.SFTP_PWD; }
            public String getPassphrase() { return null; }
            public bool promptPassphrase(string message) { return true; }
            public bool promptYesNo(string str) { return false; }
            public bool promptPassword(string message) { return true; }
            public void showMessage(string message) { }
        }        
    }
}
