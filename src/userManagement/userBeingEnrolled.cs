/*
 * Holds the identity of one user and enrolls that user through native entry points in
 * dragSupp.dll. The identity fields are filled in one of two ways: getCurrentUserInfo reads the
 * logged-on account, or a setUserInfo overload fills them after verifying the given password.
 * clearUserInfo empties them again. Every SID, name and linked Microsoft account lookup goes
 * through userManagementClass. getCurrentUserInfo also records trial, enrollment and user-count
 * state from the native library. AddUserInfo must run after a SID is set, because it passes the
 * stored fields and parsed drag index ranges to DragonEnrollUser.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows;


namespace userManagement
{
    public class userBeingEnrolled
    {
        /// <summary>
        /// AddUserInfo treats a return of 0 as failure, and it passes both index arrays sized to
        /// numDragsEnrolled.
        /// </summary>
        [DllImport("dragSupp.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern byte DragonEnrollUser(
            [In, MarshalAs(UnmanagedType.LPTStr)]
        string userSid,
            [In, MarshalAs(UnmanagedType.LPTStr)]
        string userName,
            [In, MarshalAs(UnmanagedType.LPTStr)]
        string domain,
            [In, MarshalAs(UnmanagedType.LPTStr)]
        string pwd,
            bool isMicrosoftAccount,
            [In, MarshalAs(UnmanagedType.LPTStr)]
        string liveId,
            [In, MarshalAs(UnmanagedType.LPTStr)]
        string theme,
            int numDragsEnrolled,
        int[] startIndex,
        int[] endIndex
            );

        [DllImport("dragSupp.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool DragonIsTrialVersion();
        
        [DllImport("dragSupp.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern uint DragonCheckUserEnrolled(
            [In, MarshalAs(UnmanagedType.LPTStr)]
        string userSid);

        [DllImport("dragSupp.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern long DragonGetNumberOsUsersEnrolled();

        [DllImport("dragSupp.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool DragonIsTrialExpired();
        
        /// <summary>
        /// The value DragonCheckUserEnrolled returns for a SID that is already enrolled; any other
        /// value counts as not enrolled.
        /// </summary>
        const uint DRAGON_ENROLL_YES = 0;

        public bool g_isMicrosoftAccount;
        public string g_userName;
        public string g_userSid;
        public string g_liveId;
        public string g_pwd;
        public string g_domain;

        public bool g_isTrialExpired;
        /// <summary>
        /// These defaults assume a trial version and an unknown user count (-1) until
        /// getCurrentUserInfo queries the native library.
        /// </summary>
        public bool g_isTrialVersion = true;
        public bool g_isUserAlreadyEnrolled;
        public long g_NumUsersEnrolled = -1;
        /// <summary>
        /// Looks up message strings such as STR_COMM_FAILED in the Tiles.Properties.Resources table
        /// of the assembly that defines Tiles.MainWindow.
        /// </summary>
        private System.Resources.ResourceManager rm = new System.Resources.ResourceManager("Tiles.Properties.Resources", typeof(Tiles.MainWindow).Assembly);

        /// <summary>
        /// The account name and domain come from the current process environment, and the password
        /// is cleared because it is not known here. The method returns true on every path.
        /// </summary>
        public bool getCurrentUserInfo()
        {
            g_userName = System.Environment.UserName;
            g_domain = System.Environment.UserDomainName;
            g_pwd = null;
            g_userSid = userManagementClass.getUserSid2(g_userName, g_domain);
            g_liveId = userManagementClass.getMicrosoftAccountId(g_userSid);
            if (g_liveId == null)
            {
                g_isMicrosoftAccount = false;
            }
            else
            {
                g_isMicrosoftAccount = true; 
            }

            g_isTrialVersion = DragonIsTrialVersion();
            // Expiry is only queried for trial versions, so a full version always reports not
            // expired.
            g_isTrialExpired = g_isTrialVersion && DragonIsTrialExpired();
            g_isUserAlreadyEnrolled = DragonCheckUserEnrolled(g_userSid) == DRAGON_ENROLL_YES;
            g_NumUsersEnrolled = DragonGetNumberOsUsersEnrolled();
            return true;
        }

        public void clearUserInfo()
        {
            g_userName = null;
            g_domain = null;
            g_pwd = null;
            g_userSid = null;
            g_liveId = null;
            g_isMicrosoftAccount = false;            
        }

        /// <summary>
        /// Resolves the SID from the Microsoft account id, then resolves the name and domain, and
        /// only then checks the password. g_pwd and g_liveId change only on success, and g_userSid
        /// is cleared on any failure after it was found. If the password check fails, g_userName
        /// and g_domain keep the resolved values.
        /// </summary>
        public bool setUserInfo(string WindowsLiveId, string Password)
        {
            g_userSid = userManagementClass.getUserSidFromMicrosoftAccountId(WindowsLiveId);
            if (g_userSid is null)
            {
                return false;
            }
            g_isMicrosoftAccount = false;
            if (userManagementClass.convertSidToUserName(g_userSid, ref g_userName, ref g_domain) == false)
            {
                g_userSid = null;
                g_isMicrosoftAccount = false;
                return false;
            }
            if (userManagementClass.verifyUserCredentials(g_userName, g_domain, Password) == false)
            {
                g_userSid = null;
                return false;
            }
            g_isMicrosoftAccount = true;
            g_liveId = WindowsLiveId;
            g_pwd = Password;
            return true;
        }

        /// <summary>
        /// Checks the password before touching any field, so a wrong password leaves the state
        /// unchanged. A failed SID lookup leaves g_userSid null while the other fields keep their
        /// old values.
        /// </summary>
        public bool setUserInfo(string UserName, string Domain, string Password)
        {
            if (userManagementClass.verifyUserCredentials(UserName, Domain, Password) == false)
            {
                return false;
            }
            g_userSid = userManagementClass.getUserSid2(UserName, Domain);
            if (g_userSid is null)
            {
                return false;
            }
            g_liveId = userManagementClass.getMicrosoftAccountId(g_userSid);
            if (g_liveId == null)
            {
                g_isMicrosoftAccount = false;
            }
            else
            {
                g_isMicrosoftAccount = true;
            }

            g_userName = UserName;
            g_domain = Domain;
            g_pwd = Password;
            return true;
        }

        public void AddUserInfo(string Theme, int NumDragsEnrolled, string[] StartIndex, string[] EndIndex)
        {
            if (g_userSid == null)
            {
                MessageBox.Show("AddUserInfo: user sid is not known");
                return;
            }
            // StartIndex and EndIndex must each hold at least NumDragsEnrolled numeric strings, or
            // the loop throws. For example, NumDragsEnrolled 2 with StartIndex {"3","7"} gives
            // startIndex {3,7}.
            int[] startIndex = new int[NumDragsEnrolled];
            int[] endIndex = new int[NumDragsEnrolled];
            byte uResult;

            for (int dragIndex = 0; dragIndex < NumDragsEnrolled; dragIndex++)
            {
                startIndex[dragIndex] = Convert.ToInt32(StartIndex[dragIndex]);
                endIndex[dragIndex] = Convert.ToInt32(EndIndex[dragIndex]);
            }

            // For a non-Microsoft account an empty live id is sent, whatever g_liveId holds.
            uResult = DragonEnrollUser(g_userSid, g_userName, g_domain, g_pwd, g_isMicrosoftAccount, g_isMicrosoftAccount ? g_liveId : "", Theme, NumDragsEnrolled, startIndex, endIndex);
            if (uResult == 0)
            {
                MessageBox.Show(rm.GetString("STR_COMM_FAILED"));
            }
        }
    }    
}
