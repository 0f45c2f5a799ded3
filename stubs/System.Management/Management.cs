// Stand-in for Windows' WMI (System.Management) where the build is not on Windows: only the members that
// SELLELOR.Data's FolderOperatorController calls, over an in-process, thread-safe table of shares that does
// the work of WMI's Win32_Share and Win32_LogicalShareSecuritySetting.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class InvokeMethodOptions
    {
    }

    public class PropertyData
    {
        public object Value { get; internal set; }
    }

    public class PropertyDataCollection
    {
        private readonly ManagementBaseObject owner;

        internal PropertyDataCollection(ManagementBaseObject owner)
        {
            this.owner = owner;
        }

        public PropertyData this[string propertyName]
        {
            get { return new PropertyData { Value = owner[propertyName] }; }
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get
            {
                object value;
                // A property that was never set reads as null here; the real ManagementBaseObject
                // throws ManagementException for a property the object does not have.
                values.TryGetValue(propertyName, out value);
                return value;
            }
            // WMI keeps a value in its CIM type: an enum is kept as its number.
            set { values[propertyName] = value is Enum ? (object)Convert.ToUInt32(value) : value; }
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(this); }
        }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path)
        {
        }

        /// <summary>
        /// The scope's path is ignored and Connect does nothing, whereas the real class binds to
        /// the named WMI namespace and throws when it cannot.
        /// </summary>
        public void Connect()
        {
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly string className;
        private readonly string keyValue;

        // A path such as \root\cimv2:Win32_Share.Name='X', or a class name alone.
        public ManagementObject(string path)
        {
            string relativePath = path.Substring(path.IndexOf(':') + 1);
            int dot = relativePath.IndexOf('.');
            className = dot < 0 ? relativePath : relativePath.Substring(0, dot);
            keyValue = dot < 0 ? null : relativePath.Substring(dot + 1).Split('\'')[1];
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            var inParameters = new ManagementBaseObject();
            if (methodName == "SetShareInfo")
            {
                // Only SetShareInfo's positional arguments are mapped into parameters; any other
                // method gets none, where the real class maps arguments to every method's
                // in-parameters by order.
                inParameters["MaximumAllowed"] = args[0];
                inParameters["Description"] = args[1];
                inParameters["Access"] = args[2];
            }
            return InvokeMethod(methodName, inParameters, null)["ReturnValue"];
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            var outParameters = new ManagementBaseObject();
            outParameters["ReturnValue"] = ShareTable.Invoke(className + "." + methodName, keyValue, inParameters, outParameters);
            return outParameters;
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path) : base(path)
        {
        }

        public ManagementClass(ManagementPath path) : base(path.Path)
        {
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // An empty object comes back for any method name, not the real class's object holding
            // the named method's in-parameters.
            return new ManagementBaseObject();
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>
    {
    }

    public class ManagementObjectSearcher
    {
        private readonly string queryString;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : this(query.QueryString)
        {
        }

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            // Only this one query is accepted, in any letter case, and the scope is ignored; the
            // real searcher runs any WQL query in its scope.
            if (!string.Equals(queryString, "SELECT * FROM Win32_Share", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Invalid query: " + queryString);
            }
            return ShareTable.List();
        }
    }

    internal static class ShareTable
    {
        private const uint SUCCESS = 0;
        private const uint INVALID_ACCESS = 21;
        private const uint DUPLICATE_SHARE = 22;
        private const uint DIRECTORY_NOT_FOUND = 24;
        private const uint NET_NAME_NOT_FOUND = 25;

        private static readonly Dictionary<string, ManagementObject> shares =
            new Dictionary<string, ManagementObject>(StringComparer.OrdinalIgnoreCase);

        internal static uint Invoke(string method, string shareName, ManagementBaseObject inParameters, ManagementBaseObject outParameters)
        {
            lock (shares)
            {
                ManagementObject share = null;
                bool found = shareName != null && shares.TryGetValue(shareName, out share);
                switch (method)
                {
                    case "Win32_Share.Create":
                        string name = (string)inParameters["Name"];
                        if (shares.ContainsKey(name))
                        {
                            return DUPLICATE_SHARE;
                        }
                        if (!Directory.Exists((string)inParameters["Path"]))
                        {
                            return DIRECTORY_NOT_FOUND;
                        }
                        // The share is only recorded in this table; unlike WMI's
                        // Win32_Share.Create, no network share is made.
                        share = new ManagementObject(string.Format(@"\root\cimv2:Win32_Share.Name='{0}'", name));
                        share["Name"] = name;
                        share["Path"] = inParameters["Path"];
                        share["Type"] = Convert.ToUInt32(inParameters["Type"]);
                        uint result = SetShareInfo(share, inParameters);
                        if (result == SUCCESS)
                        {
                            shares.Add(name, share);
                        }
                        return result;
                    case "Win32_Share.SetShareInfo":
                        return found ? SetShareInfo(share, inParameters) : NET_NAME_NOT_FOUND;
                    case "Win32_Share.Delete":
                        return found && shares.Remove(shareName) ? SUCCESS : NET_NAME_NOT_FOUND;
                    case "Win32_LogicalShareSecuritySetting.GetSecurityDescriptor":
                        if (!found)
                        {
                            throw new ManagementException("Not found");
                        }
                        var descriptor = new ManagementBaseObject();
                        descriptor["ControlFlags"] = 4u;
                        descriptor["DACL"] = ((ManagementBaseObject[])share["DACL"]).Clone();
                        outParameters["Descriptor"] = descriptor;
                        return SUCCESS;
                    default:
                        throw new ManagementException("Invalid method: " + method);
                }
            }
        }

        // Takes MaximumAllowed, Description and the DACL of Access; an ACE whose trustee has no SID is refused.
        private static uint SetShareInfo(ManagementObject share, ManagementBaseObject inParameters)
        {
            var access = (ManagementBaseObject)inParameters["Access"];
            var acl = (ManagementBaseObject[])access?["DACL"] ?? new ManagementBaseObject[0];
            foreach (ManagementBaseObject ace in acl)
            {
                if (((ManagementBaseObject)ace?["Trustee"])?["SID"] == null)
                {
                    return INVALID_ACCESS;
                }
            }
            share["MaximumAllowed"] = inParameters["MaximumAllowed"];
            share["Description"] = inParameters["Description"];
            share["DACL"] = acl.Clone();
            return SUCCESS;
        }

        internal static ManagementObjectCollection List()
        {
            lock (shares)
            {
                var collection = new ManagementObjectCollection();
                collection.AddRange(shares.Values);
                return collection;
            }
        }
    }
}
