// Stand-in for the Atol.Drivers10.Fptr cash-register driver (not served by any registry; it drives
// a device). Only the members that Atol10N calls, written from those calls. It keeps the state of
// one simulated register (shift, receipt, counters, totals, cash) so that every figure the wrapper
// reads back comes from the calls made, and prints the tape to standard output. The Constants
// values are its own.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Atol.Drivers10.Fptr
{
    public static class Constants
    {
        public const int LIBFPTR_PARAM_DATA_TYPE = 1;
        public const int LIBFPTR_PARAM_FN_DATA_TYPE = 2;
        public const int LIBFPTR_PARAM_SERIAL_NUMBER = 3;
        public const int LIBFPTR_PARAM_MODEL_NAME = 4;
        public const int LIBFPTR_PARAM_DATE_TIME = 5;
        public const int LIBFPTR_PARAM_DOCUMENT_NUMBER = 6;
        public const int LIBFPTR_PARAM_OPERATOR_ID = 7;
        public const int LIBFPTR_PARAM_SHIFT_STATE = 8;
        public const int LIBFPTR_PARAM_SHIFT_NUMBER = 9;
        public const int LIBFPTR_PARAM_RECEIPT_TYPE = 10;
        public const int LIBFPTR_PARAM_RECEIPT_NUMBER = 11;
        public const int LIBFPTR_PARAM_RECEIPT_SUM = 12;
        public const int LIBFPTR_PARAM_REMAINDER = 13;
        public const int LIBFPTR_PARAM_CHANGE = 14;
        public const int LIBFPTR_PARAM_SUM = 15;
        public const int LIBFPTR_PARAM_PAYMENT_TYPE = 16;
        public const int LIBFPTR_PARAM_PAYMENT_SUM = 17;
        public const int LIBFPTR_PARAM_FISCAL_SIGN = 18;
        public const int LIBFPTR_PARAM_DOCUMENT_CLOSED = 19;
        public const int LIBFPTR_PARAM_DOCUMENT_PRINTED = 20;
        public const int LIBFPTR_PARAM_REPORT_TYPE = 21;
        public const int LIBFPTR_PARAM_TAG_VALUE = 22;
        public const int LIBFPTR_PARAM_DEPARTMENT = 23;
        public const int LIBFPTR_PARAM_COMMODITY_NAME = 24;
        public const int LIBFPTR_PARAM_PRICE = 25;
        public const int LIBFPTR_PARAM_QUANTITY = 26;
        public const int LIBFPTR_PARAM_TAX_TYPE = 27;
        public const int LIBFPTR_PARAM_BARCODE = 28;
        public const int LIBFPTR_PARAM_BARCODE_TYPE = 29;

        public const uint LIBFPTR_DT_STATUS = 100;
        public const uint LIBFPTR_DT_RECEIPT_STATE = 101;
        public const uint LIBFPTR_FNDT_FN_INFO = 102;
        public const uint LIBFPTR_FNDT_REG_INFO = 103;

        public const uint LIBFPTR_RT_SELL = 1;
        public const uint LIBFPTR_RT_SELL_RETURN = 2;
        public const uint LIBFPTR_RT_CLOSE_SHIFT = 110;
        public const uint LIBFPTR_RT_X = 111;

        public const uint LIBFPTR_PT_CASH = 0;
        public const uint LIBFPTR_PT_ELECTRONICALLY = 1;
    }

    public interface IFptr
    {
        int setSettings(string settings);
        int open();
        bool isOpened();
        int close();
        void destroy();
        int errorCode();
        string errorDescription();

        void setParam(int id, string value);
        void setParam(int id, uint value);
        void setParam(int id, int value);
        void setParam(int id, double value);
        void setParam(int id, byte[] value);
        uint getParamInt(int id);
        bool getParamBool(int id);
        string getParamString(int id);
        double getParamDouble(int id);
        DateTime getParamDateTime(int id);
        byte[] getParamByteArray(int id);

        int queryData();
        int fnQueryData();
        int utilFormTlv();
        int operatorLogin();
        int openShift();
        int report();
        int cashIncome();
        int cashOutcome();
        int openReceipt();
        int registration();
        int payment();
        int closeReceipt();
        int cancelReceipt();
        int checkDocumentClosed();
        int continuePrint();
        int printText();
        int printBarcode();
        int cut();
        int openDrawer();
    }

    public class Fptr : IFptr
    {
        // Tags and data kinds that the wrapper passes as raw numbers.
        const int TagText = 65536, TagOperatorName = 1021, TagOperatorInn = 1203, TagRegNumber = 1037;
        const int TagSupplierPhone = 1171, TagSupplierName = 1225, TagAgentSign = 1222, TagSupplierInn = 1226, TagSupplierInfo = 1224;
        const int TagCustomerAddress = 1008, TagCustomerName = 1227, TagCustomerInn = 1228;
        const int FnVersion = 65636, FnExpireMonths = 65635, FnDocNumberFirstUnsent = 65640, FnUnsentCount = 65625;
        const int PaperPresent = 65594, DrawerOpened = 65593, Fiscal = 65591, FnFiscal = 65662, FnPresent = 65707, Firmware = 65604;
        const int FnDocOpened = 65687, FnShiftOpened = 65688;
        const uint DtSerialNumber = 16, DtModel = 17, DtShiftTotals = 5, DtNonNullableSum = 25;
        const uint FnDtExchange = 1, FnDtLastDocument = 4, FnDtValidity = 8;
        const uint PtCredit = 3, PtOther = 4, PtAdvance = 2;
        const int BarcodeQr = 11;
        static readonly Dictionary<int, string> BarcodeNames = new Dictionary<int, string>
        {
            { 0, "EAN-8" }, { 1, "EAN-13" }, { 2, "UPC-A" }, { 3, "UPC-E" }, { 4, "CODE39" }, { 6, "CODE128" }, { BarcodeQr, "QR" }
        };

        public enum Error
        {
            Ok = 0, NotConnected = 1, BadSettings = 2, BadParam = 3, ShiftOpened = 10, ShiftClosed = 11,
            ReceiptOpened = 12, ReceiptClosed = 13, ReceiptPaid = 14, NotPaid = 15, NonCashOverpaid = 16,
            NoCash = 17, BadBarcode = 18
        }

        class Line
        {
            public string Name, Department, Agent;
            public double Price, Quantity, Sum;
            public int Tax;
        }

        class Receipt
        {
            public uint Type, Number;
            public string Customer;
            public List<Line> Lines = new List<Line>();
            public Dictionary<uint, double> Payments = new Dictionary<uint, double>();
            public double Sum { get { return Math.Round(Lines.Sum(l => l.Sum), 2, MidpointRounding.AwayFromZero); } }
            public double Paid { get { return Math.Round(Payments.Values.Sum(), 2, MidpointRounding.AwayFromZero); } }
        }

        Dictionary<int, object> input = new Dictionary<int, object>();
        Dictionary<int, object> output = new Dictionary<int, object>();
        Error error = Error.Ok;
        string errorText = "";
        string settings = null;
        bool opened = false;

        readonly DateTime registered = DateTime.Now.Date;
        string operatorName = "";
        bool shiftOpen = false, drawerOpen = false, lastClosed = true;
        uint shiftNumber = 0, receiptsInShift = 0, documentNumber = 0;
        uint lastFiscalType = 0;
        double lastFiscalSum = 0, cash = 0;
        DateTime lastFiscalTime = DateTime.MinValue;
        string lastFiscalSign = "";
        Receipt receipt = null;
        Dictionary<uint, double> shiftTotals = new Dictionary<uint, double>();
        Dictionary<uint, double> nonNullable = new Dictionary<uint, double>();

        public int setSettings(string settings)
        {
            // Unlike the real driver, which parses the whole JSON settings, this stub only checks
            // for a leading '{'. Setting later reads single values with a regular expression.
            if (settings == null || !settings.TrimStart().StartsWith("{"))
                return Fail(Error.BadSettings, "settings are not a JSON object");
            this.settings = settings;
            return Ok();
        }

        public int open()
        {
            // Unlike the real driver, this stub opens no link to a device. It only needs ComFile
            // in the settings, prints the port and baud, and marks itself connected.
            string port = Setting("ComFile");
            if (port == null)
                return Fail(Error.BadSettings, "no ComFile in the settings");
            opened = true;
            Console.WriteLine("[fptr] connected to {0} at {1}", port, Setting("BaudRate"));
            return Ok();
        }

        public bool isOpened() { return opened; }

        public int close()
        {
            opened = false;
            return Ok();
        }

        /// <summary>
        /// Here destroy only marks the stub disconnected, while the real driver also frees its
        /// native handle.
        /// </summary>
        public void destroy() { opened = false; }

        public int errorCode() { return (int)error; }

        public string errorDescription() { return errorText; }

        public void setParam(int id, string value) { input[id] = value; }
        public void setParam(int id, uint value) { input[id] = value; }
        public void setParam(int id, int value) { input[id] = value; }
        public void setParam(int id, double value) { input[id] = value; }
        public void setParam(int id, byte[] value) { input[id] = value; }

        public uint getParamInt(int id) { return Convert.ToUInt32(Output(id, 0u)); }
        public bool getParamBool(int id) { return (bool)Output(id, false); }
        public string getParamString(int id) { return (string)Output(id, ""); }
        public double getParamDouble(int id) { return Convert.ToDouble(Output(id, 0.0)); }
        public DateTime getParamDateTime(int id) { return (DateTime)Output(id, DateTime.MinValue); }
        public byte[] getParamByteArray(int id) { return (byte[])Output(id, new byte[0]); }

        public int queryData()
        {
            return Command(() =>
            {
                switch (InputUInt(Constants.LIBFPTR_PARAM_DATA_TYPE))
                {
                    case Constants.LIBFPTR_DT_STATUS:
                        Answer(Constants.LIBFPTR_PARAM_OPERATOR_ID, 1u);
                        Answer(Constants.LIBFPTR_PARAM_SHIFT_STATE, shiftOpen ? 1u : 0u);
                        Answer(Constants.LIBFPTR_PARAM_SHIFT_NUMBER, shiftNumber);
                        Answer(Constants.LIBFPTR_PARAM_SERIAL_NUMBER, SerialNumber);
                        Answer(Constants.LIBFPTR_PARAM_MODEL_NAME, ModelName);
                        Answer(Constants.LIBFPTR_PARAM_DATE_TIME, DateTime.Now);
                        Answer(Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER, documentNumber);
                        // Paper, fiscal mode and storage-unit presence are fixed true here,
                        // whereas the real register reports its actual state.
                        Answer(PaperPresent, true);
                        Answer(DrawerOpened, drawerOpen);
                        Answer(Fiscal, true);
                        Answer(FnFiscal, true);
                        Answer(FnPresent, true);
                        Answer(Firmware, "stand-in 1.0");
                        ReceiptState();
                        break;
                    case Constants.LIBFPTR_DT_RECEIPT_STATE:
                        Answer(Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER, documentNumber);
                        ReceiptState();
                        break;
                    case DtSerialNumber:
                        Answer(Constants.LIBFPTR_PARAM_SERIAL_NUMBER, SerialNumber);
                        break;
                    case DtModel:
                        Answer(Constants.LIBFPTR_PARAM_MODEL_NAME, ModelName);
                        break;
                    case DtShiftTotals:
                        Answer(Constants.LIBFPTR_PARAM_SUM, Total(shiftTotals));
                        break;
                    case DtNonNullableSum:
                        Answer(Constants.LIBFPTR_PARAM_SUM, Total(nonNullable));
                        break;
                    default:
                        return Fail(Error.BadParam, "unknown data type");
                }
                return Ok();
            });
        }

        public int fnQueryData()
        {
            return Command(() =>
            {
                switch (InputUInt(Constants.LIBFPTR_PARAM_FN_DATA_TYPE))
                {
                    case Constants.LIBFPTR_FNDT_FN_INFO:
                        // The storage-unit serial, the registration number and the register serial
                        // are built from the digits of ComFile, not read from a device.
                        Answer(Constants.LIBFPTR_PARAM_SERIAL_NUMBER, "9999078900000" + SerialNumber.Substring(SerialNumber.Length - 3));
                        Answer(FnVersion, "fn-stand-in 1.1");
                        Answer(FnExpireMonths, 36u);
                        Answer(FnDocOpened, receipt != null);
                        Answer(FnShiftOpened, shiftOpen);
                        break;
                    case Constants.LIBFPTR_FNDT_REG_INFO:
                        Answer(TagRegNumber, "000000000" + SerialNumber.Substring(SerialNumber.Length - 7));
                        break;
                    case FnDtExchange:
                        // Nothing is ever sent to a fiscal data operator here.
                        Answer(FnUnsentCount, documentNumber);
                        Answer(FnDocNumberFirstUnsent, documentNumber > 0 ? 1u : 0u);
                        Answer(Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER, documentNumber + 1);
                        Answer(Constants.LIBFPTR_PARAM_DATE_TIME, DateTime.Now);
                        break;
                    case FnDtValidity:
                        // Validity is always 36 months from the day this object was created, not
                        // read from a storage unit.
                        Answer(Constants.LIBFPTR_PARAM_DATE_TIME, registered.AddMonths(36));
                        break;
                    case FnDtLastDocument:
                        Answer(Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER, documentNumber);
                        Answer(Constants.LIBFPTR_PARAM_RECEIPT_TYPE, lastFiscalType);
                        Answer(Constants.LIBFPTR_PARAM_RECEIPT_SUM, lastFiscalSum);
                        Answer(Constants.LIBFPTR_PARAM_DATE_TIME, lastFiscalTime);
                        Answer(Constants.LIBFPTR_PARAM_FISCAL_SIGN, lastFiscalSign);
                        break;
                    default:
                        return Fail(Error.BadParam, "unknown storage-unit data type");
                }
                return Ok();
            });
        }

        /// <summary>
        /// Packs the supplier tags set before it into one TLV block: tag and length as two
        /// little-endian bytes each, the text in code page 866.
        /// </summary>
        public int utilFormTlv()
        {
            var tlv = new MemoryStream();
            foreach (int tag in new[] { TagSupplierPhone, TagSupplierName })
            {
                object value;
                if (!input.TryGetValue(tag, out value))
                    continue;
                byte[] data = Encoding.GetEncoding(866).GetBytes((string)value);
                tlv.Write(new[] { (byte)tag, (byte)(tag >> 8), (byte)data.Length, (byte)(data.Length >> 8) }, 0, 4);
                tlv.Write(data, 0, data.Length);
                input.Remove(tag);
            }
            output.Clear();
            Answer(Constants.LIBFPTR_PARAM_TAG_VALUE, tlv.ToArray());
            return Ok();
        }

        public int operatorLogin()
        {
            return Command(() =>
            {
                operatorName = InputString(TagOperatorName) + " " + InputString(TagOperatorInn);
                return Ok();
            });
        }

        public int openShift()
        {
            return Command(() =>
            {
                if (shiftOpen)
                    return Fail(Error.ShiftOpened, "the shift is already open");
                shiftOpen = true;
                shiftNumber++;
                receiptsInShift = 0;
                shiftTotals.Clear();
                Document("SHIFT {0} OPENED", shiftNumber);
                return Ok();
            });
        }

        public int report()
        {
            return Command(() =>
            {
                lastClosed = false;
                // Only the X report and shift closing are known here. Any other report type fails
                // with BadParam, though the real driver offers more.
                uint type = InputUInt(Constants.LIBFPTR_PARAM_REPORT_TYPE);
                if (type == Constants.LIBFPTR_RT_X)
                {
                    Console.WriteLine("X REPORT shift {0}: sales {1:0.00} returns {2:0.00} cash {3:0.00}", shiftNumber,
                        Sum(shiftTotals, Constants.LIBFPTR_RT_SELL), Sum(shiftTotals, Constants.LIBFPTR_RT_SELL_RETURN), cash);
                }
                else if (type == Constants.LIBFPTR_RT_CLOSE_SHIFT)
                {
                    if (!shiftOpen)
                        return Fail(Error.ShiftClosed, "the shift is closed");
                    if (receipt != null)
                        return Fail(Error.ReceiptOpened, "a receipt is open");
                    Document("SHIFT {0} CLOSED: sales {1:0.00} returns {2:0.00}", shiftNumber,
                        Sum(shiftTotals, Constants.LIBFPTR_RT_SELL), Sum(shiftTotals, Constants.LIBFPTR_RT_SELL_RETURN));
                    shiftOpen = false;
                }
                else
                    return Fail(Error.BadParam, "unknown report type");
                lastClosed = true;
                return Ok();
            });
        }

        public int cashIncome()
        {
            return CashCommand(+1, "CASH IN");
        }

        public int cashOutcome()
        {
            return CashCommand(-1, "CASH OUT");
        }

        public int openReceipt()
        {
            return Command(() =>
            {
                if (!shiftOpen)
                    return Fail(Error.ShiftClosed, "the shift is closed");
                if (receipt != null)
                    return Fail(Error.ReceiptOpened, "a receipt is already open");
                uint type = InputUInt(Constants.LIBFPTR_PARAM_RECEIPT_TYPE);
                if (type != Constants.LIBFPTR_RT_SELL && type != Constants.LIBFPTR_RT_SELL_RETURN)
                    return Fail(Error.BadParam, "unknown receipt type");
                receipt = new Receipt
                {
                    Type = type,
                    Number = receiptsInShift + 1,
                    Customer = string.Join(" ", new[] { TagCustomerName, TagCustomerInn, TagCustomerAddress }.Select(InputString).Where(s => s != ""))
                };
                return Ok();
            });
        }

        public int registration()
        {
            return Command(() =>
            {
                if (receipt == null)
                    return Fail(Error.ReceiptClosed, "no receipt is open");
                if (receipt.Payments.Count > 0)
                    return Fail(Error.ReceiptPaid, "the receipt is being paid");
                var line = new Line
                {
                    Name = InputString(Constants.LIBFPTR_PARAM_COMMODITY_NAME),
                    Department = InputString(Constants.LIBFPTR_PARAM_DEPARTMENT),
                    Price = InputDouble(Constants.LIBFPTR_PARAM_PRICE),
                    Quantity = InputDouble(Constants.LIBFPTR_PARAM_QUANTITY),
                    Tax = Convert.ToInt32(Input(Constants.LIBFPTR_PARAM_TAX_TYPE, 0))
                };
                if (line.Price < 0 || line.Quantity <= 0)
                    return Fail(Error.BadParam, "bad price or quantity");
                line.Sum = Math.Round(line.Price * line.Quantity, 2, MidpointRounding.AwayFromZero);
                if (input.ContainsKey(TagAgentSign))
                {
                    byte[] info = (byte[])Input(TagSupplierInfo, new byte[0]);
                    line.Agent = string.Format("agent {0} supplier {1} ({2} bytes)", Input(TagAgentSign, 0), InputString(TagSupplierInn), info.Length);
                }
                receipt.Lines.Add(line);
                return Ok();
            });
        }

        /// <summary>
        /// Non-cash payments may not go past the receipt sum; only cash gives change.
        /// </summary>
        public int payment()
        {
            return Command(() =>
            {
                if (receipt == null)
                    return Fail(Error.ReceiptClosed, "no receipt is open");
                uint type = InputUInt(Constants.LIBFPTR_PARAM_PAYMENT_TYPE);
                double sum = InputDouble(Constants.LIBFPTR_PARAM_PAYMENT_SUM);
                if (sum <= 0)
                    return Fail(Error.BadParam, "bad payment sum");
                if (type != Constants.LIBFPTR_PT_CASH && receipt.Paid + sum > receipt.Sum + 0.001)
                    return Fail(Error.NonCashOverpaid, "a non-cash payment goes past the receipt sum");
                double paid;
                receipt.Payments.TryGetValue(type, out paid);
                receipt.Payments[type] = Math.Round(paid + sum, 2, MidpointRounding.AwayFromZero);
                Answer(Constants.LIBFPTR_PARAM_REMAINDER, Remainder);
                Answer(Constants.LIBFPTR_PARAM_CHANGE, Change);
                return Ok();
            });
        }

        public int closeReceipt()
        {
            return Command(() =>
            {
                lastClosed = false;
                if (receipt == null)
                    return Fail(Error.ReceiptClosed, "no receipt is open");
                if (receipt.Paid + 0.001 < receipt.Sum)
                    return Fail(Error.NotPaid, "the receipt is not fully paid");
                double cashPaid;
                receipt.Payments.TryGetValue(Constants.LIBFPTR_PT_CASH, out cashPaid);
                double drawer = Math.Round(cashPaid - Change, 2, MidpointRounding.AwayFromZero);
                if (receipt.Type == Constants.LIBFPTR_RT_SELL_RETURN && drawer > cash)
                    return Fail(Error.NoCash, "not enough cash in the drawer");
                cash += receipt.Type == Constants.LIBFPTR_RT_SELL ? drawer : -drawer;

                Document("{0} RECEIPT {1} shift {2} {3}", receipt.Type == Constants.LIBFPTR_RT_SELL ? "SALE" : "RETURN",
                    receipt.Number, shiftNumber, receipt.Customer);
                foreach (Line l in receipt.Lines)
                {
                    Console.WriteLine("  {0} [{1}] {2} x {3:0.00} = {4:0.00} tax {5}", l.Name, l.Department, l.Quantity, l.Price, l.Sum, l.Tax);
                    if (l.Agent != null)
                        Console.WriteLine("    " + l.Agent);
                }
                Console.WriteLine("  TOTAL {0:0.00}", receipt.Sum);
                foreach (var p in receipt.Payments)
                    Console.WriteLine("  {0} {1:0.00}", PaymentName(p.Key), p.Value);
                Console.WriteLine("  CHANGE {0:0.00}", Change);

                receiptsInShift++;
                Add(shiftTotals, receipt.Type, receipt.Sum);
                Add(nonNullable, receipt.Type, receipt.Sum);
                lastFiscalType = receipt.Type;
                lastFiscalSum = receipt.Sum;
                lastFiscalTime = DateTime.Now;
                // The fiscal sign is computed here from the document number and the receipt sum
                // only, while a real fiscal storage unit computes it itself.
                lastFiscalSign = ((uint)(documentNumber * 2654435761u ^ (uint)Math.Round(receipt.Sum * 100))).ToString("D10");
                Console.WriteLine("  FD {0} FS {1}", documentNumber, lastFiscalSign);
                receipt = null;
                lastClosed = true;
                return Ok();
            });
        }

        public int cancelReceipt()
        {
            return Command(() =>
            {
                if (receipt == null)
                    return Fail(Error.ReceiptClosed, "no receipt is open");
                receipt = null;
                Console.WriteLine("RECEIPT CANCELLED");
                return Ok();
            });
        }

        public int checkDocumentClosed()
        {
            return Command(() =>
            {
                Answer(Constants.LIBFPTR_PARAM_DOCUMENT_CLOSED, lastClosed && receipt == null);
                Answer(Constants.LIBFPTR_PARAM_DOCUMENT_PRINTED, true);
                return Ok();
            });
        }

        public int continuePrint()
        {
            // Here continuePrint does nothing and always succeeds when connected; the real driver
            // resumes interrupted printing.
            return Command(Ok);
        }

        public int printText()
        {
            return Command(() =>
            {
                Console.WriteLine(InputString(TagText));
                return Ok();
            });
        }

        public int printBarcode()
        {
            return Command(() =>
            {
                string code = InputString(Constants.LIBFPTR_PARAM_BARCODE);
                int type = Convert.ToInt32(Input(Constants.LIBFPTR_PARAM_BARCODE_TYPE, -1));
                string name;
                if (!BarcodeNames.TryGetValue(type, out name))
                    return Fail(Error.BadBarcode, "unknown barcode type");
                string[] digits = { "7,8", "12,13", "11,12", "6,8" };
                // Only types 0–3 get a digit-count check. QR, CODE39 and CODE128 accept any
                // non-empty text here.
                if (type < digits.Length && !Regex.IsMatch(code, "^[0-9]{" + digits[type] + "}$"))
                    return Fail(Error.BadBarcode, "the code does not fit " + name);
                if (code.Length == 0)
                    return Fail(Error.BadBarcode, "empty code");
                Console.WriteLine("[{0}] {1}", name, code);
                return Ok();
            });
        }

        public int cut()
        {
            return Command(() =>
            {
                Console.WriteLine("-------- cut --------");
                return Ok();
            });
        }

        public int openDrawer()
        {
            return Command(() =>
            {
                // Nothing ever sets drawerOpen back to false, so status reports an open drawer
                // from now on. A real register reports its drawer sensor instead.
                drawerOpen = true;
                Console.WriteLine("[drawer opened]");
                return Ok();
            });
        }

        // -----------------------------------------------------------------------------------------

        string SerialNumber
        {
            get
            {
                string port = Setting("ComFile") ?? "";
                return "00106" + new string(port.Where(char.IsDigit).ToArray()).PadLeft(9, '0');
            }
        }

        string ModelName
        {
            get { return "Stand-in model " + (Setting("Model") ?? "?"); }
        }

        double Remainder
        {
            get { return receipt == null ? 0 : Math.Max(0, Math.Round(receipt.Sum - receipt.Paid, 2, MidpointRounding.AwayFromZero)); }
        }

        double Change
        {
            get { return receipt == null ? 0 : Math.Max(0, Math.Round(receipt.Paid - receipt.Sum, 2, MidpointRounding.AwayFromZero)); }
        }

        static string PaymentName(uint type)
        {
            switch (type)
            {
                case Constants.LIBFPTR_PT_CASH: return "CASH";
                case Constants.LIBFPTR_PT_ELECTRONICALLY: return "CARD";
                case PtCredit: return "CREDIT";
                case PtAdvance: return "ADVANCE";
                case PtOther: return "OTHER";
            }
            return "PAYMENT " + type;
        }

        void ReceiptState()
        {
            Answer(Constants.LIBFPTR_PARAM_RECEIPT_TYPE, receipt == null ? 0u : receipt.Type);
            Answer(Constants.LIBFPTR_PARAM_RECEIPT_NUMBER, receipt == null ? receiptsInShift : receipt.Number);
            Answer(Constants.LIBFPTR_PARAM_RECEIPT_SUM, receipt == null ? 0.0 : receipt.Sum);
            Answer(Constants.LIBFPTR_PARAM_REMAINDER, Remainder);
            Answer(Constants.LIBFPTR_PARAM_CHANGE, Change);
        }

        int CashCommand(int sign, string title)
        {
            return Command(() =>
            {
                if (!shiftOpen)
                    return Fail(Error.ShiftClosed, "the shift is closed");
                if (receipt != null)
                    return Fail(Error.ReceiptOpened, "a receipt is open");
                double sum = InputDouble(Constants.LIBFPTR_PARAM_SUM);
                if (sum <= 0)
                    return Fail(Error.BadParam, "bad sum");
                if (sign < 0 && sum > cash + 0.001)
                    return Fail(Error.NoCash, "not enough cash in the drawer");
                cash = Math.Round(cash + sign * sum, 2, MidpointRounding.AwayFromZero);
                Document("{0} {1:0.00}", title, sum);
                return Ok();
            });
        }

        /// <summary>
        /// A fiscal document: it takes the next document number.
        /// </summary>
        void Document(string format, params object[] args)
        {
            documentNumber++;
            Console.WriteLine("{0:dd.MM.yyyy HH:mm} {1} / {2}", DateTime.Now, string.Format(format, args), operatorName.Trim());
        }

        static double Sum(Dictionary<uint, double> totals, uint type)
        {
            double sum;
            totals.TryGetValue(type, out sum);
            return sum;
        }

        double Total(Dictionary<uint, double> totals)
        {
            return Sum(totals, InputUInt(Constants.LIBFPTR_PARAM_RECEIPT_TYPE));
        }

        static void Add(Dictionary<uint, double> totals, uint type, double sum)
        {
            totals[type] = Math.Round(Sum(totals, type) + sum, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Runs a command on the connected register: the parameters set before it are used up, and
        /// what it answers replaces the earlier answers.
        /// </summary>
        int Command(Func<int> body)
        {
            output.Clear();
            try
            {
                return opened ? body() : Fail(Error.NotConnected, "the register is not connected");
            }
            finally
            {
                input.Clear();
            }
        }

        int Ok()
        {
            error = Error.Ok;
            errorText = "no errors";
            return 0;
        }

        int Fail(Error code, string text)
        {
            error = code;
            errorText = text;
            return -1;
        }

        void Answer(int id, object value) { output[id] = value; }

        object Output(int id, object empty)
        {
            object value;
            return output.TryGetValue(id, out value) ? value : empty;
        }

        object Input(int id, object empty)
        {
            object value;
            return input.TryGetValue(id, out value) ? value : empty;
        }

        string InputString(int id) { return Convert.ToString(Input(id, ""), CultureInfo.InvariantCulture); }
        uint InputUInt(int id) { return Convert.ToUInt32(Input(id, 0u)); }
        double InputDouble(int id) { return Convert.ToDouble(Input(id, 0.0)); }

        string Setting(string name)
        {
            // Takes the text after "name": up to the next quote, comma or brace, so nested or
            // escaped JSON values are not read as the real driver would.
            Match m = Regex.Match(settings ?? "", "\"" + name + "\"\\s*:\\s*\"?([^\",}]*)");
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }
    }
}
