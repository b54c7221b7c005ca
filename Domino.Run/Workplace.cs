/*
 * Singleton for the local workplace. It combines a root folder taken from Startup, the workplace
 * XML settings, a "workplace" log, and a WorkgroupInfo for the shared folder that is built last
 * and receives this instance. GetPath builds paths under the root. The copy helpers bring files
 * from the workgroup into the same relative path locally, skip files that already exist, and log
 * the outcome. Changing the type or share setting writes to the XML and refreshes the workgroup.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace Domino.Run
{
 
    public class Workplace
    {
        public static class Word
        {
            public const string Workplace = "workplace";
            public const string WorkplaceXml = "workplace.xml";

            public const string Workgroup = "workgroup";
            public const string WorkgroupXml = "workgroup.xml";


            /// <summary>
            /// Display names for the three workplace types, in the order of TypeSlave, TypeMaster
            /// and TypeSingle.
            /// </summary>
            public const string SlaveTypeName = "Корпоративный";
            public const string MasterTypeName = "Административный";
            public const string SingleTypeName = "Индивижуальный";
            public const string TypeAttribute = "type";
            public const string IpAdressAttribute = "adress";
            public const string Home = "home";
            public const string CompanyNode = "company";
            public const string Hasp = "hasp";

            public const string CommonFolderAttribute = "share";
        }

        //Типы рабочих мест
        public const int TypeSlave = 0;
        public const int TypeMaster = 1;
        public const int TypeSingle = 2;

        public const int TypeDefault = 0;

        /// <summary>
        /// Stored types outside 0 to 2 are read back as TypeDefault.
        /// </summary>
        private const int TYPE_COUNT = 3;

        public string[] TypeNames = { "Корпоративный", "Административный", "Индивижуальный" };

        /// <summary>
        /// One flag per workplace type, in TypeNames order.
        /// </summary>
        private bool[] sync_needed = { true, true, false };

        /// <summary>
        /// Folders of the library that runs in the product program.
        /// </summary>
        public static class DIRECTORY
        {
            /// <summary>
            /// Each property goes through the singleton, so the first access creates the Workplace.
            /// </summary>
            public static string HOME { get { return System.GetPath(Folder.Home); } }
            public static string DEFAULTS { get { return System.GetPath("defaults"); } }
            public static string DICTIONARIES { get { return System.GetPath("dictionaries"); } }
        }

        /// <summary>
        /// These values come from the workplace XML on every read.
        /// </summary>
        public static string Lang { get { return System.Xml.GetProp("lang"); } }
        public static string Translator { get { return System.Xml.GetProp("translator"); } }
        public static string Country { get { return System.Xml.GetProp("country"); } }

        /// <summary>
        /// The "database" node with this id under "databases"; a missing id throws.
        /// </summary>
        public static WorkplaceDatabaseInfo GetDatabaseInfo(string id)
        {
            XmlNodeList nodes = System.Xml.SelectNodes("databases", "database");

            if (nodes != null)
            {
                foreach (XmlNode node in nodes)
                {
                    XmlAttribute attr = node.Attributes["id"];

                    // The first node with an exactly matching id wins, and the comparison is
                    // case-sensitive.
                    if (attr != null && attr.Value == id)
                        return new WorkplaceDatabaseInfo(node);
                }
            }

            throw new ArgumentException(string.Format("database \"{0}\" is not defined", id));
        }

        public static string ConnectionString(string server)
        {
            // Example: "srv" gives "Data Source=srv". Nothing else is added to the string.
            return "Data Source=" + server;
        }

        #region Singleton

        public static Log Log
        {
            get 
            {
                return System.WorkplaceLog;
            }
        }

        /// <summary>
        /// Same lazy creation as System, for callers that only need the instance to exist.
        /// </summary>
        public static void Initialize()
        {
            if (GLOBAL == null)
                GLOBAL = new Workplace();
        }

        public static Workplace System
        {
            get
            {
                if (GLOBAL == null)
                {
                    GLOBAL = new Workplace();
                }

                return GLOBAL;
            }
        }

        private static Workplace GLOBAL = null;
        #endregion

        string user_data_path = string.Empty;
        string program_data_path = string.Empty;

        /// <summary>
        /// Field initializers run before the constructor body, so this log exists before root is
        /// set. LogPath reads Startup.Workplace directly, so it does not depend on root.
        /// </summary>
        public Log WorkplaceLog = Log.Create("workplace");
        public WorkplaceXmlDoc Xml = new WorkplaceXmlDoc(Word.Workplace);

        private string root = string.Empty;


        private WorkgroupInfo workgroup = null;

        private Workplace()
        {
            root = Startup.Workplace;
            // CommonAppDataPath and UserAppDataPath end in a version folder; taking the parent
            // drops it, so data is shared across versions.
            program_data_path = Path.GetDirectoryName(Application.CommonAppDataPath);
            user_data_path = Path.GetDirectoryName(Application.UserAppDataPath);

            // Settings load before the workgroup is built, so WorkgroupInfo is created with root
            // and the loaded XML already in place.
            Xml.Load();
            Directory.CreateDirectory(GetPath(Folder.Home));

            workgroup = new WorkgroupInfo(this);

        }

        public void Save()
        {
            Xml.Save();
            workgroup.Save();
        }

        private bool CopyFile(string from, string to)
        {
            try
            {
                // Unlike the other copy helpers, this one overwrites an existing target.
                File.Copy(from, to, true);
                WorkplaceLog.WriteLine("{0} => {1} ... done", from, to);
                return true;
            }
            catch (Exception e)
            {
                WorkplaceLog.WriteLine("{0} => {1} ... {2}", from, to, e.Message);
                return false;
            }
        }

        /// <summary>
        /// A single-level version of CopyDirectory that ignores every error.
        /// </summary>
        private static void CopyFiles(DirectoryInfo share, DirectoryInfo local)
        {
            try
            {
                if (!share.Exists)
                    return;

                local.Create();

                foreach (var f in share.GetFiles())
                {
                    var dest_name = Path.Combine(local.FullName, f.Name);

                    if (File.Exists(dest_name))
                        continue;

                    f.CopyTo(dest_name);
                }
            }
            catch { }
        }

        public static void CopyDirectory(string from, string to)
        {
            Log log = System.WorkplaceLog;

            try
            {
                // A missing source or a failed copy is logged as failed.
                bool done = CopyDirectory(new DirectoryInfo(from), new DirectoryInfo(to));
                log.WriteLine("{0} => {1} ... {2}", from, to, done ? "done" : "failed");
            }
            catch (Exception e)
            {
                log.WriteLine("{0} => {1} ... {2}", from, to, e.Message);
            }
        }

        /// <summary>
        /// Copies recursively and keeps files that already exist. It returns false for a missing
        /// source, any exception or a failing subfolder, stops at the first failure, and leaves
        /// files already copied in place.
        /// </summary>
        public static bool CopyDirectory(DirectoryInfo from, DirectoryInfo to)
        {
            try
            {
                if (!from.Exists)
                    return false;

                to.Create();

                foreach (var f in from.GetFiles())
                {
                    var dest_name = Path.Combine(to.FullName, f.Name);

                    if (File.Exists(dest_name))
                        continue;

                    f.CopyTo(dest_name);
                }

                foreach (var d in from.GetDirectories())
                {
                    var dest = new DirectoryInfo(Path.Combine(to.FullName, d.Name));

                    if (!CopyDirectory(d, dest))
                        return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the share's files that the workplace lacks; files already present are kept.
        /// Errors are swallowed silently.
        /// </summary>
        public void SyncCommonFiles(string dir_name, string pattern)
        {
            try
            {
                // The share path comes from the workgroup, and the local path is root\dir_name.
                DirectoryInfo share = new DirectoryInfo(workgroup.GetPath(dir_name));
                DirectoryInfo local = new DirectoryInfo(GetPath(dir_name));

                if (!share.Exists)
                    return;

                local.Create();

                // Only top-level files matching the pattern are considered; subfolders are not
                // copied.
                foreach (var f in share.GetFiles(pattern))
                {
                    var dest_name = Path.Combine(local.FullName, f.Name);

                    if (File.Exists(dest_name))
                        continue;

                    f.CopyTo(dest_name);
                }
            }
            catch { }
        }

        public void SyncCommonDirectory(string dir_name)
        {
            DirectoryInfo share = null, local = null;
            try
            {
                share = new DirectoryInfo(workgroup.GetPath(dir_name));
                var dest = GetPath(dir_name);
                local = new DirectoryInfo(dest);

                // Listing the share first makes a missing share throw, so that case is logged with
                // its error message.
                var files = share.GetFiles("*", SearchOption.AllDirectories);

                CopyDirectory(share, local);
                WorkplaceLog.WriteLine("{0} -> {1}", share, local);
            }
            catch (Exception e)
            {
                WorkplaceLog.WriteLine("{0} -> {1} : {2}", 
                    share,
                    local,
                    e.Message);
            }
        }

        /// <summary>
        /// Same as SyncCommonDirectory without the listing, so a missing share is logged only as
        /// the share and local pair.
        /// </summary>
        public void CopySharedDirectory(string dir_name)
        {
            DirectoryInfo share = null, local = null;

            try
            {
                share = new DirectoryInfo(workgroup.GetPath(dir_name));
                var dest = GetPath(dir_name);
                local = new DirectoryInfo(dest);

                CopyDirectory(share, local);
                WorkplaceLog.WriteLine("{0} -> {1}", share, local);

            }
            catch (Exception e)
            {
                WorkplaceLog.WriteLine("{0} -> {1} : {2}",
                    share,
                    local,
                    e.Message);
            }
        }

        public enum Folder
        {
            Root,
            Home,
            Sft,
            Product,
            UserData,
            ProgramData
        }

        public Int32 ChangeType(Int32 new_type)
        {
            Int32 old_type; 
            
            Xml.GetProp("type", out old_type);

            // An unchanged type returns at once, without writing the XML or refreshing the
            // workgroup.
            if (old_type == new_type)
                return old_type;

            Xml.SetProp("type", new_type.ToString());

            // The workgroup is refreshed after every change of the type or share setting.
            workgroup.Refresh();
            
            return new_type;
        }

        public Int32 Type
        {
            get
            {
                try
                {
                    Int32 type;

                    Xml.GetProp("type", out type );
                    
                    // Example: a stored 5 is out of range and reads as 0. A failure to read also
                    // returns TypeSlave, which is 0.
                    type = type >= 0 && type < TYPE_COUNT ? type : TypeDefault;
                    
                    return type;
                }
                catch { return TypeSlave; }
            }

            set 
            {
                ChangeType(value);
            }
        }

        public string Name
        {
            get
            {
                string name = Xml.GetProp("name");
                // Falls back to the machine name when the setting is blank.
                return string.IsNullOrWhiteSpace(name) ? Environment.MachineName : name;
            }
        }

        public string WorkgroupPath
        {
            get 
            {
                return Xml.GetProp("share");
            }
            set
            {
                Xml.SetProp("share", value);
                workgroup.Refresh();
            }
        }

        public DirectoryInfo CreateDirectory(string name)
        {
            string path = Path.Combine(root, name);
            // Nested names work, because Directory.CreateDirectory creates every missing parent.
            Directory.CreateDirectory(path);
            return new DirectoryInfo(path);
        }

        public string GetPath(Folder folder, params string[] paths)
        {
            switch (folder)
            {
                // Example: GetPath(Folder.Home, "a") gives root\home\a. With no paths, the result
                // is root\home.
                case Folder.Root: return Path.Combine(root, Path.Combine(paths));
                case Folder.Home: return Path.Combine(root, "home", Path.Combine(paths));
                case Folder.Sft: return Path.Combine(root, "sft", Path.Combine(paths));
                case Folder.Product: return Path.Combine(root, "product", Path.Combine(paths));
                case Folder.UserData: return Path.Combine(user_data_path, Path.Combine(paths));
                case Folder.ProgramData: return Path.Combine(program_data_path, Path.Combine(paths));
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Relative to root. A call whose first argument is a Folder value binds to the overload
        /// above.
        /// </summary>
        public string GetPath(params string[] paths)
        {
            return Path.Combine(root, Path.Combine(paths));
        }

        public static WorkgroupInfo Workgroup
        {
            get
            {
                return System.workgroup;
            }
        }

        public string SftDirectory
        {
            get
            {
                try
                {
                    var dir = GetPath(Folder.Sft);
                    // Returns the sft folder only if it directly holds at least one file. A
                    // missing folder throws and gives an empty string.
                    var exist = Directory.GetFiles(dir);

                    if (exist.Length > 0) 
                        return dir;

                    return string.Empty;
                }
                catch { return string.Empty; }
            }
        }
    }
}
