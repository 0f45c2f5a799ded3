/*
 * Manages Windows file shares through WMI: it reads, adds and removes the users in a share's
 * access list, creates and deletes shares, finds shares by folder path, and empties a configured
 * recycle-bin folder. Users arrive as domain and user-name pairs and are turned into account
 * names. CreateSidBinary resolves those names to binary SIDs, GetAce and GetAces wrap them as
 * Win32_Ace objects, and the result is written back through Win32_Share.SetShareInfo or Create.
 * Reading goes the other way: GetDescriptor fetches the share's security descriptor, and
 * LookupAccountSid turns each ACE's SID back into a name and domain. Apart from CheckDuplicateKey,
 * the public methods log failures and report them as -1, null, false or the WMI return code
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

using UserNameParam = SELLELOR.Data.EnvironmentData.ValueObject.MonitoringFolderValue.UserNameParam;
using SELLELOR.Data.EnvironmentData;
using SELLELOR.Data.EnvironmentData.ValueObject;

namespace SELLELOR.Data.FolderOperator
{
    /// <summary>
    /// Holds no per-instance state; only the static lock and logger are shared, so separate
    /// instances behave the same and still serialize against each other.
    /// </summary>
    public class FolderOperatorController
    {
        /// <summary>
        /// Static, so AddFolderUserData, DeleteFolderUserData, SetShareFolder and DeleteShareFolder
        /// run one at a time across all instances in the process. The read-only methods and
        /// DeleteRecyclebinFiles do not take this lock.
        /// </summary>
        private static readonly object lockObject = new object();
        internal static log4net.ILog logger = log4net.LogManager.GetLogger("SELLELOR.log");

        /// <summary>
        /// Compared against Marshal.GetLastWin32Error after LookupAccountSid.
        /// ERROR_INSUFFICIENT_BUFFER is the code that triggers a resize and a single retry.
        /// </summary>
        private const int NO_ERROR = 0;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        /// <summary>
        /// SetLastError = true is what makes Marshal.GetLastWin32Error meaningful after a failed
        /// call. The two count arguments go in as buffer capacities in characters. They come back
        /// as the lengths written, or as the lengths required when the buffers were too small. A
        /// null system name makes the lookup run on the local computer.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool LookupAccountSid(
            string lpSystemName, [MarshalAs(UnmanagedType.LPArray)] byte[] Sid, StringBuilder lpName, ref uint cchName,
            StringBuilder ReferencedDomainName, ref uint cchReferencedDomainName, out SID_NAME_USE peUse);

        /// <summary>
        /// Receives the account kind reported by LookupAccountSid. The members follow the Windows
        /// numbering, which starts at 1.
        /// </summary>
        private enum SID_NAME_USE
        {
            SidTypeUser = 1,
            SidTypeGroup,
            SidTypeDomain,
            SidTypeAlias,
            SidTypeWellKnownGroup,
            SidTypeDeletedAccount,
            SidTypeInvalid,
            SidTypeUnknown,
            SidTypeComputer
        }

        public FolderOperatorController()
        {
        }

        /// <summary>
        /// Returns the domain and account name of each trustee in the share's DACL. When bAllUser
        /// is false, ACEs whose mask equals SHARE_READ exactly are skipped; when it is true, every
        /// ACE is kept. Returns null if the descriptor can't be read or anything throws. Returns an
        /// empty list if the DACL is null or no SID resolves.
        /// </summary>
        public List<UserNameParam> GetFolderUserData(String sShareName, bool bAllUser)
        {
            logger.Debug("FolderOperatorController GetFolderUserData(): starting GetFolderUserData");
            try
            {
                List<UserNameParam> UserListData = new List<UserNameParam>();
                // GetDescriptor logs and returns null on any WMI failure, so null here covers both
                // a share that doesn't exist and a share whose settings can't be read.
                ManagementBaseObject descriptor = GetDescriptor(sShareName);
                if (descriptor == null)
                {
                    logger.Debug("FolderOperatorController GetFolderUserData(): failed GetDescriptor(userInfoData.ShareName)");
                    return null;
                }

                // An array of Win32_Ace objects. It can be null, which the next check treats as a
                // share with no users.
                ManagementBaseObject[] acl = (ManagementBaseObject[])descriptor["DACL"];

                ManagementBaseObject trustee;
                List<byte[]> SIDList = new List<byte[]>();

                // In the case there's no user for shared folder
                if (acl == null)
                {
                    logger.Debug("FolderOperatorController GetFolderUserData(): There in no user in share folder");
                    UserListData.Clear();
                    return UserListData;
                }

                foreach (ManagementBaseObject ace in acl)
                {

                    trustee = (ManagementBaseObject)ace["Trustee"];

                    // The access mask is read through its string form. The comparison below is
                    // exact, so any mask other than SHARE_READ is kept; for example, a SHARE_FULL
                    // user is added.
                    if (!bAllUser)
                    {
                        int accessMaskValue = int.Parse(ace["AccessMask"].ToString());
                        if (accessMaskValue != (int)ShareMode.SHARE_READ)    // this is share user.
                        {
                            SIDList.Add((byte[])trustee["SID"]);
                        }
                    }
                    else
                    {
                        SIDList.Add((byte[])trustee["SID"]);
                    }
                }

                // These buffers are reused for every SID. Their capacity only grows, so one long
                // name enlarges them for the rest of the loop.
                int lastWin32Error;
                StringBuilder name = new StringBuilder();
                StringBuilder referencedDomainName = new StringBuilder();
                uint cchName;
                uint cchReferencedDomainName;
                SID_NAME_USE sidUse;
                
                foreach (byte[] SID in SIDList)
                {

                    // Reset on each pass so an error left over from the previous SID can't decide
                    // whether this one is added.
                    lastWin32Error = NO_ERROR;
                    // Passing the current capacities tells the API how many characters it may
                    // write. If they are too small, it overwrites them with the sizes it needs.
                    cchName = (uint)name.Capacity;
                    cchReferencedDomainName = (uint)referencedDomainName.Capacity;
                    if (!LookupAccountSid(null, SID, name, ref cchName, referencedDomainName,
                            ref cchReferencedDomainName, out sidUse))
                        {
                            lastWin32Error = Marshal.GetLastWin32Error();
                            // On a too-small buffer, the builders are grown to the reported sizes
                            // and the lookup is retried once. A second failure logs the SID in hex
                            // and skips it. Any other first-call error leaves lastWin32Error
                            // non-zero, so the check below drops that SID without logging it.
                            if (lastWin32Error == ERROR_INSUFFICIENT_BUFFER)
                            {
                                name.EnsureCapacity((int)cchName);
                                referencedDomainName.EnsureCapacity((int)cchReferencedDomainName);
                                lastWin32Error = NO_ERROR;
                                if (!LookupAccountSid(null, SID, name, ref cchName, referencedDomainName,
                                            ref cchReferencedDomainName, out sidUse))
                                {
                                    logger.Debug("FolderOperatorController GetFolderUserData(): failed LookupAccountSid() method SID=" + BitConverter.ToString(SID));
                                    continue;
                                }

                            }
                        }
                    // Reached with NO_ERROR only when the first call or the retry succeeded, so
                    // name and referencedDomainName hold this SID's results.
                    if (lastWin32Error == NO_ERROR)
                    {
                        UserNameParam userNameParam = new UserNameParam();
                        userNameParam.sDomainName = referencedDomainName.ToString();
                        userNameParam.sUserName = name.ToString();
                        UserListData.Add(userNameParam);
                    }
                }
                // Empty and non-empty lists are returned the same way; this branch only adds a log
                // line.
                if (UserListData.Count == 0)
                {
                    logger.Debug("FolderOperatorController GetFolderUserData(): there is no user in share folder");
                    return UserListData;

                }                
                return UserListData;
            }
            catch (Exception ex)
            {
                // Any exception, such as a failed cast of DACL or a non-numeric AccessMask, yields
                // null, which matches the return for an unreadable descriptor.
                logger.Error("FolderOperatorController GetFolderUserData(): ex.Message:" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Appends a full-control ACE for each listed user to the share's existing DACL and writes
        /// it back with SetShareInfo, keeping the share's current connection limit and description.
        /// Existing ACEs stay in front, and no duplicate check is made, so adding a user who is
        /// already present gives that user a second ACE. Returns 0 on success, -1 for an unreadable
        /// descriptor, an empty user list or an exception, and otherwise SetShareInfo's non-zero
        /// code.
        /// </summary>
        public int AddFolderUserData(MonitoringFolderValue userInfoData)
        {
            logger.Debug("FolderOperatorController SetFolderUserData(): starting SetFolderUserData");
            lock (lockObject)
            {
                logger.Debug("FolderOperatorController AddtFolderUserData(): lock object");
                try
                {
                    List<ShareUser> ShareUser_User = new List<ShareUser>();
                    List<ManagementBaseObject> acl;
                    ManagementBaseObject[] acl_Old;

                    // Sent to SetShareInfo only if no share with this name turns up in the
                    // enumeration below. When the share is found, this is replaced by the share's
                    // own limit, or by null if it has none.
                    uint? uiMaximumAllowed = 5;
                    string sDescription = string.Empty;
                    
                    ManagementBaseObject descriptor = GetDescriptor(userInfoData.ShareName);
                    if (descriptor == null)
                    {
                        logger.Debug("FolderOperatorController SetFolderUserData(): failed GetDescriptor(userInfoData.ShareName)");
                        return -1;
                    }

                    // Checked after the descriptor is read, so an empty list costs one WMI call
                    // but changes nothing.
                    if (userInfoData.UserName.Count == 0)
                    {
                        logger.Debug("FolderOperatorController SetFolderUserData(): failed user is not set");
                        return -1;
                    }

                    foreach (UserNameParam data in userInfoData.UserName)
                    {
                        ShareUser ShareUser_User_Each = new ShareUser();
                        if (data.sDomainName.Length != 0 && !data.sDomainName.Equals (System.Environment.MachineName))
                        {
                            ShareUser_User_Each.AccountName = data.sUserName + "@" + data.sDomainName;
                        }
                        else
                        {
                            // user domain is empty or same with local machine name -> this user is local
                            ShareUser_User_Each.AccountName = Environment.MachineName + "\\" + data.sUserName;
                        }

                        // Every added user gets full control; GetAce writes this value into the
                        // ACE's AccessMask.
                        ShareUser_User_Each.ShareMode = ShareMode.SHARE_FULL;
                        ShareUser_User.Add(ShareUser_User_Each);
                    }

                    acl_Old = (ManagementBaseObject[])descriptor["DACL"];
                    //  In the case there is no ace in a given ACL.
                    if (acl_Old == null)
                    {
                        acl = new List<ManagementBaseObject>();
                    }
                    else
                    {
                        // ToList copies the array so that new ACEs can be appended after the old
                        // ones.
                        acl = acl_Old.ToList ();    // For getting old ACE list.
                    }

                    // adding new users into ACL List.
                    ManagementBaseObject[] acl_New = GetAces(ShareUser_User.ToArray());
                    // GetAce catches its own errors, so an element here can be null. An account
                    // that NTAccount can't translate still gives an ACE, but with a null trustee
                    // SID.
                    foreach (ManagementBaseObject ace in acl_New)
                    {
                        acl.Add(ace);
                    }

                    // The descriptor fetched from the share is edited in place and passed whole to
                    // SetShareInfo, so its other properties go back as they were read.
                    acl_Old = acl.ToArray();
                    descriptor["DACL"] = acl_Old;

                    // All shares are enumerated to read this share's MaximumAllowed and
                    // Description, so the call below can pass the existing values back together
                    // with the new descriptor.
                    ManagementScope mScope = new ManagementScope(@"root\cimv2");
                    mScope.Connect();
                    ObjectQuery oQ = new ObjectQuery("SELECT * FROM Win32_Share");

                    ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(mScope, oQ);
                    ManagementObjectCollection oColl = oSearcher.Get();

                    foreach (ManagementObject oItem in oColl)
                    {

                        // The name match is exact and case-sensitive.
                        if ((string)oItem.Properties["Name"].Value == userInfoData.ShareName)
                        {
                            if (oItem.Properties["MaximumAllowed"].Value != null)
                            {
                                // The values are only read here; this loop changes nothing on the
                                // share.
                                uiMaximumAllowed = (uint)oItem.Properties["MaximumAllowed"].Value;
                            }
                            else
                            {
                                uiMaximumAllowed = null;
                            }

                            if (oItem.Properties["Description"].Value != null)
                            {
                                sDescription = (string)oItem.Properties["Description"].Value;
                                break;
                            }
                            else
                            {
                                sDescription = null;
                                break;
                            }
                        }
                    }
                    // The object path picks the share by its Name key. The argument array is
                    // positional, in SetShareInfo's order: MaximumAllowed, Description, Access.
                    ManagementObject managementObject = new ManagementObject(string.Format(@"\root\cimv2:Win32_Share.Name='{0}'", userInfoData.ShareName));
                    uint returnValue = (uint)managementObject.InvokeMethod("SetShareInfo", new object[] { uiMaximumAllowed, sDescription, descriptor });
                    // A non-zero WMI code is returned unchanged, so the caller can tell it apart
                    // from this method's own -1.
                    if (returnValue != 0)
                    {
                        logger.Error("FolderOperatorController AddtFolderUserData(): not successful for adding new users. result : " + returnValue);
                        return (int)returnValue;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("FolderOperatorController AddtFolderUserData(): ex.Message:" + ex.Message);
                    return -1;
                }
                
            }
            // Reached only when no branch inside the lock returned, which means SetShareInfo
            // returned 0.
            logger.Debug("FolderOperatorController AddtFolderUserData(): unlock object");
            return 0;
        }

        /// <summary>
        /// Removes from the share's DACL the ACE of each listed user, matching by SID, then writes
        /// the remaining ACEs back with SetShareInfo while keeping the share's limit and
        /// description. Users whose name can't be resolved, or whose SID isn't in the DACL, are
        /// skipped without error. The return codes are the same as AddFolderUserData's: 0, -1, or
        /// SetShareInfo's non-zero code.
        /// </summary>
        public int DeleteFolderUserData(MonitoringFolderValue userInfoData)
        {
            logger.Debug("FolderOperatorController DeleteFolderUserData(): starting DeleteFolderUserData");
            lock (lockObject)
            {
                logger.Debug("FolderOperatorController DeleteFolderUserData(): lock object");
                try
                {
                    // Besides supplying the DACL, this descriptor is the object whose edited DACL
                    // is passed to SetShareInfo.
                    ManagementBaseObject Value_Old = GetDescriptor(userInfoData.ShareName);
                    if (Value_Old == null)
                    {
                        logger.Debug("FolderOperatorController DeleteFolderUserData(): failed GetDescriptor(userInfoData.ShareName)");
                        return -1;
                    }

                    if (userInfoData.UserName.Count == 0)
                    {
                        logger.Debug("FolderOperatorController DeleteFolderUserData(): failed user is not set");
                        return -1;
                    }

                    List<ShareUser> userInfo = new List<ShareUser>();

                    ManagementBaseObject delete_ace = null;
                    uint? oldValue = null;
                    string sOldDescript = null;
                    foreach (UserNameParam data in userInfoData.UserName)
                    {
                        ShareUser userInfoData_Deleted = new ShareUser();
                        if (data.sDomainName.Equals (System.Environment.MachineName) || data.sDomainName.Length == 0)
                        {
                            // machine user case, user domain is empty or same with local machine name
                            userInfoData_Deleted.AccountName = Environment.MachineName + "\\" + data.sUserName;
                        }
                        else
                        {
                            userInfoData_Deleted.AccountName = data.sUserName + "@" + data.sDomainName;
                        }
                        // The mode doesn't matter here, because only each built ACE's trustee SID
                        // is used for matching.
                        userInfoData_Deleted.ShareMode = ShareMode.SHARE_FULL;
                        userInfo.Add(userInfoData_Deleted);
                    }

                    // ACEs are built only to reuse GetAces' translation from name to SID.
                    ManagementBaseObject[] acl_Deleted = GetAces(userInfo.ToArray());
                    ManagementBaseObject[] acl_Old =   (ManagementBaseObject[]) Value_Old["DACL"];
                    ManagementBaseObject trustee_Old;
                    ManagementBaseObject trustee_Deleted;

                    // If the DACL is null, ToList throws, and the catch returns -1. The copy also
                    // means removals don't touch the descriptor until the list is assigned back.
                    List<ManagementBaseObject> acl = acl_Old.ToList();
                    foreach (ManagementBaseObject Deleted_ace in acl_Deleted)
                    {
                        trustee_Deleted = (ManagementBaseObject)Deleted_ace["Trustee"];
                        byte[] SID_Deleted = (byte[])trustee_Deleted["SID"];
                        // A null SID means CreateSidBinary couldn't translate the account; nothing
                        // can match it, so the user is skipped.
                        if (SID_Deleted == null)
                        {
                            continue;
                        }

                        // SIDs are compared through their hex strings, which amounts to
                        // byte-by-byte equality. Only the first matching ACE is taken, so if a
                        // user has two ACEs and is listed once, one of them is removed.
                        foreach (ManagementBaseObject ace in acl)
                        {
                            trustee_Old = (ManagementBaseObject)ace["Trustee"];
                            byte[] SID_Old = (byte[])trustee_Old["SID"];
                            if (BitConverter.ToString(SID_Deleted) == BitConverter.ToString(SID_Old))
                            {
                                delete_ace = ace;
                                logger.Debug("FolderOperatorController DeleteFolderUserData(): delete user" + BitConverter.ToString(SID_Deleted));
                                
                                break;
                            }
                        }

                        // Removal waits until the inner loop has ended, because changing a List
                        // while enumerating it with foreach throws InvalidOperationException.
                        if (delete_ace != null)
                        {
                            acl.Remove(delete_ace);                                   
                            // Reset so that a user with no matching ACE doesn't reuse the previous
                            // user's match.
                            delete_ace = null;
                        }
                    }

                    // The filtered list replaces the descriptor's DACL before the whole descriptor
                    // is sent to SetShareInfo.
                    Value_Old["DACL"] = acl.ToArray();

                    ManagementScope mScope = new ManagementScope(@"root\cimv2");
                    mScope.Connect();
                    ObjectQuery oQ = new ObjectQuery("SELECT * FROM Win32_Share");

                    ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(mScope, oQ);
                    ManagementObjectCollection oColl = oSearcher.Get();

                    // If no share with this name is found, oldValue and sOldDescript stay null,
                    // whereas AddFolderUserData starts from 5 and an empty description.
                    foreach (ManagementObject oItem in oColl)
                    {

                        if ((string)oItem.Properties["Name"].Value == userInfoData.ShareName)
                        {
                            if (oItem.Properties["MaximumAllowed"].Value != null)
                            {
                                oldValue = (uint)oItem.Properties["MaximumAllowed"].Value;
                            }

                            if (oItem.Properties["Description"].Value != null)
                            {
                                sOldDescript = (string)oItem.Properties["Description"].Value;
                            }
                            break;
                        }
                    }

                    ManagementObject managementObject = new ManagementObject(string.Format(@"\root\cimv2:Win32_Share.Name='{0}'", userInfoData.ShareName));
                    uint returnValue = (uint)managementObject.InvokeMethod("SetShareInfo", new object[] { oldValue, sOldDescript, Value_Old });
                    if (returnValue != 0)
                    {
                        logger.Error("FolderOperatorController DeleteFolderUserData(): not successful for adding new users. result : " + returnValue);
                        return (int)returnValue;
                    }

                }
                catch (Exception ex)
                {
                    logger.Error("FolderOperatorController DeleteFolderUserData(): ex.Message:" + ex.Message);
                    return -1;
                }
            }
            logger.Debug("FolderOperatorController DeleteFolderUserData(): unlock object");
            return 0;
        }

        /// <summary>
        /// Returns true if any share's property named by key equals value, ignoring case through
        /// ToUpper on both sides. For example, key Name with value data matches a share named DATA.
        /// It has no try/catch and takes no lock, so a WMI error, an unknown property name, a null
        /// property on any share, or a null value throws to the caller.
        /// </summary>
        public bool CheckDuplicateKey(string key, string value)
        {
            bool bfound = false;
            // Uses the searcher's default local scope rather than an explicit root\cimv2
            // connection.
            ManagementObjectSearcher moSearcher = new ManagementObjectSearcher("select * from win32_share");
            foreach (ManagementObject mo in moSearcher.Get())
            {
                var tempValue = mo[key].ToString().ToUpper();
                if (tempValue.Equals(value.ToUpper()))
                {
                    bfound = true;
                    break;
                }
            }
            return bfound;
        }

        /// <summary>
        /// Creates a new disk share on an existing folder through Win32_Share.Create, granting full
        /// control to each listed user. Returns 0 on success, -1 if the folder doesn't exist or an
        /// exception occurs, and otherwise Create's non-zero code. No check is made for an existing
        /// share with the same name; such a clash shows up as Create's return code.
        /// </summary>
        public int SetShareFolder(MonitoringFolderValue monitoringFolderValue)
        {
            logger.Debug("FolderOperatorController SetShareFolder(): starting SetShareFolder");
            lock (lockObject)
            {
                logger.Debug("FolderOperatorController SetShareFolder(): lock object");
                try
                {
                    if (!System.IO.Directory.Exists(monitoringFolderValue.FolderPath))
                    {
                        logger.Debug("FolderOperatorController SetShareFolder(): folder does not exist");
                        return -1;
                    }

                    // We'll need to pass some params to the Create method
                    var mgmtClass = new ManagementClass(@"Win32_Share");
                    var inputArgs = mgmtClass.GetMethodParameters("Create");

                    List<ShareUser> userInfo = new List<ShareUser>();

                    // An empty user list gives a security descriptor whose DACL has no entries.
                    foreach (UserNameParam data in monitoringFolderValue.UserName)
                    {
                        ShareUser shareUser = new ShareUser();
                        if (data.sDomainName.Length != 0 && !data.sDomainName.Equals (System.Environment.MachineName))
                        {
                            shareUser.AccountName = data.sUserName + "@" + data.sDomainName;
                        }
                        else
                        {
                            // user domain is empty or same with local machine name -> this user is local
                            shareUser.AccountName = Environment.MachineName + "\\" + data.sUserName;
                        }

                        shareUser.ShareMode = ShareMode.SHARE_FULL;
                        userInfo.Add(shareUser);
                    }
                    
                    inputArgs["Description"] = "";
                    // A hidden share name ends with "$".
                    if (monitoringFolderValue.HidenFolder)
                    {
                        if (!monitoringFolderValue.ShareName.EndsWith("$"))
                        {
                            monitoringFolderValue.ShareName = monitoringFolderValue.ShareName + "$";
                        }
                    }
                    inputArgs["Name"] = monitoringFolderValue.ShareName;
                    inputArgs["Path"] = monitoringFolderValue.FolderPath;                    
                    inputArgs["Type"] = 0x0;                  // Disk Drive is set

                    ShareUser[] users = userInfo.ToArray();
                    // A Win32_SecurityDescriptor whose DACL holds one full-control ACE per user,
                    // or null if GetSecurityDescriptor failed.
                    inputArgs["Access"] = GetSecurityDescriptor(users);

                    // Invoke the method on the ManagementClass object
                    ManagementBaseObject createManagementBaseObject = mgmtClass.InvokeMethod("Create", inputArgs, null);

                    // Check to see if the method invocation was successful
                    var finished = (uint)(createManagementBaseObject.Properties["ReturnValue"].Value);
                    // A ReturnValue of 0 means the share was created; any other code is returned
                    // unchanged.
                    if (finished != 0)
                    {
                        logger.Error("FolderOperatorController SetShareFolder(): not successful for adding share folder. result : " + finished);
                        return (int)finished;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("FolderOperatorController SetShareFolder(): ex.Message:" + ex.Message);
                    return -1;
                }
            }
            logger.Debug("FolderOperatorController SetShareFolder(): unlock object");
            return 0;
        }

        /// <summary>
        /// Removes the share named sShareName through Win32_Share.Delete; the folder itself is left
        /// in place. Returns -1 if the share's security settings can't be read, the name isn't
        /// among the enumerated shares, or an exception occurs. Otherwise it returns Delete's code,
        /// where 0 means success.
        /// </summary>
        public int DeleteShareFolder(String sShareName)
        {
            logger.Debug("FolderOperatorController DeleteShareFolder(): starting DeleteShareFolder");
            bool bFind = false;
            lock (lockObject)
            {
                logger.Debug("FolderOperatorController DeleteShareFolder(): lock object");
                try
                {
                    // Used only as a first existence check; the descriptor's contents are not
                    // read.
                    ManagementBaseObject oldValue = GetDescriptor(sShareName);
                    if (oldValue == null)
                    {
                        logger.Debug("FolderOperatorController DeleteShareFolder(): argument error");
                        return -1;
                    }

                    ManagementScope mScope = new ManagementScope(@"root\cimv2");
                    mScope.Connect();
                    ObjectQuery oQ = new ObjectQuery("SELECT * FROM Win32_Share");

                    ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(mScope, oQ);
                    ManagementObjectCollection oColl = oSearcher.Get();

                    foreach (ManagementObject oItem in oColl)
                    {
                        // The name match is exact and case-sensitive, so Data won't find a share
                        // listed as DATA.
                        if ((string)oItem.Properties["Name"].Value == sShareName)
                        {
                            bFind = true;
                            break;
                        }
                    }

                    if (bFind == false)
                    {
                        logger.Error("FolderOperatorController DeleteShareFolder(): target folder is not existing:");
                        return -1;
                    }

                    ManagementObject managementObject = new ManagementObject(string.Format(@"\root\cimv2:Win32_Share.Name='{0}'", sShareName));
                    // Delete takes no arguments; the uint it returns is its status code.
                    uint returnValue = (uint)managementObject.InvokeMethod("Delete", new object[] { });
                    if (returnValue != 0)
                    {
                        logger.Error("FolderOperatorController DeleteShareFolder(): not successful for deleting share folder. result : " + returnValue);
                        return (int)returnValue;
                    }

                }
                catch (Exception ex)
                {
                    logger.Error("FolderOperatorController DeleteShareFolder(): ex.Message:" + ex.Message);
                    return -1;
                }
            }
            logger.Debug("FolderOperatorController DeleteShareFolder(): unlock object");
            return 0;
        }

        /// <summary>
        /// Returns true if the folder exists and some share's Path equals sFolderPath, ignoring
        /// case. The whole strings are compared, so C:\Data and C:\Data\ don't match. Any exception
        /// during the query gives false.
        /// </summary>
        public bool IsShareFolder(string sFolderPath)
        {
            logger.Debug("FolderOperatorController IsShareFolder(): starting IsShareFolder");
            try
            {
                // Checked first, so a missing folder skips the WMI query entirely.
                if (!Directory.Exists(sFolderPath))
                {
                    return false;
                }
                
                ManagementScope mScope = new ManagementScope(@"root\cimv2");
                mScope.Connect();
                ObjectQuery oQ = new ObjectQuery("SELECT * FROM Win32_Share");

                ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(mScope, oQ);
                ManagementObjectCollection oColl = oSearcher.Get();

                foreach (ManagementObject oItem in oColl)
                {
                    // ToUpper on both sides makes the match case-insensitive; no path
                    // normalization is done.
                    if (oItem.Properties["Path"].Value.ToString().ToUpper() == sFolderPath.ToUpper())
                    {
                        return true;
                    }
                }                                                    
            }
            catch (Exception ex)
            {
                logger.Error("FolderOperatorController IsShareFolder(): ex.Message:" + ex.Message);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Returns the name of the first enumerated share whose Path equals sFolderPath, ignoring
        /// case, or null if none matches or the query throws. Unlike IsShareFolder, it doesn't
        /// check that the folder exists. If one folder is shared under several names, WMI's
        /// enumeration order decides which name is returned.
        /// </summary>
        public string GetShareName(string sFolderPath)
        {
            logger.Debug("FolderOperatorController GetShareName(): starting GetShareName");
            try
            {
                ManagementScope mScope = new ManagementScope(@"root\cimv2");
                mScope.Connect();
                ObjectQuery oQ = new ObjectQuery("SELECT * FROM Win32_Share");

                ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(mScope, oQ);
                ManagementObjectCollection oColl = oSearcher.Get();

                foreach (ManagementObject oItem in oColl)
                {
                    if (oItem.Properties["Path"].Value.ToString().ToUpper() == sFolderPath.ToUpper())
                    {
                        return (string)oItem.Properties["Name"].Value;                       
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("FolderOperatorController GetShareName(): ex.Message:" + ex.Message);
                return null;
            }
            return null;
        }

        /// <summary>
        /// Empties the folder named by RecycleBinSettings: first its top-level files, then each
        /// subfolder recursively, leaving the folder itself in place. Returns false if the setting
        /// is empty, the folder doesn't exist, or any deletion throws. Items deleted before a
        /// failure stay deleted. It doesn't take the lock.
        /// </summary>
        public bool DeleteRecyclebinFiles()
        {
            logger.Debug("FolderOperatorController DeleteRecyclebinFiles(): starting DeleteRecyclebinFiles");
            try
            {
                RecycleBinSettings oRecycle = new RecycleBinSettings();
                RecycleBinValue oRecyleValue = oRecycle.GetRecycleBinSettings();
                if (oRecyleValue.FolderPath == null || oRecyleValue.FolderPath.Length == 0)
                {
                    return false;
                }
                
                if (!System.IO.Directory.Exists(oRecyleValue.FolderPath))
                {
                    return false;
                }

                DirectoryInfo di = new DirectoryInfo(oRecyleValue.FolderPath);

                // File.Delete throws on a read-only file, which ends the method with false and
                // leaves the remaining items in place.
                foreach (FileInfo file in di.GetFiles())
                {
                    File.Delete(file.FullName);
                }

                foreach (DirectoryInfo dir in di.GetDirectories())
                {
                    Directory.Delete (dir.FullName, true);
                }                
            }
            catch (Exception ex)
            {
                logger.Error("FolderOperatorController DeleteRecyclebinFiles(): ex.Message:" + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a Win32_SecurityDescriptor by setting properties on a ManagementClass object, so
        /// no instance has to be fetched from WMI. ControlFlags marks a DACL as present, and the
        /// DACL is the ACE array from GetAces, in the same order as shareUsers. Returns null if
        /// setting a property throws.
        /// </summary>
        private static ManagementBaseObject GetSecurityDescriptor(params ShareUser[] shareUsers)
        {
            try
            {
                var managementClass = new ManagementClass(new ManagementPath("Win32_SecurityDescriptor"));
                managementClass["ControlFlags"] = ControlFlags.DiscretionaryAclPresent;
                managementClass["DACL"] = GetAces(shareUsers);

                return managementClass;
            }
            catch (Exception ex)
            {
                logger.Error("FolderOperatorController GetSecurityDescriptor(): ex.Message:" + ex.Message);
                return null;
            }

        }

        /// <summary>
        /// Maps each ShareUser to an ACE, so result[i] corresponds to shareUsers[i]. Because GetAce
        /// catches its own errors and returns null, an element can be null while the array is still
        /// returned. The method itself returns null only when shareUsers is null.
        /// </summary>
        private static ManagementBaseObject[] GetAces(ShareUser[] shareUsers)
        {
            try
            {
                var result = new ManagementBaseObject[shareUsers.Length];

                for (int i = 0; i < shareUsers.Length; ++i)
                    result[i] = GetAce(shareUsers[i]);

                return result;
            }
            catch (Exception ex)
            {
                logger.Error("FolderOperatorController GetAces(): ex.Message:" + ex.Message);
                return null;
            }
            
        }

        private struct ShareUser
        {
            public ShareMode ShareMode { get; set; }
            public string AccountName { get; set; }
        }

        /// <summary>
        /// These values are written directly into Win32_Ace.AccessMask by GetAce, and
        /// GetFolderUserData compares ACE masks against SHARE_READ.
        /// </summary>
        private enum ShareMode : uint
        {
            SHARE_READ = 1179817,

            SHARE_CHANGE = 1245631,

            SHARE_FULL = 2032127,
        }

        /// <summary>
        /// Builds an access-allowed ACE that grants shareUser.ShareMode to the account's SID, with
        /// object-inherit and container-inherit flags. If the account can't be translated, the
        /// trustee's SID is null and the ACE is still returned; DeleteFolderUserData skips such
        /// ACEs. Returns null only if building the WMI objects throws.
        /// </summary>
        private static ManagementObject GetAce(ShareUser shareUser)
        {
            try
            {
                var trustee = new ManagementClass(new ManagementPath("Win32_Trustee"));
                trustee["SID"] = CreateSidBinary(shareUser.AccountName);

                var ace = new ManagementClass(new ManagementPath("Win32_Ace"));
                ace["AccessMask"] = shareUser.ShareMode;
                ace["AceFlags"] = AceFlags.ObjectInherit | AceFlags.ContainerInherit;
                ace["AceType"] =  AceType.AccessAllowed;
                ace["Trustee"] = trustee;

                return ace;
            }
            catch (Exception ex)
            {
                logger.Error("FolderOperatorController GetAce(): ex.Message:" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Resolves an account name to its SID through NTAccount.Translate and copies the binary
        /// form into an array sized by BinaryLength. Returns null when the name can't be mapped,
        /// which Translate reports with IdentityNotMappedException, or on any other error.
        /// </summary>
        private static byte[] CreateSidBinary(string accountName)
        {
            try
            {
                var account = new NTAccount(accountName);
                var sid = (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
                var sidbin = new byte[sid.BinaryLength];
                sid.GetBinaryForm(sidbin, 0);
                return sidbin;
            }
            catch (Exception ex)
            {
                logger.Error("FolderOperatorController CreateSidBinary(): ex.Message:" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads a share's security descriptor from Win32_LogicalShareSecuritySetting, keyed by
        /// share name. A non-zero ReturnValue is turned into an exception, so it and any WMI error,
        /// such as an unknown share name, end in the same logged null. The callers edit the
        /// returned descriptor in place and pass it back to SetShareInfo.
        /// </summary>
        private static ManagementBaseObject GetDescriptor(string shareName)
        {
            try
            {
                var managementObject = new ManagementObject(string.Format(@"\root\cimv2:Win32_LogicalShareSecuritySetting.Name='{0}'", shareName));

                var outputArguments = managementObject.InvokeMethod("GetSecurityDescriptor",
                                                                  null, null);
                var returnValue = (uint)outputArguments.Properties["ReturnValue"].Value;

                if (returnValue != 0)
                    throw new ManagementException(string.Format("Error code : {0}.", returnValue));

                return (ManagementBaseObject)outputArguments.Properties["Descriptor"].Value;
            }
            catch (Exception ex)
            {
                logger.Error("FolderOperatorController GetDescriptor(): ex.Message:" + ex.Message);
                return null;
            }
        }
    }
}
