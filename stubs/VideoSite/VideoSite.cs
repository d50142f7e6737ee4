// Stand-in for the video site and the registration web service, which can't be reached from here.
// Start: mono VideoSite.exe FOLDER PORT. It listens on 127.0.0.1:PORT only; the program reaches it
// as its proxy (http_proxy=http://127.0.0.1:PORT), so it answers whatever host a request names:
//   GET /watch?v=NAME         a video page for the file NAME in FOLDER, as YouTube.GetFLVFile reads
//                             it; for a NAME with no file, a page with no video; a NAME.html
//                             file is served as the page itself
//   GET /videoplayback?v=NAME the file's bytes; 404 when there is no such file
//   POST /WebService/RegistrationService.asmx  isRegistered: false for every code, always
// Each request is written to standard output.
// HttpListener is not used: under Mono it matches a proxied request by the host that the request
// names, and answers those only when it listens on every address.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;

namespace VideoSite
{
    class Program
    {
        static void Main(string[] args)
        {
            string folder = args[0];
            int port = int.Parse(args[1]);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        NetworkStream stream = client.GetStream();
                        string[] requestLine = ReadLine(stream).Split(' ');
                        if (requestLine.Length < 3)
                            continue;
                        int contentLength = 0;
                        string header;
                        while ((header = ReadLine(stream)) != "")
                        {
                            if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                                contentLength = int.Parse(header.Substring(15).Trim());
                        }
                        for (int i = 0; i < contentLength; i++)
                            stream.ReadByte();

                        Uri url = new Uri(new Uri("http://127.0.0.1:" + port), requestLine[1]);
                        Console.WriteLine(requestLine[0] + " " + url);
                        string name = HttpUtility.ParseQueryString(url.Query)["v"];
                        string file = name == null ? null : Path.Combine(folder, name);
                        if (requestLine[0] == "GET" && url.AbsolutePath == "/watch" && File.Exists(file) && file.EndsWith(".html"))
                            Answer(stream, "200 OK", "text/html", File.ReadAllBytes(file));
                        else if (requestLine[0] == "GET" && url.AbsolutePath == "/watch")
                        {
                            string page = "<html><head><title>" + name + "</title></head><body>\n<script>\nvar img = new Image();\n";
                            if (File.Exists(file))
                                page += "img.src = \"http:\\/\\/" + url.Authority + "\\/generate_204?v=" + name + "\\u0026itag=5\";\n";
                            Answer(stream, "200 OK", "text/html", Encoding.UTF8.GetBytes(page + "</script>\n</body></html>\n"));
                        }
                        else if (requestLine[0] == "GET" && url.AbsolutePath == "/videoplayback" && File.Exists(file))
                            Answer(stream, "200 OK", "video/x-flv", File.ReadAllBytes(file));
                        else if (requestLine[0] == "POST" && url.AbsolutePath == "/WebService/RegistrationService.asmx")
                            Answer(stream, "200 OK", "text/xml; charset=utf-8", Encoding.UTF8.GetBytes(
                                "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
                                "<isRegisteredResponse xmlns=\"http://tempuri.org/\"><isRegisteredResult>false</isRegisteredResult></isRegisteredResponse>" +
                                "</soap:Body></soap:Envelope>"));
                        else
                            Answer(stream, "404 Not Found", "text/plain", Encoding.UTF8.GetBytes("Not found"));
                    }
                    catch (IOException)
                    {
                        // The client went away before the answer was written (Cancel).
                    }
                }
            }
        }

        static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            int c;
            while ((c = stream.ReadByte()) >= 0 && c != '\n')
            {
                if (c != '\r')
                    line.Append((char)c);
            }
            return line.ToString();
        }

        static void Answer(Stream stream, string status, string contentType, byte[] body)
        {
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + contentType +
                "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
        }
    }
}
