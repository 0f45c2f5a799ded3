/*
 * Runs a command-line walk-through of share handling. The first argument is the folder and the
 * second is the share name. Each remaining argument is an account, passed by name with an empty
 * domain. The program shares the folder with the first account, adds the others and prints the
 * users twice. It then tries lookups by path and name, removes the first account, deletes the
 * share and empties the recycle-bin folder. Every later call finds the share through the same
 * share name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SELLELOR.Data.EnvironmentData.ValueObject;
using SELLELOR.Data.FolderOperator;

namespace SELLELOR.Data.Example
{
    // Shares a folder with the given accounts, then calls each of FolderOperatorController's methods in turn.
    public class Program
    {
        public static int Main(string[] args)
        {
            // The folder, the share name and at least one account are required, since accounts[0]
            // is read unguarded later.
            if (args.Length < 3)
            {
                Console.WriteLine("usage: mono Example.exe FOLDER SHARE_NAME ACCOUNT [ACCOUNT ...]");
                return 2;
            }
            // Sets up log4net's default console logging, after the argument check and before any
            // controller call.
            log4net.Config.BasicConfigurator.Configure();

            string folderPath = args[0];
            string shareName = args[1];
            var accounts = args.Skip(2).Select(account => new MonitoringFolderValue.UserNameParam { sUserName = account }).ToList();
            var controller = new FolderOperatorController();

            var share = new MonitoringFolderValue { ShareName = shareName, FolderPath = folderPath };
            share.UserName.Add(accounts[0]);
            Console.WriteLine("SetShareFolder: " + controller.SetShareFolder(share));

            // With a single account this list is empty; FolderPath stays null because only the
            // share name and users are given.
            var others = new MonitoringFolderValue { ShareName = shareName, UserName = accounts.Skip(1).ToList() };
            Console.WriteLine("AddFolderUserData: " + controller.AddFolderUserData(others));
            Print("GetFolderUserData (all users)", controller.GetFolderUserData(shareName, true));
            Print("GetFolderUserData (more than read access)", controller.GetFolderUserData(shareName, false));

            Console.WriteLine("IsShareFolder: " + controller.IsShareFolder(folderPath));
            Console.WriteLine("GetShareName: " + controller.GetShareName(folderPath));
            Console.WriteLine("CheckDuplicateKey(Name): " + controller.CheckDuplicateKey("Name", shareName));
            Console.WriteLine("CheckDuplicateKey(Path): " + controller.CheckDuplicateKey("Path", folderPath));

            var first = new MonitoringFolderValue { ShareName = shareName };
            first.UserName.Add(accounts[0]);
            Console.WriteLine("DeleteFolderUserData: " + controller.DeleteFolderUserData(first));
            Print("GetFolderUserData (all users)", controller.GetFolderUserData(shareName, true));

            Console.WriteLine("DeleteShareFolder: " + controller.DeleteShareFolder(shareName));
            Console.WriteLine("IsShareFolder: " + controller.IsShareFolder(folderPath));
            Console.WriteLine("DeleteRecyclebinFiles: " + controller.DeleteRecyclebinFiles());
            return 0;
        }

        private static void Print(string title, List<MonitoringFolderValue.UserNameParam> users)
        {
            // A null list prints as "null"; a user with no domain shows as a backslash and the
            // name, such as "\Users".
            Console.WriteLine(title + ": " + (users == null ? "null" : string.Join(", ", users.Select(user => user.sDomainName + "\\" + user.sUserName))));
        }
    }
}
