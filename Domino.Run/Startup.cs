/*
 * Parses the command line once, into a lazily created singleton whose results static properties
 * expose. Arguments containing '=' become parameters with lowercased keys. Arguments starting with
 * '/' after the executable become options. All other arguments are commands: the first is the
 * executable and the second names the product. Parameters, options and commands after the product
 * are collected as a quoted string to pass on to the product. The workplace folder comes from the
 * workplace= parameter or the default folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace Domino.Run
{
    public class Startup
    {
        /// <summary>
        /// Keys are lowercased and values kept as given. A repeated key keeps its last value.
        /// </summary>
        public Dictionary<string, string> Params = new Dictionary<string, string>();
        public HashSet<string> Options = new HashSet<string>();
        public List<string> Commands = new List<string>();

        string product = string.Empty;
        string workplace = null;
        string cmd_product_options = string.Empty;
        private string DefaultWorkplace
        {
            get 
            {
                // The default folder is created every time this property is read.
                string dflt = @"c:\domino";


                Directory.CreateDirectory(dflt);
                return dflt;
            }
        }


        private static Startup GLOBAL = null;

        public static Startup System
        {
            get
            {
                if (GLOBAL == null)
                    GLOBAL = new Startup();

                return GLOBAL;
            }
        }

        public static string Product
        {
            get
            {
                return System.product;
            }
        }

        public static string ProductName
        { 
            get
            {
                // Splits the product command; example: "d:\apps\shop" gives ProductName "shop" and
                // ProductPath "d:\apps". Both are lowercase, because commands are stored
                // lowercased.
                try { return Path.GetFileName(System.product); }
                catch { return string.Empty; }
            }
        }

        public static string ProductPath
        {
            get
            {
                try { return Path.GetDirectoryName(System.product); }
                catch { return string.Empty; }
            }
        }

        public static string ProductOptions
        { 
            get
            {
                return System.cmd_product_options;
            }
        }
        
	    private Startup()
	    {
            char[] separator = { '=' };

            foreach (var cmd in Environment.GetCommandLineArgs())
            {
                // Splits only at the first '=', so "a=b=c" gives the key "a" and the value "b=c".
                var items = cmd.Split(separator, 2);

                if (items.Length == 2)
                {
                    Params[items[0].ToLower()] = items[1];
                    // Key=value arguments and /options are collected and passed through to the
                    // product in the order given, each quoted as a value may hold spaces.
                    cmd_product_options += "\"" + cmd + "\" ";
                }
                // The first argument is always the executable, whose path may start with '/'.
                else if (cmd.StartsWith("/") && Commands.Count > 0)
                {
                    Options.Add(cmd.ToLower());
                    cmd_product_options += "\"" + cmd + "\" ";
                }
                else
                {
                    Commands.Add(cmd.ToLower());
                    // Example: "run.exe shop extra" gives the commands [run.exe, shop, extra], the
                    // product "shop" and the options "\"extra\" ".
                    if (Commands.Count == 2)
                        product = Commands[1];

                    if (Commands.Count > 2)
                        cmd_product_options += "\"" + cmd + "\" ";
                }
            }



            // Resolved after the loop, because the workplace= parameter may appear anywhere on the
            // line.
            workplace = find_or_create_workplace_dir();

            if (Commands.Count > 1) 
                product = Commands[1];
        }

        public static string Workplace
        {
            get 
            {
                return System.workplace;
            }
        }

        public static string Param(string param)
        {
            // Blank names and unknown keys give null. The lookup is case-insensitive because keys
            // are stored lowercased.
            if (string.IsNullOrWhiteSpace(param))
                return null;

            string value;

            System.Params.TryGetValue(param.ToLower(), out value);

            return value;
        }

        private string find_or_create_workplace_dir()
        {
            string folder = null;

            // An empty value such as "workplace=" also falls back to the default folder.
            Params.TryGetValue("workplace", out folder);

            if (string.IsNullOrEmpty(folder))
            {
                folder = DefaultWorkplace;
                Directory.CreateDirectory(folder);
            }

            return folder;
        }

        public static string ExePath(params string[] path)
        {
            // Resolves paths relative to the folder of the running executable.
            return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), Path.Combine(path));
        }

        public static string ExeFile
        {
            get
            {
                return Path.GetFileName(Application.ExecutablePath);
            }
        }
    }
}
