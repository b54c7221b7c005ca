/*
 * Wraps a single fiscal printer driver object (IFptr) in a class that connects over a COM port,
 * reads device and fiscal storage state, and runs shift, cash and receipt operations. Init
 * creates, configures and opens the driver. Apart from disposal, no method touches the driver
 * unless IsValid holds, so nothing reaches the device before Init succeeds. Shift, report,
 * cash-movement and receipt open, close and cancel calls first run Login, which sends the stored
 * operator name and INN. A receipt is built by OpenCheck, then one AddCheckLine per item, then
 * CloseCheck, which posts payments, closes it and waits through CheckDocumentClosed. Errors are
 * kept in m_stErrDescription, which most operations clear first and GetErrDescription reports.
 */
using System;
using Atol.Drivers10.Fptr;
using System.Threading;
using System.Linq;

namespace Atol10_Net
{
    /// <summary>
    /// Holds one driver connection plus the operator data that Login sends before state-changing
    /// commands.
    /// </summary>
    public class Atol10N
    {
        /// <summary>
        /// Null until Init creates it, and null again after DisposeEcr, so the null check in
        /// IsValid tracks whether a driver exists.
        /// </summary>
        private IFptr fptr = null;
        /// <summary>
        /// Set to true only when Init ends with the driver reporting itself opened. IsValid also
        /// requires fptr to be non-null.
        /// </summary>
        private bool m_bIsValid = false;
        /// <summary>
        /// Last error text. GetErrDescription adds the driver's own code and description to it
        /// while the object is valid.
        /// </summary>
        private string m_stErrDescription = "";
        /// <summary>
        /// Sent by Login as parameter 1021 until RegisterOperator replaces it.
        /// </summary>
        private string m_stOperatorName = "Администратор";
        /// <summary>
        /// When empty, Login leaves out parameter 1203 entirely.
        /// </summary>
        private string m_stOperatorINN = ""; //ИНН кассира для формирования чека

        /// <summary>
        /// No driver is created here, so IsValid stays false until Init is called.
        /// </summary>
        public Atol10N()
        {
            m_bIsValid = false;
        }
        /// <summary>
        /// Runs Dispose when the object is collected, so the port is closed even if Dispose was
        /// never called. DisposeEcr swallows exceptions, so the finalizer does not throw.
        /// </summary>
        ~Atol10N()
        {
            Dispose();
        }

        /// <summary>
        /// Can be called any number of times, because DisposeEcr does nothing once fptr is null.
        /// </summary>
        public void Dispose()
        {
            DisposeEcr();
        }
        /// <summary>
        /// Closes the connection if it is open, then destroys the driver object. Any exception is
        /// ignored. m_bIsValid is not reset here, but IsValid still reads false afterwards because
        /// fptr becomes null.
        /// </summary>
        public void DisposeEcr()
        {
                try
                {
                    if (fptr != null)
                    {
                        // The connection is closed before destroy so the port is released in
                        // order.
                        if (fptr.isOpened())
                            fptr.close();

                        fptr.destroy();
                    }
                }
                catch
                { }
                // Cleared even when close or destroy threw, so the next Init always builds a fresh
                // driver.
                fptr = null;
        }

        /// <summary>
        /// Any instance, valid or left over from a failed attempt, is disposed before a new
        /// connection is made. On failure the message stays in m_stErrDescription and false is
        /// returned.
        /// </summary>
        public bool Init(int iPort, int iBaudrate)
        {
            if (fptr != null)
                DisposeEcr();

            // Validity is dropped before any step that can fail, so each early return below leaves
            // the object invalid.
            m_bIsValid = false;
            // Preset failure text. It remains as the message if the driver constructor throws,
            // because that path returns without changing it.
            m_stErrDescription = "Ошибка инициализации. АТОЛ.Драйвер ККТ v.10 win32 не установлен.";
            try
            {
                // No driver object exists here, so a new one is created, configured and opened.
                if (fptr == null)
                {
                    try
                    {
                        // If construction throws, fptr stays null and false is returned with the
                        // preset message.
                        fptr = new Fptr();
                    }
                    catch (Exception)
                    {
                        return false;
                    }

                    // For iPort 3 and iBaudrate 115200 this builds {"Model": 500, "Port": 0,
                    // "ComFile": "COM3", "BaudRate": 115200}.
                    string stConfig = "{" +
                                   "\"Model\": 500" + ", " +
                                   "\"Port\": 0" + ", " +
                                   "\"ComFile\": \"" + String.Format("COM{0}", iPort) + "\"" + ", " +
                                   "\"BaudRate\": " + iBaudrate +
                                 "}";

                    // A nonzero return means failure. fptr is left non-null but m_bIsValid stays
                    // false, so IsValid is false and the next Init disposes it first.
                    if (fptr.setSettings(stConfig) != 0)
                    {
                        m_stErrDescription = "Ошибка настройки ФР Atol10";
                        return false;
                    }

                    if (fptr.open() != 0)
                    {
                        m_stErrDescription = "Ошибка установки соединения с ФР Atol10";
                        return false;
                    }
                }

                // Validity comes from the driver's isOpened, not from the return value of open.
                m_bIsValid = fptr.isOpened();
                // The error is cleared even if isOpened returned false. In that case
                // GetErrDescription falls back to its default "not initialized" text.
                ClearErr();

            }
            catch (Exception ex)
            {
                // An exception message replaces the preset text, and the method returns whatever
                // m_bIsValid held at that point.
                m_stErrDescription = ex.Message;
            }
            return m_bIsValid;
        }

        public bool IsValid()
        {
            // Both conditions are needed: a driver may exist after a failed setSettings or open
            // while m_bIsValid is still false.
            return (fptr != null && m_bIsValid);
        }

        private void ClearErr()
        {
            m_stErrDescription = "";
        }
        private void SetErr(string stErrDescription)
        {
            m_stErrDescription = stErrDescription;
        }

        /// <summary>
        /// When invalid, returns the stored text, or fills in a default if it is empty. When valid,
        /// formats "text: code [driver description]", so after a ClearErr the result starts with ":
        /// ".
        /// </summary>
        public string GetErrDescription()
        {
            if (!IsValid())
            {
                if (String.IsNullOrEmpty(m_stErrDescription))
                    m_stErrDescription = "Экземпляр драйвера ФР FP510 не инициализирован";
                return m_stErrDescription;
            }
            return String.Format("{0}: {1} [{2}]", m_stErrDescription, fptr.errorCode(), fptr.errorDescription());
        }

        public string GetFNVersion()
        {
            // Returns an empty string when invalid, and also when any driver call below throws.
            if (!IsValid()) return "";
            try
            {
                // The data type must be set before fnQueryData. The query fills the parameters
                // that the getParam calls then read.
                fptr.setParam(Constants.LIBFPTR_PARAM_FN_DATA_TYPE, Constants.LIBFPTR_FNDT_FN_INFO);
                fptr.fnQueryData();
                string stFNSerialNumber = fptr.getParamString(Constants.LIBFPTR_PARAM_SERIAL_NUMBER);
                string stFNVersion = fptr.getParamString(65636);
                uint iFNExpireMonths = fptr.getParamInt(65635);
                uint iFNResourceExpired = fptr.getParamInt(65648);
                uint iFNResourceRestPercent = fptr.getParamInt(65720);
                bool bFNMemoryOverflow = fptr.getParamBool(65686);
                bool bFNCurrentDocIsOpened = fptr.getParamBool(65687);
                bool bFNShiftStateOpened = fptr.getParamBool(65688);
                bool bFNIsReadOnly = fptr.getParamBool(65689);
                bool bFNIsWearingOut = fptr.getParamBool(65690);
                // Only parameter 65636 is returned, as a string.
                return stFNVersion;
            }
            catch { }
            return "";
        }
        public string GetFNSerialNO()
        {
            // Runs the same FN information query as GetFNVersion but returns the serial number.
            // Failure gives an empty string and sets no error.
            if (!IsValid()) return "";
            try
            {
                fptr.setParam(Constants.LIBFPTR_PARAM_FN_DATA_TYPE, Constants.LIBFPTR_FNDT_FN_INFO);
                fptr.fnQueryData();
                string stFNSerialNumber = fptr.getParamString(Constants.LIBFPTR_PARAM_SERIAL_NUMBER);
                string stFNVersion = fptr.getParamString(65636);
                uint iFNExpireMonths = fptr.getParamInt(65635);
                uint iFNResourceExpired = fptr.getParamInt(65648);
                uint iFNResourceRestPercent = fptr.getParamInt(65720);
                bool bFNMemoryOverflow = fptr.getParamBool(65686);
                bool bFNCurrentDocIsOpened = fptr.getParamBool(65687);
                bool bFNShiftStateOpened = fptr.getParamBool(65688);
                bool bFNIsReadOnly = fptr.getParamBool(65689);
                bool bFNIsWearingOut = fptr.getParamBool(65690);
                return stFNSerialNumber;
            }
            catch { }
            return "";
        }
        public bool GetFNInfo(out int iDocCount, out int iDay, out int iMonth, out int iYear, out int iHour, out int iMinute, out int iSecond)
        {
            // The defaults, -1 and zeros, are what callers receive when the object is invalid or
            // the query throws. Outputs set before a throw keep their new values.
            iDocCount = -1;
            iDay = iMonth = iYear = iHour = iMinute = iSecond = 0;
            if (!IsValid()) return false;
            try
            {
                uint iCurrDocNo;
                uint iNextDocNo;
                bool bFNWarningFlagWillExpire;
                DateTime FNCurrentDateTime;

                // FN data type 1u is queried here. Its document count, parameter 65625, is the
                // only counter returned.
                fptr.setParam(Constants.LIBFPTR_PARAM_FN_DATA_TYPE, 1u);
                fptr.fnQueryData();
                iCurrDocNo = fptr.getParamInt(65640);
                iDocCount = (int)fptr.getParamInt(65625);
                iNextDocNo = fptr.getParamInt(Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER);
                bFNWarningFlagWillExpire = fptr.getParamBool(65691);
                // The driver's DateTime is split into separate integer parts, for example 14:05:09
                // gives 14, 5 and 9.
                FNCurrentDateTime = fptr.getParamDateTime(Constants.LIBFPTR_PARAM_DATE_TIME);
                iDay = FNCurrentDateTime.Day;
                iMonth = FNCurrentDateTime.Month;
                iYear = FNCurrentDateTime.Year;
                iHour = FNCurrentDateTime.Hour;
                iMinute = FNCurrentDateTime.Minute;
                iSecond = FNCurrentDateTime.Second;

                return true;
            }
            catch (Exception ex)
            {
                // The method name is prefixed so the stored text shows which query failed.
                SetErr("GetFNInfo: " + ex.Message);
            }
            return false;
        }

        public bool GetFNTermDate(out int iDay, out int iMonth, out int iYear)
        {
            // Zeros are returned on failure. Unlike GetFNInfo, exceptions here are swallowed
            // without setting an error text.
            iDay = iMonth = iYear = 0;
            if (!IsValid()) return false;
            try
            {
                uint iCurrentDocChangeCount;
                uint iCurrentFDChangeCount;
                DateTime dtTermDate;

                // FN data type 8u is queried. Only the date part of its DATE_TIME parameter is
                // passed out.
                fptr.setParam(Constants.LIBFPTR_PARAM_FN_DATA_TYPE, 8u);
                fptr.fnQueryData();
                iCurrentDocChangeCount = fptr.getParamInt(65637);
                iCurrentFDChangeCount = fptr.getParamInt(65638);
                dtTermDate = fptr.getParamDateTime(Constants.LIBFPTR_PARAM_DATE_TIME);

                iDay = dtTermDate.Day;
                iMonth = dtTermDate.Month;
                iYear = dtTermDate.Year;

                return true;
            }
            catch { }
            return false;
        }

        //-------------- Информация о ККТ -------------
        public string GetSerialNO()
        {
            // The validity check sits inside the try, so the catch covers only driver calls. An
            // invalid object just returns an empty string with no error set.
            try
            {
                if (!IsValid()) return "";

                // Device data type 16u goes through queryData, not fnQueryData; the serial number
                // here comes from the device query.
                fptr.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, 16u);
                fptr.queryData();
                string stSerialNO = fptr.getParamString(Constants.LIBFPTR_PARAM_SERIAL_NUMBER);
                return stSerialNO;
            }
            catch (Exception ex)
            {
                SetErr("GetSerialNO: " + ex.Message);
            }
            return "";
        }

        public string GetRegisterNO()
        {
            try
            {
                if (!IsValid()) return "";

                // Reads the registration information block from the fiscal storage and returns
                // parameter 1037 as a string.
                fptr.setParam(Constants.LIBFPTR_PARAM_FN_DATA_TYPE, Constants.LIBFPTR_FNDT_REG_INFO);
                fptr.fnQueryData();
                string stRNM = fptr.getParamString(1037);
                return stRNM;
            }
            catch (Exception ex)
            {
                SetErr("GetRegisterNO: " + ex.Message);
            }
            return "";
        }

        public string GetCurrentDeviceName()
        {
            try
            {
                if (!IsValid()) return "";

                // Device data type 17u is queried and the model name is returned. Failure returns
                // an empty string with the error recorded.
                fptr.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, 17u);
                fptr.queryData();
                string stModelName = fptr.getParamString(Constants.LIBFPTR_PARAM_MODEL_NAME);
                return stModelName ;
            }
            catch (Exception ex)
            {
                SetErr("GetCurrentDeviceName: " + ex.Message);
            }
            return "";
        }

        //--------------- Статусы ---------------
        public bool GetStatus(out int iSessionStatus,//1 - открыта
                              out int iSessionNo,
                              out bool bCheckOpenStatus,
                              out int iCheckNo,
                              out bool bPaperOut)
        {
            // On an invalid object or a thrown query, the outputs keep -1 and false. Values
            // assigned before a throw, such as the shift state, stay set.
            iCheckNo = iSessionNo = iSessionStatus = -1;
            bCheckOpenStatus = bPaperOut = false;
            if (!IsValid()) return false;
            try
            {
                // One STATUS query fills all of these parameters. Only the five out values leave
                // the method.
                uint OperatorID,
                     iLogicalNumber,
                     iReceiptType,
                     iDocumentNo,
                     iModel,
                     iMode,
                     iSubMode,
                     iReceiptLineLength,
                     iReceiptLineLengthPix;
                double dReceiptSum;
                bool   bPaperPresent,
                       bPaperNearEnd,
                       bFiscal,
                       bFNFiscal,
                       bFNPresent,
                       bInvalidFN,
                       bDrawerIsOpened,
                       bCoverIsOpened,
                       bPrinterConnectionLost,
                       bPrinterError,
                       bCutError,
                       bPrinterOverheat,
                       bDeviceBlocked;
                DateTime dtFRDateTime;
                string stSerialNumber,
                       stModelName,
                       stFirmwareVersion;

                // The data type must be set before queryData, or the getParam calls below read the
                // wrong block.
                fptr.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, Constants.LIBFPTR_DT_STATUS);
                fptr.queryData();
                OperatorID = fptr.getParamInt(Constants.LIBFPTR_PARAM_OPERATOR_ID);
                iLogicalNumber = fptr.getParamInt(65589);
                // The cast turns the driver's unsigned shift state into int. OpenSession treats 1
                // as an open shift.
                iSessionStatus = (int)fptr.getParamInt(Constants.LIBFPTR_PARAM_SHIFT_STATE);
                iSessionNo = (int)fptr.getParamInt(Constants.LIBFPTR_PARAM_SHIFT_NUMBER);
                iReceiptType = fptr.getParamInt(Constants.LIBFPTR_PARAM_RECEIPT_TYPE);
                // Receipt type 0 counts as no open receipt, and any other type counts as open.
                // CheckIsClosed uses the same rule.
                bCheckOpenStatus = (iReceiptType == 0) ? false : true;
                iCheckNo = (int)fptr.getParamInt(Constants.LIBFPTR_PARAM_RECEIPT_NUMBER);
                iDocumentNo = fptr.getParamInt(Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER);
                bPaperPresent = fptr.getParamBool(65594);
                bPaperNearEnd = fptr.getParamBool(65748);
                // Paper out is just the inverse of paper present. The near-end flag does not
                // affect it.
                bPaperOut = !bPaperPresent;
                iModel = fptr.getParamInt(65544);
                iMode = fptr.getParamInt(65547);
                iSubMode = fptr.getParamInt(65596);
                iReceiptLineLength = fptr.getParamInt(65601);
                iReceiptLineLengthPix = fptr.getParamInt(65602);
                dReceiptSum = fptr.getParamDouble(Constants.LIBFPTR_PARAM_RECEIPT_SUM);
                bFiscal = fptr.getParamBool(65591);
                bFNFiscal = fptr.getParamBool(65662);
                bFNPresent = fptr.getParamBool(65707);
                bInvalidFN = fptr.getParamBool(65679);
                bDrawerIsOpened = fptr.getParamBool(65593);
                bCoverIsOpened = fptr.getParamBool(65595);
                bPrinterConnectionLost = fptr.getParamBool(65605);
                bPrinterError = fptr.getParamBool(65606);
                bCutError = fptr.getParamBool(65607);
                bPrinterOverheat = fptr.getParamBool(65608);
                bDeviceBlocked = fptr.getParamBool(65708);

                dtFRDateTime = fptr.getParamDateTime(Constants.LIBFPTR_PARAM_DATE_TIME);
                stSerialNumber = fptr.getParamString(Constants.LIBFPTR_PARAM_SERIAL_NUMBER);
                stModelName = fptr.getParamString(Constants.LIBFPTR_PARAM_MODEL_NAME);
                stFirmwareVersion = fptr.getParamString(65604);

                return true;
            }
            catch(Exception ex)
            {
                SetErr("GetStatus: " + ex.Message);
            }

            return false;
        }

        public bool GetDateTime(out int iDay, out int iMonth, out int iYear, out int iHour, out int iMinute, out int iSecond)
        {
            // Zeros are returned on failure. The same STATUS query as GetStatus is used, but only
            // the date and time are read.
            iDay = iMonth = iYear = iHour = iMinute = iSecond = 0;
            if (!IsValid()) return false;
            try
            {
                DateTime dtFRDateTime;
                fptr.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, Constants.LIBFPTR_DT_STATUS);
                fptr.queryData();
                dtFRDateTime = fptr.getParamDateTime(Constants.LIBFPTR_PARAM_DATE_TIME);
                iDay = dtFRDateTime.Day;
                iMonth = dtFRDateTime.Month;
                iYear = dtFRDateTime.Year;
                iHour = dtFRDateTime.Hour;
                iMinute = dtFRDateTime.Minute;
                iSecond = dtFRDateTime.Second;
                return true;
            }
            catch(Exception ex)
            {
                SetErr("GetDateTime: " + ex.Message);
            }
            return false;
        }

        public bool GetCheckInfo(out int iCheckType, out int iCheckNo, out double dCheckSum, out double dChangeSum)
        {
            // Defaults of -1 and 0 are returned on failure. GetCheckTotal and CheckIsClosed rely
            // on them.
            iCheckType = iCheckNo = -1;
            dCheckSum = dChangeSum = 0.0f;
            try
            {
                uint DocumentNo;
                double Remainder;
                if (!IsValid()) return false;
                // The receipt-state block gives the type, number and sums of the current receipt.
                // Type 0 means no receipt is open.
                fptr.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, Constants.LIBFPTR_DT_RECEIPT_STATE);
                fptr.queryData();
                iCheckType = (int)fptr.getParamInt(Constants.LIBFPTR_PARAM_RECEIPT_TYPE);
                iCheckNo = (int)fptr.getParamInt(Constants.LIBFPTR_PARAM_RECEIPT_NUMBER);
                DocumentNo = fptr.getParamInt(Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER);
                dCheckSum = fptr.getParamDouble(Constants.LIBFPTR_PARAM_RECEIPT_SUM);
                Remainder = fptr.getParamDouble(Constants.LIBFPTR_PARAM_REMAINDER);
                dChangeSum = fptr.getParamDouble(Constants.LIBFPTR_PARAM_CHANGE);
                return true;
            }
            catch (Exception ex)
            {
                SetErr("GetCheckInfo: " + ex.Message);
            }
            return false;
        }
        //---------------------------------------------
        public bool CheckIsClosed()
        {
            // False covers both an open receipt and a failed query, so false alone does not prove
            // a receipt is open.
            int iCheckType, iCheckNo;
            double dCheckSum, dChangeSum;
            if (!IsValid()) return false;
            if (!GetCheckInfo(out iCheckType, out iCheckNo, out dCheckSum, out dChangeSum)) return false;
            return iCheckType == 0;//0 - чек закрыт
        }
        /// <summary>
        /// Returns true only when the driver reports the last document closed, and printed or
        /// successfully continued. If the document is still open, it cancels it and returns false.
        /// </summary>
        public bool CheckDocumentClosed()
        {
            bool bResult = false;
            if (!IsValid()) return false;
            // Polls up to four times: the first call plus three retries 200 ms apart. When all
            // four return a negative value, iTryCount reaches 4, which exceeds 3, and false is
            // returned after about 600 ms of sleeping.
            int iTryCount = 0;
            // Требуется дождаться закрытия документа или прервать печать
            while (fptr.checkDocumentClosed() < 0)
            {
                // Не удалось проверить состояние документа. Вывести пользователю текст ошибки, попросить устранить неполадку и повторить запрос
                if (++iTryCount > 3)
                {
                    m_stErrDescription = "Не удалось проверить состояние документа";
                    return false;
                }
                Thread.Sleep(200);
               
            }

            // If the document did not close, it is cancelled and the result is false. The caller
            // has to build it again.
            if (!fptr.getParamBool(Constants.LIBFPTR_PARAM_DOCUMENT_CLOSED))
            {
                // Документ не закрылся. Требуется его отменить (если это чек) и сформировать заново
                fptr.cancelReceipt();
                m_stErrDescription = "Документ не закрылся";
                return bResult;
            }
            // From here the document is closed, so a false result below is about printing only.
            bResult = true;
            // A document can be closed but not fully printed. In that case continuePrint is
            // retried with the same four-attempt scheme. A false result then means the print
            // failed even though the document exists.
            if (!fptr.getParamBool(Constants.LIBFPTR_PARAM_DOCUMENT_PRINTED))
            {
                // Можно сразу вызвать метод допечатывания документа, он завершится с ошибкой если это невозможно
                iTryCount = 0;
                while (fptr.continuePrint() < 0)
                {
                    // Если не удалось допечатать документ - показать пользователю ошибку и попробовать еще раз.
                    if (++iTryCount > 3)
                    {
                        m_stErrDescription = "Не удалось напечатать документ";
                        return false;
                    }
                    Thread.Sleep(200);
                }
            }
            return bResult;
        }
        //------------------------------------ Функция ккт ----------------------------

        public void RegisterOperator(string stOperatorName, string stOperatorINN)
        {
            // Only stored here, with no device call, so this can run before Init. The values take
            // effect on the next Login.
            m_stOperatorName = stOperatorName;
            m_stOperatorINN = stOperatorINN;
        }

        public void Login()
        {
            // Parameter 1021 is always sent. Parameter 1203 is sent only for a non-empty INN, then
            // operatorLogin runs. Its return code and any exception are ignored, so callers carry
            // on regardless.
            if (!IsValid()) return;
            ClearErr();
            try
            {
                fptr.setParam(1021, m_stOperatorName);
                if (!String.IsNullOrEmpty(m_stOperatorINN))
                    fptr.setParam(1203, m_stOperatorINN);
                fptr.operatorLogin();
            }
            catch (Exception)
            {//ignore
            }
        }

        public bool OpenSession()
        {
            int iSessionStatus;
            int iSessionNo;
            bool bCheckOpenStatus;
            int iCheckNo;
            bool bPaperOut;

            // Success is decided by reading the shift state again afterwards, not by the return
            // code of openShift.
            if (!IsValid()) return false;
            ClearErr();
            try
            {
                Login();
                fptr.openShift();
                // If the status query fails, false is returned with the error text that GetStatus
                // recorded.
                if (!GetStatus(out iSessionStatus, out iSessionNo, out bCheckOpenStatus, out iCheckNo, out bPaperOut))
                    return false;
                // Only shift state 1 counts as success. A shift that was already open before the
                // call also gives true.
                return iSessionStatus == 1;
            }
            catch (Exception ex)
            {
                m_stErrDescription = "OpenSession error " + ex.Message;
                return false;
            }
        }
        public bool CloseSession()
        {
            if (!IsValid()) return false;
            ClearErr();
            try
            {
                Login();
                // The close-shift report is requested. The report's return code is not checked;
                // CheckDocumentClosed decides the result.
                fptr.setParam(Constants.LIBFPTR_PARAM_REPORT_TYPE, Constants.LIBFPTR_RT_CLOSE_SHIFT);
                fptr.report();
                return CheckDocumentClosed();
            }
            catch (Exception ex)
            {
                m_stErrDescription = "CloseSession error " + ex.Message;
                return false;
            }
        }

        public bool PrintXReport()
        {
            if (!IsValid()) return false;
            ClearErr();
            try
            {
                Login();
                // Only a zero return from report gives true. Unlike CloseSession, this does not
                // wait for the document to close.
                fptr.setParam(Constants.LIBFPTR_PARAM_REPORT_TYPE, Constants.LIBFPTR_RT_X);
                return fptr.report() == 0;
            }
            catch (Exception ex)
            {
                m_stErrDescription = "PrintXReport error " + ex.Message;
                return false;
            }
        }

        public bool GetSessionTotals(out double dTotalSum, out double dSaleSum, out double dReturnSum, out double dUnzeroSum)
        {
            // Outputs start at zero. If a later query throws, the earlier outputs may already hold
            // values while false is returned.
            dTotalSum = dSaleSum = dReturnSum = dUnzeroSum = 0.00f;
            if (!IsValid()) return false;
            ClearErr();
            try
            {
                // The data type is set again before each query, together with the receipt type, so
                // every queryData call reads one total.
                fptr.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, 5u);
                fptr.setParam(Constants.LIBFPTR_PARAM_RECEIPT_TYPE, Constants.LIBFPTR_RT_SELL); //Указать тип чека 1-Продажа, 2-Возврат
                fptr.queryData();
                dSaleSum = fptr.getParamDouble(Constants.LIBFPTR_PARAM_SUM);
                fptr.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, 5u);
                fptr.setParam(Constants.LIBFPTR_PARAM_RECEIPT_TYPE, Constants.LIBFPTR_RT_SELL_RETURN); //Указать тип чека 1-Продажа, 2-Возврат
                fptr.queryData();
                dReturnSum = fptr.getParamDouble(Constants.LIBFPTR_PARAM_SUM);
                // The total is sales minus returns, for example 1500.00 - 200.00 = 1300.00.
                dTotalSum = dSaleSum - dReturnSum;

                // Data type 25u is queried with the sell receipt type, and its sum goes to
                // dUnzeroSum.
                fptr.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, 25u);
                fptr.setParam(Constants.LIBFPTR_PARAM_RECEIPT_TYPE, Constants.LIBFPTR_RT_SELL); //Указать тип чека 1-Продажа, 2-Возврат
                fptr.queryData();
                dUnzeroSum = fptr.getParamDouble(Constants.LIBFPTR_PARAM_SUM);

                return true;
            }
            catch (Exception ex)
            {
                m_stErrDescription = "GetSessionTotals error " + ex.Message;
                return false;
            }
        }

        public bool CreditCash(double dSum)
        {
            if (!IsValid()) return false;
            ClearErr();
            try
            {
                Login();
                // The sum goes to the driver unchanged. Only a zero return from cashIncome gives
                // true.
                fptr.setParam(Constants.LIBFPTR_PARAM_SUM, dSum);
                return fptr.cashIncome() == 0;
            }
            catch (Exception ex)
            {
                SetErr("CreditCash: " + ex.Message);
                return false;
            }
        }

        public bool DebitCash(double dSum)
        {
            if (!IsValid()) return false;
            ClearErr();
            try
            {
                Login();
                // The same steps as CreditCash, but with cashOutcome.
                fptr.setParam(Constants.LIBFPTR_PARAM_SUM, dSum);
                return fptr.cashOutcome() == 0;
            }
            catch (Exception ex)
            {
                SetErr("DebitCash: " + ex.Message);
                return false;
            }
        }

        public bool CancelCheck()
        {
            if (!IsValid()) return false;
            ClearErr();
            // Returns true at once when no receipt is open. Because CheckIsClosed is also false on
            // a failed query, the cancel is still tried in that case.
            if (CheckIsClosed()) return true;
            try
            {
                Login();
                return fptr.cancelReceipt() == 0;
                
            }
            catch (Exception ex)
            {
                SetErr("CancelCheck: " + ex.Message);
                return false;
            }
        }

        public bool OpenCheck(uint iType, string stCustomerAddress, string stCustomerName, string stCustomerINN)
        {
            int iRes;
            if (!IsValid()) return false;
            ClearErr();
            try
            {
                Login();
                // An iType of 1 opens a sell receipt. Any other value, 0 included, opens a
                // sell-return receipt.
                fptr.setParam(Constants.LIBFPTR_PARAM_RECEIPT_TYPE, iType == 1 ? Constants.LIBFPTR_RT_SELL : Constants.LIBFPTR_RT_SELL_RETURN);
                // Customer tags 1008, 1227 and 1228 are set only for non-empty strings, so a null
                // or empty argument leaves its tag out.
                if (!String.IsNullOrEmpty(stCustomerAddress))
                    fptr.setParam(1008, stCustomerAddress);
                if (!String.IsNullOrEmpty(stCustomerName))
                    fptr.setParam(1227, stCustomerName);
                if (!String.IsNullOrEmpty(stCustomerINN))
                    fptr.setParam(1228, stCustomerINN);

                // Only a zero return from openReceipt gives true.
                iRes = fptr.openReceipt();
                return iRes == 0;

            }
            catch (Exception ex)
            {
                SetErr("OpenCheck: " + ex.Message);
                return false;
            }
        }

        public bool CloseCheck(double dCash, double dCard, double dCredit, double dSumm4, double dAvance, double dRoundingSumm, out double dCheckSum, out double dChangeSum, out string sFiscalNumber, out string sFiscalSignature)
        {
            // Outputs start empty and zero. They stay that way on any early failure.
            dCheckSum = dChangeSum = 0.00f;
            sFiscalNumber = "";
            sFiscalSignature = "";
            int iRes;
            if (!IsValid()) return false;
            ClearErr();
            try
            {
                Login();

                // Payments are posted in a fixed order: electronic, type 3u, type 4u, type 2u,
                // then cash. A type is sent only when its amount is above zero. The first failure
                // returns false and leaves the receipt open, so the caller can use CancelCheck.
                if (dCard > 0)
                {
                    fptr.setParam(Constants.LIBFPTR_PARAM_PAYMENT_TYPE, Constants.LIBFPTR_PT_ELECTRONICALLY);
                    fptr.setParam(Constants.LIBFPTR_PARAM_PAYMENT_SUM, dCard);
                    iRes = fptr.payment();
                    if (iRes != 0)
                    {
                        SetErr(String.Format("Закрытие чека: ошибка безналичной оплаты (сумма {0})", dCard));
                        return false;
                    }
                }

                if (dCredit > 0.0f)
                {
                    fptr.setParam(Constants.LIBFPTR_PARAM_PAYMENT_TYPE, 3u);
                    fptr.setParam(Constants.LIBFPTR_PARAM_PAYMENT_SUM, dCredit);
                    iRes = fptr.payment();
                    if (iRes != 0)
                    {
                        SetErr(String.Format("Закрытие чека: ошибка оплаты кредитом (сумма {0})", dCredit));
                        return false;
                    }
                }

                if (dSumm4 > 0.0f)
                {
                    fptr.setParam(Constants.LIBFPTR_PARAM_PAYMENT_TYPE, 4u);
                    fptr.setParam(Constants.LIBFPTR_PARAM_PAYMENT_SUM, dSumm4);
                    iRes = fptr.payment();
                    if (iRes != 0)
                    {
                        SetErr(String.Format("Закрытие чека: ошибка оплаты (сумма {0})", dSumm4));
                        return false;
                    }
                }

                if (dAvance > 0.0f)
                {
                    fptr.setParam(Constants.LIBFPTR_PARAM_PAYMENT_TYPE, 2u);
                    fptr.setParam(Constants.LIBFPTR_PARAM_PAYMENT_SUM, dAvance);
                    iRes = fptr.payment();
                    if (iRes != 0)
                    {
                        SetErr(String.Format("Закрытие чека: ошибка оплаты аванса (сумма {0})", dAvance));
                        return false;
                    }
                }

                if (dCash > 0)
                {
                    fptr.setParam(Constants.LIBFPTR_PARAM_PAYMENT_TYPE, Constants.LIBFPTR_PT_CASH);
                    fptr.setParam(Constants.LIBFPTR_PARAM_PAYMENT_SUM, dCash);
                    iRes = fptr.payment();
                    if (iRes != 0)
                    {
                        SetErr(String.Format("Закрытие чека: ошибка наличной оплаты (сумма {0})", dCash));
                        return false;
                    }
                }

                // Change is read after every payment has been posted and before closeReceipt, for
                // example after a cash payment larger than the receipt sum.
                dChangeSum = fptr.getParamDouble(Constants.LIBFPTR_PARAM_CHANGE);

                // A nonzero return leaves the receipt open and returns false with a generic
                // closing error.
                iRes = fptr.closeReceipt();
                if (iRes != 0)
                {
                    SetErr("Закрытие чека: ошибка");
                    return false;
                }
                // This inner try guards the details read after closing. If it throws, the receipt
                // is already closed, so the number, sign and sum stay empty or zero without
                // failing the method.
                try
                {
                    uint FiscalNumber;
                    uint DocumentType;
                    DateTime DocumentDateTime;
                    // FN data type 4u is queried. Its document number becomes sFiscalNumber as a
                    // decimal string, for example 1234 gives "1234".
                    fptr.setParam(Constants.LIBFPTR_PARAM_FN_DATA_TYPE, 4u);
                    fptr.fnQueryData();
                    FiscalNumber = fptr.getParamInt(Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER);
                    DocumentType = fptr.getParamInt(Constants.LIBFPTR_PARAM_RECEIPT_TYPE);
                    dCheckSum = fptr.getParamDouble(Constants.LIBFPTR_PARAM_RECEIPT_SUM);
                    DocumentDateTime = fptr.getParamDateTime(Constants.LIBFPTR_PARAM_DATE_TIME);
                    sFiscalSignature = fptr.getParamString(Constants.LIBFPTR_PARAM_FISCAL_SIGN);
                    sFiscalNumber = String.Format("{0}", FiscalNumber);
                }
                catch { }

                // The final result comes from CheckDocumentClosed. It can still be false, with the
                // document cancelled, after a successful closeReceipt.
                return CheckDocumentClosed();
            }
            catch (Exception ex)
            {
                SetErr("CloseCheck: " + ex.Message);
                return false;
            }
        }
        public bool AddCheckLine(string stSectionNo, string stCode, string stName, double Amount, double Price, int iTax, int iPaymentTypeSign, int iPaymentItemSign, byte[] bTag1162, int iSupplierSign=0, string stSupplierINN = "", string stSupplierName = "", string stSupplierPhone = "")
        {
            int iRes;
            if (!IsValid()) return false;
            ClearErr();
            bool bAgent;
            try
            {
                // Only the low seven bits are kept. For example, 0x81 becomes 1 and turns on the
                // agent fields, 0x80 becomes 0 and turns them off, and -1 becomes 127.
                iSupplierSign &= 0x7F;
                bAgent = (iSupplierSign > 0);
            }
            catch
            {
                bAgent = false;
            }

            try
            {
                // Tag 1162 is sent only for a non-null, non-empty array.
                if (bTag1162 != null && bTag1162.Count() > 0)
                    fptr.setParam(1162, bTag1162);
                
                Byte []ArrData = null;
                // For agent lines, the phone and name are set first and utilFormTlv builds a TLV
                // from them. The resulting bytes are attached later as tag 1224, after the line's
                // own parameters.
                if (bAgent)
                { 
                    if (!String.IsNullOrEmpty(stSupplierPhone))
                        fptr.setParam(1171, stSupplierPhone);
                    if (!String.IsNullOrEmpty(stSupplierName))
                        fptr.setParam(1225, stSupplierName);
                    fptr.utilFormTlv();
                    ArrData = fptr.getParamByteArray(Constants.LIBFPTR_PARAM_TAG_VALUE);
                }
                fptr.setParam(Constants.LIBFPTR_PARAM_DEPARTMENT, stSectionNo);
                // The code and name are joined with one space, for example "123" and "Milk" give
                // "123 Milk". An empty code leaves a leading space.
                fptr.setParam(Constants.LIBFPTR_PARAM_COMMODITY_NAME, stCode + " " + stName);
                fptr.setParam(Constants.LIBFPTR_PARAM_PRICE, Price);
                fptr.setParam(Constants.LIBFPTR_PARAM_QUANTITY, Amount);
                // The tax code and the two sign values go to the driver unchanged, with no range
                // check.
                fptr.setParam(Constants.LIBFPTR_PARAM_TAX_TYPE, iTax);
                fptr.setParam(1212, iPaymentItemSign);//признак предмета расчета
                fptr.setParam(1214, iPaymentTypeSign);//признак способа расчета
                if (bAgent)
                {
                    // The supplier INN is sent even when it is empty, because only the phone and
                    // name are checked.
                    fptr.setParam(1222, iSupplierSign);
                    fptr.setParam(1226, stSupplierINN);
                    fptr.setParam(1224, ArrData);
                }
                // Only a zero return from registration gives true.
                iRes = fptr.registration();
                return iRes == 0;
            }
            catch (Exception ex)
            {
                SetErr("AddCheckLine: " + ex.Message);
                return false;
            }
        }
        public bool AddAdjustment(string stDescription, double dblValue)
        {
            if (!IsValid()) return false;
            ClearErr();
            return true;
        }
        public double GetCheckTotal()
        {
            int iCheckType, iCheckNo;
            double dCheckSum = 0.0f, dChangeSum;
            if (!IsValid()) return dCheckSum;
            // The result of GetCheckInfo is ignored. On failure it has already set dCheckSum to 0,
            // so 0 is returned.
            GetCheckInfo(out iCheckType, out iCheckNo, out dCheckSum, out dChangeSum);
            return dCheckSum;
        }

        public bool Cut()
        {
            if (!IsValid()) return false;
            ClearErr();
            try
            {
                // The return code of cut is not checked. Only an exception gives false.
                fptr.cut();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Before Init succeeds nothing is printed.
        /// </summary>
        public void PrintText(string stText)
        {
            if (!IsValid()) return;
            // The text goes to parameter 65536 and then printText runs. No exception is caught
            // here, so driver exceptions reach the caller.
            fptr.setParam(65536, stText);
            fptr.printText();
        }

        public bool OpenDrawer()
        {
            if (!IsValid()) return false;
            ClearErr();
            try
            {
                // As with Cut, only an exception gives false; the return code of openDrawer is
                // ignored.
                fptr.openDrawer();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Shared by the barcode and QR methods. It adds the data and type to any parameters the
        /// caller has already set. The return code of printBarcode is ignored.
        /// </summary>
        private bool PrintCodeImage(string stLine, int BarCodeType)
        {
            if (!IsValid()) return false;
            try
            {
                fptr.setParam(Constants.LIBFPTR_PARAM_BARCODE, stLine);//Штрихкод
                fptr.setParam(Constants.LIBFPTR_PARAM_BARCODE_TYPE, BarCodeType);
                fptr.printBarcode();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// On an uninitialized object this returns false.
        /// </summary>
        public bool PrintQRCode(string stLine)
        {
            if (!IsValid()) return false;
            // The size 5 is passed as a double to 65574. These settings are made before
            // PrintCodeImage, which adds only the data and type, and the code is then printed as
            // type 11.
            int iSize = 5;
            fptr.setParam(65538, 1u);
            fptr.setParam(65574, (double)iSize);
            fptr.setParam(65580, 2u);
            
            return PrintCodeImage(stLine, 11);
        }

        /// <summary>
        /// Maps the caller's barcode codes to driver codes. For example, 1 gives 1 and 4 gives 6.
        /// Unlisted codes fail with an error message and print nothing.
        /// </summary>
        public bool PrintBarCode(string stLine, int iBarCodeType)
        {
            int iBType;
            // Validity is not checked before the switch. An unlisted type therefore fails with its
            // message even before Init, while a listed type on an invalid object returns false
            // from PrintCodeImage with no message.
            switch (iBarCodeType)
            {
                case 1://EAN-13 
                    iBType = 1;
                break;
                case 2://EAN-8 
                    iBType = 0;
                break;
                case 8://UPC-A
                    iBType = 2;
                break;
                case 9://UPC-E 
                    iBType = 3;
                break;
                case 3://Code 11
                    iBType = 6; 
                break;
                case 4://Code 128 
                    iBType = 6; 
                break;
                default:
                    SetErr("Неверный тип штрих-кода");
                    return false;
            } 
            return PrintCodeImage(stLine, iBType);
        }
    }
}
