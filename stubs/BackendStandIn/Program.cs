// Backend stand-in (not the real backend): GET {prefix}api/drivers/search answers the first matching record's result.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;

namespace BackendStandIn
{
    public static class Program
    {
        // Usage: BackendStandIn <prefix on loopback, e.g. http://127.0.0.1:5080/> <records.json>
        public static void Main(string[] args)
        {
            var path = new Uri(args[0]).AbsolutePath + "api/drivers/search";
            if (!IPAddress.IsLoopback(IPAddress.Parse(new Uri(args[0]).Host)))
            {
                throw new ArgumentException("Loopback only.");
            }

            var records = JsonDocument.Parse(File.ReadAllText(args[1])).RootElement.EnumerateArray().ToList();
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("ready");
            while (true)
            {
                var context = listener.GetContext();
                var (request, response) = (context.Request, context.Response);
                bool Same(JsonElement record, string key) => string.Equals(
                    record.GetProperty(key).GetString()?.Trim(), request.QueryString[key]?.Trim(), StringComparison.OrdinalIgnoreCase);
                try
                {
                    var match = request.HttpMethod == "GET" && request.Url.AbsolutePath == path
                        ? records.FirstOrDefault(r => Same(r, "manufacturer") && Same(r, "model")) : default;
                    var body = match.ValueKind == JsonValueKind.Object ? match.GetProperty("result").GetRawText() : null;
                    response.StatusCode = body == null ? 404 : 200;
                    response.ContentType = "application/json";
                    response.Close(Encoding.UTF8.GetBytes(body ?? string.Empty), false);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                }
            }
        }
    }
}
