/*
 * Looks up a product image and the recall state of a machine's batteries from remote services.
 * GetBatteryStatus takes the battery API address from the registry in test mode, or else from a
 * redirector page. It then signs a JWT built from the system info with HMAC-SHA256, posts it
 * through RunWebServiceRequest, and writes each matching battery's recall state, order link and
 * program end date back into the SystemInfo. GetProductImageFileFromPIDS first asks the product
 * identification service for an image address, then requests that address to learn the URI it
 * resolves to. Most methods catch and log their own exceptions and return null or false.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using IXVEVO.BRCU.SerializableEntities;

namespace IXVEVO.BRCU
{
    internal class WebServices
    {
        /// <summary>
        /// Supplies the shared logger and the translated messages used when a request fails.
        /// </summary>
        private App currentApp;
        private string PIDSUri;
        private string RedirectorUrl;

        public WebServices(App currentApp)
        {
            this.currentApp = currentApp;
            // The Wow6432Node key is read first, then the native key; if both are missing or
            // empty, the built-in service address is used.
            string pidsUrl = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\MellaDor\HPSSF\", "PIDSUrl", null);
            if (pidsUrl == null)
            {
                pidsUrl = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\MellaDor\HPSSF\", "PIDSUrl", null);
            }
            if (string.IsNullOrEmpty(pidsUrl))
            {
                PIDSUri = "https://pids.example/ediags/solutions/ProductIdentification";
            }
            else
            {
                PIDSUri = pidsUrl;
            }

            RedirectorUrl = "https://redirector.example/helpandsupport/npc/npcRedirectorPage.asp";
        }

        /// <summary>
        /// Posts the body and returns the response text. When the body is empty, it returns the
        /// response URI instead, which follows any automatic redirects, and the body is not read.
        /// Timeouts are in milliseconds. Failures from GetResponse, such as an error status or a
        /// timeout, are not caught here and pass to the caller.
        /// </summary>
        private String RunWebServiceRequest(string url, string jsonToken, int timeOut, string contentType)
        {
            String response = null;
            var httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
            httpWebRequest.Proxy = WebRequest.DefaultWebProxy;
            httpWebRequest.ContentType = contentType;
            httpWebRequest.Accept = "application/json, text/javascript, */*; q=0.01";
            httpWebRequest.KeepAlive = true;
            httpWebRequest.Method = "POST";
            httpWebRequest.Timeout = timeOut;


            byte[] byteArray = Encoding.UTF8.GetBytes(jsonToken);
            // ContentLength must be the UTF-8 byte count, not the string length, because one
            // character can take several bytes.
            httpWebRequest.ContentLength = byteArray.Length;

            using (new ServerCertificateValidationScope(httpWebRequest, currentApp.ErrorLogger))
            {
                using (Stream dataStream = httpWebRequest.GetRequestStream())
                {
                    dataStream.Write(byteArray, 0, byteArray.Length);
                    dataStream.Close();
                    using (HttpWebResponse finalResponse = httpWebRequest.GetResponse() as HttpWebResponse)
                    {
                        if (jsonToken != "")
                        {
                            using (Stream loResponseStream = finalResponse.GetResponseStream())
                            {
                                StreamReader loResponseReader = new StreamReader(loResponseStream);
                                response = loResponseReader.ReadToEnd();
                                loResponseReader.Close();
                                loResponseStream.Close();
                            }
                        }
                        else
                        {
                            response = finalResponse.ResponseUri.ToString();
                        }
                        finalResponse.Close();
                    }
                }
            }


            return response;
        }

        private string GetImageUri(string productNumber)
        {
            // Returns null when the product number is empty, the lookup fails, the result array is
            // empty or the image field is null; each of these is logged.
            string srcImageUri = null;

            try
            {
                if (string.IsNullOrEmpty(productNumber))
                {
                    throw new Exception("Invalid Product Number.");
                }

                // Only the part before the first '#' is sent; for example, "AB123#XYZ" becomes
                // "AB123".
                if (productNumber.Contains('#'))
                {
                    productNumber = productNumber.Substring(0, productNumber.IndexOf('#'));
                }

                string jsonPIDS = "{\"pk\":[{\"ProductNumber\":\"" + productNumber + "\"}]}";
                var productInformation = SerializeHelper.GetResponse<ProductInformation[]>(RunWebServiceRequest(PIDSUri, jsonPIDS, 15000, "application/json; charset=utf-8"));

                // Only the first returned product is used, and "z-001" in its image address is
                // swapped for "z-003".
                srcImageUri = productInformation[0].SmImgUri;
                srcImageUri = srcImageUri.Replace("z-001", "z-003");
            }
            catch (Exception e)
            {
                currentApp.ErrorLogger.Log("GetImageUri", e);
            }

            return srcImageUri;
        }

        internal string GetProductImageFileFromPIDS(string productNumber)
        {
            string imageFileUri = null;

            try
            {
                // Returns null if no image address was found or the second request threw; on
                // success the result is the resolved URI, not file contents.
                string imageUri = GetImageUri(productNumber);
                
                if (!string.IsNullOrEmpty(imageUri))
                {
                    // The empty body makes RunWebServiceRequest return the address the request
                    // ended at.
                    imageFileUri = RunWebServiceRequest(imageUri, "", 15000, null);
                }
            }
            catch (Exception e)
            {
                currentApp.ErrorLogger.Log("GetProductImageFileFromPID", e);
            }

            return imageFileUri;
        }

        /// <summary>
        /// Uses the same two-key order as the constructor but has no default; null means no test
        /// address is configured.
        /// </summary>
        internal string GetBatteryAPIUrlFromRegistry()
        {
            string apiUrl = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\MellaDor\HPBRCU", "TestURL", null);
            if (apiUrl == null)
            {
                apiUrl = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\MellaDor\HPBRCU", "TestURL", null);
            }
            return apiUrl;
        }

        /// <summary>
        /// Downloads the redirector page and returns the text between the redirect marker and the
        /// closing script marker. For example, a page containing "var redirectUrl =
        /// 'X';&lt;/script&gt;" yields X. The result is null if the page is empty or the start
        /// marker is not found after the first character. A missing end marker makes Substring
        /// throw, which is logged and also gives null.
        /// </summary>
        private string GetBatteryAPIUrlFromRedirector()
        {
            string apiURL = null;

            try
            {
                string redirectorAdditionalUrl = "?Context=HPBatteryValidationProgram";
                string content;
                using (WebClient client = new WebClient())
                {
                    content = client.DownloadString(RedirectorUrl + redirectorAdditionalUrl);
                }
                if (!string.IsNullOrEmpty(content))
                {
                    string startMarker = "var redirectUrl = '";
                    string endMarker = @"';</script>";

                    int start = content.IndexOf(startMarker);
                    if (start > 0)
                    {
                        start += startMarker.Length;
                        int end = content.IndexOf(endMarker, start);
                        apiURL = content.Substring(start, end - start);
                    }
                }
            }
            catch (Exception e)
            {
                currentApp.ErrorLogger.Log("GetBatteryAPIUrlFromRedirector", e);
            }

            return apiURL;
        }


        /// <summary>
        /// Produces base64url without padding: everything from the first '=' is cut, and '+' and
        /// '/' become '-' and '_'. For example, bytes 0xFB 0xFF give "+/8=" and are encoded as
        /// "-_8".
        /// </summary>
        public static String Base64UrlEncode(byte[] input)
        {
            return Convert.ToBase64String(input).Split('=')[0].Replace('+', '-').Replace('/', '_');
        }



        /// <summary>
        /// Builds a compact JWT: the encoded header, a dot and the encoded payload, then a dot and
        /// the HMAC-SHA256 of those first two parts keyed by the token signature bytes. Anyone
        /// holding the same key can check the payload. If any step throws, the error is logged and
        /// null is returned.
        /// </summary>
        private string GetEncodedParameters(SystemInfo sysInfo)
        {
            string encodedParameters = null;

            try
            {
                var jwtHeader = SerializeHelper.GetJwtHeader();
                var jwtPayload = SerializeHelper.GetJwtPayload(sysInfo);
                var tokenSignature = SerializeHelper.GetTokenSignature();

                string encodedHeader = Base64UrlEncode(jwtHeader);
                string encodedPayload = Base64UrlEncode(jwtPayload);
                byte[] message = Encoding.UTF8.GetBytes(encodedHeader + "." + encodedPayload);
                var hmac = new HMACSHA256(tokenSignature);
                string encodedSignature = Base64UrlEncode(hmac.ComputeHash(message));

                encodedParameters = encodedHeader + "." + encodedPayload + "." + encodedSignature;
            }
            catch (Exception e)
            {
                currentApp.ErrorLogger.Log("GetEncodedParameters", e);
            }

            return encodedParameters;
        }

        /// <summary>
        /// sysInfo is changed only through its members. Every failure takes the same path: a test
        /// mode with no registry URL, a null redirector address, a failed post or an unreadable
        /// response. Each sets WebxStatus to the localized unavailable message, is logged and
        /// returns false.
        /// </summary>
        internal bool GetBatteryStatus(ref SystemInfo sysInfo)
        {
            bool success = true;

            try
            {
                string apiURL = null;

                if (sysInfo.TestModeActive)
                {
                    apiURL = GetBatteryAPIUrlFromRegistry();
                    if (string.IsNullOrEmpty(apiURL))
                    {
                        throw new Exception("A Test URL need to be defined for test mode.");
                    }
                }
                else
                {
                    apiURL = GetBatteryAPIUrlFromRedirector();
                }

                var jwtString = GetEncodedParameters(sysInfo);

                // The body is form-encoded with an empty field name, so the whole content is "="
                // followed by the token.
                string apiBatteryUrlParams = "=" + jwtString;
                
                var batteriesResponse = SerializeHelper.GetResponse<JWTAllBatteriesStatusResponse>(RunWebServiceRequest(apiURL, apiBatteryUrlParams, 30000, "application/x-www-form-urlencoded; charset=UTF-8"));

                // The result reflects only whether the response could be mapped; a null ctnumbers
                // array still counts as success.
                success = SetResponseProperties(ref sysInfo, batteriesResponse.ctnumbers);
            }
            catch (Exception e)
            {
                sysInfo.WebxStatus = currentApp.TranslatedMessages.Dictionary["lblWebServiceUnavailable"];

                success = false;
                currentApp.ErrorLogger.Log("GetBatteryStatus", e);
            }

            return success;
        }

        /// <summary>
        /// Each battery is matched to the response array by CT number, and Array.Find takes the
        /// first match. A battery with no match keeps the values it already had. DateChecked is set
        /// to the current local time whenever no exception occurs, even if nothing matched.
        /// </summary>
        private bool SetResponseProperties(ref SystemInfo sysInfo, JWTBatteryStatusResponse[] batteriesResponse)
        {
            bool success = true;

            try
            {
                Dictionary<string, RecallStateEnum> map = new Dictionary<string, RecallStateEnum>();
                map["20000"] = RecallStateEnum.Recall;
                map["20110"] = RecallStateEnum.Unknown;
                map["20111"] = RecallStateEnum.NoRecall;
                map["20113"] = RecallStateEnum.Recalled;

                // Both battery objects must be non-null; otherwise the exception is caught and
                // false is returned.
                string ctNumber1 = sysInfo.PrimaryBattery.CTNumber;
                string ctNumber2 = sysInfo.SecondaryBattery.CTNumber;

                if (batteriesResponse != null)
                {
                    JWTBatteryStatusResponse priResp = Array.Find(batteriesResponse, delegate (JWTBatteryStatusResponse bat) { return bat.ctNumber == ctNumber1; });
                    JWTBatteryStatusResponse secResp = Array.Find(batteriesResponse, delegate (JWTBatteryStatusResponse bat) { return bat.ctNumber == ctNumber2; });

                    DateTime prgEndDate;

                    if (priResp != null)
                    {
                        // The order link is extended before it is copied, so the stored URL
                        // already carries the encrypted product and serial numbers.
                        AppendSystemParameters(sysInfo, ref priResp);

                        sysInfo.PrimaryBattery.OrderReplacementURL = priResp.orderingUrl;
                        // The ?? keeps ContainsKey from throwing on a null code. For example,
                        // "20111" gives NoRecall, while "99999" or null gives Unknown.
                        sysInfo.PrimaryBattery.RecallState = map.ContainsKey(priResp.statusCode ?? "") ? map[priResp.statusCode] : RecallStateEnum.Unknown;
                        // The date is cleared first so that an earlier check's date is not kept
                        // when the new one fails to parse.
                        sysInfo.PrimaryBattery.ProgramEndDate = null;

                        // TryParse uses the current culture, so the accepted date formats depend
                        // on the machine's settings.
                        if (DateTime.TryParse(priResp.prgEndDate, out prgEndDate))
                        {
                            sysInfo.PrimaryBattery.ProgramEndDate = prgEndDate; 
                        }
                    }
                    if (secResp != null)
                    {
                        AppendSystemParameters(sysInfo, ref secResp);

                        sysInfo.SecondaryBattery.OrderReplacementURL = secResp.orderingUrl;
                        sysInfo.SecondaryBattery.RecallState = map.ContainsKey(secResp.statusCode ?? "") ? map[secResp.statusCode] : RecallStateEnum.Unknown;
                        sysInfo.SecondaryBattery.ProgramEndDate = null;

                        if (DateTime.TryParse(secResp.prgEndDate, out prgEndDate))
                        {
                            sysInfo.SecondaryBattery.ProgramEndDate = prgEndDate;
                        }
                    }
                }
                sysInfo.DateChecked = DateTime.Now.ToString();
            }
            catch (Exception e)
            {
                success = false;
                currentApp.ErrorLogger.Log("SetResponseProperties", e);
            }

            return success;
        }

        /// <summary>
        /// Add System Info parameters to the returned OrderLink URL.
        /// System Info parameters: Product Number and SerialNumber
        /// </summary>
        private void AppendSystemParameters(SystemInfo sysInfo, ref JWTBatteryStatusResponse batteryData)
        {
            // Nothing is added when the response has no order link. A null product or serial
            // number makes Encrypt throw, which ends SetResponseProperties with false.
            if (!string.IsNullOrEmpty(batteryData.orderingUrl))
            {
                var encryptedProductNumber = Encrypt(sysInfo.ProductNumber);
                var encryptedSerialNumber = Encrypt(sysInfo.SerialNumber);
                batteryData.orderingUrl += ("&productnumber=" + encryptedProductNumber + "&productsn=" + encryptedSerialNumber);
            }
        }

        /// <summary>
        /// Derives the AES key and IV with PBKDF2 from the token signature text and a fixed salt,
        /// encrypts the UTF-16 bytes of the text and returns base64. With a fixed key and IV, the
        /// same input always gives the same output.
        /// </summary>
        public string Encrypt(string clearText)
        {
            string password = Encoding.UTF8.GetString(SerializeHelper.GetTokenSignature());
            byte[] clearBytes = Encoding.Unicode.GetBytes(clearText);

            using (Aes encryptor = Aes.Create())
            {
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(password, Encoding.UTF8.GetBytes("<SALT_PLACEHOLDER>"));
                // The key takes the first 32 derived bytes and the IV the next 16, so swapping
                // these two calls would change both values.
                encryptor.Key = pdb.GetBytes(32);
                encryptor.IV = pdb.GetBytes(16);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(clearBytes, 0, clearBytes.Length);
                        // Closing the CryptoStream writes the final padded block, so ms is read
                        // only after this.
                        cs.Close();
                    }
                    clearText = Convert.ToBase64String(ms.ToArray());
                }
            }
            return clearText;
        }

        /// <summary>
        /// Uses the same salt, derivation order and UTF-16 text encoding as Encrypt, but takes its
        /// password from a constant. Any failure, such as bad base64 or bad padding, returns an
        /// empty string.
        /// </summary>
        public string Decrypt(string cipherText)
        {
            try
            {
                string password = "<DECRYPT_PASSWORD_PLACEHOLDER>";
                // Spaces are turned back into '+', since a base64 '+' placed in a query string can
                // arrive as a space.
                cipherText = cipherText.Replace(" ", "+");
                byte[] cipherBytes = Convert.FromBase64String(cipherText);
                using (Aes encryptor = Aes.Create())
                {
                    Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(password, Encoding.UTF8.GetBytes("<SALT_PLACEHOLDER>"));
                    encryptor.Key = pdb.GetBytes(32);
                    encryptor.IV = pdb.GetBytes(16);
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(cipherBytes, 0, cipherBytes.Length);
                            cs.Close();
                        }
                        cipherText = Encoding.Unicode.GetString(ms.ToArray());
                    }
                }
                return cipherText;
            }
            catch (Exception)
            {
                return "";
            }
        }

    }
}
