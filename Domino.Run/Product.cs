/*
 * Describes a product by name and version pattern, and finds the newest matching version stored
 * under a workplace or the shared workgroup folder. Versions are subfolders of product\<name> (or
 * of bin) on two levels: a platform folder and, unless the version found at the first level is
 * Completed, version folders inside it. FindLatestVersions fills LocalVersion and CommonVersion.
 * LocalPath is built from LocalVersion, and Run starts domino8.exe from that folder. ProductList
 * reads product entries from the workgroup XML.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace Domino.Run
{
    public class Product
    {
        public static List<Product> ProductList
        {
            get
            {
                // A new list is built from the XML on every get.
                List<Product> list = new List<Product>();

                WorkplaceXmlDoc doc = Workplace.Workgroup.Xml;

                foreach (XmlNode node in doc.SelectNodes("products", "product"))
                    list.Add(new Product(node));

                return list;
            }
        }

        /// <summary>
        /// These initializers go through Workplace.System, so constructing any Product first
        /// creates the workplace singleton and its log.
        /// </summary>
        Workplace workplace = Workplace.System;
        Log log = Workplace.System.WorkplaceLog;

        public string Name = string.Empty;
        public ProductVersion Version = ProductVersion.Empty;
        public ProductVersion CommonVersion = ProductVersion.Empty;
        public ProductVersion LocalVersion = ProductVersion.Empty;

        public Product(string name, ProductVersion version)
        {
            this.Name = name;
            this.Version = version;
        }

        /// <summary>
        /// Example: "Shop.8.1" is lowercased and split at the first dot into "shop" and "8.1". With
        /// no dot, items[1] throws after Name is set, so Name is "shop" and Version stays Empty.
        /// </summary>
        public Product(string fullname)
        {
            char[] dot = { '.' };
            try
            {
                string[] items = fullname.ToLower().Split(dot, 2);
                Name = items[0];
                Version = new ProductVersion(items[1]);
            }
            catch { }
        }
        public Product(XmlNode node)
        {
            try
            {
                // A missing attribute throws, and the exception is swallowed. Name may then be set
                // while Version stays Empty.
                Name = node.Attributes["name"].Value;
                Version = new ProductVersion(node.Attributes["version"].Value);
            }
            catch { }
        }
        private Process TryRun(string program, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(program);
            // The process runs with the workplace home folder as its working directory.
            start.WorkingDirectory = workplace.GetPath(Workplace.Folder.Home);
            start.Arguments = arguments;
            try
            {
                log.WriteLine("run \"" + program + " " + arguments + "\" ...");
                return Process.Start(start);
            }
            catch (Exception ex)
            {
                // A start failure is logged and reported to Run's caller as null.
                log.WriteLine(ex.Message);
            }
            return null;
        }
        public Process Run(string options)
        {
            // Looks first at the root of the local version folder and then in its bin subfolder.
            // If neither file exists, the start attempt fails and null is returned.
            string dom = combine(LocalPath, "domino8.exe");
            if (!File.Exists(dom))
                dom = combine(LocalPath, "bin", "domino8.exe");

            // The first argument is the project folder for this product inside the local version,
            // quoted as it may hold spaces, followed by the pass-through options.
            return TryRun(dom, "\"" + combine(LocalPath, "project", Name) + "\" " + options);
        }
        public void FindLatestVersions()
        {
            // The local version is searched under this workplace's root, the common one under the
            // workgroup's root.
            LocalVersion = find_latest_version(workplace.GetPath());
            CommonVersion = find_latest_version(Workplace.Workgroup.GetPath());
        }
        private string combine(params string[] path)
        {
            return System.IO.Path.Combine(path);
        }
        private ProductVersion find_latest_version(string workplace)
        {
            // Starting from Empty, keeps the greatest version among the subfolders that
            // Version.Contain accepts.
            ProductVersion ver = ProductVersion.Empty;
            try
            {
                string product = combine(workplace, Path);

                DirectoryInfo[] dirs = new DirectoryInfo(product).GetDirectories();

                foreach (var d in dirs)
                {
                    var v = new ProductVersion(d.Name);

                    if (!Version.Contain(v))
                        continue;

                    if (v > ver)
                        ver = v;
                }

                // Nothing found, or a result whose Minor is int.MinValue, counts as not found.
                if (ProductVersion.IsNullOrEmpty(ver) || ver.Minor == int.MinValue)
                    return ProductVersion.Empty;

                // A Completed version ends the search. Otherwise its PlatformVersion subfolder is
                // searched for a greater matching version, and the platform-level result is kept
                // if none is found.
                if (ver.Completed)
                    return ver;

                string platform = combine(product, ver.PlatformVersion);

                dirs = new DirectoryInfo(platform).GetDirectories();

                foreach (var d in dirs)
                {
                    var v = new ProductVersion(d.Name);

                    if (!Version.Contain(v))
                        continue;

                    if (v > ver)
                        ver = v;
                }

                if (ver.Minor == int.MinValue)
                    return ProductVersion.Empty;

                return ver;
            }
            catch 
            {
                // Any I/O error, such as a missing product folder, gives Empty.
                return ProductVersion.Empty;
            }
        }

        /// <summary>
        /// The caller supplies the listing: it receives path segments ("product", Name and
        /// optionally the platform) and returns directory names.
        /// </summary>
        public delegate string[] GetDirectories(params string[] paths);
	
        /// <summary>
        /// Same two-level search as find_latest_version, with the folder listing injected. It uses
        /// "product" even for the name "bin", unlike Path.
        /// </summary>
        public ProductVersion FindLatestVersion(GetDirectories get_directories)
        {
            ProductVersion ver = ProductVersion.Empty;
            try
            {
                var product = get_directories("product", Name);

                foreach (var d in product)
                {
                    var v = new ProductVersion(d);

                    if (!Version.Contain(v))
                        continue;

                    if (v > ver)
                        ver = v;
                }

                if (ProductVersion.IsNullOrEmpty(ver) || ver.Minor == int.MinValue)
                    return ProductVersion.Empty;

                if (ver.Completed)
                    return ver;

                var platform = get_directories("product", Name, ver.PlatformVersion);

                foreach (var d in platform)
                {
                    var v = new ProductVersion(d);

                    if (!Version.Contain(v))
                        continue;

                    if (v > ver)
                        ver = v;
                }

                if (ver.Minor == int.MinValue)
                    return ProductVersion.Empty;

                return ver;
            }
            catch
            {
                return ProductVersion.Empty;
            }
        }

        public Product FindLatestVersion(string workplace)
        {
            ProductVersion ver = find_latest_version(workplace);
            
            // Wraps the version found in a new Product with the same name.
            return ver == null ? null : new Product(Name, ver);
        }
        public string Path
        {
            get 
            {
                // The "bin" product lives directly under the workplace root, and every other name
                // under product\<name>.
                if (Name == "bin")
                    return Name;
                else
                    return System.IO.Path.Combine("product", Name);
            }
        }
        public string LocalPath
        {
            get
            {
                // Example: Name "shop" gives <root>\product\shop\<LocalVersion.Path>. The string
                // arguments select the params overload of GetPath.
                return workplace.GetPath(Path, LocalVersion.Path);
            }
        }
        public override string ToString()
        {
            return Name + "." + Version;
        }
    }
}
