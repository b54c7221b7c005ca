/*
 * Tests the DominoRun.exe launcher together with the workplace, workgroup, log, version and
 * support-centre classes it relies on. The constructor calls TestWorkplace.Ensure so that its
 * static constructor lays out the shared test workplace before any test touches Workplace.System.
 * Launcher tests build their own workplace and share in a new temporary folder, copy the built
 * host files into a shared product version, run the launcher under mono and read the domino8.log
 * that the started program writes. The FTP test starts a python pyftpdlib server on a free
 * loopback port and kills it in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Domino.Run;
using Xunit;
using static Domino.Tests.TestWorkplace;

namespace Domino.Tests
{
    public class LauncherTests
    {
        public LauncherTests()
        {
            // Ensure has an empty body; calling it is enough to make the static constructor run
            // before the first test.
            Ensure();
        }

        /// <summary>
        /// The files are copied from the current directory into each shared version's bin folder,
        /// so they must exist there.
        /// </summary>
        public static readonly string[] Host = { "domino8.exe", "Domino.dll", "DominoRun.exe", "BytesRoad.Net.Ftp.dll", "FluentFTP.dll" };

        static string StartProduct(string wp, string product, string args = "")
        {
            // The old log is deleted first so that WaitForFile waits for the one this start
            // writes, rather than returning a leftover.
            string log = Path.Combine(wp, "home", "domino8.log");
            File.Delete(log);
            // The workplace argument is quoted so a path with a space stays one argument; callers
            // pass extra arguments with a leading space.
            RunExe("DominoRun.exe", product + " \"workplace=" + wp + "\"" + args);
            return WaitForFile(log);
        }

        static void PutVersion(string share, string version)
        {
            var v = new ProductVersion(version);
            // ProductVersion.Path turns "8.1.5" into 8.1 then 8.1.5, so the files land in
            // share/product/shop/8.1/8.1.5/bin.
            string bin = Path.Combine(share, "product", "shop", v.Path, "bin");
            Directory.CreateDirectory(bin);
            foreach (var file in Host)
                File.Copy(file, Path.Combine(bin, file));
        }

        [Fact]
        public void LauncherCopiesOnlyANewerCompletedSharedVersionAndStartsIt()
        {
            // The workplace folder name holds a space on purpose, to check how paths with spaces
            // are passed along.
            string root = NewDir(), wp = Path.Combine(root, "my wp"), share = Path.Combine(root, "share");
            Write(Path.Combine(wp, "workplace.xml"), "<workplace share=\"" + share + "\"/>");
            Write(Path.Combine(share, "workgroup.xml"), "<workgroup/>");
            Write(Path.Combine(share, "sft", "tool.txt"), "tool");
            PutVersion(share, "8.1.5");
            // The {0} placeholder takes the version, so the expected project folder sits under the
            // platform folder 8.1.
            string project = Path.Combine(wp, "product", "shop", "8.1", "{0}", "project", "shop");

            string log = StartProduct(wp, "shop", " key=Val /sw extra");
            Assert.Contains(string.Format(project, "8.1.5") + " workplace=" + wp + " key=Val /sw extra", log);
            // The paths with a space reach domino8 whole: only "extra" is a plain argument.
            Assert.Contains("sft: " + Path.Combine(wp, "sft"), log);
            // The first start must write exactly one " => " entry to the log.
            Assert.Single(Regex.Matches(log, " => "));
            Assert.True(File.Exists(Path.Combine(wp, "sft", "tool.txt")));
            Assert.True(File.Exists(Path.Combine(wp, "workgroup.xml")));

            // The newest shared platform holds no completed version: nothing is copied.
            Directory.CreateDirectory(Path.Combine(share, "product", "shop", "9.0"));
            // With the empty 9.0 folder present, the start still uses 8.1.5 and no 9.0 folder
            // appears in the workplace.
            Assert.Contains(string.Format(project, "8.1.5"), StartProduct(wp, "shop"));
            Assert.False(Directory.Exists(Path.Combine(wp, "product", "shop", "9.0")));

            PutVersion(share, "9.0.1");
            // Once 9.0.1 is complete, "shop.8.1" stays on 8.1.5 while plain "shop" takes 9.0.1.
            Assert.Contains(string.Format(project, "8.1.5"), StartProduct(wp, "shop.8.1"));
            Assert.Contains(Path.Combine(wp, "product", "shop", "9.0", "9.0.1", "project", "shop"), StartProduct(wp, "shop"));

            string wplog = File.ReadAllText(Path.Combine(wp, "log", "workplace.log"));
            // Across the four starts, workplace.log is expected to hold exactly two " -> "
            // entries.
            Assert.Equal(2, Regex.Matches(wplog, " -> ").Count);
        }

        [Fact]
        public void WorkplaceAndWorkgroupSettings()
        {
            Workplace wp = Workplace.System;
            WorkgroupInfo wg = Workplace.Workgroup;
            string shared = Path.Combine(Share, "workgroup.xml");
            Assert.Equal(Share, wp.WorkgroupPath);

            wp.Xml.SetProp("type", "5");
            // An unknown type value "5" reads back as TypeDefault.
            Assert.Equal(Workplace.TypeDefault, wp.Type);

            File.WriteAllText(shared, "<workgroup><hasp type=\"7\" adress=\"10.0.0.9\" tcp=\"udp\"/></workgroup>");
            // ChangeType returns the type now in force; becoming master reads the shared workgroup
            // file, where the unknown hasp type 7 falls back to HaspTypeLocal while the address
            // and protocol reach the ini file.
            Assert.Equal(Workplace.TypeMaster, wp.ChangeType(Workplace.TypeMaster));
            Assert.Equal(WorkgroupInfo.HaspTypeLocal, wg.HaspType);
            Assert.Equal("10.0.0.9", wg.HaspAdress);
            string ini = File.ReadAllText(wg.HaspFileName);
            Assert.Contains("NH_SERVER_ADDR = 10.0.0.9", ini);
            Assert.Contains("NH_TCPIP_METHOD = udp", ini);

            wg.HaspType = 9;
            // Setting the unknown value 9 leaves HaspTypeLocal in place.
            Assert.Equal(WorkgroupInfo.HaspTypeLocal, wg.HaspType);
            wg.HaspType = WorkgroupInfo.HaspTypeLinux;
            wp.Save();
            // HaspTypeLinux is saved to the shared file as type="2".
            Assert.Contains("type=\"2\"", File.ReadAllText(shared));

            // A single workplace neither downloads nor uploads the workgroup file.
            wp.ChangeType(Workplace.TypeSingle);
            File.WriteAllText(shared, "<workgroup/>");
            wg.Refresh();
            // Refresh keeps HaspTypeLinux even though the shared file no longer holds it, and Save
            // leaves the shared file untouched.
            Assert.Equal(WorkgroupInfo.HaspTypeLinux, wg.HaspType);
            wg.HaspType = WorkgroupInfo.HaspTypeWindows;
            wg.Save();
            Assert.Equal("<workgroup/>", File.ReadAllText(shared));
            wp.ChangeType(Workplace.TypeSlave);

            if (Directory.Exists(wp.GetPath(Workplace.Folder.Sft)))
                Directory.Delete(wp.GetPath(Workplace.Folder.Sft), true);
            // SftDirectory is an empty string while the folder is absent, and the folder path once
            // a file is written into it.
            Assert.Equal(string.Empty, wp.SftDirectory);
            Write(wp.GetPath(Workplace.Folder.Sft, "a.txt"), "a");
            Assert.Equal(wp.GetPath(Workplace.Folder.Sft), wp.SftDirectory);
        }

        [Fact]
        public void SftFilesAddedLaterReachTheWorkplace()
        {
            // The share is listed in the file system's order: with twenty files already present,
            // the new one is seldom listed before all of them.
            Workplace wp = Workplace.System;
            for (int i = 0; i < 20; i++)
                Write(Path.Combine(Share, "sft", i + ".txt"), "old");
            // The first sync copies all twenty files.
            wp.SyncCommonFiles("sft", "*");
            Write(Path.Combine(Share, "sft", "0.txt"), "changed");
            Write(Path.Combine(Share, "sft", "c.new"), "c");
            wp.SyncCommonFiles("sft", "*");
            // A file that already exists is not overwritten by the changed shared copy, while the
            // new file is still copied.
            Assert.Equal("old", File.ReadAllText(wp.GetPath("sft", "0.txt")));
            Assert.True(File.Exists(wp.GetPath("sft", "c.new")));
        }

        [Fact]
        public void LogKeepsEveryLineAndRotatesPastTheLimit()
        {
            string big = Log.LogPath("big.log");
            // A log that is one byte over 100000 is moved to big.bak, with its full length, when
            // Create runs.
            File.WriteAllText(big, new string('x', 100001));
            Log log = Log.Create("big");
            Assert.Equal(100001, new FileInfo(Log.LogPath("big.bak")).Length);
            log.WriteLine("first {0}", 1);
            log.WriteLine("second");
            string text = File.ReadAllText(big);
            // The new log starts with "starting ..." and keeps both lines, the first formatted
            // from its arguments.
            Assert.Contains("starting ...", text);
            Assert.Contains("first 1", text);
            Assert.Contains("second", text);
        }

        [Fact]
        public void VersionOrderAndRange()
        {
            // Each entry must compare greater than the one before: more parts count as newer,
            // "8.1.0" above "8.1", and parts compare as numbers, so 8.1.10 is above 8.1.5 and 10.0
            // above 8.2.
            string[] ordered = { "", "8", "8.1", "8.1.0", "8.1.5", "8.1.10", "8.2", "10.0" };
            for (int i = 1; i < ordered.Length; i++)
            {
                Assert.True(new ProductVersion(ordered[i]) > new ProductVersion(ordered[i - 1]), ordered[i]);
                Assert.True(new ProductVersion(ordered[i - 1]) < new ProductVersion(ordered[i]), ordered[i]);
            }
            // A non-numeric name such as "bin" gives an empty version.
            Assert.True(ProductVersion.IsNullOrEmpty(new ProductVersion("bin")));
            // The empty version contains every version; "8.1" contains "8.1.5" and also "8", but
            // not "8.2.0", and "8.1.5" does not contain "8.1.6".
            Assert.True(ProductVersion.Empty.Contain(new ProductVersion("8.1.5")));
            Assert.True(new ProductVersion("8.1").Contain(new ProductVersion("8.1.5")));
            Assert.True(new ProductVersion("8.1").Contain(new ProductVersion("8")));
            Assert.False(new ProductVersion("8.1").Contain(new ProductVersion("8.2.0")));
            Assert.False(new ProductVersion("8.1.5").Contain(new ProductVersion("8.1.6")));
            Assert.Equal("8.1.5", ProductVersion.ZipFileVersion("8.1.5.zip").ToString());
            // ZipFileVersion reads a version only from a name ending in ".zip".
            Assert.True(ProductVersion.IsNullOrEmpty(ProductVersion.ZipFileVersion("8.1.5")));
            // A three-part version's path is its platform folder followed by the version itself; a
            // two-part version's path is the version alone.
            Assert.Equal(Path.Combine("8.1", "8.1.5"), new ProductVersion("8.1.5").Path);
            Assert.Equal("8.1", new ProductVersion("8.1").Path);
            // Product names are lower-cased.
            Assert.Equal("shop.8.1", new Product("Shop.8.1").ToString());
        }

        [Fact]
        public void VersionSearchGoesIntoTheNewestPlatform()
        {
            // The delegate gets path parts, joined here with "/", and throws IOException for any
            // folder it does not know.
            Product.GetDirectories dirs = paths =>
            {
                switch (string.Join("/", paths))
                {
                    case "product/shop": return new[] { "bin", "8.1", "8.2", "9.0" };
                    case "product/shop/8.1": return new[] { "8.1.2" };
                    case "product/shop/8.2": return new[] { "8.2.3", "8.2.10", "x" };
                    case "product/shop/9.0": return new string[0];
                }
                throw new IOException("no such folder");
            };
            // "shop.8" searches every 8.x platform and picks 8.2.10 over 8.2.3 by numeric order,
            // skipping "x" and leaving out 9.0.
            Assert.Equal("8.2.10", new Product("shop.8").FindLatestVersion(dirs).ToString());
            // Plain "shop" goes into the newest platform 9.0; since that holds no versions, the
            // result is 9.0 itself.
            Assert.Equal("9.0", new Product("shop").FindLatestVersion(dirs).ToString());
            Assert.Equal("8.1.2", new Product("shop.8.1").FindLatestVersion(dirs).ToString());
            // Unmatched products return the same Empty instance; for "other" the lookup throws
            // IOException, yet Empty is still the result.
            Assert.Same(ProductVersion.Empty, new Product("shop.7").FindLatestVersion(dirs));
            Assert.Same(ProductVersion.Empty, new Product("other").FindLatestVersion(dirs));
        }

        [Fact]
        public void SupportCenterOverFtp()
        {
            string ftp = NewDir();
            Write(Path.Combine(ftp, "company.xml"), "<company><products><product name=\"shop\" version=\"8\"/></products></company>");
            Write(Path.Combine(ftp, "sft", "tool2.txt"), "tool2");
            foreach (var f in new[] { "8.1/8.1.5.zip", "8.1/8.1.7.zip", "8.1/notes.txt", "8.1/8.1.6/readme.txt", "7.0/7.0.9.zip" })
                Write(Path.Combine(ftp, "product", "shop", f), f);
            int port = FreePort();
            // The server serves the temporary folder on loopback and accepts only the one user
            // name and password set here.
            using (var server = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                "-m pyftpdlib -i 127.0.0.1 -p " + port + " -d " + ftp + " -u acme -P s3cret") { UseShellExecute = false }))
            {
                try
                {
                    // WaitForPort gives up silently after about ten seconds, leaving the following
                    // assertions to fail.
                    WaitForPort(port);
                    CompanyInfo company = Workplace.Workgroup.Company;
                    // An http address is refused and the support centre stays as it was; the ftp
                    // address is accepted and returned.
                    Assert.Equal(company.SupportCenter, company.ChangeSupportCenter("http://127.0.0.1/"));
                    string uri = company.ChangeSupportCenter("ftp://127.0.0.1:" + port + "/");
                    Assert.Equal(uri, company.SupportCenter);

                    company.Name = "nobody";
                    Assert.False(company.ConnectToSupportCenter());
                    // A failed connection is logged together with the user name it tried.
                    Assert.Contains("as nobody ...", File.ReadAllText(Log.LogPath("workplace.log")));

                    // The password is a setting of its own, not the company's name.
                    company.Name = "acme";
                    Workplace.Workgroup.Xml.SetProp("company", "password", "s3cret");
                    Assert.True(company.ConnectToSupportCenter());
                    // A successful connection brings company.xml into the share and the sft files
                    // into the workplace.
                    Assert.True(File.Exists(Path.Combine(Share, "company.xml")));
                    Assert.True(File.Exists(Workplace.System.GetPath("sft", "tool2.txt")));
                    Product shop = company.Products.Single();
                    Assert.Equal("shop.8", shop.ToString());

                    // Only folders are listed: 7.0 and 8.1, not the zip or text files.
                    Assert.Equal(new[] { "7.0", "8.1" }, company.GetDirectoriesNames("product", "shop").OrderBy(n => n));
                    Assert.True(company.DownloadDirectory("product", false));
                    // With false nothing from product/shop arrives locally; with true the nested
                    // files arrive down to 8.1.6/readme.txt.
                    Assert.False(Directory.Exists(Workplace.System.GetPath("product", "shop")));
                    Assert.True(company.DownloadDirectory("product", true));
                    Assert.True(File.Exists(Workplace.System.GetPath("product", "shop", "8.1", "8.1.6", "readme.txt")));

                    string file;
                    ProductVersion version;
                    Assert.True(company.TryGetProductFile(shop, out file, out version));
                    // For shop.8 the highest zip under a matching platform wins: 8.1.7 over 8.1.5,
                    // while notes.txt and the 8.1.6 folder are not counted.
                    Assert.Equal("/product/shop/8.1/8.1.7.zip", file);
                    Assert.Equal("8.1.7", version.ToString());
                    Assert.True(company.TryGetProductFile(new Product("shop.7"), out file, out version));
                    Assert.Equal("/product/shop/7.0/7.0.9.zip", file);
                    Assert.False(company.TryGetProductFile(new Product("shop.6"), out file, out version));

                    // FindLatestVersion over the FTP listing goes by folders, so it finds the
                    // 8.1.6 folder rather than the 8.1.7 zip.
                    Assert.Equal("8.1.6", shop.FindLatestVersion(company.GetDirectoriesNames).ToString());
                }
                finally
                {
                    // Killing the server in finally keeps it from outliving a failed assertion.
                    server.Kill();
                }
            }
        }

        static int FreePort()
        {
            // Port 0 lets the system choose a free port; the listener is stopped at once so the
            // FTP server can bind it.
            var l = new TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static void WaitForPort(int port)
        {
            // Tries up to 100 connections 100 ms apart and returns on the first that succeeds.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }
    }
}
