/*
 * Checks that EncryptDecrypt(true, …) wraps text, umlauts included, in the "csv.encoded" envelope
 * without the plain words, and that EncryptDecrypt(false, …) gives the original text back.
 */
using System;
using Xunit;

namespace VTA.Tests
{
    public class EncryptionTests
    {
        [Fact]
        public void CsvEncodedEnvelope_RoundTripsThroughTheAppsKey()
        {
            using (TestPhone aPhone = TestPhone.Offline())
            {
                string sText = "Vallevia Vokabeltrainer: Äpfel und Birnen";
                string sEncoded = aPhone.OnMain(() => App.DPFF.EncryptDecrypt(true, sText));

                Assert.StartsWith("csv.encoded", sEncoded);
                Assert.DoesNotContain("Birnen", sEncoded);
                Assert.Equal(sText, aPhone.OnMain(() => App.DPFF.EncryptDecrypt(false, sEncoded)));
            }
        }
    }
}
