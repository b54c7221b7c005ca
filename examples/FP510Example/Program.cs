// Example: one shift on the FP510FN wrapper.
// FP510Example.exe <port> <baud> "<code>;<name>;<quantity>;<price>;<tax>" ...
// The last line given is storned again; FW16_FFD_VERSION=3 takes the newer correction path.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using FP510FN;

namespace FP510Example
{
    static class Program
    {
        static EcrFP510 ecr = new EcrFP510();

        static bool Step(string name, bool ok)
        {
            Console.WriteLine("{0}: {1}", name, ok ? "ok" : "failed: " + ecr.GetErrDescription());
            return ok;
        }

        static int Main(string[] args)
        {
            if (!Step("Init", ecr.Init(int.Parse(args[0]), int.Parse(args[1]))))
                return 1;
            // These out variables are reused by every status query, and each is printed only when
            // its own query succeeds.
            int a, b, c, d, e, f, g;
            bool open, paper;
            Console.WriteLine("serial {0} RNM {1} storage unit {2} version {3}", ecr.GetSerialNO(), ecr.GetRegisterNO(), ecr.GetFNSerialNO(), ecr.GetFNVersion());
            if (Step("GetFNInfo", ecr.GetFNInfo(out a, out b, out c, out d, out e, out f, out g)))
                Console.WriteLine("  unsent documents {0}", a);
            if (Step("GetFNTermDate", ecr.GetFNTermDate(out a, out b, out c)))
                Console.WriteLine("  valid until {0:00}.{1:00}.{2}", a, b, c);
            if (Step("GetStatus", ecr.GetStatus(out a, out open, out b, out paper)))
                Console.WriteLine("  shift state {0} document open {1} type {2} paper near end {3}", a, open, b, paper);
            if (Step("GetSessionInfo", ecr.GetSessionInfo(out open, out a, out b)))
                Console.WriteLine("  shift open {0} number {1} receipts {2}", open, a, b);
            if (Step("GetDateTime", ecr.GetDateTime(out a, out b, out c, out d, out e, out f)))
                Console.WriteLine("  {0:00}.{1:00}.{2} {3:00}:{4:00}", a, b, c, d, e);

            Step("OpenSession", ecr.OpenSession());
            Step("CreditCash", ecr.CreditCash(1000));
            Step("OpenCheck", ecr.OpenCheck(1, "buyer@example.com"));
            // The lines are kept in an array so that the last one can be storned again below. With
            // no line arguments, items.Last() throws InvalidOperationException and the run stops
            // there.
            string[][] items = args.Skip(2).Select(s => s.Split(';')).ToArray();
            foreach (string[] item in items)
                Step("AddCheckLine " + item[1], ecr.AddCheckLine(item[0], item[1], Number(item[2]), Number(item[3]), int.Parse(item[4]), 4, 1, item[0], 0, "", "", ""));
            string[] last = items.Last();
            Step("StornoCheckLine " + last[1], ecr.StornoCheckLine(last[0], last[1], Number(last[2]), Number(last[3]), int.Parse(last[4])));
            Step("AddAdjustment", ecr.AddAdjustment("Discount", -10));
            // The total is read after the storno and the adjustment. Its fractional part goes to
            // CloseCheck as rounding, in the sixth argument. For example, total 1234.56 gives
            // rounding 0.56, card floor(617.28) = 617 and cash ceil((1234.56 − 0.56 − 617) / 100)
            // × 100 = 700.
            double total = ecr.GetCheckTotal(), rounding = total - Math.Floor(total), card = Math.Floor(total / 2);
            double cash = Math.Ceiling((total - rounding - card) / 100) * 100, sum, change;
            string number, sign;
            if (Step("CloseCheck", ecr.CloseCheck(cash, card, 0, 0, 0, rounding, out sum, out change, out number, out sign)))
                Console.WriteLine("  sum {0:0.00} rounding {1:0.00} card {2:0.00} cash {3:0.00} change {4:0.00} FD {5} FS {6}", sum, rounding, card, cash, change, number, sign);

            // The text holds a newline and an ESC character, and both are passed to PrintText as
            // they are.
            Step("PrintText", ecr.PrintText("Thank you!\n\u001BiNext customer, please"));
            Step("Cut", ecr.Cut());
            // The file is written in code page 1251 before PrintFile reads it, and it is left in
            // the temp folder after the run.
            string file = Path.Combine(Path.GetTempPath(), "fp510-example.txt");
            File.WriteAllText(file, "Printed from a file\n\nin code page 1251", Encoding.GetEncoding(1251));
            Step("PrintFile", ecr.PrintFile(file, false));
            Step("PrintQRCode", ecr.PrintQRCode("https://example.com/receipt/" + number));
            Step("PrintBarCode", ecr.PrintBarCode("4600000000008", 1));
            Step("OpenDrawer", ecr.OpenDrawer());
            Console.WriteLine("drawer status {0}", ecr.GetDrawerStatus());
            // The correction document carries today's date in dd.MM.yyyy form.
            Step("PrintCheckCorrection", ecr.PrintCheckCorrection(1, 1, 120, 0, 0, 0, 0, 100, 20, 0, 0, 0, 0, false,
                DateTime.Now.ToString("dd.MM.yyyy"), "Missed sale", "1"));
            Step("PrintXReport", ecr.PrintXReport());
            Console.WriteLine("cash in the drawer {0:0.00}", ecr.GetRegister(0));
            Step("DebitCash", ecr.DebitCash(500));
            Step("CloseSession", ecr.CloseSession());
            ecr.Dispose();
            return 0;
        }

        /// <summary>
        /// Parses with the invariant culture, so "0.5" and "99.90" read the same on any machine
        /// locale.
        /// </summary>
        static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
