// Stand-in for the outside servers that WebServices calls, for the tests: the battery status service
// (TestURL, path /battery), PIDS (PIDSUrl, path /pids) and the product image addresses that PIDS names.
// It listens on 127.0.0.1 at a free port and answers from its own list, units.txt beside it.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace IXVEVO.BRCU.Stubs
{
    public class StandInServer
    {
        private HttpListener listener = new HttpListener();
        private string[][] list;

        public string BaseUrl { get; private set; }

        public StandInServer()
        {
            TcpListener freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)freePort.LocalEndpoint).Port + "/";
            freePort.Stop();

            list = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "units.txt"))
                .Where(line => !line.StartsWith("#"))
                .Select(line => (line.Replace("{base}", BaseUrl) + "\t\t\t").Split('\t'))
                .ToArray();
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            listener.BeginGetContext(Answer, null);
        }

        private void Answer(IAsyncResult result)
        {
            HttpListenerContext context = listener.EndGetContext(result);
            listener.BeginGetContext(Answer, null);

            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            string path = context.Request.Url.AbsolutePath;
            string answer = null;
            if (path == "/battery")
            {
                answer = BatteryStatus(body);
            }
            else if (path == "/pids")
            {
                answer = ProductImage(body);
            }
            else if (path.StartsWith("/images/") && path.Contains("z-003"))
            {
                answer = "image";
            }

            byte[] bytes = Encoding.UTF8.GetBytes(answer ?? "");
            context.Response.StatusCode = answer == null ? 404 : 200;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        // The form holds "=" and the token; the token's payload lists the unit's CT numbers.
        private string BatteryStatus(string body)
        {
            string payload = body.TrimStart('=').Split('.')[1].Replace('-', '+').Replace('_', '/');
            payload = Encoding.UTF8.GetString(Convert.FromBase64String(payload.PadRight((payload.Length + 3) / 4 * 4, '=')));
            string ctNumbers = Regex.Match(payload, "\"ctnumbers\":\\[(.*?)\\]").Groups[1].Value;

            var answers = Regex.Matches(ctNumbers, "\"([^\"]*)\"").Cast<Match>()
                .Select(ct => Find("battery", ct.Groups[1].Value))
                .Where(row => row != null)
                .Select(row => "{\"ctNumber\":\"" + row[1] + "\",\"statusCode\":\"" + row[2] + "\",\"orderingUrl\":\"" + row[3] + "\",\"prgEndDate\":\"" + row[4] + "\"}");
            return "{\"ctnumbers\":[" + string.Join(",", answers) + "]}";
        }

        private string ProductImage(string body)
        {
            string[] row = Find("product", Regex.Match(body, "\"ProductNumber\":\"([^\"]*)\"").Groups[1].Value);
            return row == null ? "[]" : "[{\"SmImgUri\":\"" + row[2] + "\"}]";
        }

        private string[] Find(string kind, string number)
        {
            return list.FirstOrDefault(row => row[0] == kind && row[1] == number);
        }
    }
}
