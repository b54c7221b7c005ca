// Example: one shift on the Atol10Net wrapper.
// Atol10Example.exe <port> <baud> "<code>;<name>;<quantity>;<price>;<tax>" ...
using System;
using System.Globalization;
using System.Linq;
using Atol10_Net;

namespace Atol10Example
{
    static class Program
    {
        static Atol10N ecr = new Atol10N();

        /// <summary>
        /// Prints one step's outcome and hands its result back unchanged. On failure it reads
        /// GetErrDescription right after the failed call.
        /// </summary>
        static bool Step(string name, bool ok)
        {
            Console.WriteLine("{0}: {1}", name, ok ? "ok" : "failed: " + ecr.GetErrDescription());
            return ok;
        }

        static int Main(string[] args)
        {
            // Port and baud come from the first two arguments. A failed Init is the only case that
            // ends the run early, with exit code 1. Later failed steps are only printed, and the
            // run still returns 0.
            if (!Step("Init", ecr.Init(int.Parse(args[0]), int.Parse(args[1]))))
                return 1;
            int a, b, c, d, e, f, g;
            bool open, paper;
            Console.WriteLine("device {0} serial {1} RNM {2}", ecr.GetCurrentDeviceName(), ecr.GetSerialNO(), ecr.GetRegisterNO());
            Console.WriteLine("storage unit {0} version {1}", ecr.GetFNSerialNO(), ecr.GetFNVersion());
            if (Step("GetFNInfo", ecr.GetFNInfo(out a, out b, out c, out d, out e, out f, out g)))
                Console.WriteLine("  unsent documents {0} since {1:00}.{2:00}.{3}", a, b, c, d);
            if (Step("GetFNTermDate", ecr.GetFNTermDate(out a, out b, out c)))
                Console.WriteLine("  valid until {0:00}.{1:00}.{2}", a, b, c);
            if (Step("GetStatus", ecr.GetStatus(out a, out b, out open, out c, out paper)))
                Console.WriteLine("  shift state {0} number {1} receipt open {2} receipt {3} paper out {4}", a, b, open, c, paper);
            if (Step("GetDateTime", ecr.GetDateTime(out a, out b, out c, out d, out e, out f)))
                Console.WriteLine("  {0:00}.{1:00}.{2} {3:00}:{4:00}", a, b, c, d, e);

            Step("OpenSession", ecr.OpenSession());
            Step("CreditCash", ecr.CreditCash(1000));
            Step("OpenCheck", ecr.OpenCheck(1, "buyer@example.com", "", ""));
            // Every argument after port and baud is one receipt line, split on ';' into code,
            // name, quantity, price and tax. Quantity and price are parsed with the invariant
            // culture, so they need a decimal point.
            foreach (string[] item in args.Skip(2).Select(s => s.Split(';')))
            {
                double quantity = double.Parse(item[2], CultureInfo.InvariantCulture), price = double.Parse(item[3], CultureInfo.InvariantCulture);
                Step("AddCheckLine " + item[1], ecr.AddCheckLine("1", item[0], item[1], quantity, price, int.Parse(item[4]), 4, 1, null));
            }
            // Half the total, rounded down to whole units, is paid by card. The rest is paid in
            // cash rounded up to the next hundred. For example, total 1234.56 gives card 617 and
            // cash ceil(617.56 / 100) × 100 = 700.
            double total = ecr.GetCheckTotal(), card = Math.Floor(total / 2), cash = Math.Ceiling((total - card) / 100) * 100;
            double sum, change;
            string number, sign;
            if (Step("CloseCheck", ecr.CloseCheck(cash, card, 0, 0, 0, 0, out sum, out change, out number, out sign)))
                Console.WriteLine("  sum {0:0.00} card {1:0.00} cash {2:0.00} change {3:0.00} FD {4} FS {5}", sum, card, cash, change, number, sign);

            ecr.PrintText("Thank you!");
            Step("PrintQRCode", ecr.PrintQRCode("https://example.com/receipt/" + number));
            Step("PrintBarCode", ecr.PrintBarCode("4600000000008", 1));
            Step("Cut", ecr.Cut());
            // Closing the day: an X report, the shift totals, a 500 cash withdrawal and then
            // closing the session. Each step runs even if an earlier one failed.
            Step("PrintXReport", ecr.PrintXReport());
            double net, sales, returns, unzero;
            if (Step("GetSessionTotals", ecr.GetSessionTotals(out net, out sales, out returns, out unzero)))
                Console.WriteLine("  sales {0:0.00} returns {1:0.00} total {2:0.00}", sales, returns, net);
            Step("DebitCash", ecr.DebitCash(500));
            Step("CloseSession", ecr.CloseSession());
            ecr.Dispose();
            return 0;
        }
    }
}
