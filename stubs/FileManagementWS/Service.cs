// Stand-in for the file-management web service (SOAP 1.1, contract FileManagementWSSoap), for this project's tests:
// serves CreateUpdateFolder, UploadUpdateFile, UpdateFileTags and DeleteFile on a local root folder. Not the real service.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace FileManagementWSStandIn
{
    /// <summary>SOAP endpoint on http://127.0.0.1:Port/ (any path); folders and files live under Root,
    /// a file's tags in the side file "&lt;file&gt;.tags", a folder's user accounts in "&lt;folder&gt;.accounts".</summary>
    public sealed class Service : IDisposable
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/", Tns = "http://tempuri.org/";
        readonly HttpListener _listener = new HttpListener();
        Thread _thread;
        public int Port { get; private set; }
        public string Root { get; }

        public Service(int port, string root) { Port = port; Root = Path.GetFullPath(root); }

        public Service Start()
        {
            Directory.CreateDirectory(Root);
            for (int attempt = 0; ; attempt++)
            {
                int port = Port != 0 ? Port : FreePort();
                _listener.Prefixes.Clear();
                _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                try { _listener.Start(); Port = port; break; }
                catch (HttpListenerException) when (Port == 0 && attempt < 5) { }
            }
            _thread = new Thread(Loop) { IsBackground = true, Name = "FileManagementWS" };
            _thread.Start();
            return this;
        }

        public void Dispose() { try { _listener.Close(); } catch (ObjectDisposedException) { } }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
        }

        void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            XElement reply; int status = 200;
            try { reply = Dispatch(ctx.Request); }
            catch (Exception e) { status = 500; reply = Fault(e.Message); }
            var bytes = Encoding.UTF8.GetBytes(new XDocument(new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", reply))).ToString(SaveOptions.DisableFormatting));
            try
            {
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "text/xml; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception) { ctx.Response.Abort(); }
        }

        static XElement Fault(string message) => new XElement(Soap + "Fault",
            new XElement("faultcode", "soap:Server"), new XElement("faultstring", message));

        XElement Dispatch(HttpListenerRequest request)
        {
            if (request.HttpMethod != "POST") throw new InvalidOperationException("SOAP requests are POSTed");
            XDocument doc;
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8)) doc = XDocument.Load(reader);
            var op = doc.Root?.Element(Soap + "Body")?.Elements().FirstOrDefault()
                ?? throw new InvalidOperationException("no SOAP 1.1 Body element");
            var action = (request.Headers["SOAPAction"] ?? "").Trim('"');
            if (op.Name.Namespace != Tns || action.Length > 0 && action != Tns.NamespaceName + op.Name.LocalName)
                throw new InvalidOperationException("unknown operation " + op.Name + " (SOAPAction " + action + ")");
            Func<string, string> arg = name => (string)op.Element(Tns + name);
            string result, log;
            try { result = "OK"; log = Run(op.Name.LocalName, arg); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException) { result = "Error: " + e.Message; log = result; }
            var response = new XElement(Tns + (op.Name.LocalName + "Response"), new XElement(Tns + (op.Name.LocalName + "Result"), result));
            if (op.Name.LocalName == "CreateUpdateFolder" || op.Name.LocalName == "UploadUpdateFile") response.Add(new XElement(Tns + "log", log));
            return response;
        }

        string Run(string operation, Func<string, string> arg)
        {
            string folder = Folder(arg("folderAddress"));
            switch (operation)
            {
                case "CreateUpdateFolder":
                    Directory.CreateDirectory(folder);
                    File.WriteAllText(folder + ".accounts", arg("userAccounts") ?? "");
                    return "folder " + arg("folderAddress") + " ready; accounts: " + arg("userAccounts");
                case "UploadUpdateFile":
                {
                    string file = FileIn(folder, arg("fileName")), data = arg("fileData");
                    if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("folder not found: " + arg("folderAddress"));
                    bool existed = File.Exists(file);
                    File.WriteAllBytes(file, string.IsNullOrEmpty(data) ? new byte[0] : Convert.FromBase64String(data));
                    File.WriteAllText(file + ".tags", arg("tags") ?? "");
                    return (existed ? "file updated: " : "file uploaded: ") + arg("fileName");
                }
                case "UpdateFileTags":
                {
                    string file = Existing(FileIn(folder, arg("fileName")));
                    File.WriteAllText(file + ".tags", arg("tags") ?? "");
                    return "tags updated";
                }
                case "DeleteFile":
                {
                    string file = Existing(FileIn(folder, arg("fileName")));
                    File.Delete(file);
                    File.Delete(file + ".tags");
                    return "file deleted";
                }
                default: throw new InvalidOperationException("unknown operation " + operation);
            }
        }

        string Folder(string address)
        {
            var relative = (address ?? "").Replace('\\', '/').Trim('/');
            if (relative.Length == 0) throw new ArgumentException("folderAddress is empty");
            var full = Path.GetFullPath(Path.Combine(Root, relative));
            if (!full.StartsWith(Root + Path.DirectorySeparatorChar)) throw new ArgumentException("folderAddress leaves the root: " + address);
            return full;
        }

        static string FileIn(string folder, string name)
        {
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(new[] { '/', '\\' }) >= 0 || name == "." || name == "..")
                throw new ArgumentException("bad fileName: " + name);
            return Path.Combine(folder, name);
        }

        static string Existing(string file) => File.Exists(file) ? file : throw new FileNotFoundException("file not found: " + Path.GetFileName(file));
    }
}
