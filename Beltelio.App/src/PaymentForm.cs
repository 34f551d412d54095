/*
 * The payment flow's rule for when the user must give an e-mail address for the receipt.
 */
namespace Beltelio.App {
  static class PaymentForm {
    /// <summary>
    /// False when the purchase is free or needs no receipt; otherwise true when the user asked to
    /// change the address, or when the account's address is blank or has no '@'.
    /// </summary>
    internal static bool EmailStepRequired(bool free, bool receiptRequired, string accountEmail, bool changeEmail) {
      if (free || !receiptRequired) return false;
      return changeEmail || string.IsNullOrWhiteSpace(accountEmail) || accountEmail.IndexOf('@') < 0;
    }
  }
}
