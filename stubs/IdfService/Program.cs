// Stand-in for the IDF diagnostics service ("ediags") and for the devices' embedded web servers, so that
// SolutionFinder can run on this machine. It is not part of SolutionFinder. Usage: mono IdfService.exe PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace IdfService
{
    /// <summary>
    /// One entry of solutions.json
    /// </summary>
    public class Entry
    {
        public string Service { get; set; }
        public string ProductNumber { get; set; }
        public string Id { get; set; }
        public string Severity { get; set; }
        public string SolutionType { get; set; }
        public string Title { get; set; }
        public string Uri { get; set; }
        public string UriType { get; set; }
    }

    internal class Program
    {
        private static void Main(string[] args)
        {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            string dataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "solutions.json");
            List<Entry> entries = ser.Deserialize<List<Entry>>(File.ReadAllText(dataFile));

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("IdfService listening on http://127.0.0.1:" + args[0] + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string body = string.Empty;
                if (context.Request.Url.AbsolutePath == "/ediags")
                {
                    string[] services = (context.Request.QueryString["services"] ?? string.Empty).Split(',');
                    string instance = context.Request.QueryString["productinstance"] ?? string.Empty;
                    int pos = instance.IndexOf('?');
                    var query = HttpUtility.ParseQueryString(pos < 0 ? string.Empty : instance.Substring(pos + 1));
                    string lc = query["lc"];
                    var product = entries.Where(e => string.Compare(e.ProductNumber, query["productnumber"], true) == 0).ToList();
                    var answer = product.Count == 0
                        ? new List<object> { Solution(new Entry { Id = "0", SolutionType = "NoProductFound" }, lc) }
                        : product.Where(e => services.Any(s => string.Compare(s, e.Service, true) == 0)).Select(e => Solution(e, lc)).ToList();
                    body = ser.Serialize(answer);
                }
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static object Solution(Entry e, string lc)
        {
            return new
            {
                e.Id,
                LC = lc,
                Signature = new { e.Severity },
                e.SolutionType,
                e.Title,
                e.Uri,
                e.UriType,
            };
        }
    }
}
