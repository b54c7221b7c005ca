/*
 * Drives the EcrFP510 register driver through whole shifts, receipts, cash operations, corrections
 * and printing, and checks both the boolean each call returns and the text that reaches the tape
 * kept by TapeTests. Start sets FW16_FFD_VERSION before Init and opens a session, and Dispose
 * clears that variable and disposes the register, so every test begins with the variable unset. On
 * success paths GetErrDescription is passed as the assertion message, so a refused call shows the
 * driver's reason. Line wraps AddCheckLine, naming each item "Item " plus its code.
 */
using System;
using System.IO;
using System.Text;
using FP510FN;
using Xunit;

namespace Domino.Tests
{
    public class FP510Tests : TapeTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each Fact, so every test gets its own register,
        /// and Dispose runs after each one.
        /// </summary>
        readonly EcrFP510 ecr = new EcrFP510();

        public override void Dispose()
        {
            // The console is restored first, so anything the register writes while being disposed
            // goes to the real console rather than the tape.
            base.Dispose();
            Environment.SetEnvironmentVariable("FW16_FFD_VERSION", null);
            ecr.Dispose();
        }

        /// <summary>
        /// The variable is set before Init so it is already in place while the register starts;
        /// CorrectionOnBothFormatPaths calls Start(2) and then Start(3) to compare the two values.
        /// </summary>
        void Start(int ffd = 2)
        {
            Environment.SetEnvironmentVariable("FW16_FFD_VERSION", ffd.ToString());
            Assert.True(ecr.Init(5, 9600), ecr.GetErrDescription());
            Assert.True(ecr.OpenSession());
        }

        /// <summary>
        /// Returns the driver's result unchanged, so tests can assert refusals as well as
        /// successes; tax defaults to 1.
        /// </summary>
        bool Line(string code, double quantity, double price, int tax = 1)
        {
            return ecr.AddCheckLine(code, "Item " + code, quantity, price, tax, 4, 1, code, 0, "", "", "");
        }

        [Fact]
        public void ConnectAndInfo()
        {
            int a, b, c, d, e, f, g;
            bool open, paper;
            // Before any Init the serial number is empty and GetStatus fails with a
            // not-initialised description.
            Assert.Equal("", ecr.GetSerialNO());
            Assert.False(ecr.GetStatus(out a, out open, out b, out paper));
            Assert.Contains("не инициализирован", ecr.GetErrDescription());
            // A failed Init leaves nothing behind that stops the next one.
            Assert.False(ecr.Init(0, 9600));
            Assert.True(ecr.Init(3, 115200), ecr.GetErrDescription());
            Assert.Equal("051000000003", ecr.GetSerialNO());
            Assert.EndsWith("00000003", ecr.GetRegisterNO());
            Assert.NotEqual("", ecr.GetFNVersion());
            Assert.StartsWith("99990789", ecr.GetFNSerialNO());
            Assert.True(ecr.GetFNTermDate(out a, out b, out c));
            // The fiscal storage's end date is expected one year after the current clock year.
            Assert.Equal(DateTime.Now.Year + 1, c);
            Assert.True(ecr.GetStatus(out a, out open, out b, out paper));
            // The state is 0 before the session opens and 1 after it.
            Assert.Equal(0, a);
            Assert.True(ecr.OpenSession());
            Assert.True(ecr.GetFNInfo(out a, out b, out c, out d, out e, out f, out g));
            Assert.Equal(1, a);
            Assert.Equal(1, ecr.GetSessionNO(out open));
            Assert.True(open);
            Assert.True(ecr.GetStatus(out a, out open, out b, out paper));
            Assert.Equal(1, a);
            Assert.True(ecr.GetDateTime(out a, out b, out c, out d, out e, out f));
            Assert.Equal(DateTime.Now.Year, c);
        }

        [Fact]
        public void ShiftCashAndReceipt()
        {
            double sum, change;
            string number, sign;
            bool open;
            Start();
            Assert.True(ecr.CreditCash(100));
            Assert.True(ecr.OpenCheck(1, "buyer@example.com"));
            // Worked total: 2 x 45.5 = 91, plus 89.9, plus 60 that the storno below takes back,
            // minus the 10 discount, gives 170.9.
            Assert.True(Line("001", 2, 45.5));
            Assert.True(Line("002", 1, 89.9, 2));
            Assert.True(ecr.AddCheckLine("003", "Agent", 1, 60, 6, 4, 1, "003", 1, "7701", "Supplier", "+7 900 1"));
            Assert.True(ecr.StornoCheckLine("003", "Agent", 1, 60, 6));
            Assert.True(ecr.AddAdjustment("Discount", -10));
            Assert.Equal(170.9, ecr.GetCheckTotal(), 2);

            // The rounding lowers the sum due to 170; 85 by card and 100 in cash give 15 change.
            Assert.True(ecr.CloseCheck(100, 85, 0, 0, 0, 0.9, out sum, out change, out number, out sign), ecr.GetErrDescription());
            Assert.Equal(170.9, sum, 2);
            Assert.Equal(15, change, 2);
            Assert.Equal("3", number);
            Assert.NotEqual("", sign);
            Assert.Equal(1, ecr.GetCheckNO());
            Assert.Equal(170, ecr.GetRegister(1), 2);
            // Register 0 traces as the 100 credited plus 100 cash received minus 15 change = 185;
            // register 1 holds the rounded 170.
            Assert.Equal(185, ecr.GetRegister(0), 2);

            Assert.True(ecr.PrintXReport());
            Assert.True(ecr.DebitCash(85));
            Assert.True(ecr.CloseSession());
            Assert.Equal(1, ecr.GetSessionNO(out open));
            Assert.False(open);
            string text = tape.ToString();
            Assert.Contains("STORNO 003 Agent", text);
            // The phone number "+7 900 1" appears on the tape with its spaces removed.
            Assert.Contains("agent 1 supplier Supplier 7701 +79001", text);
            // Replace(',', '.') makes the check independent of the culture's decimal separator;
            // the same is done wherever amounts are compared as text.
            Assert.Contains("ROUNDING -0.90", text.Replace(',', '.'));
        }

        [Fact]
        public void StornoTakesTheFirstMatchingLineNotYetStorned()
        {
            Start();
            Assert.True(ecr.OpenCheck(2, ""));
            // A storno on an empty receipt is refused.
            Assert.False(ecr.StornoCheckLine("001", "Item 001", 1, 10, 1));
            Assert.Contains("чек пуст", ecr.GetErrDescription());
            Assert.True(Line("001", 1, 10));
            Assert.True(Line("002", 1, 20));
            Assert.True(Line("001", 1, 10));
            // The price must match as well: 11 matches neither line at 10.
            Assert.False(ecr.StornoCheckLine("001", "Item 001", 1, 11, 1));
            Assert.True(ecr.StornoCheckLine("001", "Item 001", 1, 10, 1));
            // Worked totals: 10 + 20 + 10 = 40; each storno removes 10, so 30, then 20, and a
            // third storno finds nothing left to take.
            Assert.Equal(30, ecr.GetCheckTotal(), 2);
            Assert.True(ecr.StornoCheckLine("001", "Item 001", 1, 10, 1));
            Assert.False(ecr.StornoCheckLine("001", "Item 001", 1, 10, 1));
            Assert.Contains("не найдена сторнируемая позиция", ecr.GetErrDescription());
            Assert.Equal(20, ecr.GetCheckTotal(), 2);
            Assert.True(ecr.CancelCheck());
        }

        [Fact]
        public void StornoAfterARefusedLineTakesTheRightDeviceLine()
        {
            Start();
            Assert.True(ecr.OpenCheck(1, ""));
            Assert.False(Line("000", 1, -1));
            Assert.True(Line("001", 1, 10));
            Assert.False(Line("002", 1, -1));
            Assert.False(ecr.AddCheckLine("003", "Agent", 1, 30, 1, 4, 1, "003", 1, "7701", "Supplier", null));
            Assert.True(Line("004", 1, 40));
            Assert.True(Line("005", 1, 50));
            Assert.True(ecr.StornoCheckLine("004", "Item 004", 1, 40, 1), ecr.GetErrDescription());
            Assert.True(ecr.StornoCheckLine("005", "Item 005", 1, 50, 1), ecr.GetErrDescription());
            Assert.Equal(10, ecr.GetCheckTotal(), 2);
            Assert.True(ecr.CancelCheck());
        }

        [Fact]
        public void ReceiptsThatFailToOpenOrClose()
        {
            double sum, change;
            string number, sign;
            int state, type;
            bool open, paper;
            Assert.True(ecr.Init(6, 9600));
            // Without an open shift, OpenCheck fails and the description names the shift as
            // closed.
            Assert.False(ecr.OpenCheck(1, ""));
            Assert.Contains("Ошибка открытия чека: the shift is closed", ecr.GetErrDescription());
            Assert.True(ecr.OpenSession());
            // Check type 3 is refused, and with no receipt open a line is refused too.
            Assert.False(ecr.OpenCheck(3, ""));
            Assert.False(ecr.AddCheckLine("1", "x", 1, 1, 1, 4, 1, "1", 0, "", "", ""));

            Assert.True(ecr.OpenCheck(1, ""));
            // A second OpenCheck while a receipt is already open is refused.
            Assert.False(ecr.OpenCheck(1, ""));
            Assert.True(Line("001", 1, 10));
            // Paying 5 of 10 does not close the receipt; CancelCheck then discards it.
            Assert.False(ecr.CloseCheck(0, 5, 0, 0, 0, 0, out sum, out change, out number, out sign));
            Assert.Contains("paid 5.00 of 10.00", ecr.GetErrDescription().Replace(',', '.'));
            Assert.True(ecr.CancelCheck());

            // A cash document that failed to close is open on the register only.
            Assert.False(ecr.DebitCash(50));
            Assert.True(ecr.GetStatus(out state, out open, out type, out paper));
            Assert.True(open);
            Assert.True(ecr.CancelCheck());
            Assert.True(ecr.GetStatus(out state, out open, out type, out paper));
            Assert.False(open);
            Assert.Contains("DOCUMENT CANCELLED", tape.ToString());
        }

        [Fact]
        public void CorrectionOnBothFormatPaths()
        {
            Start(2);
            // With format 2, check type 2 is refused, and the reason date must be written as
            // day.month.year: the ISO form is refused.
            Assert.False(ecr.PrintCheckCorrection(2, 1, 100, 0, 0, 0, 0, 100, 0, 0, 0, 0, 0, true, "01.12.2026"));
            Assert.Contains("неверный тип чека 2", ecr.GetErrDescription());
            Assert.False(ecr.PrintCheckCorrection(1, 1, 100, 0, 0, 0, 0, 100, 0, 0, 0, 0, 0, true, "2026-12-01"));
            Assert.Contains("неверная дата причины", ecr.GetErrDescription());
            Assert.True(ecr.PrintCheckCorrection(1, 1, 100, 20, 0, 0, 0, 100, 20, 0, 0, 0, 0, true, "01.12.2026", "Order", "7"), ecr.GetErrDescription());
            Assert.Contains("CORRECTION Sale: Instruction 7 01.12.2026 Order", tape.ToString());
            // The same instance is started again after Dispose, and is disposed once more when the
            // test ends.
            ecr.Dispose();

            Start(3);
            // With format 3 the correction prints as a receipt with one line per amount: 40 under
            // Vat10110 and 10 under VatNone, together the total of 50.
            Assert.True(ecr.PrintCheckCorrection(3, 1, 50, 0, 0, 0, 0, 0, 0, 0, 40, 0, 10, false, "02.12.2026", "Missed", "8"), ecr.GetErrDescription());
            string text = tape.ToString();
            Assert.Contains("CORRECTION Buy RECEIPT 1", text);
            Assert.Contains("1 x 40.00 = 40.00 Vat10110", text.Replace(',', '.'));
            Assert.Contains("1 x 10.00 = 10.00 VatNone", text.Replace(',', '.'));
        }

        [Fact]
        public void VatCodes()
        {
            Start();
            Assert.True(ecr.OpenCheck(1, ""));
            // Tax codes 1 to 6 and then 9 each give a line of 1.00, so the receipt totals 7.
            for (int tax = 1; tax <= 7; tax++)
                Assert.True(Line("00" + tax, 1, 1, tax == 7 ? 9 : tax));
            Assert.True(ecr.CancelCheck());
            Assert.True(ecr.OpenCheck(1, ""));
            // A receipt opened after CancelCheck starts at zero, with no lines carried over.
            Assert.Equal(0, ecr.GetCheckTotal());
            Assert.True(Line("1", 1, 1));
            double sum, change;
            string number, sign;
            Assert.True(ecr.CloseCheck(1, 0, 0, 0, 0, 0, out sum, out change, out number, out sign));
            Assert.True(ecr.OpenCheck(1, ""));
            for (int tax = 1; tax <= 7; tax++)
                Assert.True(Line("00" + tax, 1, 1, tax == 7 ? 9 : tax));
            Assert.True(ecr.CloseCheck(7, 0, 0, 0, 0, 0, out sum, out change, out number, out sign));
            string text = tape.ToString();
            // Only the last receipt's text is searched; each expected string ends with a space so
            // that "Vat20 " cannot match inside "Vat20120".
            int at = text.LastIndexOf("Sale RECEIPT");
            // Expected mapping in line order: 1 Vat20, 2 Vat10, 3 Vat20120, 4 Vat10110, 5 Vat0,
            // and both 6 and 9 VatNone.
            foreach (var vat in new[] { "001 Item 001 1 x 1.00 = 1.00 Vat20 ", "Vat10 ", "Vat20120 ", "Vat10110 ", "Vat0 ", "006 Item 006 1 x 1.00 = 1.00 VatNone ", "007 Item 007 1 x 1.00 = 1.00 VatNone " })
                Assert.Contains(vat, text.Substring(at).Replace(',', '.'));
        }

        [Fact]
        public void Printing()
        {
            string oem = Path.GetTempFileName(), ansi = Path.GetTempFileName();
            File.WriteAllText(oem, "Привет 866\n\nконец", Encoding.GetEncoding(866));
            File.WriteAllText(ansi, "Привет 1251", Encoding.GetEncoding(1251));
            Assert.True(ecr.Init(7, 9600));
            // The escape character followed by "i" inside the text shows on the tape as a cut line
            // between A and B.
            Assert.True(ecr.PrintText("A\u001BiB\n\nC"), ecr.GetErrDescription());
            // The file goes on in the text's own report.
            Assert.True(ecr.PrintFile(oem, true), ecr.GetErrDescription());
            Assert.True(ecr.Cut());
            // The flag given with each file matches that file's encoding: true for the 866 file,
            // false for the 1251 one, and both reach the tape as readable text.
            Assert.True(ecr.PrintFile(ansi, false), ecr.GetErrDescription());
            Assert.False(ecr.PrintFile(oem + ".none", true));
            Assert.Contains("файл не найден", ecr.GetErrDescription());
            Assert.Equal(1, ecr.GetDrawerStatus());
            Assert.True(ecr.OpenDrawer());
            // The drawer status reads 1 before OpenDrawer and -1 after it.
            Assert.Equal(-1, ecr.GetDrawerStatus());
            Assert.True(ecr.PrintQRCode("https://example.com"));
            int[] types = { 1, 2, 3, 4, 8, 9 };
            string[] codes = { "4600000000008", "Abc-1", "1234", "CODE 39", "A123B", "012345678905" };
            for (int i = 0; i < types.Length; i++)
                Assert.True(ecr.PrintBarCode(codes[i], types[i]), codes[i]);
            // Type 5 is not among the accepted barcode types, and a two-digit code is refused for
            // type 1.
            Assert.False(ecr.PrintBarCode("1234", 5));
            Assert.Equal("Неверный тип штрих-кода", ecr.GetErrDescription());
            Assert.False(ecr.PrintBarCode("12", 1));

            string cut = "-------- cut --------";
            // Carriage returns are dropped and the tape's first line is skipped; the next 17 lines
            // must match this sequence exactly, cut lines and blank file line included.
            Assert.Equal(string.Join("|", "A", cut, "B", "C", "Привет 866", "", "конец", cut, "Привет 1251", "[drawer opened]", "[Qr] https://example.com",
                "[Ean13] 4600000000008", "[Code128] Abc-1", "[Interleaved2Of5] 1234", "[Code39] CODE 39", "[Codabar] A123B", "[UPC_A] 012345678905"),
                string.Join("|", tape.ToString().Replace("\r", "").Split('\n'), 1, 17));
        }
    }
}
