/*
 * Holds one sale line of a receipt (code, name, quantity, unit price, tax group) and a storno
 * flag. The constructor calls Clear, Set fills the line, and Equal compares two lines.
 */
using System;
using Fw16.Native;

namespace FP510FN
{
    public class ReceiptItem     // Стоката(продажбата) е описана с това Item
    {
        private String m_stCode;       // Код на стоката
        private String m_stName;       // Име на стоката
        private Decimal m_dAmount;     // Количество на стоката
        private Decimal m_dPrice;      // Единична цена на стоката
        private Fw16.Native.CmdExecutor.VatCodeType m_Vat;       // Данъчна група
        public Boolean m_bStorned;     // Сторнирана ли е продажбата

        public ReceiptItem()
        {
            Clear();
        }

        public void Clear()
        {
            m_stCode = "";
            m_stName = "";
            m_dAmount = m_dPrice = 0;
            // A cleared item still carries a tax group, bcGroup4, rather than an unset value.
            m_Vat = CmdExecutor.VatCodeType.bcGroup4;
            m_bStorned = false;
        }

        /// <summary>
        /// Set leaves m_bStorned as it was, so a reused item keeps its storno flag unless Clear
        /// runs first.
        /// </summary>
        public void Set(String stCode, String stName, Decimal dAmount,
                        Decimal dPrice, CmdExecutor.VatCodeType Vat)
        {
            m_stCode = stCode;
            m_stName = stName;
            m_dAmount = dAmount;
            m_dPrice = dPrice;
            m_Vat = Vat;
        }

        /// <summary>
        /// _RItem must not be null. Strings are compared by value, and m_bStorned is ignored, so a
        /// storned line equals an otherwise identical live one.
        /// </summary>
        public Boolean Equal(ReceiptItem _RItem)
        {
            if ((m_stCode != _RItem.m_stCode)
                || (m_stName != _RItem.m_stName)
                || (m_dAmount != _RItem.m_dAmount)
                || (m_dPrice != _RItem.m_dPrice)
                || (m_Vat != _RItem.m_Vat))
                return false;
            return true;
        }
    }
}
