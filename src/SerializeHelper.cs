/*
 * Builds the JSON bytes for the token's header and payload and parses JSON replies into the entity
 * types, all with DataContractJsonSerializer and UTF-8.
 */
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using IXVEVO.BRCU.SerializableEntities;

namespace IXVEVO.BRCU
{
    internal static class SerializeHelper
    {
        /// <summary>
        /// Malformed JSON, or a shape that does not fit T, makes ReadObject throw a
        /// SerializationException, which is not caught here.
        /// </summary>
        public static T GetResponse<T>(string json)
        {
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }

        public static byte[] GetJwtHeader()
        {
            return Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}");
        }

        public static byte[] GetJwtPayload(SystemInfo sysInfo)
        {
            JWTPayload payload = new JWTPayload();
            payload.productNumber = sysInfo.ProductNumber;
            payload.serialNumber = sysInfo.SerialNumber;
            // Empty or null CT numbers are dropped; for example, a primary of 6CAAA0001A and no
            // secondary give a one-item list.
            payload.ctnumbers = new[] { sysInfo.PrimaryBattery.CTNumber, sysInfo.SecondaryBattery.CTNumber }.Where(ct => !string.IsNullOrEmpty(ct)).ToArray();

            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(JWTPayload)).WriteObject(stream, payload);
                return stream.ToArray();
            }
        }

        public static byte[] GetTokenSignature()
        {
            return Encoding.UTF8.GetBytes("<TOKEN_SIGNATURE_PLACEHOLDER>");
        }
    }
}
