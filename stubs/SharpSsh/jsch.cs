// Stand-in for the jsch part of Tamir.SharpSsh (SharpSSH is served by no registry): the members
// this project calls, handing the SSH work on to SSH.NET (Renci.SshNet).
using System;
using System.IO;
using Renci.SshNet;

namespace Tamir.SharpSsh.jsch
{
    /// <summary>Answers the questions a session asks while it logs in.</summary>
    public interface UserInfo
    {
        String getPassphrase();
        String getPassword();
        bool promptPassword(String message);
        bool promptPassphrase(String message);
        bool promptYesNo(String message);
        void showMessage(String message);
    }

    public class JSch
    {
        public Session getSession(String user, String host, int port)
        {
            return new Session(user, host, port);
        }
    }

    /// <summary>One SSH connection, logged in with the password its UserInfo gives.</summary>
    public class Session
    {
        private readonly String m_user;
        private readonly String m_host;
        private readonly int m_port;
        private UserInfo m_userInfo;
        private SshClient m_client;

        internal Session(String user, String host, int port)
        {
            m_user = user;
            m_host = host;
            m_port = port;
        }

        internal SshClient Client
        {
            get
            {
                if (!isConnected()) { throw new InvalidOperationException("Session is not connected"); }
                return m_client;
            }
        }

        public void setUserInfo(UserInfo userInfo) { m_userInfo = userInfo; }

        public void connect()
        {
            String password = m_userInfo == null ? null : m_userInfo.getPassword();
            if (password == null && m_userInfo != null && m_userInfo.promptPassword("Password for " + m_user + "@" + m_host))
            {
                password = m_userInfo.getPassword();
            }
            // SSH_STANDIN_PORT, where set, stands for the SSH port 22 that the callers name: the
            // appliance stand-in (stubs/ABD) listens on a port of its own.
            String standInPort = Environment.GetEnvironmentVariable("SSH_STANDIN_PORT");
            int port = m_port == 22 && !String.IsNullOrEmpty(standInPort) ? Int32.Parse(standInPort) : m_port;
            m_client = new SshClient(m_host, port, m_user, password ?? "");
            m_client.Connect();
        }

        public bool isConnected() { return m_client != null && m_client.IsConnected; }

        public Channel openChannel(String type)
        {
            if (type != "exec") { throw new NotSupportedException("Channel type " + type); }
            return new ChannelExec(this);
        }

        public void sendKeepAliveMsg() { Client.SendKeepAlive(); }

        public void disconnect()
        {
            if (m_client == null) { return; }
            if (m_client.IsConnected) { m_client.Disconnect(); }
            m_client.Dispose();
            m_client = null;
        }
    }

    public abstract class Channel
    {
        private readonly Session m_session;

        protected Channel(Session session) { m_session = session; }

        public Session getSession() { return m_session; }

        public abstract void connect();

        public abstract void disconnect();
    }

    /// <summary>Runs one command; its standard output is read through getInputStream.</summary>
    public class ChannelExec : Channel
    {
        private String m_command;
        private SshCommand m_run;
        private IAsyncResult m_pending;

        internal ChannelExec(Session session) : base(session) { }

        public void setCommand(String command) { m_command = command; }

        /// <summary>The command's standard output; may be asked for before connect.</summary>
        public Stream getInputStream()
        {
            if (m_run == null) { m_run = getSession().Client.CreateCommand(m_command); }
            return m_run.OutputStream;
        }

        public override void connect()
        {
            if (m_run == null) { m_run = getSession().Client.CreateCommand(m_command); }
            m_pending = m_run.BeginExecute();
        }

        public override void disconnect()
        {
            if (m_run == null) { return; }
            if (m_pending != null && !m_pending.IsCompleted) { m_run.CancelAsync(true, 1000); }
            m_run.Dispose();
            m_run = null;
            m_pending = null;
        }
    }
}
