/*
 * xUnit tests that run WebServices and LocaleMessages against the local StandInServer, which the
 * tests point WebServices at through registry values. The server is static, so one instance serves
 * every test. xUnit builds a new class instance for each test, so the constructor resets both
 * registry values before every test, and a test that changes TestURL leaves nothing behind for the
 * next one. xUnit runs the tests of one class one after another, which lets the log checks treat
 * the file's last line as the one just written.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using IXVEVO.BRCU.Stubs;
using Microsoft.Win32;
using Xunit;

namespace IXVEVO.BRCU.Tests
{
    public class WebServicesTests
    {
        private static readonly StandInServer Server = new StandInServer();
        private static readonly string LogFile = Path.Combine(Path.GetTempPath(), "HPBRCU.log");
        private App app;

        public WebServicesTests()
        {
            SetRegistryValue("HPSSF", "PIDSUrl", Server.BaseUrl + "pids");
            SetRegistryValue("HPBRCU", "TestURL", Server.BaseUrl + "battery");
            app = new App();
        }

        private static void SetRegistryValue(string key, string name, string value)
        {
            // A null value deletes the entry instead, and an entry that is already absent is not
            // an error.
            using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\MellaDor\" + key))
            {
                if (value == null)
                {
                    registryKey.DeleteValue(name, false);
                }
                else
                {
                    registryKey.SetValue(name, value);
                }
            }
        }

        private static SystemInfo TestUnit(string primaryCTNumber, string secondaryCTNumber)
        {
            // TestModeActive is true in every unit here, which ties each call to the TestURL value
            // the constructor sets.
            SystemInfo unit = new SystemInfo { ProductNumber = "4XJ45AA#ABA", SerialNumber = "5CD9123XYZ", TestModeActive = true };
            unit.PrimaryBattery.CTNumber = primaryCTNumber;
            unit.SecondaryBattery.CTNumber = secondaryCTNumber;
            return unit;
        }

        [Fact]
        public void GetBatteryStatus_ReadsEachBatterysStateFromTheService()
        {
            SystemInfo unit = TestUnit("6CAAA0001A", "6CBBB0002B");
            WebServices webServices = new WebServices(app);

            Assert.True(webServices.GetBatteryStatus(ref unit));
            Assert.Equal(RecallStateEnum.Recall, unit.PrimaryBattery.RecallState);
            Assert.Equal(RecallStateEnum.NoRecall, unit.SecondaryBattery.RecallState);
            // The expected address is the server's ordering address with the product number and
            // serial added in the form Encrypt gives, so the test fixes both the parameter names
            // and the encryption.
            Assert.Equal("https://order.example/replace?ct=6CAAA0001A&productnumber=" + webServices.Encrypt(unit.ProductNumber) + "&productsn=" + webServices.Encrypt(unit.SerialNumber), unit.PrimaryBattery.OrderReplacementURL);
            Assert.Equal(new DateTime(2027, 6, 30), unit.PrimaryBattery.ProgramEndDate);
            Assert.NotNull(unit.DateChecked);
        }

        [Fact]
        public void GetBatteryStatus_FailsWhenTheServiceIsUnreachable()
        {
            // Port 1 on the loopback address, where the test expects the connection to fail.
            SetRegistryValue("HPBRCU", "TestURL", "http://127.0.0.1:1/battery");
            SystemInfo unit = TestUnit("6CAAA0001A", null);

            Assert.False(new WebServices(app).GetBatteryStatus(ref unit));
            Assert.Equal(app.TranslatedMessages.Dictionary["lblWebServiceUnavailable"], unit.WebxStatus);
            // The failure must also be logged under the GetBatteryStatus source.
            Assert.Contains("GetBatteryStatus", File.ReadAllLines(LogFile).Last());
        }

        [Fact]
        public void GetBatteryStatus_FailsInTestModeWithoutTestURL()
        {
            // Removes TestURL, so test mode has no address to call.
            SetRegistryValue("HPBRCU", "TestURL", null);
            SystemInfo unit = TestUnit("6CAAA0001A", null);

            Assert.False(new WebServices(app).GetBatteryStatus(ref unit));
        }

        [Fact]
        public void GetBatteryStatus_GivesUnknownForAnUnmappedStatusCode()
        {
            SystemInfo unit = TestUnit("6CCCC0003C", "6CBBB0002B");

            Assert.True(new WebServices(app).GetBatteryStatus(ref unit));
            // The primary's row carries a status code that is expected to map to Unknown, while
            // the secondary still resolves, so one unknown code does not spoil the whole answer.
            Assert.Equal(RecallStateEnum.Unknown, unit.PrimaryBattery.RecallState);
            Assert.Equal(RecallStateEnum.NoRecall, unit.SecondaryBattery.RecallState);
            Assert.NotNull(unit.DateChecked);
        }

        [Fact]
        public void GetProductImageFileFromPIDS_GivesTheImageAddressOfTheProduct()
        {
            WebServices webServices = new WebServices(app);

            Assert.Equal(Server.BaseUrl + "images/c05123-z-003.png", webServices.GetProductImageFileFromPIDS("4XJ45AA#ABA"));
            // An empty product number must give null rather than an empty string or an exception.
            Assert.Null(webServices.GetProductImageFileFromPIDS(""));
        }

        [Fact]
        public void Decrypt_GivesEmptyForTextThatIsNotBase64()
        {
            // Bad input is expected to give an empty string rather than throw.
            Assert.Equal("", new WebServices(app).Decrypt("not Base64!"));
        }

        [Fact]
        public void LocaleMessages_FallsBackToEnglishForACultureWithoutTexts()
        {
            CultureInfo uiCulture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                // LocaleMessages reads CurrentUICulture, which follows the current thread, so
                // setting it here chooses the resource.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                LocaleMessages english = new LocaleMessages(new Logger());
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
                LocaleMessages french = new LocaleMessages(new Logger());

                // Relies on there being no French texts, so both instances load English.
                Assert.Equal(english.Dictionary, french.Dictionary);
                // The fallback's log line names the full culture, fr-FR.
                Assert.Contains("fr-FR", File.ReadAllLines(LogFile).Last());
            }
            finally
            {
                // Restores the thread's culture, so later tests on the same thread are not
                // affected.
                Thread.CurrentThread.CurrentUICulture = uiCulture;
            }
        }
    }
}
