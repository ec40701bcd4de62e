// Replacement for the AlexPilotti.FTPS library, which NuGet does not serve: the members that ClientFTP.cs calls, handed on to FluentFTP.
using System;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using FluentFTP;

namespace AlexPilotti.FTPS.Client
{
    public enum ESSLSupportMode
    {
        ControlAndDataChannelsRequired
    }

    public enum EDataConnectionMode
    {
        Active,
        Passive
    }

    public class FTPSClient : IDisposable
    {
        private FtpClient client;

        static FTPSClient()
        {
            // Mono's TLS sends no close_notify unless told to, and vsftpd then fails an FTPS upload that arrived
            if (Type.GetType("Mono.Runtime") != null)
            {
                Type settingsType = Type.GetType("Mono.Security.Interface.MonoTlsSettings, Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
                object settings = settingsType.GetProperty("DefaultSettings").GetValue(null);
                settingsType.GetProperty("SendCloseNotify", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(settings, true);
            }
        }

        public void Connect(string hostname, int port, NetworkCredential credential, ESSLSupportMode sslSupportMode, RemoteCertificateValidationCallback userValidateServerCertificate, X509Certificate x509ClientCert, int sslMinKeyExchangeAlgStrength, int sslMinCipherAlgStrength, int sslMinHashAlgStrength, int timeout, bool useCtrlEndPointAddressForData, EDataConnectionMode dataConnectionMode)
        {
            client = new FtpClient(hostname, credential, port);
            // The stub maps only this one mode, unlike the AlexPilotti.FTPS library, whose
            // ESSLSupportMode has several.
            client.Config.EncryptionMode = sslSupportMode == ESSLSupportMode.ControlAndDataChannelsRequired ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None;
            client.Config.DataConnectionType = dataConnectionMode == EDataConnectionMode.Passive ? FtpDataConnectionType.PASV : FtpDataConnectionType.PORT;
            client.Config.ConnectTimeout = client.Config.ReadTimeout = client.Config.DataConnectionConnectTimeout = client.Config.DataConnectionReadTimeout = timeout;
            client.ValidateCertificate += (control, e) => e.Accept = userValidateServerCertificate(control, e.Certificate, e.Chain, e.PolicyErrors);
            client.Connect();
        }

        public void PutFile(string localFileName, string remoteFileName)
        {
            if (client.UploadFile(localFileName, remoteFileName) != FtpStatus.Success)
            {
                throw new InvalidOperationException(string.Format("Upload of {0} to {1} failed", localFileName, remoteFileName));
            }
        }

        public void Close()
        {
            client.Disconnect();
        }

        public void Dispose()
        {
            if (client != null)
            {
                client.Dispose();
            }
        }
    }
}
