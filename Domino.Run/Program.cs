/*
 * Launcher entry point. It copies shared "sft" files into the workplace, finds the named product's
 * newest local and shared versions, and copies the shared version in when it is completed and
 * newer. It then starts the product with the pass-through options. A missing product or a failed
 * start is shown, logged and ends the run.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace Domino.Run
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Workplace wp = Workplace.System;


            // Only files missing locally are copied, so existing local files are kept.
            wp.SyncCommonFiles("sft", "*");

            Product product = new Product(Startup.ProductName);

            product.FindLatestVersions();

            if (product.CommonVersion.Completed && product.CommonVersion > product.LocalVersion)
            {
                wp.CopySharedDirectory(Path.Combine(product.Path, product.CommonVersion.Path));
                // Adopting the copied version makes Run use the folder that was just copied.
                product.LocalVersion = product.CommonVersion;
            }

            if (ProductVersion.IsNullOrEmpty(product.LocalVersion))
            {
                string msg = string.Format("Product \"{0}\" not found.", Startup.ProductName);

                MessageBox.Show(msg);
                wp.WorkplaceLog.WriteLine(msg);
                return;
            }

            // The launcher does not wait for the started process, so Main returns right after the
            // start.
            if (product.Run(Startup.ProductOptions) == null)
            {
                string msg = string.Format("Product \"{0}\" does not start.", product);

                MessageBox.Show(msg);
                wp.WorkplaceLog.WriteLine(msg);
                return;
            }
        }
    }
}
