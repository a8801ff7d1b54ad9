/*
 * Holds a result file name and a list of per-unit records; the constructor creates the list, so
 * adding and clearing work on a new instance without a null check.
 */
using System.Collections.Generic;

namespace IXVEVO.BRCU
{
    public class TestData
    {
        public string ResultFilename { get; set; }

        public List<UnitData> UnitTestData { get; set; }

        public TestData()
        {
            UnitTestData = new List<UnitData>();
        }

        public void AddUnitTestData(UnitData unitData)
        {
            UnitTestData.Add(unitData);
        }

        public void ClearUnitTestData()
        {
            UnitTestData.Clear(); 
        }
    }
}
