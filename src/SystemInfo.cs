/*
 * Holds one PC's identity and the check results for its two battery slots, filled by GUIWindow and
 * WebServices and read back for display and the result file.
 */
using System;

namespace IXVEVO.BRCU
{
    public class SystemInfo
    {
        public string ProductName { get; set; }

        public string ProductNumber { get; set; }

        public string SerialNumber { get; set; }

        public bool TestModeActive { get; set; }

        public string WebxStatus { get; set; }

        public string DateChecked { get; set; }

        /// <summary>
        /// Get-only and created with the object, so callers fill these slots in place rather than
        /// replace them.
        /// </summary>
        public BatteryInfo PrimaryBattery { get; } = new BatteryInfo();

        public BatteryInfo SecondaryBattery { get; } = new BatteryInfo();
    }

    public class BatteryInfo
    {
        public string CTNumber { get; set; }

        public string SerialNumber { get; set; }

        public RecallStateEnum RecallState { get; set; }

        public string OrderReplacementURL { get; set; }

        public DateTime? ProgramEndDate { get; set; }
    }
}
