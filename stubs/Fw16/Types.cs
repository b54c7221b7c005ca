// Stand-in for the Fw16 cash-register driver (not served by any registry; it drives a device):
// the enums and small classes that EcrFP510 and ReceiptItem use with it, written from their calls.
using System;

namespace Fs.Native
{
    public enum TaxationType : byte
    {
        Osn = 1
    }

    public enum DocumentType
    {
        None,
        Receipt,
        Correction,
        NonFiscal,
        CashDocument
    }

    public interface IFiscalRequisite
    {
        uint FiscalNumber { get; }
        uint FiscalSignature { get; }
    }

    public class OfdStatus
    {
        public int MessageCount { get; internal set; }
        public DateTime DocumentDT { get; internal set; }
    }

    public class RegInfo
    {
        public class RegData
        {
            public DateTime DT { get; internal set; }
            public string RegId { get; internal set; }
        }

        public RegData Data { get; internal set; }
    }
}

namespace Fw16.Model
{
    public enum ReceiptKind
    {
        Sale,
        SaleReturn,
        Buy
    }

    public enum CorrectionKind
    {
        Self,
        Instruction
    }

    public enum VatCode
    {
        Vat20,
        Vat10,
        Vat20120,
        Vat10110,
        Vat0,
        VatNone
    }

    public enum ItemPaymentKind : byte { }

    public enum ItemFlags : byte { }

    public enum AgentType : byte { }

    public class Tender
    {
        public decimal Amount { get; set; }
        public Fw16.Native.CmdExecutor.TenderCode Code { get; set; }
    }

    public static class ReceiptDocument
    {
        public class CorrectionReason
        {
            public DateTime DT { get; set; }
            public string Name { get; set; }
            public string Number { get; set; }
            public CorrectionKind Kind { get; set; }

            public override string ToString()
            {
                return string.Format("{0} {1} {2:dd.MM.yyyy} {3}", Kind, Number, DT, Name);
            }
        }
    }
}
