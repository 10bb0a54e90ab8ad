/*
 * Describes the contract for driving a fiscal cash register, together with the states it reports
 * for the register as a whole (EcrState) and for the current sale (SaleState). Nearly every
 * operation returns an int status code and hands back data through out parameters. Sales are built
 * by starting a sale, adding items, adding payments and ending with invoice data. Any call can
 * also be cancelled. Amounts and limits are whole numbers of type long.
 */
using System;
using System.Collections.Generic;

namespace BrideTra.Core.Fiscal
{
    /// <summary>
    /// Explicit values pin each member's number, so adding or reordering members leaves existing
    /// codes unchanged.
    /// </summary>
    public enum InposPaymentType
    {
        CreditCard = 0,
        Cash = 1,
        MealCard = 2
    }

    public enum SaleState
    {
        Idle = 0,
        WaitingForInput = 1,
        WaitingCancelLastItemResponse = 2,
        WaitingCancelSaleResponse = 3,
        WaitingForSection = 4,
        WaitingForCustomerId = 5,
        WaitingForTransactionCompleted = 6,
        LimitReachedWithLastItem = 7,
        LimitReachedWithAddedAmount = 8,
        UndefinedPluItem = 9,
        InvalidSectionOfPluItem = 10,
        InvalidVatRateOfPluItem = 11,
        UndefinedSection = 12,
        UndefinedVatRate = 13,
        InvalidAmount = 14,
        DataFinalized = 15
    }

    public enum EcrState
    {
        Initialization = 0,
        Idle = 1,
        NotUsable = 2,
        Error = 3,
        Login = 4,
        Sale = 5,
        SaleWithInvoice = 6,
        MainMenu = 7,
        Reports = 8,
        ZReportRequired = 9,
        PrintingMerchantSlip = 10,
        InsertedCardCheck = 11,
        PaymentApplicationActive = 12,
        SaleWithCardPaymentCanceled = 13,
        MealcardApplicationSelection = 14,
        PaperError = 15
    }

    public interface IInposDevice
    {
        string Version { get; }
        int Connect(int applicationNo, string serial, string listenIp, int port, int timeoutMs);
        int Reconnect(int timeoutMs);
        void Close();
        /// <summary>
        /// One call returns both the register-level and the sale-level state.
        /// </summary>
        int GetState(int timeoutMs, out EcrState ecr, out SaleState sale);
        int GetSale(out SaleState sale, out SaleTotals totals, out ReceiptRef receipt);
        int ReceiptData(ReceiptRef receipt, out SaleTotals totals);
        int Login();
        int SetCashierName(string name);
        int StartSale(bool invoice);
        /// <summary>
        /// The count of items accepted comes back in added, separately from the status code.
        /// </summary>
        int AddItems(IList<InposItem> items, out SaleTotals totals, out int added);
        int AddItem(InposItem item, out SaleTotals totals);
        int AddPayment(InposPaymentType type, long amount, int acquirer);
        int EndSaleWithInvoice(InvoiceData invoice);
        int CancelSale();
        int BlockKeys();
        int UnblockKeys();
        int SectionData(int section, out SectionInfo info);
        int ActiveAcquirers(out List<int> ids);
        int SerialNo(out string serial);
        int CurrentZ(out uint zNo);
        int SaleLimit(out long limit);
        int ErrorDetail();
    }
}
