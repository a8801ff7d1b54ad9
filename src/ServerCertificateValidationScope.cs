/*
 * Puts a certificate check on one HttpWebRequest that accepts the server only when TLS validation
 * found no policy error, and logs each refusal. Disposing the scope removes the check, so it
 * belongs in a using block around the request.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace IXVEVO.BRCU
{
    internal class ServerCertificateValidationScope : IDisposable
    {
        private HttpWebRequest request;
        private Logger logger;

        public ServerCertificateValidationScope(HttpWebRequest request, Logger logger)
        {
            this.request = request;
            this.logger = logger;
            request.ServerCertificateValidationCallback = ValidateServerCertificate;
        }

        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors != SslPolicyErrors.None)
            {
                logger.Log("ValidateServerCertificate", new Exception("The server's certificate is refused: " + sslPolicyErrors));
            }
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        public void Dispose()
        {
            // Null returns this request to the default validation.
            request.ServerCertificateValidationCallback = null;
        }
    }
}
