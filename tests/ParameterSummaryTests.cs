/*
 * Checks that the ToString summaries of several parameter types hide their secret fields. Most
 * masked values become one x for each character except the last four, followed by those four, so a
 * 16-character card number shows twelve x and its last four digits. A three-character SS shows
 * only "xxxx" and CVV2 shows asterisks. Plain fields such as CardHolderName appear unchanged.
 */
using Advanced.WebService.PaymentGateway.DataProvider;
using Xunit;

namespace DataProvider.Tests
{
    public class ParameterSummaryTests
    {
        [Fact]
        public void SecretsAreMaskedInLogSummaries()
        {
            CreditCardPaymentParameter card = new CreditCardPaymentParameter();
            card.Key = "portal-key-9876";
            card.CreditCardNumber = "4111222233334444";
            card.CVV2 = "123";
            card.CardHolderName = "Ann Payer";
            string text = card.ToString();
            Assert.Contains("Key = (xxxxxxxxxxx9876)", text);
            Assert.Contains("CreditCardNumber (xxxxxxxxxxxx4444)", text);
            Assert.Contains("CVV2 = (***)", text);
            Assert.Contains("CardHolderName (Ann Payer)", text);
            // The full card number must appear nowhere in the summary, not only in its own field.
            Assert.DoesNotContain("4111222233334444", text);

            ECheckPaymentParameter check = new ECheckPaymentParameter();
            check.DL = "D1234567";
            check.SS = "123";
            check.CheckAccountNumber = "000123456789";
            check.RoutingNumber = "021000021";
            text = check.ToString();
            Assert.Contains("DL (xxxx4567)", text);
            Assert.Contains("SS (xxxx)", text);
            Assert.Contains("CheckAccountNumber (xxxxxxxx6789)", text);
            Assert.Contains("RoutingNumber (xxxxx0021)", text);

            SendEmailParameter email = new SendEmailParameter();
            email.SMTPPassword = "mail-secret";
            Assert.Contains("SMTPPassword (xxxxxxxcret)", email.ToString());

            TransactionVoidParameter refund = new TransactionVoidParameter();
            refund.Token = "tok-0001-9999";
            Assert.Contains("Token (xxxxxxxxx9999)", refund.ToString());

            ExternalConnectionInfo billing = new ExternalConnectionInfo();
            billing.ConnectionString = "Host=db;Password=secret";
            // The 23-character connection string keeps only its last four characters, with 19 x
            // before them.
            Assert.Contains("ConnectionString (xxxxxxxxxxxxxxxxxxxcret)", billing.ToString());
        }
    }
}
