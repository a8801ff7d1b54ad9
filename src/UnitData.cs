/*
 * Holds one unit's identity and the recall results for up to two batteries, in parallel Primary
 * and Secondary fields. Program end dates are nullable so that an unparsed or absent date can be
 * held. DateChecked is kept as text.
 */
using System;

namespace IXVEVO.BRCU
{
    public class UnitData
    {
        public string ProductName { get; set; }

        public string SerialNumber { get; set; }

        public string ProductNumber { get; set; }

        public int NumDetectedBatteries { get; set; }

        public string DateChecked { get; set; }

        public string PrimaryCTLabel { get; set; }

        public string PrimaryBatterySerialNumber { get; set; }

        public RecallStateEnum PrimaryRecallStatus { get; set; }

        public string PrimaryURL { get; set; }

        public DateTime? PrimaryProgramEndDate  { get; set; }

        public string SecondaryCTLabel { get; set; }

        public string SecondaryBatterySerialNumber { get; set; }

        public RecallStateEnum SecondaryRecallStatus { get; set; }

        public string SecondaryURL { get; set; }
        
        public DateTime? SecondaryProgramEndDate { get; set; }
    }
}
