/*
 * Holds a username, password and UNC share path, and on add passes all three, with a true flag, to
 * NimbusCommon.MiscUtil.testUNCCreds. The values can be read or replaced through the properties
 * before add is called.
 */
using System.Management;
using TalriRen.HyperV;
using TalriRen.HyperV.Local;

namespace TalriRen.HyperV.Local
{
    public class AddShareCredentials
    {
        private string m_username;
        private string m_password;
        private string m_share;

        public string Share
        {
            get { return m_share; }
            set { m_share = value; }
        }
        public string Password
        {
            get { return m_password; }
            set { m_password = value; }
        }
        public string Username
        {
            get { return m_username; }
            set { m_username = value; }
        }
        /// <summary>
        /// Values go through the property setters, which store them unchanged.
        /// </summary>
        public AddShareCredentials(string username, string password, string share)
        {
            Username = username;
            Password = password;
            Share = share;
        }

        public void add()
        {
            int rtn = NimbusCommon.MiscUtil.testUNCCreds(Username, Password, Share, true);
        }
    }
}
