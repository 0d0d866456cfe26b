/*
 * Supplies a stored password to the SSH library's user-info callbacks and answers every prompt
 * without showing anything to a user; no passphrase is given.
 */
using System;
using Tamir.SharpSsh.jsch;
using System.Windows.Forms;

namespace NimbusCommon
{
    public class MyUserInfo : UserInfo
    {
        public String passwd;
        public MyUserInfo(String pass) { passwd = pass; }   
        public String getPassword(){ return passwd; }
        public bool promptYesNo(String str){ return true; }
        public String getPassphrase() { return null; }
        public bool promptPassphrase(String message) 
        { return true; }
        public bool promptPassword(String message) { return true; }
        public void showMessage(String message){ }  
    }
}
