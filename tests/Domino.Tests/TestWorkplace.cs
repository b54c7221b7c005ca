using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Domino.Tests
{
    /// <summary>
    /// The test process has no workplace= argument, so Startup uses the folder "c:\domino" in the
    /// current directory. It is laid out once, before the first use of Workplace.System, with a
    /// share folder beside it.
    /// </summary>
    static class TestWorkplace
    {
        public static readonly string Root = Path.GetFullPath(@"c:\domino");
        public static readonly string Share = Path.GetFullPath("share");

        static TestWorkplace()
        {
            foreach (var dir in new[] { Root, Share })
            {
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(Path.Combine(Root, "workplace.xml"),
                "<workplace share=\"" + Share + "\" lang=\"ru\" translator=\"tester\" country=\"am\">" +
                "<databases><database id=\"main\" server=\"db1\" description=\"Main base\" scheme=\"SHOP\" password=\"pw\"/></databases></workplace>");
            File.WriteAllText(Path.Combine(Share, "workgroup.xml"), "<workgroup/>");
            Write(Path.Combine(Root, "dictionaries", "ru", "base.ru.xml"), Dictionary);
            foreach (var file in new[] { "workplace.xml", "workgroup.xml", "company.xml" })
                Link(file);
            Link("dictionaries", "ru", "base.ru.xml");
            Link("dictionaries", "ru", "tester.personal.ru.xml");
            Link("home", "nls_statistic.xml");
        }

        /// <summary>
        /// Mono's XML readers take "c:\domino/a/b.xml" for a drive-letter URI and open the file
        /// named "c:\domino\a\b.xml" in the current directory: that name is linked to the real
        /// file.
        /// </summary>
        public static void Link(params string[] path)
        {
            string alias = Root.Substring(0, Root.LastIndexOf('/') + 1) + @"c:\domino\" + string.Join(@"\", path);
            Process.Start(new ProcessStartInfo("ln", "-sfn \"" + Path.Combine(Root, Path.Combine(path)) + "\" \"" + alias + "\"") { UseShellExecute = false }).WaitForExit();
        }

        public const string Dictionary = @"<dictionary>
  <p n=""Файл ({0})"" v=""File ({0})""/>
  <p n=""Сохранить"" v=""Save""><ctx n=""10"" v=""Store""/></p>
  <p n=""Строка"" v=""Line\none""/>
  <p n=""Открыть"" v=""Open""/>
  <p n=""Закрыть"" v=""Close""><ctx n=""10"" v=""Shut""/></p>
</dictionary>";

        public static void Ensure() { }

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "domino-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Runs one of the built programs under mono and waits for it to end.
        /// </summary>
        public static string RunExe(string exe, string args, string workDir = null)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.GetFullPath(exe) + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = workDir ?? Directory.GetCurrentDirectory()
            };
            using (var p = Process.Start(start))
            {
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000), exe + " did not end");
                return output;
            }
        }

        public static string WaitForFile(string path)
        {
            for (int i = 0; i < 300 && !File.Exists(path); i++)
                Thread.Sleep(100);
            Thread.Sleep(300);
            return File.ReadAllText(path);
        }
    }

    /// <summary>
    /// Keeps what the register stand-ins print while a test runs.
    /// </summary>
    public abstract class TapeTests : IDisposable
    {
        protected readonly StringWriter tape = new StringWriter();
        readonly TextWriter console = Console.Out;

        protected TapeTests()
        {
            Console.SetOut(tape);
        }

        public virtual void Dispose()
        {
            Console.SetOut(console);
        }
    }
}
