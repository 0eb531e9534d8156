/*
 * Static helpers that map between Windows account names, SID strings and the Microsoft account
 * identities stored in the registry, and that check a password by attempting a logon. Name-to-SID
 * runs either through LookupAccountName (GetUserSid) or through
 * System.DirectoryServices.AccountManagement (getUserSid2). SID-to-name uses NTAccount translation
 * followed by CredUIParseUserName. Both Microsoft account lookups walk the StoredIdentities key
 * under the LocalSystem hive, where each identity subkey holds subkeys named by SIDs. Most
 * failures are reported with a message box and a null or false return.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows;
using System.Resources;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;

using Microsoft.Win32;

namespace userManagement
{
    class userManagementClass
    {
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool LookupAccountName(
            [In, MarshalAs(UnmanagedType.LPTStr)]
        string systemName,
            [In, MarshalAs(UnmanagedType.LPTStr)]
        string accountName,
            IntPtr sid,
            ref int cbSid,
            StringBuilder referencedDomainName,
            ref int cbReferencedDomainName,
            out int use
            );

        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ConvertSidToStringSid(
                            IntPtr sid,
                            [In, Out, MarshalAs(UnmanagedType.LPTStr)] ref string pStringSid);

        [DllImport("advapi32.dll", EntryPoint = "LogonUser", SetLastError = true)]
        public static extern bool LogonUser(
             String lpszUsername,
             String lpszDomain,
             String lpszPassword,
             int dwLogonType,
             int dwLogonProvider,
             ref IntPtr phToken
             );

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CredUIParseUserName")]
        private static extern uint CredUIParseUserName(string username, StringBuilder user, uint maxUserChars, StringBuilder domain, uint maxDomainChars);

        public static bool convertSidToUserName(string userSid, ref string userName, ref string userDomain)
        {
            StringBuilder szBufferUser = new StringBuilder(512), szBufferDomain = new StringBuilder(512);                
            uint dwBufferUserLength = 512, dwBufferDomainLength = 512;
            uint Err = 0;

            try
            {
                Err = CredUIParseUserName(new SecurityIdentifier(userSid).Translate(typeof(NTAccount)).ToString(), szBufferUser, dwBufferUserLength, szBufferDomain, dwBufferDomainLength);
            }
            catch (IdentityNotMappedException e)
            {
                MessageBox.Show("convertSidToUserName: " + userSid + " " + e.Message);
                return false;
            }
            // A nonzero result is an error code from the parse call, which is shown as a number.
            if (Err != 0)
            {
                MessageBox.Show("convertSidToUserName: CredUIParseUserName ret " + Err.ToString());
                return false;
            }
            userName = szBufferUser.ToString();
            userDomain = szBufferDomain.ToString();
            return true;
        }

        /// <summary>
        /// The domain name is also passed as the system on which LookupAccountName runs. Every path
        /// after allocating the SID buffer frees it.
        /// </summary>
        public static string GetUserSid(string username, string domainname)
        {
            MessageBox.Show("GetUserSid: " + username + " " + domainname);
            IntPtr SID = IntPtr.Zero;
            int cbSid = 0;
            int cchDomainName = domainname.Length + 1;
            int use;
            StringBuilder DomainName = new StringBuilder(domainname);
            int ret = 0;
            string StringSid = "";

            // This first call passes no SID buffer and is expected to fail with 122
            // (ERROR_INSUFFICIENT_BUFFER) while reporting the required SID and domain sizes; any
            // other error aborts with null.
            LookupAccountName(domainname, username, SID, ref cbSid, DomainName, ref cchDomainName, out use);

            ret = Marshal.GetLastWin32Error();
            if (ret != 122)
            {
                MessageBox.Show("LookupAccountName failed " + ret.ToString());
                return null;
            }

            // Both buffers are sized from the counts the first call wrote back.
            DomainName = new StringBuilder(cchDomainName);
            SID = Marshal.AllocHGlobal(cbSid);

            if (!LookupAccountName(domainname, username, SID, ref cbSid, DomainName, ref cchDomainName, out use))
            {
                ret = Marshal.GetLastWin32Error();
                Marshal.FreeHGlobal(SID);
                MessageBox.Show("2nd LookupAccountName failed " + ret.ToString());
                return null;
            }

            // Produces the textual S-1-... form that the rest of the code compares and stores.
            if (!ConvertSidToStringSid(SID, ref StringSid))
            {
                ret = Marshal.GetLastWin32Error();
                Marshal.FreeHGlobal(SID);
                MessageBox.Show("ConvertSidToStringSid failed " + ret.ToString());
                return null;
            }
            Marshal.FreeHGlobal(SID);
            return StringSid;
        }
        
        /// <summary>
        /// Only reports the translation in a message box and returns nothing; any exception is
        /// caught and shown.
        /// </summary>
        public static void sidToQualifiedUserName(string sid)
        {
            try
            {
                string name = new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value;
                MessageBox.Show("Managed to translate : " + sid + " -> " + name);
            }
            catch(Exception e)
            {            
                string name = e.ToString();
                MessageBox.Show("Failed to translate : " + sid + " -> " + name);
            }
        }
        
        /// <summary>
        /// A domain equal to the machine name, ignoring case, selects the local machine store;
        /// anything else, including null, is searched as a domain. If the domain server is
        /// unreachable, the context stays null and the method returns null.
        /// </summary>
        public static string getUserSid2(string username, string domain)
        {
            bool remote = false;

            if (!string.Equals(Environment.MachineName, domain, StringComparison.CurrentCultureIgnoreCase))
            {
                remote = true;
            }
            
            PrincipalContext ctx = null;
            try
            {
                ctx = new PrincipalContext(
                    remote == false ? ContextType.Machine : ContextType.Domain);
            }
            catch (PrincipalServerDownException) { }

            if (ctx == null)
            {
                MessageBox.Show("alloc new principal context failed !");
                return null;
            }

            // Finds the user by name within the chosen context; if there is no match, the method
            // returns null.
            UserPrincipal user = UserPrincipal.FindByIdentity(ctx, username);
            if (user == null)
            {  
                ctx.Dispose();
                MessageBox.Show("findbyid failed");
                return null;
            }
            string sid = user.Sid.ToString();
            user.Dispose();
            ctx.Dispose();
            return sid;
        }

        /// <summary>
        /// Succeeds only if an interactive logon with the default provider is accepted. The token
        /// is closed at once because only the outcome is used.
        /// </summary>
        public static bool verifyUserCredentials(string username, string domain, string pwd)
        {
            IntPtr accessToken = IntPtr.Zero;
            if (LogonUser(username, domain, pwd, 2 /*interactive logon*/, 0 /*winnt50 == LOGON32_PROVIDER_DEFAULT */, ref accessToken) == true)
            {
                CloseHandle(accessToken);
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Scans each identity subkey under HKEY_USERS\S-1-5-18 StoredIdentities and returns the
        /// name of the first one that has a subkey named exactly userSid, compared
        /// case-sensitively. An exception while opening the root is swallowed and yields null, as
        /// does finding no match.
        /// </summary>
        public static string getMicrosoftAccountId(string userSid)
        {
            RegistryKey rk = null;
            if (userSid == null)
            {
                MessageBox.Show("getMicrosoftAccountId: user sid is not known");
                return null;
            }
            try
            {
                rk = Registry.Users.OpenSubKey("S-1-5-18" + "\\Software\\Microsoft\\IdentityCRL\\StoredIdentities\\");
            }
            catch (Exception) { }
            if (rk == null)
            {
                MessageBox.Show("getMicrosoftAccountId: could not open storedidentities subkey");
                return null;
            }

            string[] identities = rk.GetSubKeyNames(); 
    
            foreach (var identity in identities )
            {                
                using (RegistryKey identitySubkey = rk.OpenSubKey(identity))
                {
                    // One identity subkey that cannot be opened ends the whole search with null
                    // instead of being skipped.
                    if (identitySubkey == null)
                    {                        
                        MessageBox.Show("getMicrosoftAccountId: could not open subkey under storedIdentities " + identity);
                        rk.Close();
                        return null;
                    }
                    string[] sids = identitySubkey.GetSubKeyNames();
                    foreach (string sid in sids)
                    {
                        if (sid == userSid)
                        {
                            identitySubkey.Close();
                            rk.Close();
                            return identity;
                        }
                    }
                }
            }
            rk.Close();
            return null;
        }

        /// <summary>
        /// Finds the identity subkey whose name equals liveId, ignoring case, and returns the name
        /// of its first SID subkey. An identity with no SID subkeys falls through, and the search
        /// moves on.
        /// </summary>
        public static string getUserSidFromMicrosoftAccountId(string liveId)
        {
            RegistryKey rk = null;
            if (liveId == null)
            {
                MessageBox.Show("getUserSidFromMicrosoftAccountId: liveId is not known");
                return null;
            }
            try
            {
                rk = Registry.Users.OpenSubKey("S-1-5-18" + "\\Software\\Microsoft\\IdentityCRL\\StoredIdentities\\");
            }
            catch (Exception) { }
            if (rk == null)
            {
                MessageBox.Show("getUserSidFromMicrosoftAccountId: could not open storedidentities subkey");
                return null;
            }

            string[] identities = rk.GetSubKeyNames();

            foreach (string key in identities)
            {
                if (string.Equals(key, liveId, StringComparison.CurrentCultureIgnoreCase))
                {
                    // The subkey is opened by liveId rather than by the matched key name; registry
                    // key names are case-insensitive, so both reach the same key.
                    using (RegistryKey identitySubkey = rk.OpenSubKey(liveId))
                    {
                        if (identitySubkey == null)
                        {
                            MessageBox.Show("getMicrosoftAccountId: could not open subkey under storedIdentities " + liveId);
                            rk.Close();
                            return null;
                        }
                        string[] sids = identitySubkey.GetSubKeyNames();
                        // The loop body returns on its first pass, so only the first SID subkey is
                        // ever seen.
                        foreach (string sid in sids)
                        {
                            identitySubkey.Close();
                            rk.Close();
                            return sid;
                        }
                    }
                }
            }
            rk.Close();
            return null;

        }
    }
}
