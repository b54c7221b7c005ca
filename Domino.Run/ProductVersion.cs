using System;

namespace Domino.Run
{
    /// <summary>
    /// A dotted version "major.minor.build" taken from a folder or zip-file name. A missing or
    /// unreadable part is int.MinValue, which orders below every real part.
    /// </summary>
    public class ProductVersion
    {
        public static readonly ProductVersion Empty = new ProductVersion(string.Empty);

        private readonly int[] parts = { int.MinValue, int.MinValue, int.MinValue };

        public ProductVersion(string version)
        {
            string[] items = (version ?? string.Empty).Split('.');

            for (int i = 0; i < parts.Length && i < items.Length; i++)
            {
                int part;

                if (!int.TryParse(items[i], out part))
                    break;

                parts[i] = part;
            }
        }

        public int Major { get { return parts[0]; } }
        public int Minor { get { return parts[1]; } }
        public int Build { get { return parts[2]; } }

        public bool Completed
        {
            get { return Build != int.MinValue; }
        }

        public static bool IsNullOrEmpty(ProductVersion v)
        {
            return v == null || v.Major == int.MinValue;
        }

        /// <summary>
        /// "8.1.5.zip" gives 8.1.5; a name that is not a zip file gives Empty.
        /// </summary>
        public static ProductVersion ZipFileVersion(string fileName)
        {
            const string ext = ".zip";

            if (fileName == null || !fileName.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                return Empty;

            return new ProductVersion(fileName.Substring(0, fileName.Length - ext.Length));
        }

        /// <summary>
        /// The folder under product/&lt;name&gt; that holds the completed versions, e.g. "8.1".
        /// </summary>
        public string PlatformVersion
        {
            get { return Major + "." + Minor; }
        }

        public string Path
        {
            get { return Completed ? System.IO.Path.Combine(PlatformVersion, ToString()) : ToString(); }
        }

        /// <summary>
        /// True when every part that both versions define is equal, so Empty contains all.
        /// </summary>
        public bool Contain(ProductVersion v)
        {
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] == int.MinValue || v.parts[i] == int.MinValue)
                    break;

                if (parts[i] != v.parts[i])
                    return false;
            }

            return true;
        }

        private static int Compare(ProductVersion a, ProductVersion b)
        {
            for (int i = 0; i < a.parts.Length; i++)
            {
                if (a.parts[i] != b.parts[i])
                    return a.parts[i].CompareTo(b.parts[i]);
            }

            return 0;
        }

        public static bool operator >(ProductVersion a, ProductVersion b)
        {
            return Compare(a, b) > 0;
        }

        public static bool operator <(ProductVersion a, ProductVersion b)
        {
            return Compare(a, b) < 0;
        }

        public override string ToString()
        {
            string text = string.Empty;

            foreach (int part in parts)
            {
                if (part == int.MinValue)
                    break;

                text += (text.Length == 0 ? string.Empty : ".") + part;
            }

            return text;
        }
    }
}
