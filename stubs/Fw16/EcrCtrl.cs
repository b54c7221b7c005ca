// Stand-in for the Fw16 cash-register driver (not served by any registry; it drives a device):
// EcrCtrl and the documents it opens, with the members EcrFP510 calls. It keeps the state of one
// simulated register (shift, open document, entries, payments, counters, registers, drawer) so
// that every figure the wrapper reads back comes from the calls made; a call out of order throws.
// Printed text, code images, reports and completed documents go to standard output. The format
// version comes from the environment variable FW16_FFD_VERSION (read at Init, default 2).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Fs.Native;
using Fw16.Ecr;
using Fw16.Model;
using Fw16.Native;

namespace Fw16
{
    public class EcrCtrl : IDisposable
    {
        internal Device Device;

        /// <summary>
        /// This stub only checks that port and baud are positive and otherwise ignores baud. It
        /// opens no serial port and queries no register, unlike the driver, which talks to the
        /// device on that port. The format version comes from the environment, not from the
        /// register.
        /// </summary>
        public void Init(int port, int baud)
        {
            if (port <= 0 || baud <= 0)
                throw new ArgumentException(string.Format("no register on port {0} at {1}", port, baud));
            int ffd;
            if (!int.TryParse(Environment.GetEnvironmentVariable("FW16_FFD_VERSION"), out ffd))
                ffd = 2;
            Device = new Device(port, ffd);
            Console.WriteLine("[fw16] connected to COM{0} at {1}, format version {2}", port, baud, ffd);
        }

        /// <summary>
        /// This only drops the simulated state, because there is no port to release. After it,
        /// every property that goes through Connected throws until Init runs again.
        /// </summary>
        public void Dispose()
        {
            Device = null;
        }

        Device Connected
        {
            get
            {
                if (Device == null)
                    throw new InvalidOperationException("the register is not connected");
                return Device;
            }
        }

        public DeviceInfo Info { get { return new DeviceInfo(Connected); } }
        public Shift Shift { get { return new Shift(Connected); } }
        public CmdExecutor Commands { get { return new CmdExecutor(Connected); } }
        public Service Service { get { return new Service(Connected); } }
    }

    /// <summary>
    /// The state of the simulated register.
    /// </summary>
    class Device
    {
        public readonly int Port, Ffd;
        public readonly DateTime Registered = DateTime.Now.Date;
        public bool ShiftOpen, DrawerOpen;
        public DateTime ShiftOpened;
        public int ShiftNumber, DocCounter, Unsent;
        public uint FiscalNumber;
        public DateTime FirstUnsent;
        public Document Open;
        // Registers: 0 cash in the drawer, 1 and 2 the shift's sales and returns, 3 and 4 its cash in and out.
        public decimal[] Registers = new decimal[5];

        public Device(int port, int ffd)
        {
            Port = port;
            Ffd = ffd;
        }

        public string Id { get { return "0510" + Port.ToString("D8"); } }

        /// <summary>
        /// Counts a receipt's cash into the drawer and its sum into the shift's sales or returns.
        /// </summary>
        public void Count(ReceiptKind kind, decimal cash, decimal sum)
        {
            bool income = kind == ReceiptKind.Sale;
            Registers[0] += income ? cash : -cash;
            Registers[income ? 1 : 2] += sum;
        }

        public void NoDocument()
        {
            if (Open != null)
                throw new InvalidOperationException("a document is already open");
        }

        public void InShift()
        {
            if (!ShiftOpen)
                throw new InvalidOperationException("the shift is closed");
            NoDocument();
        }

        /// <summary>
        /// Prints a fiscal document's line, gives it the next fiscal number and returns its requisites.
        /// </summary>
        public IFiscalRequisite Fiscal(string title, string operatorName)
        {
            FiscalNumber++;
            if (Unsent++ == 0)
                FirstUnsent = DateTime.Now;
            // The signature is computed arithmetically from the document number and the port
            // rather than produced by a fiscal drive, so the same number on the same port always
            // gives the same signature.
            var result = new FiscalRequisite { FiscalNumber = FiscalNumber, FiscalSignature = FiscalNumber * 2654435761u ^ (uint)Port };
            Console.WriteLine("{0:dd.MM.yyyy HH:mm} {1} / {2} FD {3} FS {4}", DateTime.Now, title, operatorName, result.FiscalNumber, result.FiscalSignature);
            return result;
        }

        public static void Cut(CmdExecutor.DocEndMode mode)
        {
            if (mode != CmdExecutor.DocEndMode.Open)
                Console.WriteLine("-------- cut --------");
        }

        public static void Print(string text)
        {
            // The text is written to standard output instead of a printer, and each ESC i sequence
            // in it is shown as a cut line.
            string[] parts = text.TrimEnd('\r', '\n').Split(new[] { "\u001Bi" }, StringSplitOptions.None);
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0)
                    Cut(CmdExecutor.DocEndMode.Cut);
                if (parts[i].Length > 0 || parts.Length == 1)
                    Console.WriteLine(parts[i].TrimEnd('\r', '\n'));
            }
        }

        class FiscalRequisite : IFiscalRequisite
        {
            public uint FiscalNumber { get; set; }
            public uint FiscalSignature { get; set; }
        }
    }
}

namespace Fw16.Native
{
    public class CmdExecutor
    {
        public enum VatCodeType { Vat20, Vat10, Vat20120, Vat10110, Vat0, VatNone, bcGroup4 }
        public enum NFDocType { OpenDocument, InputCheck, OutputCheck }
        public enum TenderCode { Cash, Card, Credit, Lgot, Prepaid }
        public enum DocEndMode { Full, Cut, Open }
        public enum PrintTextMode { Normal }
        public enum DrawerState { Unknown, Closed, Open }

        readonly Device device;

        internal CmdExecutor(Device device)
        {
            this.device = device;
        }

        /// <summary>
        /// The options argument is ignored here; the document's sum comes only from the tenders
        /// added afterwards.
        /// </summary>
        public void CmdNFDocOpen(NFDocType type, object options)
        {
            if (type == NFDocType.OpenDocument)
                throw new ArgumentException("not a cash document");
            device.InShift();
            device.Open = new CashDocument(device, type);
        }

        public void CmdDocAddTender(Tender tender)
        {
            var doc = device.Open as CashDocument;
            if (doc == null)
                throw new InvalidOperationException("no cash document is open");
            if (tender.Amount <= 0)
                throw new ArgumentException("bad amount");
            doc.Amount += tender.Amount;
        }

        public void CmdNFDocClose(DocEndMode mode)
        {
            var doc = device.Open as CashDocument;
            if (doc == null)
                throw new InvalidOperationException("no cash document is open");
            bool output = doc.Kind == NFDocType.OutputCheck;
            if (output && doc.Amount > device.Registers[0])
                throw new InvalidOperationException("not enough cash in the drawer");
            device.Registers[0] += output ? -doc.Amount : doc.Amount;
            device.Registers[output ? 4 : 3] += doc.Amount;
            device.Open = null;
            device.Fiscal(string.Format("CASH {0} {1:0.00}", output ? "OUT" : "IN", doc.Amount), "");
            Device.Cut(mode);
        }

        public RegInfo CmdFnGetRegData()
        {
            // The registration date is the day this simulated device was created, and the
            // registration number is built from the port; neither is read from a fiscal drive.
            return new RegInfo { Data = new RegInfo.RegData { DT = device.Registered, RegId = "00000000" + device.Id.Substring(4) } };
        }

        /// <summary>
        /// The drawer number is ignored. Nothing here ever marks the drawer closed again, so
        /// CmdGetDrawerState reports Open from then on, whereas the driver reports what the drawer
        /// itself signals.
        /// </summary>
        public void CmdOpenDrawer(int drawer)
        {
            device.DrawerOpen = true;
            Console.WriteLine("[drawer opened]");
        }

        public DrawerState CmdGetDrawerState(int drawer)
        {
            return device.DrawerOpen ? DrawerState.Open : DrawerState.Closed;
        }

        class CashDocument : Document
        {
            public readonly NFDocType Kind;
            public decimal Amount;

            public CashDocument(Device device, NFDocType type) : base(device, DocumentType.CashDocument)
            {
                Kind = type;
            }
        }
    }
}

namespace Fw16.Ecr
{
    [Flags]
    public enum GeneralStatus
    {
        None = 0,
        ShiftOpened = 1,
        ShiftExpired = 2,
        DocOpened = 4,
        PaperNearEnd = 8
    }

    public enum CodeSymbology { Qr, Ean13, Code128, Interleaved2Of5, Code39, Codabar, UPC_A }

    public class DeviceInfo
    {
        readonly Device device;

        internal DeviceInfo(Device device)
        {
            this.device = device;
        }

        public GeneralStatus Status
        {
            get
            {
                // PaperNearEnd is never set here; the flags reflect only the simulated shift and
                // the open document.
                var status = GeneralStatus.None;
                if (device.ShiftOpen)
                    status |= GeneralStatus.ShiftOpened;
                if (device.ShiftOpen && DateTime.Now - device.ShiftOpened > TimeSpan.FromHours(24))
                    status |= GeneralStatus.ShiftExpired;
                if (device.Open != null)
                    status |= GeneralStatus.DocOpened;
                return status;
            }
        }

        /// <summary>
        /// This is the host's clock, not the register's own clock.
        /// </summary>
        public DateTime Clock { get { return DateTime.Now; } }
        public int FfdVersion { get { return device.Ffd; } }
        public Identity EcrInfo { get { return new Identity { Id = device.Id }; } }
        /// <summary>
        /// This is a fixed version string, not one read from a fiscal drive.
        /// </summary>
        public Identity FsVersion { get { return new Identity { Version = "fs-stand-in 1.1" }; } }
        public Identity FsStatus
        {
            get { return new Identity { FsId = "99990789" + device.Id.Substring(4), CurrentDocType = device.Open == null ? DocumentType.None : device.Open.Type }; }
        }

        /// <summary>
        /// Nothing is ever sent to a fiscal data operator here.
        /// </summary>
        public OfdStatus OfdStatus
        {
            get { return new OfdStatus { MessageCount = device.Unsent, DocumentDT = device.Unsent > 0 ? device.FirstUnsent : DateTime.Now }; }
        }

        public decimal GetRegister(ushort index)
        {
            if (index >= device.Registers.Length)
                throw new ArgumentOutOfRangeException("index", "no such register");
            return device.Registers[index];
        }

        public class Identity
        {
            public string Id { get; internal set; }
            public string Version { get; internal set; }
            public string FsId { get; internal set; }
            public DocumentType CurrentDocType { get; internal set; }
        }
    }

    public class EcrOperator
    {
        public EcrOperator(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
        public string TaxId { get; set; }

        public override string ToString()
        {
            return (Name + " " + TaxId).Trim();
        }
    }

    public class Shift
    {
        readonly Device device;

        internal Shift(Device device)
        {
            this.device = device;
        }

        public class Info
        {
            public bool Opened { get; internal set; }
            public int Number { get; internal set; }
            public int DocCounter { get; internal set; }
        }

        public Info GetInfo()
        {
            return new Info { Opened = device.ShiftOpen, Number = device.ShiftNumber, DocCounter = device.DocCounter };
        }

        public void Open(string operatorName)
        {
            if (device.ShiftOpen)
                throw new InvalidOperationException("the shift is already open");
            device.NoDocument();
            device.ShiftOpen = true;
            device.ShiftOpened = DateTime.Now;
            device.ShiftNumber++;
            device.DocCounter = 0;
            Array.Clear(device.Registers, 1, device.Registers.Length - 1);
            device.Fiscal("SHIFT " + device.ShiftNumber + " OPENED", operatorName);
        }

        public void Close(string operatorName)
        {
            device.InShift();
            device.Fiscal(string.Format("SHIFT {0} CLOSED: sales {1:0.00} returns {2:0.00}", device.ShiftNumber, device.Registers[1], device.Registers[2]), operatorName);
            device.ShiftOpen = false;
            Device.Cut(CmdExecutor.DocEndMode.Full);
        }

        public void PrintXReport()
        {
            device.NoDocument();
            Console.WriteLine("X REPORT shift {0}: sales {1:0.00} returns {2:0.00} cash {3:0.00}", device.ShiftNumber, device.Registers[1], device.Registers[2], device.Registers[0]);
            Device.Cut(CmdExecutor.DocEndMode.Full);
        }

        public Receipt BeginReceipt(EcrOperator op, ReceiptKind kind, object options)
        {
            var address = options == null ? null : options.GetType().GetProperty("CustomerAddress");
            return Begin(new Receipt(device, op, kind, address == null ? null : address.GetValue(options, null) as string, null));
        }

        /// <summary>
        /// The taxation argument is ignored in this stub and never appears on the printed receipt.
        /// </summary>
        public Receipt BeginReceipt(EcrOperator op, ReceiptDocument.CorrectionReason reason, ReceiptKind kind, TaxationType taxation, bool correction)
        {
            return Begin(new Receipt(device, op, kind, null, correction ? reason : null));
        }

        /// <summary>
        /// The taxation argument is ignored here too; only the operator and the receipt kind are
        /// kept.
        /// </summary>
        public Correction BeginCorrection(EcrOperator op, ReceiptKind kind, TaxationType taxation)
        {
            return Begin(new Correction(device, op, kind));
        }

        /// <summary>
        /// The type and options arguments are ignored, so every non-fiscal document opened here is
        /// the same plain kind.
        /// </summary>
        public NonFiscalBase BeginNonFiscal(CmdExecutor.NFDocType type, object options)
        {
            device.NoDocument();
            device.Open = new NonFiscalBase(device);
            return (NonFiscalBase)device.Open;
        }

        T Begin<T>(T doc) where T : Document
        {
            device.InShift();
            device.Open = doc;
            return doc;
        }
    }

    public class Service
    {
        readonly Device device;

        internal Service(Device device)
        {
            this.device = device;
        }

        public void AbortDoc(CmdExecutor.DocEndMode mode)
        {
            if (device.Open == null)
                throw new InvalidOperationException("no document is open");
            device.Open.Close();
            Console.WriteLine("DOCUMENT CANCELLED");
            Device.Cut(mode);
        }

        public CodeImageCreator CodeImager { get { return new CodeImageCreator(); } }
    }

    public class CodeImageCreator
    {
        static readonly Dictionary<CodeSymbology, string> Patterns = new Dictionary<CodeSymbology, string>
        {
            { CodeSymbology.Qr, "^.+$" },
            { CodeSymbology.Ean13, "^[0-9]{12,13}$" },
            { CodeSymbology.UPC_A, "^[0-9]{11,12}$" },
            { CodeSymbology.Interleaved2Of5, "^([0-9]{2})+$" },
            { CodeSymbology.Code39, "^[0-9A-Z .$/+%-]+$" },
            { CodeSymbology.Codabar, "^[A-D][0-9$:/.+-]+[A-D]$" },
            { CodeSymbology.Code128, "^[\\x20-\\x7E]+$" }
        };

        public CodeImage Create(CodeSymbology symbology)
        {
            return new CodeImage(symbology, Patterns[symbology]);
        }
    }

    public class CodeImage
    {
        readonly CodeSymbology symbology;
        readonly string pattern;

        internal CodeImage(CodeSymbology symbology, string pattern)
        {
            this.symbology = symbology;
            this.pattern = pattern;
        }

        /// <summary>
        /// The code is only matched against a pattern and echoed as text; no code image is rendered
        /// or printed.
        /// </summary>
        public void Print(string code)
        {
            if (!Regex.IsMatch(code ?? "", pattern))
                throw new ArgumentException(string.Format("\"{0}\" can't be coded as {1}", code, symbology));
            Console.WriteLine("[{0}] {1}", symbology, code);
        }
    }

    /// <summary>
    /// A document open on the register; it stays the open one until it is completed or aborted.
    /// </summary>
    public abstract class Document
    {
        internal readonly Device Device;
        internal readonly DocumentType Type;

        internal Document(Device device, DocumentType type)
        {
            Device = device;
            Type = type;
        }

        internal void Check()
        {
            if (Device.Open != this)
                throw new InvalidOperationException("the document is not open");
        }

        internal void Close()
        {
            Device.Open = null;
        }
    }

    public class NonFiscalBase : Document
    {
        internal NonFiscalBase(Device device) : base(device, DocumentType.NonFiscal) { }

        public void PrintText(string text)
        {
            Check();
            Device.Print(text);
        }

        public void Complete(CmdExecutor.DocEndMode mode)
        {
            Check();
            Close();
            Device.Cut(mode);
        }
    }

    public class TransferInfo
    {
        public class SupplierInfo
        {
            public string Name { get; set; }
            public string TaxId { get; set; }
            public string Phones { get; set; }
        }

        public AgentType Kind { get; set; }
        public SupplierInfo Supplier { get; set; }
    }

    public class ReceiptEntry
    {
        internal string Code, Name;
        internal CmdExecutor.VatCodeType Vat;
        internal decimal Price, Quantity;
        internal bool Storned;

        public ItemPaymentKind PaymentKind { get; set; }
        public ItemFlags Kind { get; set; }
        public TransferInfo Transfer { get; set; }

        internal decimal Sum { get { return Storned ? 0 : Math.Round(Price * Quantity, 2, MidpointRounding.AwayFromZero); } }
    }

    public class Receipt : Document
    {
        readonly EcrOperator op;
        readonly ReceiptKind kind;
        readonly string customer;
        readonly ReceiptDocument.CorrectionReason reason;
        readonly List<ReceiptEntry> entries = new List<ReceiptEntry>();
        readonly List<KeyValuePair<string, decimal>> adjustments = new List<KeyValuePair<string, decimal>>();
        readonly List<KeyValuePair<CmdExecutor.TenderCode, decimal>> payments = new List<KeyValuePair<CmdExecutor.TenderCode, decimal>>();
        readonly List<string> text = new List<string>();
        decimal rounding;

        internal Receipt(Device device, EcrOperator op, ReceiptKind kind, string customer, ReceiptDocument.CorrectionReason reason)
            : base(device, reason == null ? DocumentType.Receipt : DocumentType.Correction)
        {
            this.op = op;
            this.kind = kind;
            this.customer = customer;
            this.reason = reason;
        }

        /// <summary>
        /// The entries less the storned ones, plus the adjustments added.
        /// </summary>
        public decimal Total
        {
            get { return entries.Sum(e => e.Sum) + adjustments.Sum(a => a.Value); }
        }

        decimal Due { get { return Total + rounding; } }
        decimal Paid { get { return payments.Sum(p => p.Value); } }

        public ReceiptEntry NewItemPriced(string code, string name, CmdExecutor.VatCodeType vat, decimal price, decimal quantity)
        {
            if (price < 0 || quantity <= 0)
                throw new ArgumentException("bad price or quantity");
            return new ReceiptEntry { Code = code, Name = name, Vat = vat, Price = price, Quantity = quantity };
        }

        public void AddEntry(ReceiptEntry entry)
        {
            NotPaid();
            entries.Add(entry);
        }

        public void Storno(int line)
        {
            NotPaid();
            if (line < 0 || line >= entries.Count || entries[line].Storned)
                throw new ArgumentException("no line " + line + " to storno");
            entries[line].Storned = true;
        }

        public void AddAdjustment(string description, decimal value)
        {
            NotPaid();
            if (Total + value < 0)
                throw new ArgumentException("the discount is larger than the total");
            adjustments.Add(new KeyValuePair<string, decimal>(description, value));
        }

        /// <summary>
        /// Sets the adjustment of the sum due (the total itself stays) and returns that sum.
        /// </summary>
        public decimal SetAdjustment(decimal value, string description)
        {
            Check();
            if (Total + value < 0)
                throw new ArgumentException("the adjustment is larger than the total");
            rounding = value;
            return Due;
        }

        /// <summary>
        /// Returns the sum paid so far.
        /// </summary>
        public decimal AddPayment(CmdExecutor.TenderCode code, decimal amount)
        {
            Check();
            if (amount <= 0)
                throw new ArgumentException("bad payment");
            payments.Add(new KeyValuePair<CmdExecutor.TenderCode, decimal>(code, amount));
            return Paid;
        }

        public void PrintText(CmdExecutor.PrintTextMode mode, string line)
        {
            Check();
            text.Add(line);
        }

        public IFiscalRequisite Complete()
        {
            Check();
            if (!entries.Any(e => !e.Storned))
                throw new InvalidOperationException("the receipt has no entries");
            if (Paid < Due)
                throw new InvalidOperationException(string.Format("paid {0:0.00} of {1:0.00}", Paid, Due));
            decimal change = Paid - Due;
            decimal cash = payments.Where(p => p.Key == CmdExecutor.TenderCode.Cash).Sum(p => p.Value) - change;
            Device.Count(kind, cash, Due);
            Device.DocCounter++;
            Close();

            Console.WriteLine("{0}{1} RECEIPT {2} shift {3} {4}", reason == null ? "" : "CORRECTION ", kind, Device.DocCounter, Device.ShiftNumber, customer);
            if (reason != null)
                Console.WriteLine("  reason: " + reason);
            foreach (var e in entries)
            {
                Console.WriteLine("  {0}{1} {2} {3} x {4:0.00} = {5:0.00} {6} kind {7}/{8}", e.Storned ? "STORNO " : "", e.Code, e.Name, e.Quantity, e.Price,
                    Math.Round(e.Price * e.Quantity, 2, MidpointRounding.AwayFromZero), e.Vat, (byte)e.PaymentKind, (byte)e.Kind);
                if (e.Transfer != null)
                    Console.WriteLine("    agent {0} supplier {1} {2} {3}", (byte)e.Transfer.Kind, e.Transfer.Supplier.Name, e.Transfer.Supplier.TaxId, e.Transfer.Supplier.Phones);
            }
            foreach (var a in adjustments)
                Console.WriteLine("  {0} {1:0.00}", a.Key, a.Value);
            if (rounding != 0)
                Console.WriteLine("  ROUNDING {0:0.00}", rounding);
            Console.WriteLine("  TOTAL {0:0.00}", Due);
            foreach (var p in payments)
                Console.WriteLine("  {0} {1:0.00}", p.Key, p.Value);
            Console.WriteLine("  CHANGE {0:0.00}", change);
            foreach (string line in text)
                Device.Print(line);
            IFiscalRequisite result = Device.Fiscal(kind + " receipt", op.ToString());
            Device.Cut(CmdExecutor.DocEndMode.Full);
            return result;
        }

        public void Abort(CmdExecutor.DocEndMode mode)
        {
            Check();
            Close();
            Console.WriteLine("RECEIPT CANCELLED");
            Device.Cut(mode);
        }

        void NotPaid()
        {
            Check();
            if (payments.Count > 0)
                throw new InvalidOperationException("the receipt is being paid");
        }
    }

    public class Correction : Document
    {
        readonly EcrOperator op;
        readonly ReceiptKind kind;
        readonly List<string> lines = new List<string>();
        decimal tendered, amount, cash;

        internal Correction(Device device, EcrOperator op, ReceiptKind kind) : base(device, DocumentType.Correction)
        {
            this.op = op;
            this.kind = kind;
            Cause = new ReceiptDocument.CorrectionReason();
        }

        public CorrectionKind Kind { get; set; }
        public ReceiptDocument.CorrectionReason Cause { get; private set; }

        /// <summary>
        /// Returns the sum tendered so far.
        /// </summary>
        public decimal AddTender(CmdExecutor.TenderCode code, decimal value)
        {
            Check();
            lines.Add(string.Format("  {0} {1:0.00}", code, value));
            if (code == CmdExecutor.TenderCode.Cash)
                cash += value;
            return tendered += value;
        }

        /// <summary>
        /// Returns the sum of the amounts so far.
        /// </summary>
        public decimal AddAmount(VatCode vat, decimal value)
        {
            Check();
            lines.Add(string.Format("  {0} {1:0.00}", vat, value));
            return amount += value;
        }

        public IFiscalRequisite Complete()
        {
            Check();
            if (tendered <= 0)
                throw new InvalidOperationException("nothing is tendered");
            Cause.Kind = Kind;
            Device.Count(kind, cash, amount);
            Close();
            Console.WriteLine("CORRECTION {0}: {1}", kind, Cause);
            lines.ForEach(Console.WriteLine);
            IFiscalRequisite result = Device.Fiscal("correction " + kind, op.ToString());
            Device.Cut(CmdExecutor.DocEndMode.Full);
            return result;
        }
    }
}
