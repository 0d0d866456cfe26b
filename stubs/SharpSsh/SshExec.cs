// Stand-in for Tamir.SharpSsh.SshExec (SharpSSH is served by no registry): runs commands over
// one SSH connection through the jsch stand-in beside it, which hands on to SSH.NET.
using System;
using Tamir.SharpSsh.jsch;

namespace Tamir.SharpSsh
{
    /// <summary>
    /// Made unconnected; Connect logs in with Password. Until then Connected is false and Close
    /// does nothing, so a caller can test Connected and reconnect.
    /// </summary>
    public class SshExec
    {
        private const int SSH_PORT = 22;
        private readonly String m_host;
        private readonly String m_user;
        private Session m_session;
        private ChannelExec m_channel;

        public SshExec(String host, String user)
        {
            m_host = host;
            m_user = user;
        }

        public String Host { get { return m_host; } }

        public String Password { get; set; }

        public bool Connected { get { return m_session != null && m_session.isConnected(); } }

        /// <summary>The exec channel of the current connection; null before Connect.</summary>
        public ChannelExec ChannelExec { get { return m_channel; } }

        public void Connect()
        {
            Session session = new JSch().getSession(m_user, m_host, SSH_PORT);
            session.setUserInfo(new PasswordOnly(Password));
            session.connect();
            m_session = session;
            m_channel = (ChannelExec)session.openChannel("exec");
        }

        public void Close()
        {
            if (m_session != null) { m_session.disconnect(); }
            m_session = null;
            m_channel = null;
        }

        /// <summary>Returns what the command wrote to its standard output.</summary>
        public String RunCommand(String command)
        {
            String stdOut = "", stdErr = "";
            RunCommand(command, ref stdOut, ref stdErr);
            return stdOut;
        }

        /// <summary>Returns the command's exit status, its output and error text through the refs.</summary>
        public int RunCommand(String command, ref String stdOut, ref String stdErr)
        {
            if (!Connected) { throw new InvalidOperationException("Not connected to " + m_host); }
            using (Renci.SshNet.SshCommand run = m_session.Client.RunCommand(command))
            {
                stdOut = run.Result;
                stdErr = run.Error;
                return run.ExitStatus ?? -1;
            }
        }

        private class PasswordOnly : UserInfo
        {
            private readonly String m_password;
            public PasswordOnly(String password) { m_password = password; }
            public String getPassphrase() { return null; }
            public String getPassword() { return m_password; }
            public bool promptPassword(String message) { return false; }
            public bool promptPassphrase(String message) { return false; }
            public bool promptYesNo(String message) { return true; }
            public void showMessage(String message) { }
        }
    }
}
