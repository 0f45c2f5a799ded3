/*
 * Checks FolderOperatorController through System.Management. Each test makes fresh temporary
 * folders and uses its own share names, because shares outlast each test. Users go in by name
 * alone and are expected back as BUILTIN\name, in the order given. The expected codes are 0 for
 * success and -1 for the controller's own failures; a WMI return code is passed on unchanged. The
 * helper Users reads results through the controller, while MaximumAllowed reads them straight from
 * the Win32_Share listing.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using Xunit;

using SELLELOR.Data.EnvironmentData.ValueObject;
using SELLELOR.Data.FolderOperator;
using UserNameParam = SELLELOR.Data.EnvironmentData.ValueObject.MonitoringFolderValue.UserNameParam;

namespace SELLELOR.Data.Tests
{
    // Runs with the host name BUILTIN (see README.md), so that a local user "Users" is BUILTIN\Users.
    public class FolderOperatorTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own controller,
        /// but shares made by earlier tests remain.
        /// </summary>
        private readonly FolderOperatorController controller = new FolderOperatorController();

        private static string NewFolder()
        {
            // A GUID in "N" form gives a new, unique folder name on each call; the folders are
            // left in place afterwards.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        private static MonitoringFolderValue Value(string shareName, string folderPath, params string[] users)
        {
            var value = new MonitoringFolderValue { ShareName = shareName, FolderPath = folderPath };
            // Users get only a name; sDomainName keeps its empty default.
            value.UserName.AddRange(users.Select(user => new UserNameParam { sUserName = user }));
            return value;
        }

        private string[] Users(string shareName, bool bAllUser)
        {
            // A null result from GetFolderUserData would make Select throw here, so the
            // unknown-share case calls the controller directly.
            return controller.GetFolderUserData(shareName, bAllUser).Select(user => user.sDomainName + "\\" + user.sUserName).ToArray();
        }

        private static object MaximumAllowed(string shareName)
        {
            // Single throws unless exactly one share has that name, and == compares it
            // case-sensitively.
            return new ManagementObjectSearcher("SELECT * FROM Win32_Share").Get().Cast<ManagementObject>().Single(share => (string)share["Name"] == shareName)["MaximumAllowed"];
        }

        private string NewShare(string shareName, params string[] users)
        {
            string folder = NewFolder();
            // Asserting success here makes a failed setup stop the test at once, not at a later,
            // less clear assertion.
            Assert.Equal(0, controller.SetShareFolder(Value(shareName, folder, users)));
            return folder;
        }

        [Fact]
        public void SetShareFolder_SharesWithEachUser_HiddenNameEndsWithDollar()
        {
            var value = Value("SetHidden", NewFolder(), "Users");
            // a local user as GetFolderUserData returns it, with the host's name as its domain
            value.UserName.Add(new UserNameParam { sDomainName = "BUILTIN", sUserName = "Administrators" });
            // Asks for a hidden share; the test expects SetShareFolder to append "$" to
            // value.ShareName in place, so later lookups use the new name.
            value.HidenFolder = true;

            Assert.Equal(0, controller.SetShareFolder(value));
            Assert.Equal("SetHidden$", value.ShareName);
            Assert.Equal(new[] { "BUILTIN\\Users", "BUILTIN\\Administrators" }, Users("SetHidden$", true));
        }

        [Fact]
        public void SetShareFolder_Errors()
        {
            // A folder that does not exist is expected to give -1 rather than a WMI return code.
            Assert.Equal(-1, controller.SetShareFolder(Value("SetMissing", Path.Combine(NewFolder(), "missing"), "Users")));
            // an account that does not map has no SID: WMI refuses the access (21), and that code is passed on
            Assert.Equal(21, controller.SetShareFolder(Value("SetUnknownUser", NewFolder(), "NoSuchUser")));
        }

        [Fact]
        public void GetFolderUserData_LeavesOutReadOnlyUsersUnlessAllAsked()
        {
            NewShare("GetReadOnly", "Users", "Administrators");
            // Adds a read-only user without the controller: the share's security descriptor is
            // read, an ACE is appended and the result is written back with SetShareInfo.
            var securitySetting = new ManagementObject(@"\root\cimv2:Win32_LogicalShareSecuritySetting.Name='GetReadOnly'");
            // The descriptor holds a copy of the DACL, so changing it alters nothing until
            // SetShareInfo stores it.
            var descriptor = (ManagementBaseObject)securitySetting.InvokeMethod("GetSecurityDescriptor", null, null)["Descriptor"];
            // The test expects this SID back as BUILTIN\Guests.
            var sid = new SecurityIdentifier("S-1-5-32-546");
            var sidBinary = new byte[sid.BinaryLength];
            sid.GetBinaryForm(sidBinary, 0);
            var trustee = new ManagementClass("Win32_Trustee");
            trustee["SID"] = sidBinary;
            var readAce = new ManagementClass("Win32_Ace");
            // A user with only this access mask is expected to be left out when bAllUser is false
            // and listed when it is true.
            readAce["AccessMask"] = 1179817u;
            readAce["Trustee"] = trustee;
            // The DACL is an array, so Concat builds a longer one that replaces it.
            descriptor["DACL"] = ((ManagementBaseObject[])descriptor["DACL"]).Concat(new[] { readAce }).ToArray();
            var share = new ManagementObject(@"\root\cimv2:Win32_Share.Name='GetReadOnly'");
            // Arguments go in the order MaximumAllowed, Description, Access; the result is
            // compared with 0u because ReturnValue is a uint.
            Assert.Equal(0u, share.InvokeMethod("SetShareInfo", new object[] { null, "", descriptor }));

            Assert.Equal(new[] { "BUILTIN\\Users", "BUILTIN\\Administrators" }, Users("GetReadOnly", false));
            Assert.Equal(new[] { "BUILTIN\\Users", "BUILTIN\\Administrators", "BUILTIN\\Guests" }, Users("GetReadOnly", true));
            // An unknown share is expected to give null, not an empty list.
            Assert.Null(controller.GetFolderUserData("GetUnknown", true));
        }

        [Fact]
        public void AddFolderUserData_KeepsOldUsersAndAddsNew()
        {
            NewShare("AddUsers", "Users");

            // No FolderPath is given: adding users is expected to need only the share name.
            var value = Value("AddUsers", null, "Administrators");
            value.UserName.Add(new UserNameParam { sDomainName = "BUILTIN", sUserName = "Guests" });

            Assert.Equal(0, controller.AddFolderUserData(value));
            Assert.Equal(new[] { "BUILTIN\\Users", "BUILTIN\\Administrators", "BUILTIN\\Guests" }, Users("AddUsers", true));
            // a share with no limit of users keeps none
            Assert.Null(MaximumAllowed("AddUsers"));
            // An empty user list, and then an unknown share, are each expected to fail with -1.
            Assert.Equal(-1, controller.AddFolderUserData(Value("AddUsers", null)));
            Assert.Equal(-1, controller.AddFolderUserData(Value("AddUnknown", null, "Users")));
        }

        [Fact]
        public void DeleteFolderUserData_RemovesGivenUsersOnly()
        {
            NewShare("DeleteUsers", "Users", "Administrators", "Guests");
            var value = Value("DeleteUsers", null, "Guests");
            // a user as GetFolderUserData returns it, with the host's name as its domain
            value.UserName.Add(new UserNameParam { sDomainName = "BUILTIN", sUserName = "Users" });

            // Both forms of user, name-only and domain-qualified, are expected to match the users
            // already on the share.
            Assert.Equal(0, controller.DeleteFolderUserData(value));
            Assert.Equal(new[] { "BUILTIN\\Administrators" }, Users("DeleteUsers", true));
            // Rewriting the users after a delete must not set a user limit either.
            Assert.Null(MaximumAllowed("DeleteUsers"));
            Assert.Equal(-1, controller.DeleteFolderUserData(Value("DeleteUsers", null)));
            Assert.Equal(-1, controller.DeleteFolderUserData(Value("DeleteUnknown", null, "Users")));
        }

        [Fact]
        public void CheckDuplicateKey_IgnoresCase()
        {
            string folder = NewShare("CheckKey", "Users");

            // Both the name and the path are expected to match whatever their letter case.
            Assert.True(controller.CheckDuplicateKey("Name", "checkKEY"));
            Assert.True(controller.CheckDuplicateKey("Path", folder.ToUpper()));
            Assert.False(controller.CheckDuplicateKey("Name", "CheckKeyUnused"));
        }

        [Fact]
        public void DeleteShareFolder_RemovesShare()
        {
            string folder = NewShare("DeleteShare", "Users");

            Assert.Equal(0, controller.DeleteShareFolder("DeleteShare"));
            Assert.False(controller.IsShareFolder(folder));
            // Deleting the same share a second time is expected to give -1.
            Assert.Equal(-1, controller.DeleteShareFolder("DeleteShare"));
        }

        [Fact]
        public void IsShareFolder_AndGetShareName()
        {
            string folder = NewShare("IsShared", "Users");
            string other = NewFolder();

            Assert.True(controller.IsShareFolder(folder));
            Assert.Equal("IsShared", controller.GetShareName(folder));
            Assert.False(controller.IsShareFolder(other));
            Assert.Null(controller.GetShareName(other));
            // A path that does not exist is expected to give false rather than an exception.
            Assert.False(controller.IsShareFolder(Path.Combine(other, "missing")));
        }

        [Fact]
        public void DeleteRecyclebinFiles_EmptiesSettingsFolder()
        {
            string settingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RecycleBinSettings.xml");
            // The shipped settings are kept so the finally block can restore them even when an
            // assertion fails, leaving the file as it was for other tests and runs.
            string shipped = File.ReadAllText(settingsFile);
            try
            {
                // With the shipped settings, nothing is expected to be emptied, so the call gives
                // false.
                Assert.False(controller.DeleteRecyclebinFiles());

                string recycleBin = NewFolder();
                File.WriteAllText(Path.Combine(recycleBin, "a.txt"), "a");
                // A subfolder holding a file checks that emptying also removes folders, not just
                // top-level files.
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(recycleBin, "Old")).FullName, "b.txt"), "b");
                // Replace only takes effect if the shipped file holds an empty FolderPath element;
                // otherwise the settings stay unchanged and the next assertion fails.
                File.WriteAllText(settingsFile, shipped.Replace("<FolderPath></FolderPath>", "<FolderPath>" + recycleBin + "</FolderPath>"));
                Assert.True(controller.DeleteRecyclebinFiles());
                Assert.Empty(Directory.GetFileSystemEntries(recycleBin));

                Directory.Delete(recycleBin);
                // Once the configured folder is gone, the call is expected to return false.
                Assert.False(controller.DeleteRecyclebinFiles());
            }
            finally
            {
                File.WriteAllText(settingsFile, shipped);
            }
        }
    }
}
