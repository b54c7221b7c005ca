// Stand-in for the product program domino8.exe that the launcher starts: it writes the command
// line it was given to domino8.log in its working directory.
using System;
using System.IO;

namespace Domino8
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            using (StreamWriter log = File.AppendText("domino8.log"))
            {
                log.WriteLine(string.Join(" ", args));
            }
        }
    }
}
