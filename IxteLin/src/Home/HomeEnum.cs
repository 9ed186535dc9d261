/*
 * Declares operation, discount and debit kinds as enumerations with explicit integer values,
 * numbered from 1, so a default value of 0 names no member.
 */
namespace IxteLin.Models.Home
{
    public enum TrsOperationType
    {
        Receive = 1,
        Payment = 2,

        ChequeToBankDirect = 3,
        ChequeToBankTransfer = 4,
        ChequeDuringCashDeclaration = 5,
        ChequeToCashDeskBack = 6,
        ChequeToCustomer = 7,
        ChequeToOwner = 8,
        Transfer = 9,
        ChequeToCashDeskDirect = 10,
        ChequeCost = 11,

        /// <summary>
        /// Numbering skips 12 through 19 here; casting any skipped number still compiles but names
        /// no member.
        /// </summary>
        PaymentChequeCashDeclaration = 20,
        PaymentChequeCanceled = 21,
    }

    public enum DiscountType
    {
        Percent = 1,
        Amount= 2
    }

    public enum DebitType
    {
        Part = 1,
        Debit = 2
    }
}
