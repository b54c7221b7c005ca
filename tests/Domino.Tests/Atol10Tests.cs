/*
 * Drives the Atol10N cash-register class through its public calls and checks both what the calls
 * return and what lands on the tape inherited from TapeTests. Calls made before Init are expected
 * to fail. After Init, which takes a port and a baud rate, a shift is opened before any receipt.
 * The Sell helper opens a receipt, adds two fixed goods lines and closes it, so the same totals
 * recur across tests.
 */
using System;
using Atol10_Net;
using Xunit;

namespace Domino.Tests
{
    public class Atol10Tests : TapeTests
    {
        /// <summary>
        /// xUnit makes a new instance of the test class for every test, so each test gets its own
        /// device object and sees no other test's shift or receipt.
        /// </summary>
        readonly Atol10N ecr = new Atol10N();

        public override void Dispose()
        {
            base.Dispose();
            ecr.Dispose();
        }

        /// <summary>
        /// Opens a receipt of the given type, adds 2 × 45.5 bread and 1 × 89.9 milk (180.9 in all)
        /// and pays with the given cash and card; sum, change and receipt number come back through
        /// the out parameters, and the fiscal sign must be exactly 10 characters long.
        /// </summary>
        void Sell(uint type, double cash, double card, out double sum, out double change, out string number)
        {
            string sign;
            Assert.True(ecr.OpenCheck(type, "", "Ivanov", ""), ecr.GetErrDescription());
            Assert.True(ecr.AddCheckLine("1", "001", "Bread", 2, 45.5, 1, 4, 1, null));
            // This line passes a one-byte array where the bread line passes null, and both are
            // expected to be accepted.
            Assert.True(ecr.AddCheckLine("1", "002", "Milk", 1, 89.9, 2, 4, 1, new byte[] { 1 }));
            // The four other payment amounts are zero; if the close fails, the device's error text
            // becomes the assertion message.
            Assert.True(ecr.CloseCheck(cash, card, 0, 0, 0, 0, out sum, out change, out number, out sign), ecr.GetErrDescription());
            Assert.Equal(10, sign.Length);
        }

        [Fact]
        public void ConnectAndInfo()
        {
            int a, b, c, d, e, f, g;
            bool open, paper;
            // Before Init the serial number and storage version come back empty, and the status
            // and shift calls fail with an error description about the missing initialization.
            Assert.Equal("", ecr.GetSerialNO());
            Assert.Equal("", ecr.GetFNVersion());
            Assert.False(ecr.GetStatus(out a, out b, out open, out c, out paper));
            Assert.False(ecr.OpenSession());
            Assert.Contains("не инициализирован", ecr.GetErrDescription());

            Assert.True(ecr.Init(3, 115200));
            Assert.Equal("00106000000003", ecr.GetSerialNO());
            Assert.EndsWith("0000003", ecr.GetRegisterNO());
            Assert.Contains("500", ecr.GetCurrentDeviceName());
            Assert.NotEqual("", ecr.GetFNVersion());
            Assert.StartsWith("99990789", ecr.GetFNSerialNO());
            Assert.True(ecr.GetFNInfo(out a, out b, out c, out d, out e, out f, out g));
            Assert.Equal(0, a);
            Assert.True(ecr.GetFNTermDate(out a, out b, out c));
            // The storage's expiry year is expected to be three years after the current year.
            Assert.Equal(DateTime.Now.Year + 3, c);
            Assert.True(ecr.GetStatus(out a, out b, out open, out c, out paper));
            Assert.Equal(0, a);
            // A freshly initialized device reports state 0 with neither the open flag nor the
            // paper flag set.
            Assert.False(open || paper);
            Assert.True(ecr.GetDateTime(out a, out b, out c, out d, out e, out f));
            Assert.Equal(DateTime.Now.Day, a);
        }

        [Fact]
        public void ShiftCashReceiptsAndTotals()
        {
            int state, shift, receiptNo;
            bool open, paper;
            double sum, change, net, sales, returns, unzero;
            string number;
            Assert.True(ecr.Init(1, 9600));
            Assert.True(ecr.OpenSession());
            // A second OpenSession on a shift that is already open is still expected to succeed.
            Assert.True(ecr.OpenSession());
            Assert.True(ecr.CreditCash(100));

            // Goods come to 91 + 89.9 = 180.9; 200 cash plus 50 card gives 250, so change is 250 −
            // 180.9 = 69.1.
            Sell(1, 200, 50, out sum, out change, out number);
            Assert.Equal(180.9, sum, 2);
            Assert.Equal(69.1, change, 2);
            Assert.Equal("3", number);
            Assert.True(ecr.CheckIsClosed());
            // Type 2 returns the same goods, paid with exactly 180.9 in cash, so there is no
            // change.
            Sell(2, 180.9, 0, out sum, out change, out number);
            Assert.Equal(0, change);

            // One sale and one return of 180.9 each leave the shift's net at 0.
            Assert.True(ecr.GetSessionTotals(out net, out sales, out returns, out unzero));
            Assert.Equal(180.9, sales, 2);
            Assert.Equal(180.9, returns, 2);
            Assert.Equal(0, net, 2);
            Assert.True(ecr.PrintXReport());
            // By these calls' own numbers the drawer has taken in 100 + (200 − 69.1) − 180.9 = 50;
            // withdrawing 50 is expected to pass and withdrawing 500 is not.
            Assert.True(ecr.DebitCash(50));
            Assert.False(ecr.DebitCash(500));
            // A receipt still open stops the shift's closing: it is cancelled, and that is no success.
            Assert.True(ecr.OpenCheck(1, "", "", ""));
            Assert.False(ecr.CloseSession());
            Assert.True(ecr.CheckIsClosed());
            // With the open receipt cancelled, the second attempt to close succeeds and the shift
            // counter reads 1.
            Assert.True(ecr.CloseSession());
            Assert.True(ecr.GetStatus(out state, out shift, out open, out receiptNo, out paper));
            Assert.Equal(0, state);
            Assert.Equal(1, shift);
            Assert.Contains("RETURN RECEIPT 2 shift 1 Ivanov", tape.ToString());
            // Commas are turned into dots so the amounts match under a culture that prints a
            // decimal comma.
            Assert.Contains("SHIFT 1 CLOSED: sales 180.90 returns 180.90", tape.ToString().Replace(',', '.'));
        }

        [Fact]
        public void ReceiptRules()
        {
            int type, no;
            double sum, change;
            string number, sign;
            Assert.True(ecr.Init(2, 9600));
            // Adding a line fails while no shift or receipt is open.
            Assert.False(ecr.AddCheckLine("1", "001", "Bread", 1, 10, 1, 4, 1, null));
            Assert.True(ecr.OpenSession());

            // Any type but 1 opens a return.
            Assert.True(ecr.OpenCheck(3, "", "", ""));
            Assert.True(ecr.GetCheckInfo(out type, out no, out sum, out change));
            Assert.Equal(2, type);
            Assert.True(ecr.CancelCheck());
            Assert.True(ecr.CheckIsClosed());

            Assert.True(ecr.OpenCheck(1, "", "", ""));
            // The four trailing arguments are an agent flag byte and three supplier strings; flag
            // 0x80 puts no agent line on the tape, and 0x81 prints agent 1 with the supplier.
            Assert.True(ecr.AddCheckLine("1", "003", "Plain", 1, 10, 1, 4, 1, null, 0x80, "7700", "Supplier", "+7 900"));
            Assert.True(ecr.AddCheckLine("1", "004", "Agent", 1, 20, 1, 4, 1, null, 0x81, "7701", "Supplier", "+7 900"));
            // Card beyond the sum fails; cash short of it leaves the receipt open.
            Assert.False(ecr.CloseCheck(0, 40, 0, 0, 0, 0, out sum, out change, out number, out sign));
            Assert.Contains("безналичной оплаты (сумма 40)", ecr.GetErrDescription());
            Assert.False(ecr.CloseCheck(5, 0, 0, 0, 0, 0, out sum, out change, out number, out sign));
            Assert.False(ecr.CheckIsClosed());
            // The cash paid before stays on the receipt.
            Assert.True(ecr.CloseCheck(20, 5, 3, 2, 0, 0, out sum, out change, out number, out sign));
            // The sum is the two lines, 10 + 20.
            Assert.Equal(30, sum, 2);
            Assert.Equal(5, change, 2);

            string text = tape.ToString();
            Assert.Contains("agent 1 supplier 7701 (22 bytes)", text);
            Assert.DoesNotContain("agent 0", text);
            Assert.Contains("CARD 5", text);
            Assert.Contains("CREDIT 3", text);
            Assert.Contains("OTHER 2", text);
            Assert.Contains("CASH 25", text);
        }

        [Fact]
        public void CheckTotalIsTheOpenReceiptsSum()
        {
            double sum, change;
            string number, sign;
            Assert.True(ecr.Init(5, 9600));
            Assert.True(ecr.OpenSession());
            Assert.True(ecr.OpenCheck(1, "", "", ""));
            Assert.True(ecr.AddCheckLine("1", "001", "Bread", 2, 45.5, 1, 4, 1, null));
            // A line with quantity 0 is rejected and adds nothing to the total, which stays at 2 ×
            // 45.5 = 91.
            Assert.False(ecr.AddCheckLine("1", "002", "None", 0, 10, 1, 4, 1, null));
            Assert.Equal(91, ecr.GetCheckTotal(), 2);
            Assert.True(ecr.CloseCheck(0, ecr.GetCheckTotal(), 0, 0, 0, 0, out sum, out change, out number, out sign), ecr.GetErrDescription());
            // Once the receipt is closed, none is open and the total reads 0.
            Assert.Equal(0, ecr.GetCheckTotal());
        }

        [Fact]
        public void Printing()
        {
            // Cutting fails until the device is initialized.
            Assert.False(ecr.Cut());
            Assert.True(ecr.Init(4, 9600));
            ecr.PrintText("Hello");
            Assert.True(ecr.Cut());
            Assert.True(ecr.OpenDrawer());
            Assert.True(ecr.PrintQRCode("https://example.com"));
            Assert.True(ecr.PrintBarCode("4600000000008", 1));
            Assert.True(ecr.PrintBarCode("46000008", 2));
            Assert.True(ecr.PrintBarCode("ABC-1", 4));
            // Barcode types 1, 2 and 4 print as EAN-13, EAN-8 and CODE128; type 5 is rejected with
            // an error.
            Assert.False(ecr.PrintBarCode("123", 5));
            Assert.StartsWith("Неверный тип штрих-кода", ecr.GetErrDescription());
            // Skips the first non-empty tape line and compares the next seven, one for each
            // printing call that succeeded, in the order of the calls.
            Assert.Equal("Hello|-------- cut --------|[drawer opened]|[QR] https://example.com|[EAN-13] 4600000000008|[EAN-8] 46000008|[CODE128] ABC-1",
                string.Join("|", tape.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries), 1, 7));
        }
    }
}
