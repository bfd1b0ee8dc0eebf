// Device stand-in (not the real printer): answers IPP Get-Printer-Attributes, eSCL and WS-Discovery Probe on one loopback address from a data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using SharpIpp.Protocol;
using SharpIpp.Protocol.Models;
using Answer = System.Func<string, string, byte[], (int, string, byte[])>;

namespace DeviceStandIn
{
    public static class Program
    {
        private static readonly (int, string, byte[]) NotFound = (404, "text/plain", Array.Empty<byte>());

        // Usage: DeviceStandIn <loopback ip> <data dir>
        public static async Task Main(string[] args)
        {
            var ip = IPAddress.Parse(args[0]);
            if (!IPAddress.IsLoopback(ip))
            {
                throw new ArgumentException("The device stand-in plays on a loopback address only.");
            }

            var attributes = LoadAttributes(Path.Combine(args[1], "ipp-attributes.txt"), args[0]);
            var probeMatch = File.ReadAllText(Path.Combine(args[1], "probe-match.xml")).Replace("{ip}", args[0]);
            var esclDir = Path.Combine(args[1], "escl");
            var tasks = new List<Task> { Serve(ip, 631, (method, path, body) => AnswerIpp(method, path, body, attributes)) };
            if (Directory.Exists(esclDir))
            {
                tasks.Add(Serve(ip, 8080, (method, path, body) => method == "GET" && path is "/eSCL/ScannerCapabilities" or "/eSCL/ScannerStatus"
                    ? (200, "text/xml", File.ReadAllBytes(Path.Combine(esclDir, path.Substring(6) + ".xml")))
                    : NotFound));
            }

            tasks.Add(AnswerProbes(new UdpClient(new IPEndPoint(ip, 3702)), probeMatch));
            Console.WriteLine("ready");
            await Task.WhenAll(tasks);
        }

        // ipp-attributes.txt: "name valueTag value|value|..." a line (no value: an empty one); {ip} is the played address.
        private static List<IppAttribute> LoadAttributes(string path, string ip)
        {
            var attributes = new List<IppAttribute>();
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && l[0] != '#'))
            {
                var parts = line.Replace("{ip}", ip).Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                var tag = Enum.Parse<Tag>(parts[1], true);
                foreach (var text in (parts.Length > 2 ? parts[2] : string.Empty).Split('|').Select(v => v.Trim()))
                {
                    object value = tag == Tag.Boolean ? bool.Parse(text) : tag is Tag.Integer or Tag.Enum ? int.Parse(text) : text;
                    attributes.Add(new IppAttribute(tag, parts[0], value));
                }
            }

            return attributes;
        }

        // A TcpListener binds only the played address (HttpListener also routes on the Host header,
        // where ipptool sends "localhost"); one request a connection.
        private static async Task Serve(IPAddress ip, int port, Answer answer)
        {
            var listener = new TcpListener(ip, port);
            listener.Start();
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Handle(client, answer));
            }
        }

        private static void Handle(TcpClient client, Answer answer)
        {
            using (client)
            {
                client.ReceiveTimeout = 5000;
                var stream = client.GetStream();
                try
                {
                    var head = new List<byte>();
                    while (!Encoding.ASCII.GetString(head.TakeLast(4).ToArray()).Equals("\r\n\r\n"))
                    {
                        var next = stream.ReadByte();
                        // A TLS hello or anything else that is not HTTP ends the connection at once.
                        head.Add((head.Count == 0 ? next is >= 'A' and <= 'Z' : next >= 0 && head.Count < 16384) ? (byte)next : throw new IOException("Not HTTP."));
                    }

                    var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
                    var header = lines.Skip(1).Select(l => l.Split(':', 2)).Where(p => p.Length == 2)
                        .ToLookup(p => p[0].Trim().ToLowerInvariant(), p => p[1].Trim());
                    if (header["expect"].Contains("100-continue"))
                    {
                        stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                    }

                    var body = new byte[int.Parse(header["content-length"].FirstOrDefault() ?? "0")];
                    stream.ReadExactly(body);
                    var request = lines[0].Split(' ');
                    var (status, type, content) = (400, "text/plain", Array.Empty<byte>());
                    try
                    {
                        (status, type, content) = answer(request[0], request[1].Split('?')[0], body);
                    }
                    catch (InvalidDataException e)
                    {
                        Console.Error.WriteLine($"{lines[0]}: {e.Message}");
                    }

                    stream.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(HttpStatusCode)status}\r\nContent-Type: {type}\r\n" +
                        $"Content-Length: {content.Length}\r\nConnection: close\r\n\r\n"));
                    stream.Write(content);
                }
                catch (Exception e) when (e is IOException || e is FormatException || e is IndexOutOfRangeException)
                {
                    Console.Error.WriteLine($"HTTP from {client.Client.RemoteEndPoint}: {e.Message}");
                }
            }
        }

        private static (int, string, byte[]) AnswerIpp(string method, string path, byte[] body, List<IppAttribute> attributes)
        {
            if (method != "POST" || path.TrimEnd('/') != "/ipp/print")
            {
                return NotFound;
            }

            var request = IppMessage.Read<IppMessage>(body);
            var isGet = request.Code == 0x000B;
            var response = new IppMessage { RequestId = request.RequestId, Code = isGet ? 0x0000 : 0x0501 };
            response.Sections.Add(new IppSection(SectionTag.OperationAttributes));
            response.Sections[0].Attributes.Add(new IppAttribute(Tag.Charset, "attributes-charset", "utf-8"));
            response.Sections[0].Attributes.Add(new IppAttribute(Tag.NaturalLanguage, "attributes-natural-language", "en"));
            if (isGet)
            {
                var requested = request.Sections.SelectMany(s => s.Attributes)
                    .Where(a => a.Name == "requested-attributes").Select(a => a.Value as string).ToList();
                var all = requested.Count == 0 || requested.Any(r => r is "all" or "printer-description" or "printer-status");
                response.Sections.Add(new IppSection(SectionTag.PrinterAttributes));
                response.Sections[1].Attributes.AddRange(attributes.Where(a => all || requested.Contains(a.Name)));
            }

            return (200, "application/ipp", response.ToBytes());
        }

        // probe-match.xml: the ProbeMatches answer; {RelatesTo} and {MessageID} are filled in per probe.
        private static async Task AnswerProbes(UdpClient udp, string probeMatch)
        {
            while (true)
            {
                var received = await udp.ReceiveAsync();
                try
                {
                    var probe = XDocument.Parse(Encoding.UTF8.GetString(received.Buffer));
                    if (IPAddress.IsLoopback(received.RemoteEndPoint.Address) && probe.Descendants().Any(e => e.Name.LocalName == "Probe"))
                    {
                        var messageId = probe.Descendants().FirstOrDefault(e => e.Name.LocalName == "MessageID")?.Value.Trim();
                        var answer = Encoding.UTF8.GetBytes(probeMatch
                            .Replace("{RelatesTo}", SecurityElement.Escape(messageId ?? string.Empty))
                            .Replace("{MessageID}", "urn:uuid:" + Guid.NewGuid()));
                        await udp.SendAsync(answer, answer.Length, received.RemoteEndPoint);
                    }
                }
                catch (XmlException e)
                {
                    Console.Error.WriteLine($"WS-Discovery from {received.RemoteEndPoint}: {e.Message}");
                }
            }
        }
    }
}
