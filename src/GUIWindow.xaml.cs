/*
 * Gathers this PC's product name, product number, serial number and up to two batteries' CT and
 * serial numbers from WMI, asks WebServices for each battery's recall state, then either shows the
 * result in the window or writes it to an XML file. In silent mode the constructor hides the
 * window, runs CheckBatteries and then WriteResultFile, and shuts the application down. Otherwise
 * Window_Loaded runs CheckBatteries and fills the window from the same data. CheckBatteries must
 * run before anything reads sysInfo, foundBatteries or webServices, because it creates webServices
 * and fills the other two.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Xml.Serialization;

namespace IXVEVO.BRCU
{
    public partial class GUIWindow : Window
    {
        /// <summary>
        /// The cast runs when the window is built, so this window expects the running Application
        /// to be the program's App; any other Application type makes it throw InvalidCastException.
        /// </summary>
        private App currentApp = (App)Application.Current;
        /// <summary>
        /// Null until CheckBatteries runs; Window_Loaded uses it for the image lookup only after
        /// that call.
        /// </summary>
        private WebServices webServices;
        private SystemInfo sysInfo = new SystemInfo();
        /// <summary>
        /// Holds the same BatteryInfo objects as sysInfo's two slots, in slot order, one for each
        /// battery WMI reported (zero to two), so its count is the number of detected batteries.
        /// </summary>
        private List<BatteryInfo> foundBatteries = new List<BatteryInfo>();

        public GUIWindow()
        {
            InitializeComponent();
            if (currentApp.SilentModeOn)
            {
                Visibility = Visibility.Hidden;
                CheckBatteries();
                WriteResultFile();
                currentApp.Shutdown();
            }
        }

        private void CheckBatteries()
        {
            webServices = new WebServices(currentApp);

            // The WMI classes and properties that this PC's data is read from.
            sysInfo.ProductName = ReadWmiValue(@"root\cimv2", "Win32_ComputerSystemProduct", "Name");
            sysInfo.ProductNumber = ReadWmiValue(@"root\cimv2", "Win32_ComputerSystem", "SystemSKUNumber");
            sysInfo.SerialNumber = ReadWmiValue(@"root\cimv2", "Win32_BIOS", "SerialNumber");
            // One row per battery instance, as UniqueID then SerialNumber; UniqueID is what gets
            // stored as the CT number.
            List<string[]> batteries = ReadWmi(@"root\wmi", "BatteryStaticData", "UniqueID", "SerialNumber");

            // BatteryInfo is a class, so these array entries are the very objects sysInfo holds,
            // and writing through slots[i] fills sysInfo.PrimaryBattery and SecondaryBattery. If
            // WMI reports three batteries the third is ignored; with one, the secondary slot keeps
            // a null CTNumber and is not added to foundBatteries.
            BatteryInfo[] slots = { sysInfo.PrimaryBattery, sysInfo.SecondaryBattery };
            for (int i = 0; i < batteries.Count && i < slots.Length; i++)
            {
                slots[i].CTNumber = batteries[i][0];
                slots[i].SerialNumber = batteries[i][1];
                foundBatteries.Add(slots[i]);
            }

            // True whenever GetBatteryAPIUrlFromRegistry gives a non-empty string.
            sysInfo.TestModeActive = !string.IsNullOrEmpty(webServices.GetBatteryAPIUrlFromRegistry());
            // Its bool result is not used here; what the window and result file show is what this
            // call leaves in sysInfo and its battery slots.
            webServices.GetBatteryStatus(ref sysInfo);
        }

        private string ReadWmiValue(string scope, string wmiClass, string property)
        {
            List<string[]> rows = ReadWmi(scope, wmiClass, property);
            // Null when WMI gave no instance, which includes a failed query because ReadWmi then
            // returns an empty list; with several instances only the first counts.
            return rows.Count > 0 ? rows[0][0] : null;
        }

        // One row a WMI instance, its properties in the order asked.
        private List<string[]> ReadWmi(string scope, string wmiClass, params string[] properties)
        {
            List<string[]> rows = new List<string[]>();
            try
            {
                // For example, scope root\wmi, class BatteryStaticData and properties UniqueID and
                // SerialNumber give the query SELECT UniqueID,SerialNumber FROM BatteryStaticData.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, "SELECT " + string.Join(",", properties) + " FROM " + wmiClass))
                {
                    foreach (ManagementBaseObject item in searcher.Get())
                    {
                        // Convert.ToString turns a null property into an empty string, so every
                        // cell is a trimmed string and never null.
                        rows.Add(Array.ConvertAll(properties, property => Convert.ToString(item[property]).Trim()));
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed, and rows read before it are still returned.
                currentApp.ErrorLogger.Log("ReadWmi", e);
            }
            return rows;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Every key looked up below must be in the messages file, since a missing one makes
            // the indexer throw KeyNotFoundException.
            Dictionary<string, string> texts = currentApp.TranslatedMessages.Dictionary;
            CheckBatteries();

            Title = texts["Title"];
            string imageUri = webServices.GetProductImageFileFromPIDS(sysInfo.ProductNumber);
            // An empty or null address leaves the image control unset.
            if (!string.IsNullOrEmpty(imageUri))
            {
                ProductImage.Source = new BitmapImage(new Uri(imageUri));
            }
            ProductNameText.Text = texts["lblProductName"] + " " + sysInfo.ProductName;
            ProductNumberText.Text = texts["lblProductNumber"] + " " + sysInfo.ProductNumber;
            SerialNumberText.Text = texts["lblSerialNumber"] + " " + sysInfo.SerialNumber;

            foreach (BatteryInfo battery in foundBatteries)
            {
                BatteryPanel.Children.Add(new TextBlock { Text = texts["lblBattery"] + " " + battery.CTNumber, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 0) });
                // The enum name of the recall state (Unknown, Recall, NoRecall or Recalled) is
                // used directly as the message key.
                BatteryPanel.Children.Add(new TextBlock { Text = texts[battery.RecallState.ToString()], TextWrapping = TextWrapping.Wrap });
                if (battery.ProgramEndDate.HasValue)
                {
                    // Shown in the current culture's short date form.
                    BatteryPanel.Children.Add(new TextBlock { Text = texts["lblProgramEndDate"] + " " + battery.ProgramEndDate.Value.ToShortDateString() });
                }
                if (!string.IsNullOrEmpty(battery.OrderReplacementURL))
                {
                    // Drawn only when an ordering address came back. Clicks go to
                    // OrderLink_RequestNavigate, because a Hyperlink in a plain Window does not
                    // open its address by itself.
                    Hyperlink orderLink = new Hyperlink(new Run(texts["lblOrderReplacement"])) { NavigateUri = new Uri(battery.OrderReplacementURL) };
                    orderLink.RequestNavigate += OrderLink_RequestNavigate;
                    BatteryPanel.Children.Add(new TextBlock(orderLink));
                }
            }
            WebxStatusText.Text = sysInfo.WebxStatus;
        }

        private void OrderLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(e.Uri.AbsoluteUri);
            // Marks the navigation as dealt with, so no other handler acts on it.
            e.Handled = true;
        }

        private void WriteResultFile()
        {
            try
            {
                TestData testData = new TestData();
                // The same path on every run, so each run overwrites the previous result.
                testData.ResultFilename = Path.Combine(Path.GetTempPath(), "HPBRCU_Result.xml");
                // Both slots are written even when fewer batteries were found, so a slot without a
                // battery gives empty or default values.
                testData.AddUnitTestData(new UnitData
                {
                    ProductName = sysInfo.ProductName,
                    SerialNumber = sysInfo.SerialNumber,
                    ProductNumber = sysInfo.ProductNumber,
                    NumDetectedBatteries = foundBatteries.Count,
                    DateChecked = sysInfo.DateChecked,
                    PrimaryCTLabel = sysInfo.PrimaryBattery.CTNumber,
                    PrimaryBatterySerialNumber = sysInfo.PrimaryBattery.SerialNumber,
                    PrimaryRecallStatus = sysInfo.PrimaryBattery.RecallState,
                    PrimaryURL = sysInfo.PrimaryBattery.OrderReplacementURL,
                    PrimaryProgramEndDate = sysInfo.PrimaryBattery.ProgramEndDate,
                    SecondaryCTLabel = sysInfo.SecondaryBattery.CTNumber,
                    SecondaryBatterySerialNumber = sysInfo.SecondaryBattery.SerialNumber,
                    SecondaryRecallStatus = sysInfo.SecondaryBattery.RecallState,
                    SecondaryURL = sysInfo.SecondaryBattery.OrderReplacementURL,
                    SecondaryProgramEndDate = sysInfo.SecondaryBattery.ProgramEndDate
                });

                using (StreamWriter writer = new StreamWriter(testData.ResultFilename))
                {
                    new XmlSerializer(typeof(TestData)).Serialize(writer, testData);
                }
            }
            catch (Exception e)
            {
                // Errors while writing are only logged, so silent mode still goes on to shut down.
                currentApp.ErrorLogger.Log("WriteResultFile", e);
            }
        }
    }
}
