/*
 * Plain data shapes for DataContractJsonSerializer, which maps each public property to a JSON
 * member of the same name, so these lowercase names must match the service's JSON exactly.
 */
namespace IXVEVO.BRCU.SerializableEntities
{
    public class ProductInformation
    {
        public string SmImgUri { get; set; }
    }

    public class JWTAllBatteriesStatusResponse
    {
        public JWTBatteryStatusResponse[] ctnumbers { get; set; }
    }

    public class JWTBatteryStatusResponse
    {
        public string ctNumber { get; set; }

        public string orderingUrl { get; set; }

        public string statusCode { get; set; }

        public string prgEndDate { get; set; }
    }

    public class JWTPayload
    {
        public string productNumber { get; set; }

        public string serialNumber { get; set; }

        public string[] ctnumbers { get; set; }
    }
}
