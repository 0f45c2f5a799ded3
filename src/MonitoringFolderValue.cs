/*
 * Carries one share's name, folder path, hidden flag and users to and from the controller;
 * UserName starts as an empty list and each user's domain and name as empty strings.
 */
using System.Collections.Generic;

namespace SELLELOR.Data.EnvironmentData.ValueObject
{
    public class MonitoringFolderValue
    {
        public string ShareName { get; set; }
        public string FolderPath { get; set; }
        public bool HidenFolder { get; set; }
        public List<UserNameParam> UserName { get; set; } = new List<UserNameParam>();

        public class UserNameParam
        {
            public string sDomainName { get; set; } = string.Empty;
            public string sUserName { get; set; } = string.Empty;
        }
    }
}
