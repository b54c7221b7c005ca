/*
 * Wraps one connection to a fiscal register, driven through the Fw16 library, behind flat calls
 * that catch failures and return flags, numbers or strings instead of throwing. Init opens the
 * link; callers can then open shifts, build receipts line by line, print corrections, cash-in and
 * cash-out documents, free text, files and codes. Failure messages are kept in m_stErrDescription
 * and returned by GetErrDescription. Three pieces of state are shared: the receipt being built
 * (m_Receipt), the open non-fiscal text document (m_Report), and ReceiptItemList, which mirrors
 * the receipt's lines for storno. A receipt goes through OpenCheck, then AddCheckLine,
 * AddAdjustment or StornoCheckLine, then CloseCheck or CancelCheck; cash documents, corrections
 * and code images first end any open m_Report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fw16;
using Fs.Native;

namespace FP510FN
{
    /// <summary>
    /// Create an instance, call Init with port and speed, and check its result or IsValid first.
    /// Most commands begin with IsValid and return false, 0 or an empty string when it fails.
    /// </summary>
    public class EcrFP510
    {
        /// <summary>
        /// The driver object. It is null before Init and after DisposeEcr. After a failed Init it
        /// can be non-null while m_bIsValid is false.
        /// </summary>
        private EcrCtrl Ecr = null;
        /// <summary>
        /// Set to true only when Init gets through both driver creation and the status read.
        /// IsValid needs this flag and a non-null Ecr.
        /// </summary>
        private bool m_bIsValid = false;
        /// <summary>
        /// Message of the last failure. Commands that call ClearErr first reset it, while the
        /// information getters only overwrite it on failure, so an older message can remain after
        /// they succeed.
        /// </summary>
        private string m_stErrDescription = "";
        /// <summary>
        /// Operator name passed to shift open and close and to the operator object of receipts and
        /// corrections. RegisterOperator replaces it.
        /// </summary>
        private string m_stOperatorName = "Администратор";
        /// <summary>
        /// Operator tax number set on receipt and correction operators. It stays empty until
        /// RegisterOperator is called.
        /// </summary>
        private string m_stOperatorINN = "";
        /// <summary>
        /// The receipt being built. It is non-null from a successful OpenCheck until a successful
        /// CloseCheck or CancelCheck. PrintTextLine sends text into it in preference to m_Report.
        /// </summary>
        private Fw16.Ecr.Receipt m_Receipt = null;
        /// <summary>
        /// Open non-fiscal document that free text is appended to. PrintText, PrintFile and
        /// PrintTextLine open it on demand; CloseReport, Cut and PrintCodeImage end it.
        /// </summary>
        private Fw16.Ecr.NonFiscalBase m_Report = null;
        #region Инициализация и подключение
        /// <summary>
        /// No device is touched here; the instance stays invalid until Init succeeds.
        /// </summary>
        public EcrFP510()
        {
            m_bIsValid = false;
        }
        /// <summary>
        /// Runs Dispose from the finalizer so the driver is released even if the caller never
        /// disposes. DisposeEcr drops any error, so a failing driver dispose does not escape from
        /// here.
        /// </summary>
        ~EcrFP510()
        {
            this.Dispose();
        }
        /// <summary>
        /// Repeated calls do nothing further once Ecr is null.
        /// </summary>
        public void Dispose()
        {
            DisposeEcr();
        }
        /// <summary>
        /// The driver is cast to IDisposable and disposed. Any exception is dropped and Ecr is
        /// cleared either way, so IsValid returns false afterwards.
        /// </summary>
        public void DisposeEcr()
        {
            try { if (Ecr != null) ((IDisposable)Ecr).Dispose(); }
            catch { }
            Ecr = null;
        }
        /// <summary>
        /// Returns true only when the driver is created, initialised on iPort at iBaudrate and its
        /// status can be read. Otherwise the exception text is kept for GetErrDescription and false
        /// is returned.
        /// </summary>
        public bool Init(int iPort, int iBaudrate)
        {
            int iStatus;
            // Any connection, working or left by an earlier failed call, is released first, so a
            // second Init reopens with the new port and speed.
            if (Ecr != null)
                DisposeEcr();
            // Validity and the default message are reset before trying, so any failure below
            // leaves the instance invalid. A caught exception then replaces the default message
            // with its own text.
            m_bIsValid = false;
            m_stErrDescription = "Экземпляр драйвера ФР FP510 не инициализирован";
            try
            {
                // Ecr is null here, so a new one is created and initialised.
                if (Ecr == null)
                {
                    Ecr = new EcrCtrl();
                    Ecr.Init(iPort, iBaudrate);
                }
                // The status read has to succeed as well; if it throws, m_bIsValid is never set to
                // true.
                iStatus = (int)Ecr.Info.Status;
                m_bIsValid = true;
                ClearErr();
            }
            catch (Exception eErr)
            {
                m_stErrDescription = eErr.Message;
            }
            return m_bIsValid;
        }
        /// <summary>
        /// Used as the guard at the top of most public commands.
        /// </summary>
        public bool IsValid()
        {
            if ((Ecr == null) || !m_bIsValid)
                return false;
            return true;
        }
        private void ClearErr()
        {
            m_stErrDescription = "";
        }
        private void SetErr(string stErrDescription)
        {
            m_stErrDescription = stErrDescription;
        }
        public string GetErrDescription()
        {
            // Only an invalid instance gets the default text, and only when nothing more specific
            // was stored, such as an exception message from Init. A valid instance may return an
            // empty string.
            if (!(IsValid()))
            {
                if (String.IsNullOrEmpty(m_stErrDescription))
                    m_stErrDescription = "Экземпляр драйвера ФР FP510 не инициализирован";
            }
            return m_stErrDescription;
        }

        /// <summary>
        /// Both values are stored as given, without checks. They take effect from the next shift,
        /// receipt or correction call.
        /// </summary>
        public void RegisterOperator(string stOperatorName, string stOperatorINN)
        {
            m_stOperatorName = stOperatorName;
            m_stOperatorINN = stOperatorINN;
        }
        #endregion
        #region Смена, отчеты
        /// <summary>
        /// Opens a shift under the stored operator name. On failure the driver's exception message
        /// becomes the error text and the result is false.
        /// </summary>
        public bool OpenSession()
        {
            if (!IsValid())
                return false;
            ClearErr();
            try
            {
                Ecr.Shift.Open(m_stOperatorName);
                return true;
            }
            catch (Exception ex)
            {
                m_stErrDescription = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Closes the shift the same way OpenSession opens it, under the stored operator name.
        /// </summary>
        public bool CloseSession()
        {
            if (!IsValid())
                return false;
            ClearErr();
            try
            {
                Ecr.Shift.Close(m_stOperatorName);
                return true;
            }
            catch (Exception ex)
            {
                m_stErrDescription = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Prints the X report through the shift object, with the same error handling as the shift
        /// calls.
        /// </summary>
        public bool PrintXReport()
        {
            if (!IsValid())
                return false;
            ClearErr();
            try
            {
                Ecr.Shift.PrintXReport();
                return true;
            }
            catch (Exception ex)
            {
                m_stErrDescription = ex.Message;
                return false;
            }
        }
        #endregion
        #region Информация о ФН, ККТ
        /// <summary>
        /// Returns an empty string when the instance is invalid or the read throws, without setting
        /// error text.
        /// </summary>
        public string GetFNVersion()
        {
            try
            {
                return IsValid() ? Ecr.Info.FsVersion.Version : "";
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Same pattern as GetFNVersion, reading the storage id from FsStatus.
        /// </summary>
        public string GetFNSerialNO()
        {
            try
            {
                return IsValid() ? Ecr.Info.FsStatus.FsId : "";
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// When the instance is invalid, iDocCount stays -1 and the time parts stay 0. The count
        /// and the time come from one OfdStatus read. If reading DocumentDT throws, iDocCount may
        /// already hold the count while false is returned.
        /// </summary>
        public bool GetFNInfo(out int iDocCount, out int iDay, out int iMonth, out int iYear, out int iHour, out int iMinute, out int iSecond)
        {
            iDocCount = -1;
            iDay = iMonth = iYear = iHour = iMinute = iSecond = 0;
            if (!IsValid())
                return false;
            try
            {
                OfdStatus ofdStatus = Ecr.Info.OfdStatus;
                iDocCount = ofdStatus.MessageCount;
                DateTime dt = ofdStatus.DocumentDT;
                iDay = dt.Day;
                iMonth = dt.Month;
                iYear = dt.Year;
                iHour = dt.Hour;
                iMinute = dt.Minute;
                iSecond = dt.Second;
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Reads the registration data and returns its date with the year raised by one. A
        /// registration on day D of month M in year Y gives D, M and Y + 1. The time of day is not
        /// returned.
        /// </summary>
        public bool GetFNTermDate(out int iDay, out int iMonth, out int iYear)
        {
            iDay = iMonth = iYear = 0;
            if (!IsValid())
                return false;
            try
            {
                RegInfo regInfo = Ecr.Commands.CmdFnGetRegData();
                DateTime dt = regInfo.Data.DT;
                iDay = dt.Day;
                iMonth = dt.Month;
                iYear = dt.Year;
                iYear += 1;
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Unlike the storage getters, a failure here records its message, prefixed with the method
        /// name.
        /// </summary>
        public string GetSerialNO()
        {
            try
            {
                return IsValid() ? Ecr.Info.EcrInfo.Id : "";
            }
            catch (Exception ex)
            {
                SetErr("GetSerialNO: " + ex.Message);
                return "";
            }
        }
        /// <summary>
        /// Sends the same registration-data command as GetFNTermDate and returns its registration
        /// number. The result is an empty string when the instance is invalid or the call fails.
        /// </summary>
        public string GetRegisterNO()
        {
            if (!IsValid())
                return "";
            try
            {
                RegInfo regInfo = Ecr.Commands.CmdFnGetRegData();
                return regInfo.Data.RegId;
            }
            catch (Exception ex)
            {
                SetErr("GetRegisterNO: " + ex.Message);
                return "";
            }
        }
        #endregion
        #region Состояние ККТ
        /// <summary>
        /// Decodes the general status flags. Expiry is tested first, so a shift flagged both
        /// expired and open reports 2. An open shift reports 1, anything else 0. bCheckOpenStatus
        /// comes from DocOpened and bPaperOut from PaperNearEnd.
        /// </summary>
        public bool GetStatus(out int iSessionStatus, out bool bCheckOpenStatus, out int iDocOpenType, out bool bPaperOut)
        {
            // The defaults of -1 mark values that could not be read.
            iSessionStatus = -1;
            bCheckOpenStatus = bPaperOut = false;
            iDocOpenType = -1;
            if (!IsValid())
                return false;

            try
            {
                Fw16.Ecr.GeneralStatus status = Ecr.Info.Status;

                if ((status & Fw16.Ecr.GeneralStatus.ShiftExpired) != 0)
                {
                    iSessionStatus = 2;
                }
                else
                    if ((status & Fw16.Ecr.GeneralStatus.ShiftOpened) != 0)
                        iSessionStatus = 1;
                    else
                        iSessionStatus = 0;
                // The flag tests and the document-type read each have their own catch. A failure
                // in one leaves that output at its default while the method still returns true.
                try
                {
                    bCheckOpenStatus = (status & Fw16.Ecr.GeneralStatus.DocOpened) != 0;
                }
                catch { }
                try
                {
                    bPaperOut = (status & Fw16.Ecr.GeneralStatus.PaperNearEnd) != 0;
                }
                catch { }
                // Integer value of the storage's current document type, or -1 if that read throws.
                try
                {
                    iDocOpenType = (int)Ecr.Info.FsStatus.CurrentDocType;
                }
                catch { }
                return true;
            }
            catch (Exception ex)
            {
                SetErr("GetStatus: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads shift info once. iCheckNO is filled only while the shift is open: a closed shift
        /// numbered 12 gives false, 12 and 0.
        /// </summary>
        public bool GetSessionInfo(out bool bSessionOpened, out int iSessionNO, out int iCheckNO)
        {
            bSessionOpened = false;
            iSessionNO = 0;
            iCheckNO = 0;
            Fw16.Ecr.Shift.Info si;
            if (!IsValid())
                return false;
            try
            {
                si = Ecr.Shift.GetInfo();
                bSessionOpened = si.Opened;
                iSessionNO = si.Number;
                if (bSessionOpened)
                {
                    iCheckNO = si.DocCounter;
                }
                return true;
            }
            catch (Exception ex)
            {
                SetErr("GetSessionInfo: " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// The result of GetSessionInfo is not checked. Because GetSessionInfo zeroes its outputs
        /// first, a failed read returns 0 with bSessionOpened false.
        /// </summary>
        public int GetSessionNO(out bool bSessionOpened)
        {
            int iSessionNO = 0, iCheckNO = 0;
            bSessionOpened = false;
            if (!IsValid())
                return 0;

            GetSessionInfo(out bSessionOpened, out iSessionNO, out iCheckNO);

            return iSessionNO;
        }
        /// <summary>
        /// Same pattern as GetSessionNO, returning the document counter. It returns 0 when the
        /// shift is closed or the read fails.
        /// </summary>
        public int GetCheckNO()
        {
            int iSessionNO = 0, iCheckNO = 0;
            bool bSessionOpened = false;

            if (!IsValid())
                return 0;

            GetSessionInfo(out bSessionOpened, out iSessionNO, out iCheckNO);

            return iCheckNO;
        }
        /// <summary>
        /// Converts the register value at iIndex to double. It returns 0, with no error text, when
        /// the instance is invalid or anything fails, so a failure cannot be told apart from a
        /// register that holds 0.
        /// </summary>
        public double GetRegister(ushort iIndex)
        {
            double dResult = 0;
            if (!IsValid())
                return dResult;
            try
            {
                dResult = Convert.ToDouble(Ecr.Info.GetRegister(iIndex));
            }
            catch
            {
            }
            return dResult;
        }
        #endregion
        #region Дата и время
        /// <summary>
        /// Reads the device clock once and splits it into integer parts.
        /// </summary>
        public bool GetDateTime(out int iDay, out int iMonth, out int iYear, out int iHour, out int iMinute, out int iSecond)
        {
            iDay = iMonth = iYear = iHour = iMinute = iSecond = 0;
            if (!IsValid())
                return false;
            try
            {
                DateTime dt = Ecr.Info.Clock;
                iDay = dt.Day;
                iMonth = dt.Month;
                iYear = dt.Year;
                iHour = dt.Hour;
                iMinute = dt.Minute;
                iSecond = dt.Second;
                return true;
            }
            catch (Exception ex)
            {
                SetErr("GetDateTime: " + ex.Message);
                return false;
            }
        }
        #endregion
        #region Служебные внесения/выплаты
        /// <summary>
        /// Codes 1 to 6 each have their own case. Any other value, including 0 or a negative
        /// number, also yields VatNone, the same result as 6, and raises no error.
        /// </summary>
        private Fw16.Native.CmdExecutor.VatCodeType GetVat(int iTax)
        {
            switch (iTax)
            {
                case 1: //НДС 18% (20%)
                    return Fw16.Native.CmdExecutor.VatCodeType.Vat20;
                case 2: //НДС 10%
                    return Fw16.Native.CmdExecutor.VatCodeType.Vat10;
                case 3: //НДС 20/120
                    return Fw16.Native.CmdExecutor.VatCodeType.Vat20120;
                case 4: //НДС 10/110
                    return Fw16.Native.CmdExecutor.VatCodeType.Vat10110;
                case 5: //НДС 0%
                    return Fw16.Native.CmdExecutor.VatCodeType.Vat0;
                case 6: //Без НДС
                    return Fw16.Native.CmdExecutor.VatCodeType.VatNone;
            }
            return Fw16.Native.CmdExecutor.VatCodeType.VatNone;
        }
        /// <summary>
        /// Cash-in. Any open text report is ended first, so it is closed before the new document
        /// begins. Then an input document is opened with one cash tender for dSum and closed.
        /// </summary>
        public bool CreditCash(double dSum)
        {
            if (!IsValid())
                return false;
            CloseReport();
            ClearErr();
            try
            {
                // Convert.ToDecimal throws for NaN, infinity or values outside decimal's range.
                // That lands in the catch and the call returns false.
                decimal iSum = Convert.ToDecimal(dSum);
                Ecr.Commands.CmdNFDocOpen(Fw16.Native.CmdExecutor.NFDocType.InputCheck, null);
                Ecr.Commands.CmdDocAddTender(new Fw16.Model.Tender { Amount = iSum, Code = Fw16.Native.CmdExecutor.TenderCode.Cash });
                Ecr.Commands.CmdNFDocClose(Fw16.Native.CmdExecutor.DocEndMode.Full);
                return true;
            }
            catch (Exception eErr)
            {
                SetErr("Внесение :" + eErr.Message);
                return false;
            }
        }
        /// <summary>
        /// Cash-out. It takes the same steps as CreditCash but opens an output document, and its
        /// errors get their own prefix.
        /// </summary>
        public bool DebitCash(double dSum)
        {
            if (!IsValid())
                return false;
            CloseReport();
            ClearErr();
            try
            {
                decimal iSum = Convert.ToDecimal(dSum);
                Ecr.Commands.CmdNFDocOpen(Fw16.Native.CmdExecutor.NFDocType.OutputCheck, null);
                Ecr.Commands.CmdDocAddTender(new Fw16.Model.Tender { Amount = iSum, Code = Fw16.Native.CmdExecutor.TenderCode.Cash });
                Ecr.Commands.CmdNFDocClose(Fw16.Native.CmdExecutor.DocEndMode.Full);
                return true;
            }
            catch (Exception eErr)
            {
                SetErr("Инкассация :" + eErr.Message);
                return false;
            }
        }
        #endregion

        #region Чек
        /// <summary>
        /// Takes one of two paths. Without a tracked receipt, it asks the device whether a document
        /// is open and, if one is, aborts it through the service interface; with nothing open it
        /// returns true. With a tracked receipt, it aborts that receipt and forgets it.
        /// </summary>
        public bool CancelCheck()
        {
            if (!IsValid())
                return false;

            CloseReport();
            ClearErr();

            if (m_Receipt == null)
            {
                int iSessionStatus;
                // If the status read fails, false is returned with the message GetStatus stored.
                if (!GetStatus(out iSessionStatus, out bool bDocOpen, out int iDocOpenType, out bool bPaperOut))
                    return false;
                if (bDocOpen)
                {
                    try
                    {
                        Ecr.Service.AbortDoc(Fw16.Native.CmdExecutor.DocEndMode.Full);
                    }
                    catch (Exception eErr)
                    {
                        SetErr(String.Format("Чек не может быть отменен. Необходимо выключить и вновь включить ФР ({0})", eErr.Message));
                        return false;
                    }
                }
                return true;
            }
            try
            {
                // If Abort throws, m_Receipt is kept, so a later call retries the same receipt.
                // ReceiptItemList is not emptied here; the next OpenCheck empties it.
                m_Receipt.Abort(Fw16.Native.CmdExecutor.DocEndMode.Full);
                m_Receipt = null;
            }
            catch (Exception eErr)
            {
                SetErr("Ошибка отмены чека:" + eErr.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// iType 1 opens a sale and 2 a sale return. Any other value is rejected before the device
        /// is touched. Every receipt opened here uses the Osn taxation and carries
        /// stCustomerAddress.
        /// </summary>
        public bool OpenCheck(uint iType, string stCustomerAddress)
        {
            if (!IsValid())
                return false;
            CloseReport();
            ClearErr();

            if ((iType != 1) && (iType != 2))
            {
                SetErr(String.Format("Ошибка открытия чека: неверный тип чека {0}", iType));
                return false;
            }

            // A tracked receipt is forgotten, without an abort, when the device reports no open
            // document. If the device still reports one, the call fails and the caller has to
            // cancel first.
            if (m_Receipt != null)
            {
                int iSessionStatus;
                if (!GetStatus(out iSessionStatus, out bool bDocOpen, out int iDocOpenType, out bool bPaperOut))
                    return false;
                if (bDocOpen)
                {
                    SetErr("Ошибка открытия чека: чек уже открыт");
                    return false;
                }
                m_Receipt = null;
            }
            // Emptied only once no receipt is open, so an open receipt keeps its lines for storno.
            ReceiptItemList.Clear();
            try
            {
                // The operator object gets both the stored name and the tax number; both
                // correction methods build their operator the same way.
                Fw16.Ecr.EcrOperator op = new Fw16.Ecr.EcrOperator(m_stOperatorName);
                op.Name = m_stOperatorName;
                op.TaxId = m_stOperatorINN;

                // Taxation and customer address are passed as an anonymous object. m_Receipt is
                // assigned only if BeginReceipt returns without throwing.
                m_Receipt = Ecr.Shift.BeginReceipt
                (
                    op, //Оператор
                    (iType == 1) ? Fw16.Model.ReceiptKind.Sale : Fw16.Model.ReceiptKind.SaleReturn, //Приход/Возврат
                    new { Taxation = TaxationType.Osn, CustomerAddress = stCustomerAddress } // Система налогообложения
                );
            }
            catch (Exception eErr)
            {
                SetErr("Ошибка открытия чека: " + eErr.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Closes the tracked receipt. dCheckSum is the total read before anything is applied. The
        /// rounding amount becomes a negative adjustment, tenders are added, change is computed and
        /// the receipt is completed. Fiscal number and signature come back as strings, or stay
        /// empty if reading them throws.
        /// </summary>
        public bool CloseCheck(double dCash, double dCard, double dCredit, double dSumm4, double dAvance, double dRoundingSumm,
            out double dCheckSum, out double dChangeSum, out string sFiscalNumber, out string sFiscalSignature)
        {
            dCheckSum = dChangeSum = 0;
            sFiscalNumber = sFiscalSignature = "";
            if (!IsValid())
                return false;

            decimal dCash1 = 0, dCard1 = 0, dCredit1 = 0, dLgota = 0, dAvance1 = 0;
            decimal dRoundingSumm1 = 0, Pay = 0, Sum2 = 0;

            ClearErr();

            if (m_Receipt == null)
            {
                SetErr("Ошибка закрытия чека: чек не открыт");
                return false;
            }
            try
            {
                dCheckSum = Convert.ToDouble(m_Receipt.Total);

                // добавляю оплату
                try { dCash1 = Convert.ToDecimal(dCash); }
                catch { dCash1 = new decimal(0); }
                // Each amount has its own conversion; a value that cannot become a decimal counts
                // as 0. Zero and negative amounts are skipped below, so they add no tender.
                try { dCard1 = Convert.ToDecimal(dCard); }
                catch { dCard1 = new decimal(0); }
                try { dCredit1 = Convert.ToDecimal(dCredit); }
                catch { dCredit1 = new decimal(0); }
                try { dLgota = Convert.ToDecimal(dSumm4); }
                catch { dLgota = new decimal(0); }
                try { dAvance1 = Convert.ToDecimal(dAvance); }
                catch { dAvance1 = new decimal(0); }
                try { dRoundingSumm1 = Convert.ToDecimal(dRoundingSumm); }
                catch { dRoundingSumm1 = new decimal(0); }

                // Rounding is applied only when positive: 0.30 becomes an adjustment of -0.30.
                // Tenders follow in a fixed order: card, credit, Lgot, prepaid, and cash last. Pay
                // keeps the value returned by the last of these calls that ran, and stays 0 if
                // none ran.
                if (dRoundingSumm1 > 0)
                    Pay = m_Receipt.SetAdjustment(-dRoundingSumm1, "Скидка по округлению");
                if (dCard1 > 0)
                    Pay = m_Receipt.AddPayment(Fw16.Native.CmdExecutor.TenderCode.Card, dCard1);
                if (dCredit1 > 0)
                    Pay = m_Receipt.AddPayment(Fw16.Native.CmdExecutor.TenderCode.Credit, dCredit1);
                if (dLgota > 0)
                    Pay = m_Receipt.AddPayment(Fw16.Native.CmdExecutor.TenderCode.Lgot, dLgota);
                if (dAvance1 > 0)
                    Pay = m_Receipt.AddPayment(Fw16.Native.CmdExecutor.TenderCode.Prepaid, dAvance1);
                if (dCash1 > 0)
                    Pay = m_Receipt.AddPayment(Fw16.Native.CmdExecutor.TenderCode.Cash, dCash1);

                //Разница = Внесено - (Тотал - скидка по округлению)
                Sum2 = Pay - (m_Receipt.Total - dRoundingSumm1);

                // Worked example: Total 100.30, rounding 0.30 and a last returned Pay of 200 give
                // 200 - (100.30 - 0.30) = 100 as change. Total is read here again, after the
                // adjustment and payments.
                dChangeSum = Convert.ToDouble(Sum2);

                Fs.Native.IFiscalRequisite result = m_Receipt.Complete();

                // Each requisite field is read in its own catch, so a missing value leaves that
                // string empty without failing the close.
                try
                {
                    sFiscalNumber = result.FiscalNumber.ToString();
                }
                catch { }
                try
                {
                    sFiscalSignature = result.FiscalSignature.ToString();
                }
                catch { }

                // Reached only after Complete succeeds. If Complete throws, m_Receipt stays set so
                // CancelCheck can abort it, and its lines stay for storno.
                m_Receipt = null;
                ReceiptItemList.Clear();

                return true;
            }
            catch (Exception eErr)
            {
                SetErr("Ошибка закрытия чека: " + eErr.Message);
                return false;
            }
        }
        /// <summary>
        /// Adds one priced line to the tracked receipt and records a ReceiptItem copy under the
        /// next key, which is the count before adding: the first line gets 0, the third gets 2.
        /// stBarcode, not stCode, goes to the device as the item's code; stCode is kept only in the
        /// local copy used for matching.
        /// </summary>
        public bool AddCheckLine(string stCode, string stName, double Amount, double Price, int iTax, int PaymentTypeSign, int iPaymentItemSign, string stBarcode,
            int iSupplierSign, string stSupplierINN, string stSupplierName, string stSupplierPhone)
        {
            if (!IsValid())
                return false;

            ClearErr();

            if (m_Receipt == null)
            {
                SetErr("Ошибка добавления строки в чек: чек не открыт");
                return false;
            }
            try
            {
                var item = new ReceiptItem();
                var VAT = GetVat(iTax);
                decimal dAmount = Convert.ToDecimal(Amount);
                decimal dPrice = Convert.ToDecimal(Price);
                int iLine = ReceiptItemList.Count();

                //Код товара, Цена товара, Наименование товара, Учитывается ли НДС, Номер секции
                item.Set(stCode, stName, dAmount, dPrice, VAT);

                var oItem = m_Receipt.NewItemPriced(stBarcode, stName, VAT, dPrice, dAmount);
                // Payment kind and item kind arrive as plain integers and are cast through byte
                // into the driver enums without range checks.
                oItem.PaymentKind = (Fw16.Model.ItemPaymentKind)(byte)PaymentTypeSign; // Тип be_kind_full_advance_payment_e
                oItem.Kind = (Fw16.Model.ItemFlags)(byte)iPaymentItemSign; //be_kind_item_type_ext

                // Agent data is attached only for a positive iSupplierSign; 0 or negative values
                // attach none. Spaces are removed from the phone string before it reaches the
                // device.
                if (iSupplierSign > 0)  //be_kind_agent - по умолчанию - 0 - НЕТ
                {
                    Fw16.Ecr.TransferInfo oTransfer = new Fw16.Ecr.TransferInfo();
                    oTransfer.Kind = (Fw16.Model.AgentType)(byte)iSupplierSign;
                    oTransfer.Supplier = new Fw16.Ecr.TransferInfo.SupplierInfo();
                    oTransfer.Supplier.Name = stSupplierName;
                    oTransfer.Supplier.TaxId = stSupplierINN;
                    oTransfer.Supplier.Phones = stSupplierPhone.Replace(" ", "");
                    oItem.Transfer = oTransfer;
                }

                // The device entry is added before the local record. If AddEntry throws,
                // ReceiptItemList gains no line the receipt lacks, and keys stay aligned with
                // receipt positions.
                m_Receipt.AddEntry(oItem);
                ReceiptItemList.Add(iLine, item);
            }
            catch (Exception eErr)
            {
                SetErr("Ошибка добавления строки в чек: " + eErr.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Passes a discount or markup and its description straight to the receipt, keeping the
        /// sign of dblValue as given. Nothing is recorded in ReceiptItemList, so the line keys used
        /// by storno are unaffected.
        /// </summary>
        public bool AddAdjustment(string stDescription, double dblValue)
        {
            if (!IsValid())
                return false;

            ClearErr();

            if (m_Receipt == null)
            {
                SetErr("Ошибка добавления скидки/наценки в чек: чек не открыт");
                return false;
            }
            
            try
            {
                decimal dValue = Convert.ToDecimal(dblValue);
                m_Receipt.AddAdjustment(stDescription, dValue);
            }
            catch (Exception eErr)
            {
                SetErr("Ошибка добавления скидки/наценки в чек: " + eErr.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Looks for the first recorded line, in enumeration order, that is not yet storned and
        /// whose Equal accepts an item built from the given values the same way as in AddCheckLine.
        /// It stornos that line on the device by its key. With two identical lines, the first call
        /// stornos one, the second call the other, and a third fails with not found.
        /// </summary>
        public bool StornoCheckLine(string stCode, string stName, double Amount, double Price, int iTax)
        {
            if (!IsValid())
                return false;

            ClearErr();

            if (m_Receipt == null)
            {
                SetErr("Ошибка сторно строки чека: чек не открыт");
                return false;
            }
            if (ReceiptItemList.Count() < 1)
            {
                SetErr("Ошибка сторно строки чека: чек пуст");
                return false;
            }
            try
            {
                var item = new ReceiptItem();
                var VAT = GetVat(iTax);
                decimal dAmount = Convert.ToDecimal(Amount);
                decimal dPrice = Convert.ToDecimal(Price);
                int iLine = -1;

                //Код товара, Цена товара, Наименование товара, Учитывается ли НДС, Номер секции
                item.Set(stCode, stName, dAmount, dPrice, VAT);

                foreach (KeyValuePair<int, ReceiptItem> i in ReceiptItemList)
                {
                    if ((i.Value.Equal(item)) && (!i.Value.m_bStorned))
                    {
                        iLine = i.Key;
                        // The line is marked only after the device accepts the storno, so if
                        // Storno throws, the line stays available for another try.
                        m_Receipt.Storno(iLine);
                        i.Value.m_bStorned = true;
                        return true;
                    }
                }
                SetErr("Ошибка сторно строки чека: не найдена сторнируемая позиция");
                return false;
            }
            catch (Exception eErr)
            {
                SetErr("Ошибка сторно строки чека: " + eErr.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns 0 both for a receipt with no total and for failures. ClearErr is not called
        /// first, so error text alone tells these cases apart only when this call set it.
        /// </summary>
        public double GetCheckTotal()
        {
            double dAmount = 0;

            if (!IsValid())
                return dAmount;

            if (m_Receipt == null)
            {
                SetErr("Ошибка получения итогов по чеку: чек не открыт");
                return dAmount;
            }
            try
            {
                dAmount = Convert.ToDouble(m_Receipt.Total);
            }
            catch (Exception eErr)
            {
                SetErr("Ошибка получения итогов по чеку: " + eErr.Message);
            }

            return dAmount;
        }
        /// <summary>
        /// Correction path for newer format versions, reached from PrintCheckCorrection when
        /// FfdVersion is 3 or more. Reason date, name, number and kind go into one
        /// CorrectionReason. iType 1 becomes Sale and 3 Buy, and iTaxationType is cast through byte
        /// into the taxation enum.
        /// </summary>
        public bool PrintCheckCorrection3(uint iType, uint iTaxationType,
            double dCash, double dCard, double dCredit, double dSumm4, double dAvance,
            double dTaxSumm18, double dTaxSumm10, double dTaxSumm18_118, double dTaxSumm10_110, double dTaxSumm0, double dTaxSumm_00,
            bool bByPrescription, DateTime _ReasonDate, string stReasonName = "", string stReasonNumber = "")
        {
            Fw16.Ecr.Receipt oCheck = null;
            decimal dCash1 = 0, dCard1 = 0, dCredit1 = 0, dLgota = 0, dAvance1 = 0;
            decimal dTaxSumm18_1 = 0, dTaxSumm10_1 = 0, dTaxSumm18_118_1 = 0, dTaxSumm10_110_1 = 0, dTaxSumm0_1 = 0, dTaxSumm_00_1 = 0;
            // Quantity used for every VAT line added below.
            decimal dConst = 1;
            var reason = new Fw16.Model.ReceiptDocument.CorrectionReason() { DT = _ReasonDate, Name = stReasonName, Number = stReasonNumber, Kind = bByPrescription ? Fw16.Model.CorrectionKind.Instruction : Fw16.Model.CorrectionKind.Self };
            // Computed before iType is validated. Values other than 1 and 3 are refused a few
            // steps later, so the Buy they map to never reaches the device.
            Fw16.Model.ReceiptKind aType = iType == 1 ? Fw16.Model.ReceiptKind.Sale : Fw16.Model.ReceiptKind.Buy;

            if (!IsValid())
                return false;

            // Repeats what PrintCheckCorrection already did, so a direct call also ends any text
            // report and starts with empty error text.
            CloseReport();
            ClearErr();

            if ((iType != 1) && (iType != 3))
            {
                SetErr(String.Format("Ошибка открытия чека: неверный тип чека {0}", iType));
                return false;
            }
            try
            {
                Fw16.Ecr.EcrOperator op = new Fw16.Ecr.EcrOperator(m_stOperatorName);
                op.Name = m_stOperatorName;
                op.TaxId = m_stOperatorINN;

                oCheck = Ecr.Shift.BeginReceipt(op, reason, aType, (Fs.Native.TaxationType)(byte)iTaxationType, true);
            }
            catch (Exception eErr)
            {
                SetErr("Ошибка открытия чека коррекции: " + eErr.Message);
                return false;
            }

            // A null result returns false without error text.
            if (oCheck == null)
                return false;

            try // добавляю оплату и налоги
            {
                // Unconvertible amounts count as 0, and non-positive ones are skipped below, as in
                // CloseCheck.
                try { dCash1 = Convert.ToDecimal(dCash); }
                catch { dCash1 = new decimal(0); }
                try { dCard1 = Convert.ToDecimal(dCard); }
                catch { dCard1 = new decimal(0); }
                try { dCredit1 = Convert.ToDecimal(dCredit); }
                catch { dCredit1 = new decimal(0); }
                try { dLgota = Convert.ToDecimal(dSumm4); }
                catch { dLgota = new decimal(0); }
                try { dAvance1 = Convert.ToDecimal(dAvance); }
                catch { dAvance1 = new decimal(0); }

                try { dTaxSumm18_1 = Convert.ToDecimal(dTaxSumm18); }
                catch { dTaxSumm18_1 = new decimal(0); }
                try { dTaxSumm10_1 = Convert.ToDecimal(dTaxSumm10); }
                catch { dTaxSumm10_1 = new decimal(0); }
                try { dTaxSumm18_118_1 = Convert.ToDecimal(dTaxSumm18_118); }
                catch { dTaxSumm18_118_1 = new decimal(0); }
                try { dTaxSumm10_110_1 = Convert.ToDecimal(dTaxSumm10_110); }
                catch { dTaxSumm10_110_1 = new decimal(0); }
                try { dTaxSumm0_1 = Convert.ToDecimal(dTaxSumm0); }
                catch { dTaxSumm0_1 = new decimal(0); }
                try { dTaxSumm_00_1 = Convert.ToDecimal(dTaxSumm_00); }
                catch { dTaxSumm_00_1 = new decimal(0); }

                // Each positive VAT sum becomes one unnamed line with quantity 1 and price equal
                // to the sum, added to the correction receipt. Lines go in before the payments on
                // this path, while the older path adds tenders first.
                if (dTaxSumm18_1 > 0)
                    oCheck.AddEntry(oCheck.NewItemPriced("", "", Fw16.Native.CmdExecutor.VatCodeType.Vat20, dTaxSumm18_1, dConst));
                if (dTaxSumm10_1 > 0)
                    oCheck.AddEntry(oCheck.NewItemPriced("", "", Fw16.Native.CmdExecutor.VatCodeType.Vat10, dTaxSumm10_1, dConst));
                if (dTaxSumm18_118_1 > 0)
                    oCheck.AddEntry(oCheck.NewItemPriced("", "", Fw16.Native.CmdExecutor.VatCodeType.Vat20120, dTaxSumm18_118_1, dConst));
                if (dTaxSumm10_110_1 > 0)
                    oCheck.AddEntry(oCheck.NewItemPriced("", "", Fw16.Native.CmdExecutor.VatCodeType.Vat10110, dTaxSumm10_110_1, dConst));
                if (dTaxSumm0_1 > 0)
                    oCheck.AddEntry(oCheck.NewItemPriced("", "", Fw16.Native.CmdExecutor.VatCodeType.Vat0, dTaxSumm0_1, dConst));
                if (dTaxSumm_00_1 > 0)
                    oCheck.AddEntry(oCheck.NewItemPriced("", "", Fw16.Native.CmdExecutor.VatCodeType.VatNone, dTaxSumm_00_1, dConst));

                // добавляю оплату
                if (dCard1 > 0)
                    oCheck.AddPayment(Fw16.Native.CmdExecutor.TenderCode.Card, dCard1);
                if (dCredit1 > 0)
                    oCheck.AddPayment(Fw16.Native.CmdExecutor.TenderCode.Credit, dCredit1);
                if (dLgota > 0)
                    oCheck.AddPayment(Fw16.Native.CmdExecutor.TenderCode.Lgot, dLgota);
                if (dAvance1 > 0)
                    oCheck.AddPayment(Fw16.Native.CmdExecutor.TenderCode.Prepaid, dAvance1);
                if (dCash1 > 0)
                    oCheck.AddPayment(Fw16.Native.CmdExecutor.TenderCode.Cash, dCash1);

                // Completion and the clearing of oCheck happen only after every entry and payment
                // was accepted.
                oCheck.Complete();
                oCheck = null;
            }
            catch (Exception eErr)
            {
                SetErr("Ошибка закрытия чека: " + eErr.Message);
                // The correction left open is cancelled, so it does not block the register.
                try { Ecr.Service.AbortDoc(Fw16.Native.CmdExecutor.DocEndMode.Full); }
                catch { }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Validates the reason date, then tries the newer path. Only when FfdVersion is below 3,
        /// or cannot be read, does it build the correction with BeginCorrection, adding tenders
        /// first and then one amount per VAT code.
        /// </summary>
        public bool PrintCheckCorrection(uint iType, uint iTaxationType,
            double dCash, double dCard, double dCredit, double dSumm4, double dAvance,
            double dTaxSumm18, double dTaxSumm10, double dTaxSumm18_118, double dTaxSumm10_110, double dTaxSumm0, double dTaxSumm_00,
            bool bByPrescription, string stReasonDate, string stReasonName = "", string stReasonNumber = "")
        {
            Fw16.Ecr.Correction oCheck = null;
            decimal dCash1 = 0, dCard1 = 0, dCredit1 = 0, dLgota = 0, dAvance1 = 0;
            decimal dTaxSumm18_1 = 0, dTaxSumm10_1 = 0, dTaxSumm18_118_1 = 0, dTaxSumm10_110_1 = 0, dTaxSumm0_1 = 0, dTaxSumm_00_1 = 0;
            DateTime dtReasonDate;

            if (!IsValid())
                return false;

            // Report closing and error clearing come before the date check, so a bad date still
            // ends an open text report.
            CloseReport();
            ClearErr();

            // дата причины коррекции строка: dd.MM.yyyy
            if (!DateTime.TryParseExact(stReasonDate, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dtReasonDate))
            {
                // Reached for a null string, a day or month without its leading zero, or any extra
                // text. Nothing has been sent to the device at this point.
                SetErr(String.Format("Ошибка коррекции: неверная дата причины \"{0}\"", stReasonDate));
                return false;
            }

            try
            {
                // If reading the version throws, the error is dropped and the older path below
                // runs, as it does for versions under 3.
                var v = Ecr.Info.FfdVersion;
                if (v >= 3)
                    return PrintCheckCorrection3(iType, iTaxationType, dCash, dCard, dCredit, dSumm4, dAvance, dTaxSumm18, dTaxSumm10, dTaxSumm18_118, dTaxSumm10_110, dTaxSumm0, dTaxSumm_00, bByPrescription, dtReasonDate, stReasonName, stReasonNumber);
            }
            catch { }

            if ((iType != 1) && (iType != 3))
            {
                SetErr(String.Format("Ошибка открытия чека: неверный тип чека {0}", iType));
                return false;
            }
            try
            {
                Fw16.Ecr.EcrOperator op = new Fw16.Ecr.EcrOperator(m_stOperatorName);
                op.Name = m_stOperatorName;
                op.TaxId = m_stOperatorINN;

                // Kind and cause are set on the correction object after it is opened and before
                // any tender or amount is added.
                oCheck = Ecr.Shift.BeginCorrection(op, iType == 1 ? Fw16.Model.ReceiptKind.Sale : Fw16.Model.ReceiptKind.Buy, (Fs.Native.TaxationType)(byte)iTaxationType);
                oCheck.Kind = bByPrescription ? Fw16.Model.CorrectionKind.Instruction : Fw16.Model.CorrectionKind.Self;
                oCheck.Cause.Name = stReasonName;
                oCheck.Cause.Number = stReasonNumber;
                oCheck.Cause.DT = dtReasonDate;
            }
            catch (Exception eErr)
            {
                SetErr("Ошибка открытия чека коррекции: " + eErr.Message);
                return false;
            }

            if (oCheck == null)
                return false;

            try // добавляю оплату и налоги
            {
                try { dCash1 = Convert.ToDecimal(dCash); }
                catch { dCash1 = new decimal(0); }
                try { dCard1 = Convert.ToDecimal(dCard); }
                catch { dCard1 = new decimal(0); }
                try { dCredit1 = Convert.ToDecimal(dCredit); }
                catch { dCredit1 = new decimal(0); }
                try { dLgota = Convert.ToDecimal(dSumm4); }
                catch { dLgota = new decimal(0); }
                try { dAvance1 = Convert.ToDecimal(dAvance); }
                catch { dAvance1 = new decimal(0); }

                try { dTaxSumm18_1 = Convert.ToDecimal(dTaxSumm18); }
                catch { dTaxSumm18_1 = new decimal(0); }
                try { dTaxSumm10_1 = Convert.ToDecimal(dTaxSumm10); }
                catch { dTaxSumm10_1 = new decimal(0); }
                try { dTaxSumm18_118_1 = Convert.ToDecimal(dTaxSumm18_118); }
                catch { dTaxSumm18_118_1 = new decimal(0); }
                try { dTaxSumm10_110_1 = Convert.ToDecimal(dTaxSumm10_110); }
                catch { dTaxSumm10_110_1 = new decimal(0); }
                try { dTaxSumm0_1 = Convert.ToDecimal(dTaxSumm0); }
                catch { dTaxSumm0_1 = new decimal(0); }
                try { dTaxSumm_00_1 = Convert.ToDecimal(dTaxSumm_00); }
                catch { dTaxSumm_00_1 = new decimal(0); }

                // добавляю оплату
                if (dCard1 > 0)
                    oCheck.AddTender(Fw16.Native.CmdExecutor.TenderCode.Card, dCard1);
                if (dCredit1 > 0)
                    oCheck.AddTender(Fw16.Native.CmdExecutor.TenderCode.Credit, dCredit1);
                if (dLgota > 0)
                    oCheck.AddTender(Fw16.Native.CmdExecutor.TenderCode.Lgot, dLgota);
                if (dAvance1 > 0)
                    oCheck.AddTender(Fw16.Native.CmdExecutor.TenderCode.Prepaid, dAvance1);
                if (dCash1 > 0)
                    oCheck.AddTender(Fw16.Native.CmdExecutor.TenderCode.Cash, dCash1);

                // Each positive VAT sum becomes one AddAmount for its code; zero or unconvertible
                // sums add nothing.
                if (dTaxSumm18_1 > 0)
                    oCheck.AddAmount(Fw16.Model.VatCode.Vat20, dTaxSumm18_1);
                if (dTaxSumm10_1 > 0)
                    oCheck.AddAmount(Fw16.Model.VatCode.Vat10, dTaxSumm10_1);
                if (dTaxSumm18_118_1 > 0)
                    oCheck.AddAmount(Fw16.Model.VatCode.Vat20120, dTaxSumm18_118_1);
                if (dTaxSumm10_110_1 > 0)
                    oCheck.AddAmount(Fw16.Model.VatCode.Vat10110, dTaxSumm10_110_1);
                if (dTaxSumm0_1 > 0)
                    oCheck.AddAmount(Fw16.Model.VatCode.Vat0, dTaxSumm0_1);
                if (dTaxSumm_00_1 > 0)
                    oCheck.AddAmount(Fw16.Model.VatCode.VatNone, dTaxSumm_00_1);

                oCheck.Complete();
                oCheck = null;
            }
            catch (Exception eErr)
            {
                SetErr("Ошибка закрытия чека: " + eErr.Message);
                // The correction left open is cancelled, so it does not block the register.
                try { Ecr.Service.AbortDoc(Fw16.Native.CmdExecutor.DocEndMode.Full); }
                catch { }
                return false;
            }
            return true;
        }
        #endregion
        #region Печать чековой ленты
        /// <summary>
        /// Ends the open text report with Cut when bCut is true and Open otherwise, then forgets
        /// it. If Complete throws, the error is dropped and m_Report is kept. With no report open,
        /// nothing happens.
        /// </summary>
        public void CloseReport(bool bCut = false)
        {
            try
            {
                if (m_Report != null)
                    m_Report.Complete(bCut ? Fw16.Native.CmdExecutor.DocEndMode.Cut : Fw16.Native.CmdExecutor.DocEndMode.Open);
                m_Report = null;
            }
            catch { }
        }
        /// <summary>
        /// Cuts paper whether or not a report is open. With none, an empty non-fiscal document is
        /// opened and ended at once with Cut. With one, that report is ended with Cut and m_Report
        /// becomes null. There is no IsValid check; any failure, including a missing driver,
        /// returns false.
        /// </summary>
        public bool Cut()
        {
            try
            {
                Fw16.Ecr.NonFiscalBase doc = null;
                if (m_Report == null)
                {
                    doc = Ecr.Shift.BeginNonFiscal(Fw16.Native.CmdExecutor.NFDocType.OpenDocument, null);
                    if (doc == null)
                        return false;
                    doc.Complete(Fw16.Native.CmdExecutor.DocEndMode.Cut);
                    doc = null;
                }
                else
                    CloseReport(true);
                return true;
            }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Prints into whatever is open, the receipt first and otherwise the text report, and
        /// returns silently if neither is. The text is split on newline with empty pieces dropped;
        /// a trailing carriage return is stripped and CRLF appended, so each piece prints as one
        /// line. Print errors are swallowed.
        /// </summary>
        public void PrintTextLine(string stText)
        {
            // Two-character sequence that marks a cut inside the text; the Substring(2) steps
            // below rely on its length.
            string stEscCutter = "\u001Bi";
            // Decided once per call, so while a receipt was open, every piece goes to that receipt
            // even after a cut.
            bool bCheckOpen = m_Receipt != null;

            if ((m_Report == null) && (m_Receipt == null))
                return;

            // RemoveEmptyEntries drops blank lines written as "\n\n", but CRLF blank lines
            // survive: "\r\n\r\n" splits into "\r" and "\r", each stripped to empty and printed as
            // an empty line.
            String[] stLines = stText.Split(new String[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);

            for (int j = 0; j < stLines.Count(); j++)
            {
                stText = stLines[j];
                // Only a carriage return in the last position is removed; one elsewhere is printed
                // as part of the text.
                if (stText.LastIndexOf('\r') == (stText.Length - 1))
                    stText = stText.Substring(0, stText.Length - 1);
                stText += "\r\n";
                int iInd = stText.IndexOf(stEscCutter, 0);
                if (iInd < 0)
                {
                    try
                    {
                        if (bCheckOpen)
                            m_Receipt.PrintText(Fw16.Native.CmdExecutor.PrintTextMode.Normal, stText);
                        else
                        {
                            // An earlier Cut may have ended the report and set it to null, so it
                            // is opened again before printing.
                            if (m_Report == null)
                                m_Report = Ecr.Shift.BeginNonFiscal(Fw16.Native.CmdExecutor.NFDocType.OpenDocument, null);
                            m_Report.PrintText(stText);
                        }
                    }
                    catch { }
                }
                else
                {
                    // Trace for "AB" + cut + "CD" + CRLF: the marker is found at index 2, so "AB"
                    // plus CRLF is printed and a cut follows. The text becomes "CD" + CRLF, no
                    // marker remains, and the tail is printed after the loop.
                    while (iInd >= 0)
                    {
                        // A marker at the very start cuts at once. If no other marker follows, the
                        // loop ends and the rest is printed below.
                        if (iInd == 0)
                        {
                            // Inside a receipt the marker is sent as text instead of calling Cut,
                            // so this path never ends the receipt.
                            if (bCheckOpen)
                                m_Receipt.PrintText(Fw16.Native.CmdExecutor.PrintTextMode.Normal, stEscCutter);
                            else
                                Cut();
                            stText = stText.Substring(2);
                            iInd = stText.IndexOf(stEscCutter, 0);
                            if (iInd < 0)
                                break;
                        }
                        // Text before the marker is printed as its own line with CRLF added.
                        var stRemainder = stText.Substring(0, iInd);
                        stRemainder += "\r\n";
                        try
                        {
                            if (bCheckOpen)
                                m_Receipt.PrintText(Fw16.Native.CmdExecutor.PrintTextMode.Normal, stRemainder);
                            else
                            {
                                if (m_Report == null)
                                    m_Report = Ecr.Shift.BeginNonFiscal(Fw16.Native.CmdExecutor.NFDocType.OpenDocument, null);
                                m_Report.PrintText(stRemainder);
                            }
                        }
                        catch { }
                        if (bCheckOpen)
                            m_Receipt.PrintText(Fw16.Native.CmdExecutor.PrintTextMode.Normal, stEscCutter);
                        else
                            Cut();
                        // Moves past the marker just handled.
                        stText = stText.Substring(iInd + 2);
                        iInd = stText.IndexOf(stEscCutter, 0);
                    }
                    try
                    {
                        if (bCheckOpen)
                            m_Receipt.PrintText(Fw16.Native.CmdExecutor.PrintTextMode.Normal, stText);
                        else
                        {
                            if (m_Report == null)
                                m_Report = Ecr.Shift.BeginNonFiscal(Fw16.Native.CmdExecutor.NFDocType.OpenDocument, null);
                            m_Report.PrintText(stText);
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Entry point for free text; null or empty text returns true at once. It refuses when the
        /// paper flag reports near end. When the device has no open document it starts a new text
        /// report; when it has one, text is appended to the tracked receipt or report, and refused
        /// if neither is tracked.
        /// </summary>
        public bool PrintText(string stText)
        {
            if (!IsValid())
                return false;

            if (String.IsNullOrEmpty(stText))
                return true;

            try
            {
                int st;
                bool paper;
                int docType;
                bool doc;
                // The result of GetStatus is not checked. When the read fails, doc and paper both
                // stay false, so the branch that opens a new report runs.
                GetStatus(out st, out doc, out docType, out paper);
                if (paper)
                {
                    SetErr("В принтере кончилась бумага");
                    return false;
                }

                if (!doc)
                {
                    // Any report this instance still holds is ended without a cut before the new
                    // one is opened.
                    if (m_Report != null)
                        m_Report.Complete(Fw16.Native.CmdExecutor.DocEndMode.Open);
                    m_Report = Ecr.Shift.BeginNonFiscal(Fw16.Native.CmdExecutor.NFDocType.OpenDocument, null);
                    PrintTextLine(stText);
                    return true;
                }

                // The device reports an open document that this instance does not track, so the
                // text has nowhere to go.
                if ((m_Report == null) && (m_Receipt == null))
                {
                    SetErr("Открыт документ. Необходимо выключить и вновь включить ФР");
                    return false;
                }

                PrintTextLine(stText);
                return true;
            }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Prints a text file line by line through PrintTextLine, after the same paper and
        /// open-document checks as PrintText. The file is read as code page 866 when bOEM is true
        /// and as 1251 otherwise.
        /// </summary>
        public bool PrintFile(string stFileName, bool bOEM)
        {
            if (!IsValid())
                return false;
            ClearErr();

            if (!System.IO.File.Exists(stFileName))
            {
                SetErr(String.Format("Ошибка печати файла {0}: файл не найден", stFileName));
                return false;
            }
            try
            {
                // Here a failed status read ends the call, unlike in PrintText.
                if (!GetStatus(out int st, out bool doc, out int docType, out bool paper))
                    return false;

                if (paper)
                {
                    SetErr("В принтере кончилась бумага");
                    return false;
                }
                Fw16.Ecr.Receipt printCheck = null;
                Fw16.Ecr.NonFiscalBase printReport = null;
                if (!doc)
                {
                    if (m_Report != null)
                        m_Report.Complete(Fw16.Native.CmdExecutor.DocEndMode.Open);
                    m_Report = Ecr.Shift.BeginNonFiscal(Fw16.Native.CmdExecutor.NFDocType.OpenDocument, null);
                    printReport = m_Report;
                }
                else
                {
                //  добавляю в чек или в свой открытый отчет

                    if ((m_Report == null) && (m_Receipt == null))
                    {
                        SetErr("Открыт документ. Необходимо выключить и вновь включить ФР");
                        return false;
                    }
                }
                printCheck = m_Receipt;

                using (System.IO.StreamReader file = new System.IO.StreamReader(stFileName, bOEM ? System.Text.Encoding.GetEncoding(866) : System.Text.Encoding.GetEncoding(1251)))
                {
                    string stLine;
                    while ((stLine = file.ReadLine()) != null)
                    {
                        // Each line gets CRLF back, which PrintTextLine strips and adds again. An
                        // empty file line becomes a lone carriage return and still prints as an
                        // empty line.
                        stLine += "\r\n";
                        PrintTextLine(stLine);
                    }
                    file.Close();
                }
                return true;
            }
            catch (Exception eErr) { SetErr(String.Format("Ошибка печати файла {0}: {1}", stFileName, eErr.Message)); return false; }
        }
        /// <summary>
        /// Opens drawer 0. On failure the driver's message becomes the error text.
        /// </summary>
        public bool OpenDrawer()
        {
            if (!IsValid())
                return false;
            ClearErr();

            try
            {
                Ecr.Commands.CmdOpenDrawer(0);
                return true;
            }
            catch (Exception ex)
            {
                m_stErrDescription = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Reads the state of drawer 0. Any state other than Closed or Open, and any failure, give
        /// 0.
        /// </summary>
        public int GetDrawerStatus()
        {
            // 0 - Неопределенное состояние
            // 1 - Закрыт
            //-1 - Открыт
            if (!IsValid())
                return 0;
            ClearErr();
            try
            {
                switch (Ecr.Commands.CmdGetDrawerState(0))
                {
                    case Fw16.Native.CmdExecutor.DrawerState.Closed:
                        return 1;
                    case Fw16.Native.CmdExecutor.DrawerState.Open:
                        return -1;
                    default:
                        return 0;
                }
            }
            catch (Exception ex)
            {
                m_stErrDescription = ex.Message;
                return 0;
            }
        }


        /// <summary>
        /// Ends any open text report without a cut and forgets it, then prints the code through the
        /// driver's code imager. m_Receipt is not consulted. Failures return false without error
        /// text.
        /// </summary>
        private bool PrintCodeImage(string stLine, Fw16.Ecr.CodeSymbology ImageType)
        {
            Fw16.Ecr.CodeImageCreator creator;
            
            if (!IsValid())
                return false;

            try
            {
                if (m_Report != null)
                    m_Report.Complete(Fw16.Native.CmdExecutor.DocEndMode.Open);
                m_Report = null;
                creator = Ecr.Service.CodeImager;
                Fw16.Ecr.CodeImage image = creator.Create(ImageType);
                image.Print(stLine);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Writes s into a new memory stream using StreamWriter's default UTF-8 encoding, then
        /// rewinds it so the caller reads from the start. The writer is flushed but not disposed,
        /// since disposing it would also close the returned stream. After an error, the stream is
        /// returned as it stands.
        /// </summary>
        public static System.IO.Stream GenerateStreamFromString(string s)
        {
            var stream = new System.IO.MemoryStream();
            try
            {
                var writer = new System.IO.StreamWriter(stream);
                writer.Write(s);
                writer.Flush();
                stream.Position = 0;
            }
            catch
            {
            }
            return stream;
        }
        /// <summary>
        /// QR codes take the same path as barcodes, using the Qr symbology.
        /// </summary>
        public bool PrintQRCode(string stLine)
        {
            return PrintCodeImage(stLine, Fw16.Ecr.CodeSymbology.Qr);
        }
        /// <summary>
        /// Codes 1 to 4, 8 and 9 map to symbologies; 5 to 7 and every other value set an error and
        /// print nothing.
        /// </summary>
        public bool PrintBarCode(string stLine, int iBarCodeType)
        {
            Fw16.Ecr.CodeSymbology iBarCodeTypeFr;

            switch (iBarCodeType)
            {
                case 1: //ean13
                    iBarCodeTypeFr = Fw16.Ecr.CodeSymbology.Ean13;
                    break;
                case 2: //Code128
                    iBarCodeTypeFr = Fw16.Ecr.CodeSymbology.Code128;
                    break;
                case 3: //Итф
                    iBarCodeTypeFr = Fw16.Ecr.CodeSymbology.Interleaved2Of5;
                    break;
                case 4: //Код39
                    iBarCodeTypeFr = Fw16.Ecr.CodeSymbology.Code39;
                    break;
                case 8: //CodaBar
                    iBarCodeTypeFr = Fw16.Ecr.CodeSymbology.Codabar;
                    break;
                case 9: //UPC-A
                    iBarCodeTypeFr = Fw16.Ecr.CodeSymbology.UPC_A;
                    break;
                default:
                    SetErr("Неверный тип штрих-кода");
                    return false;
            }

            return PrintCodeImage(stLine, iBarCodeTypeFr);
        }

        /// <summary>
        /// Takes the string's 1251 bytes and reads them as 866. Characters are reinterpreted byte
        /// for byte, not translated, so only ASCII is sure to come through unchanged.
        /// </summary>
        private string ConvertASCII2OEM(string stLine)
        {
            return this.ConvertEncodingString(System.Text.Encoding.GetEncoding(1251), System.Text.Encoding.GetEncoding(866), stLine);
        }

        /// <summary>
        /// Reads the 1251 bytes as UTF-16, so each pair of bytes becomes one character: a
        /// four-character string gives two characters.
        /// </summary>
        private string ConvertASCII2Unicode(string stLine)
        {
            byte[] array = System.Text.Encoding.GetEncoding(1251).GetBytes(stLine);
            return System.Text.Encoding.Unicode.GetString(array);
        }

        /// <summary>
        /// Reads the 1251 bytes as UTF-8. Bytes below 0x80 come through unchanged; the rest are
        /// decoded as UTF-8 sequences.
        /// </summary>
        private string ConvertASCII2UTF8(string stLine)
        {
            byte[] array = System.Text.Encoding.GetEncoding(1251).GetBytes(stLine);
            return System.Text.Encoding.UTF8.GetString(array);
        }

        /// <summary>
        /// Same byte reinterpretation as ConvertASCII2OEM, but starting from Encoding.Default,
        /// which depends on the runtime and system.
        /// </summary>
        private string ConvertDefault2OEM(string stLine)
        {
            return this.ConvertEncodingString(System.Text.Encoding.Default, System.Text.Encoding.GetEncoding(866), stLine);
        }

        /// <summary>
        /// Same as ConvertASCII2Unicode, but the bytes come from Encoding.Default.
        /// </summary>
        private string ConvertDefault2Unicode(string stLine)
        {
            byte[] array = System.Text.Encoding.Default.GetBytes(stLine);
            return System.Text.Encoding.Unicode.GetString(array);
        }

        /// <summary>
        /// Same as ConvertASCII2UTF8, but the bytes come from Encoding.Default.
        /// </summary>
        private string ConvertDefault2UTF8(string stLine)
        {
            byte[] array = System.Text.Encoding.Default.GetBytes(stLine);
            return System.Text.Encoding.UTF8.GetString(array);
        }

        /// <summary>
        /// Encodes with encodingFrom and decodes the same bytes with encodingTo; no character
        /// mapping happens between the two steps.
        /// </summary>
        private string ConvertEncodingString(System.Text.Encoding encodingFrom, System.Text.Encoding encodingTo, string stLine)
        {
            byte[] array = encodingFrom.GetBytes(stLine);
            return encodingTo.GetString(array);
        }

        /// <summary>
        /// One list per instance. Keys are line positions in the current receipt, counted from 0 in
        /// the order AddCheckLine added them. StornoCheckLine passes that key to the device, so the
        /// list has to stay in step with the entries added to m_Receipt. OpenCheck and CloseCheck
        /// empty it.
        /// </summary>
        private Dictionary<int, ReceiptItem> ReceiptItemList = new Dictionary<int, ReceiptItem>();
        #endregion
    }
}
