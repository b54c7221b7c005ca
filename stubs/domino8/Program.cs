// Stand-in for the product program domino8.exe that the launcher starts. It does the host's part
// for the Domino library and no more: it writes its command line to domino8.log in its working
// directory, then what the library gives for it (options, database, sft folder, country and the
// translation of each plain argument after the project folder); /nls opens the dictionary editor.
using System;
using System.IO;
using System.Linq;
using Domino;
using Domino.Run;

namespace Domino8
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            DOMINO8.NLS_Initialize();
            using (StreamWriter log = File.AppendText("domino8.log"))
            {
                log.WriteLine(string.Join(" ", args));
                log.WriteLine("options: {0}", string.Join(",", Option.System.Options.OrderBy(o => o)));
                log.WriteLine("database: {0} {1} {2} {3} {4}", DOMINO8.IsDatabaseDefined, DOMINO8.DatabaseName,
                    DOMINO8.DatabaseSchemeName, DOMINO8.DatabaseConnectionString, DOMINO8.Database != null);
                log.WriteLine("sft: {0}", DOMINO8.SftDirectory);
                log.WriteLine("country: {0} {1}", DOMINO8.CountryName, DOMINO8.CountryIndex);
                foreach (string text in args.Skip(1).Where(a => !a.Contains("=") && !a.StartsWith("/")))
                    log.WriteLine("{0} => {1}", text, DOMINO8.Translate(text));
            }
            if (Startup.System.Options.Contains("/nls"))
                DOMINO8.DictionaryEditor();
            DOMINO8.NLS_Save();
        }
    }
}
