using System;
using System.IO;
using Xunit;

namespace VTA.Tests
{
    public class EncryptionTests
    {
        [Fact]
        public void CsvEncodedEnvelope_RoundTripsThroughTheAppsKey()
        {
            Environment.SetEnvironmentVariable("VTA_DATA_DIR", Path.Combine(Path.GetTempPath(), "vta-tests-" + Guid.NewGuid().ToString("N")));
            Android.App.ActivityThread.Launch(typeof(VTA.Droid.MainActivity));

            string sText = "Vallevia Vokabeltrainer: Äpfel und Birnen";
            string sEncoded = App.DPFF.EncryptDecrypt(true, sText);

            Assert.StartsWith("csv.encoded", sEncoded);
            Assert.DoesNotContain("Birnen", sEncoded);
            Assert.Equal(sText, App.DPFF.EncryptDecrypt(false, sEncoded));
        }
    }
}
