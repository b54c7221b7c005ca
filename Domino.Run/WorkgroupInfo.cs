/*
 * Keeps the workgroup's XML settings, which are shared by the workplaces of a group, and copies
 * them between the share and the local workplace folder. Refresh reads the share root from the
 * workplace settings, pulls the file from the share unless the workplace type is single, and then
 * loads it; Save writes locally and pushes the file back under the same condition. Paths on the
 * share are built from that root, so they are empty or fail until Refresh has set it. The HASP
 * properties read and write the key settings and can generate a nethasp.ini file from them.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using BytesRoad.Net.Ftp;

namespace Domino.Run
{
    /// <summary>
    /// Информация по рабочей группе
    /// </summary>
    public class WorkgroupInfo
    {
        /// <summary>
        /// Valid HASP types are 0 to HASP_TYPE_COUNT - 1; each one is also the index of its label
        /// in HaspTypeNames.
        /// </summary>
        public const int HaspTypeLocal = 0;
        public const int HaspTypeWindows = 1;
        public const int HaspTypeLinux = 2;
        private const int HaspTypeDefault = HaspTypeLocal;
        private const int HASP_TYPE_COUNT = 3;

        private Workplace workplace = null;
        private Log log = null;
        public WorkplaceXmlDoc Xml = new WorkplaceXmlDoc("workgroup");
        private string root = null;
        public CompanyInfo Company { get { return company; } }
        private CompanyInfo company = null;
        public string[] HaspTypeNames = new string[] { "Локальный", "Windows сервер", "Linux сервер"};

        internal WorkgroupInfo(Workplace workplace)
        {
            this.workplace = workplace;
            log = workplace.WorkplaceLog;
            // Refresh runs first, so root and Xml are already loaded when CompanyInfo receives
            // this instance.
            Refresh();
            company = new CompanyInfo(workplace, this);
        }

        public void Refresh()
        {
            root = workplace.Xml.GetProp("share");
            // A single workplace reads no share, and the local copy is loaded as is.
            if (workplace.Type != Workplace.TypeSingle)
                DownloadFile(Xml.FileName);
            Xml.Load();
        }

        public void Save()
        {
            // The upload only happens after a successful local save.
            if (Xml.Save())
                if (workplace.Type != Workplace.TypeSingle)
                    UploadFile(Xml.FileName);
        }

        /// <summary>
        /// Copies share to local, overwriting. Any failure is only logged, so callers cannot tell
        /// whether the local copy is fresh.
        /// </summary>
        public void DownloadFile(string path)
        {
            string src = GetPath(path);
            string dst = workplace.GetPath(path);
            try 
            { 
                File.Copy(src, dst, true);
                log.WriteLine("{0} => {1} ... done", src, dst);
            }
            catch (Exception e) { log.WriteLine("{0} => {1} ... {2}", src, dst, e.Message); }
        }

        /// <summary>
        /// Mirror of DownloadFile, local to share; failures are likewise only logged.
        /// </summary>
        public void UploadFile(string path)
        {
            string src = workplace.GetPath(path);
            string dst = GetPath(path);
            try 
            { 
                File.Copy(src, dst, true);
                log.WriteLine("{0} => {1} ... done", src, dst);
            }
            catch (Exception e) { log.WriteLine("{0} => {1} ... {2}", src, dst, e.Message); }
        }

        /// <summary>
        /// Unlike the overload below, this one neither checks root nor catches. With root
        /// \\srv\share, Product and {"a","b.xml"} give \\srv\share\product\a\b.xml. Any other enum
        /// value yields an empty string.
        /// </summary>
        public string GetPath(Folder folder, params string[] paths)
        {
            switch (folder)
            {
                case Folder.Root:       return Path.Combine(root, Path.Combine(paths));
                case Folder.Product:    return Path.Combine(root, "product", Path.Combine(paths));
            }
            return string.Empty;
        }

        public string GetPath(params string[] paths)
        {
            // A blank root or invalid path characters give an empty string rather than an
            // exception.
            try { return string.IsNullOrWhiteSpace(root) ? string.Empty : Path.Combine(root, Path.Combine(paths)); }
            catch { return string.Empty; }
        }

        public int HaspType
        {
            get
            {
                int res;
                // A missing value or one out of range falls back to local; for example, a stored 5
                // reads as 0.
                if (!Xml.GetProp("hasp", "type", out res)) return HaspTypeDefault;
                if (res < 0 || res >= HASP_TYPE_COUNT) return HaspTypeDefault;
                return res;
            }
            set
            {
                // Out-of-range values are stored as the default, so the file never holds an
                // invalid type.
                int tp = (value >= 0 && value < HASP_TYPE_COUNT) ? value : HaspTypeDefault;
                Xml.SetProp("hasp", "type", tp.ToString());
            }
        }

        public string HaspAdress
        {
            get { return Xml.GetProp("hasp", "adress"); }
            set { Xml.SetProp("hasp", "adress", value); }
        }

        public string HaspFileName
        {
            // Each read rewrites nethasp.ini in the workplace home folder. It returns null when no
            // address is set, and an empty string if reading or writing fails.
            get
            {
                try 
                { 
                    string res = Xml.GetProp("hasp", "adress");
                    string tcp = Xml.GetProp("hasp", "tcp");
                    if (string.IsNullOrWhiteSpace(res)) return null;
                    string sini = workplace.GetPath(Workplace.Folder.Home, "nethasp.ini");
                    using (StreamWriter f = System.IO.File.CreateText(sini))
                    {
                        f.WriteLine("[NH_COMMON]");
                        f.WriteLine("NH_IPX = Disabled");
                        f.WriteLine("NH_NETBIOS = Disabled");
                        f.WriteLine("H_TCPIP = Enabled");
                        f.WriteLine("[NH_TCPIP]");
                        f.WriteLine("NH_SERVER_ADDR = " + res);
                        f.WriteLine("NH_TCPIP_METHOD = " + tcp);
                        f.WriteLine("NH_USE_BROADCAST = Disabled");
                        f.Close();
                    }
                    return sini;
                } 
                catch { return string.Empty; }
            }
        }

        public enum Folder
        {
            Root,
            Product
        }       
    }
}
