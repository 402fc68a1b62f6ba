/*
 * Provides the core of a small IPP print server. It includes a static type-keyed service registry,
 * URI and counter helpers, print job metadata, two stores for job payloads (temp file or memory),
 * and a fixed media-size table that is turned into IPP attribute collections. IppServer.Start
 * opens a Net.HttpListener on the root of each configured prefix and loops over incoming contexts,
 * handing each to HandlerThread on the thread pool. HandlerThread sends IPP POSTs to the printer
 * object chosen by GetPrinter and everything else to HandleWebRequest, which serves icons from the
 * shared static Resources.Web dictionary that SetPrinterIcons overwrites. The lower-level socket
 * accept loop, reflection wrappers over System.Net internals and stream line and block readers
 * support the custom HTTP layer.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Linq;
using System.Xml;
using System.Reflection;

namespace ElteLix.IppCore
{
    /// <summary>
    /// Maps each type to either a ready instance or a Func&lt;T&gt; factory, with one entry per
    /// type.
    /// </summary>
    public static class IppServiceLocator
    {
        //IoC pattern
        static Dictionary<Type, object> services = new Dictionary<Type, object>();

        public static void RegisterService<T>(T service)
        {
            // Registering again for the same T replaces the earlier instance or factory.
            services[typeof(T)] = service;
        }

        public static void RegisterService<T>(Func<T> serviceFactory)
        {
            if (serviceFactory == null)
                throw new ArgumentNullException("serviceFactory");

            // The factory is kept rather than called, so GetService runs it on every lookup and
            // may hand out a new object each time.
            services[typeof(T)] = serviceFactory;
        }

        /// <summary>
        /// Looks up by the exact generic type used at registration, so registering as a concrete
        /// class and asking for an interface throws KeyNotFoundException.
        /// </summary>
        public static T GetService<T>()
        {
            object serviceObject;

            if (!services.TryGetValue(typeof(T), out serviceObject))
                throw new KeyNotFoundException("the requested service is not registered.");

            // Entries stored by the factory overload are delegates. They are invoked here instead
            // of being returned as the service.
            if (serviceObject is Delegate)
            {
                var factory = serviceObject as Func<T>;
                return factory();
            }

            return (T)serviceObject;
        }
    }
}

namespace ElteLix.IppCore
{
    public static class IppUtilities
    {
        public static string NormalizeIppUri(string uri)
        {
            var builder = new UriBuilder(uri);
            if (string.Compare(builder.Scheme, "ipps", StringComparison.OrdinalIgnoreCase) == 0)
            {
                // UriBuilder reports -1 for an unknown scheme with no explicit port, which is the
                // case for ipp and ipps.
                if (builder.Port == -1) builder.Port = 631;
                builder.Scheme = "https";
            }
            else if (string.Compare(builder.Scheme, "ipp", StringComparison.OrdinalIgnoreCase) == 0)
            {
                if (builder.Port == -1) builder.Port = 631;
                builder.Scheme = "http";
            }
            return builder.ToString();
        }

        private static int runningNumber;
        /// <summary>
        /// Returns a process-wide positive counter, starting at 1 on the first call.
        /// </summary>
        public static int GetNextRunningNumber()
        {
            int next = Interlocked.Increment(ref runningNumber);
            // After int.MaxValue the increment wraps to int.MinValue. The counter is then put back
            // to 0, but only if no other thread has moved it since, and the retry yields 1 again.
            if (next < 1)
            {
                Interlocked.CompareExchange(ref runningNumber, 0, next);
                return GetNextRunningNumber();
            }
            return next;
        }
    }
}

namespace ElteLix.IppCore
{
    /// <summary>
    /// Print Job
    /// </summary>
    public class JobInfo
    {
        /// <summary>
        /// requesting-user-uri, requesting-user-uri(1setOf uri) from request
        /// </summary>
        public string OriginatingUsername { get; set; }
        /// <summary>
        /// authenticated user from http authorization
        /// </summary>
        public string AuthenticatedUsername { get; set; }

        /// <summary>
        /// Job Name: job-name
        /// </summary>
        public string JobName { get; set; }

        /// <summary>
        /// User provided name for document:
        /// From http://www.pwg.org/ipp/everywhere10/rev01/PWG5100.14.pdf
        /// REQUIRED: IP Everywhere 1.0 Spec, support “document-name-supported”, testPrint.pdf
        /// </summary>
        public string DocumentName { get; set; }

        /// <summary>
        /// These fields are plain strings and numbers set from the request. Media presumably holds
        /// a media key such as those in MediaCollection.Database.
        /// </summary>
        public string Media { get; set; }
        public string Finishings{ get; set; }
        public string DocumentFormat { get; set; }

        public string DuplexRequested { get; set; }
        public bool Mono { get; set; }
        public int Copies { get; set; }
        public int NumberUp { get; set; }
        public string IppProperties { get; set; }


        /// <summary>
        /// Excluded from XML serialization so the job metadata can be written out without the
        /// payload store.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public IJobDataStorage JobDataStorage { get; set; }
    }
}


namespace ElteLix.IppCore
{
    /// <summary>
    /// One named paper size, with IPP media key and dimensions in hundredths of a millimetre (A4 is
    /// 21000 x 29700).
    /// </summary>
    public class MediaCollection
    {
        /// <summary>
        /// Flags default to none, which is how most table entries are created.
        /// </summary>
        public MediaCollection(string name, string key, int x, int y, MediaCollectionFlags flags = 0)
        {
            Name = name;
            MediaKey = key;
            MediaSizeX = x;
            MediaSizeY = y;
            Flags = flags;
        }

        public string Name { get; set; }
        public string MediaKey { get; set; }
        public int MediaSizeX { get; set; }
        public int MediaSizeY { get; set; }
        public MediaCollectionFlags Flags { get; set; }

        /// <summary>
        /// All Media Size
        /// </summary>
        public static readonly MediaCollection[] Database = {
            new MediaCollection("Executive", "na_executive_7.25x10.5in", 18415, 26670),
            new MediaCollection("Letter", "na_letter_8.5x11in", 21590, 27940),
            new MediaCollection("Legal", "na_legal_8.5x14in", 21590, 35560),
            new MediaCollection("Tabloid", "na_ledger_11x17in", 27940, 43180),
            new MediaCollection("A5", "iso_a5_148x210mm", 14800, 21000),
            new MediaCollection("A4", "iso_a4_210x297mm", 21000, 29700, MediaCollectionFlags.Default),
            new MediaCollection("A3", "iso_a3_297x420mm", 29700, 42000)
        };

        /// <summary>
        /// The custom minimum and maximum sizes are kept outside Database. Only GetMediaSupported
        /// lists them, so GetMediaCols and MatchDatabaseBySize never return them.
        /// </summary>
        public static readonly MediaCollection CustomMin = new MediaCollection("Min", "custom_min_3x5in", 7620, 12700, MediaCollectionFlags.MinMax);

        public static readonly MediaCollection CustomMax = new MediaCollection("Max", "custom_max_11.7x17in", 29700, 43180, MediaCollectionFlags.MinMax);


        /// <summary>
        /// Query Media Database
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public static Collection[] GetMediaCols(Predicate<MediaCollection> predicate=null)
        {
            // A null predicate selects every Database entry, giving seven collections. Each has
            // nested media-size x/y dimensions and the same fixed margins, source and type for
            // every size.
            return Database.Where(x => predicate == null || predicate(x)).Select(item =>
            {
                return new Collection{
                          new IppAttribute(IppAttributeTag.Keyword, "media-key", item.MediaKey),
                          new IppAttribute(IppAttributeTag.BegCollection, "media-size", new Collection{
                              new IppAttribute(IppAttributeTag.Integer, "x-dimension", item.MediaSizeX),
                              new IppAttribute(IppAttributeTag.Integer, "y-dimension", item.MediaSizeY)
                          }),
                          new IppAttribute(IppAttributeTag.Integer, "media-top-margin", 423),
                          new IppAttribute(IppAttributeTag.Integer, "media-left-margin", 423),
                          new IppAttribute(IppAttributeTag.Integer, "media-right-margin", 423),
                          new IppAttribute(IppAttributeTag.Integer, "media-bottom-margin", 423),
                          new IppAttribute(IppAttributeTag.Keyword,  "media-source", "main"),
                          new IppAttribute(IppAttributeTag.Keyword,  "media-type", "stationery")
                         };


            }).ToArray();
        }

        internal static string[] GetMediaSupported()
        {
            // Gives the seven table keys followed by the custom min and max keys, nine strings in
            // all.
            return Database.Concat(new MediaCollection[] { CustomMin, CustomMax}).Select(x => x.MediaKey).ToArray();
        }

        internal static string GetMediaDefault()
        {
            // First throws if no entry carries the Default flag. With the table as shown it
            // returns A4's key.
            return Database.First(x => (x.Flags & MediaCollectionFlags.Default) == MediaCollectionFlags.Default).MediaKey;
        }

        /// <summary>
        /// Finds the table size nearest to x by y, allowing up to 35 units (0.35 mm) of difference
        /// on each axis. Returns null when nothing is that close. For example, 21010 x 29690 gives
        /// deltas 10 and 10 against A4, so A4 is matched with total 20, while Letter is hundreds of
        /// units off.
        /// </summary>
        internal static MediaCollection MatchDatabaseBySize(int x, int y)
        {
            MediaCollection matched = null;
            int minDelta = int.MaxValue;

            foreach (var item in Database)
            {
                var deltaX = Math.Abs(x - item.MediaSizeX);
                var deltaY = Math.Abs(y - item.MediaSizeY);

                // The strict less-than keeps the earlier entry when two sizes tie on total delta.
                if (deltaX <= 35 && deltaY <= 35 &&  (deltaX + deltaY) < minDelta)
                {
                    minDelta = deltaX + deltaY;
                    matched = item;
                }
            }

            return matched;
        }
    }

}

namespace ElteLix.IppCore
{
    /// <summary>
    /// Stores job data in a temp file named by a fresh GUID, so each instance owns exactly one file
    /// path. Disposing the instance deletes that file.
    /// </summary>
    class FileJobDataStorage : IJobDataStorage, IDisposable
    {
        public readonly Guid Id = Guid.NewGuid();

        public FileJobDataStorage()
        {
            // The default folder is an "IppCore" subfolder of the user's temp directory. It is
            // created lazily by OpenWrite.
            this.Folder = Path.Combine(Path.GetTempPath(), "IppCore");
        }

        public FileJobDataStorage(string folder)
        {
            this.Folder = folder;
        }

        public string Folder { get; private set; }

        public string Filename
        {
            get { return Path.Combine(Folder, Id.ToString()); }
        }

        /// <summary>
        /// Returns 0 when the file is missing, when reading its info fails, or when it is longer
        /// than int.MaxValue, because the checked cast throws and the catch swallows it.
        /// </summary>
        public int JobDataLength
        {
            get
            {
                try
                {
                    FileInfo info = new FileInfo(Filename);
                    return info.Exists ? checked((int)info.Length) : 0;
                }
                catch { }

                return 0;
            }
        }

        public Stream OpenRead()
        {
            // Before anything is written, readers get an empty stream rather than an exception.
            if (!File.Exists(this.Filename))
                return Stream.Null;

            return File.OpenRead(this.Filename);
        }

        public Stream OpenWrite()
        {
            if (!Directory.Exists(Folder))
                Directory.CreateDirectory(Folder);
            // FileMode.Create truncates an existing file, so each OpenWrite replaces earlier data
            // instead of appending.
            return new FileStream(this.Filename, FileMode.Create, FileAccess.Write);
        }

        public void Dispose()
        {
            Cleanup();
        }

        /// <summary>
        /// Deletion failures, such as a reader still holding the file open, are only logged, so
        /// Dispose never throws because of them.
        /// </summary>
        void Cleanup()
        {
            try
            {
                File.Delete(this.Filename);
            }
            catch (Exception e)
            {
                Net.Logger.Log("[Cleanup.Dispose] Failed to delete file {0}, Exception: {1}", Filename, e.Message);
            }
        }
    }

    /// <summary>
    /// Used to give each incoming request its own file-backed store.
    /// </summary>
    class FileJobDataStorageFactory : IJobDataStorageFactory
    {
        public IJobDataStorage Create()
        {
            return new FileJobDataStorage();
        }
    }
}

namespace ElteLix.IppCore
{
    public static class JobDataStorageExtension
    {
        /// <summary>
        /// Reads the whole payload into memory. A null storage yields an empty array because of the
        /// fallback to Stream.Null.
        /// </summary>
        public static byte[] GetBytes(this IJobDataStorage storage)
        {
            using (Stream src = storage?.OpenRead() ?? Stream.Null)
            using (MemoryStream mem = new MemoryStream())
            {
                src.CopyTo(mem);
                return mem.ToArray();
            }
        }

        public static void PutBytes(this IJobDataStorage storage, byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            // A null storage is accepted only when there is nothing to write.
            if (storage == null && bytes.Length == 0) return;
            using (Stream dst = storage.OpenWrite())
                dst.Write(bytes, 0, bytes.Length);

        }
    }
}

namespace ElteLix.IppCore
{
    /// <summary>
    /// Keeps job data in a byte array that is replaced only when a stream returned by OpenWrite is
    /// disposed. Until then OpenRead still returns the previous data, or an empty stream if none
    /// was ever written.
    /// </summary>
    class InMemoryJobDataStorage : IJobDataStorage, IDisposable
    {
        byte[] data;

        public Stream OpenRead()
        {
            // Each read gets its own MemoryStream over the same array, so several readers can read
            // independently.
            return data != null ? new MemoryStream(data) : Stream.Null;
        }

        public int JobDataLength
        {
            get { return data == null ? 0 : data.Length; }
        }

        public Stream OpenWrite()
        {
            MemoryStreamNotifyingDisposing stream = new MemoryStreamNotifyingDisposing();
            stream.Disposing += OnDisposing;
            return stream;
        }

        /// <summary>
        /// Dropping the array makes later reads return an empty stream and JobDataLength return 0.
        /// </summary>
        public void Dispose()
        {
            this.data = null;
        }

        /// <summary>
        /// Unsubscribes first so that a second Dispose on the same stream cannot overwrite the data
        /// again.
        /// </summary>
        void OnDisposing(object sender, EventArgs e)
        {
            MemoryStreamNotifyingDisposing stream = sender as MemoryStreamNotifyingDisposing;
            stream.Disposing -= OnDisposing;
            this.data = stream.ToArray();
        }

        class MemoryStreamNotifyingDisposing : MemoryStream
        {
            public event EventHandler Disposing;

            /// <summary>
            /// The event fires before base.Dispose, so the handler sees the stream while its buffer
            /// is still in its written state.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (Disposing != null)
                    Disposing(this, EventArgs.Empty);
                base.Dispose(disposing);
            }
        }
    }
}

namespace ElteLix.IppCore.Server
{
    /// <summary>
    /// Hosts one default printer and, through an optional factory, extra printers keyed by request
    /// path. It answers IPP POSTs and a few plain web requests on the same HTTP listener.
    /// </summary>
    public class IppServer : IDisposable
    {
        /// <summary>
        /// Non-null only between a successful Start and Stop. Start and Stop test and set it under
        /// lockObj.
        /// </summary>
        Net.HttpListener httpListener;
        ILogger logger = new TraceLogger();
        object lockObj = new object();
        Timer purgerTimer;
        Func<string, IppPrinterObject> printerFactory;
        /// <summary>
        /// Factory-created printers keyed by path relative to the prefix, compared
        /// case-insensitively. They are guarded by locking the dictionary itself.
        /// </summary>
        readonly Dictionary<string, IppPrinterObject> createdPrinters = new Dictionary<string, IppPrinterObject>(StringComparer.OrdinalIgnoreCase);

        public IppServer(string printerName, string uriPrefix)
            : this(printerName, uriPrefix, (X509Certificate2)null)
        {
        }

        public IppServer(string printerName, string uriPrefix, X509Certificate2 serverCertificate)
        {
            if (string.IsNullOrEmpty(uriPrefix))
                throw new ArgumentException("uriPrefix");
            if (serverCertificate != null && !serverCertificate.HasPrivateKey)
                throw new ArgumentException("certificate must have a private key");

            this.UriPrefix = uriPrefix;
            // When no certificate is passed, one is searched for in the machine store, and the
            // result may still be null.
            this.ServerCertificate = serverCertificate ?? FindCertificate(uriPrefix);
            this.Printer = new IppPrinterObject(printerName, uriPrefix) { SupportAirPrint = true };
            this.Logger = new TraceLogger();
        }

        /// <summary>
        /// This form also requires a certificate with a private key and makes the printer advertise
        /// both the plain and the secure prefix.
        /// </summary>
        public IppServer(string printerName, string uriPrefix, string secureUriPrefix, X509Certificate2 serverCertificate)
        {
            if (string.IsNullOrEmpty(uriPrefix))
                throw new ArgumentException("uriPrefix");
            if (string.IsNullOrEmpty(secureUriPrefix))
                throw new ArgumentException("secureUriPrefix");
            if (serverCertificate == null || !serverCertificate.HasPrivateKey)
                throw new ArgumentException("must have a certificate with private key");


            this.UriPrefix = uriPrefix;
            this.SecureUriPrefix = secureUriPrefix;
            this.ServerCertificate = serverCertificate;
            this.Printer = new IppPrinterObject(printerName, uriPrefix, secureUriPrefix) { SupportAirPrint = true };
            this.Logger = new TraceLogger();
        }

        public void LogCertificate()
        {
            if (this.ServerCertificate == null)
                logger.LogInfo("IppServer has no certificate", null);
            else
                logger.LogInfo("IppServer is using certificate '" + ServerCertificate.Subject + "'", null);
        }

        /// <summary>
        /// Calling Start while already started does nothing. If the listener fails to start, the
        /// field is reset to null so a later Start can try again.
        /// </summary>
        public void Start()
        {
            lock (lockObj)
            {
                if (httpListener != null)
                    return;

                httpListener = new Net.HttpListener();
                httpListener.ServerCertificate = this.ServerCertificate;

                // SecureUriPrefix is null when the two-prefix constructor was not used, so only
                // the non-null prefixes are registered.
                foreach (var uri in (new[] { UriPrefix, SecureUriPrefix }).Where(x => x != null))
                {
                    // Every prefix is registered at its root path, so requests for any path on
                    // that host and port reach this server and are routed in HandlerThread.
                    var uriNormalized = NormalizePrefix(uri, true);
                    httpListener.Prefixes.Add(uriNormalized);
                }

                try
                {
                    httpListener.Start();
                }
                catch (Exception e)
                {
                    Logger.LogError(e.GetType().ToString() + ": " + e.Message);
                    Logger.LogError("Stack trace:");
                    foreach (var i in e.StackTrace.Split('\n'))
                        Logger.LogError(i);
                    httpListener = null;
                    throw;
                }

                Logger.LogInfo("Server Started.", null);
                Logger.LogInfo("  listening on " + UriPrefix + (string.IsNullOrEmpty(SecureUriPrefix) ? string.Empty : " and " + SecureUriPrefix), null);

                // Accept loop. Each context is handed to a separate thread-pool item so a slow
                // request does not block accepting. The loop ends only when GetContext throws.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        while (true)
                        {
                            var ctx = httpListener.GetContext();
                            ThreadPool.QueueUserWorkItem(HandlerThread, ctx);
                        }
                    }
                    catch (Exception e)
                    {
                        HttpListenerException he = e as HttpListenerException;
                        // The code treats this error code as the normal result of closing the
                        // listener and logs it as a stop.
                        if (he != null && he.ErrorCode == 995)
                            Logger.LogInfo("HttpListener stopped.", null);
                        else
                            Logger.LogError("Unexpected httpListener error: " + e.Message);
                    }
                });
                // Refreshes the printers through PurgerThread every 30 seconds, starting 30
                // seconds after Start.
                purgerTimer = new Timer(PurgerThread, state: null, dueTime: 30000, period: 30000);
            }
        }

        public void Stop()
        {
            lock (lockObj)
            {
                if (httpListener == null)
                    return;

                httpListener.Close();
                httpListener = null;
            }
        }

        public IppPrinterObject Printer { get; private set; }
        public bool Started
        {
            // False before Start, after Stop, and also while a listener exists but is not
            // listening.
            get { return httpListener != null && httpListener.IsListening; }
        }
        public string UriPrefix { get; private set; }
        public string SecureUriPrefix { get; private set; }
        public X509Certificate2 ServerCertificate { get; set; }

        public ILogger Logger
        {
            internal get { return logger; }
            // Assigning null puts back a TraceLogger, so the logging code never sees a null
            // logger.
            set { logger = value ?? new TraceLogger(); }
        }

        /// <summary>
        /// Replaces the icons in the shared static Resources.Web table. This affects every
        /// IppServer in the process.
        /// </summary>
        public void SetPrinterIcons(byte[] iconStandard, byte[] iconSmall, byte[] iconLarge)
        {
            if (iconStandard == null)
                throw new ArgumentNullException("iconStandard");
            if (iconSmall == null)
                throw new ArgumentNullException("iconSmall");
            if (iconLarge == null)
                throw new ArgumentNullException("iconLarge");

            Resources.Web["printer.png"] = iconStandard;
            Resources.Web["printersmall.png"] = iconSmall;
            Resources.Web["printerlarge.png"] = iconLarge;

        }

        /// <summary>
        /// The factory is asked for a printer by the request path relative to UriPrefix's path
        /// ("SecureDirect/..." under "/ipp/print/"). A printer it returns serves that path from
        /// then on; null leaves the request to the default Printer and is asked again next time.
        /// </summary>
        public void SetPrinterFactory(Func<string, IppPrinterObject> factory)
        {
            printerFactory = factory;
        }

        IppPrinterObject GetPrinter(Uri url)
        {
            var factory = printerFactory;
            // Wildcard hosts "*" and "+" are not valid in a Uri, so they are swapped for a
            // placeholder just to extract the path.
            var basePath = new UriBuilder(UriPrefix.Replace("//*", "//x").Replace("//+", "//x")).Path;
            if (factory == null || !url.AbsolutePath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                return Printer;

            var relativePath = Uri.UnescapeDataString(url.AbsolutePath.Substring(basePath.Length).TrimStart('/'));
            // The factory is called while the lock is held, so it runs for at most one path at a
            // time, and two requests for a new path cannot create two printers.
            lock (createdPrinters)
            {
                IppPrinterObject printer;
                if (!createdPrinters.TryGetValue(relativePath, out printer))
                {
                    printer = factory(relativePath);
                    // A null result is not cached, so the factory is asked again on the next
                    // request for that path.
                    if (printer == null)
                        return Printer;
                    createdPrinters[relativePath] = printer;
                }
                return printer;
            }
        }

        void ListenerThread(object state)
        {
            var localHttpListener = (Net.HttpListener)state;
            try
            {
                while (true)
                {
                    var httpListenerCtx = localHttpListener.GetContext();
                    ThreadPool.QueueUserWorkItem(HandlerThread, httpListenerCtx);
                }
            }
            catch (HttpListenerException)
            {
                // Normal if HttpListener is closed. Terminate the thread.
            }
            catch (Exception)
            {
                Stop();
            }
        }

        void HandlerThread(object state)
        {
            var context = (Net.HttpListenerContext)state;
            var url = context.Request.Url;
            var printer = GetPrinter(url);

            // Only POSTs to the root or to a URI the chosen printer recognises are treated as IPP.
            // All other requests, GETs included, fall through to the web handler.
            if (context.Request.HttpMethod == "POST" && (url.AbsolutePath == "/" || printer.MatchPrinterUri(context.Request.Url)))
                HandlerIppRequest(context, printer);
            else
                HandleWebRequest(context);
        }

        /// <summary>
        /// Serves icon resources by path suffix, a plain-text list of printer URIs for GETs under
        /// /ipp/, and otherwise an empty 404 for GET or 400 for other methods.
        /// </summary>
        void HandleWebRequest(Net.HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                foreach (var key in Resources.Web.Keys)
                {
                    // Any path ending in the key matches, so "/anything/printer.png" serves the
                    // standard icon. Keys that are not PNG are skipped here.
                    if (path.EndsWith(key, StringComparison.OrdinalIgnoreCase))
                    {
                        if (key.EndsWith(".png"))
                        {
                            var data = Resources.Web[key] as byte[];
                            context.Response.ContentType = "image/png";
                            context.Response.ContentLength64 = data.Length;
                            context.Response.Close(data, willBlock: true);
                            return;
                        }
                    }
                }

                if (path.StartsWith("/ipp/") && context.Request.HttpMethod == "GET")
                {
                    // Each advertised URI is rewritten with the host the client used, so a client
                    // that connected by IP address gets addresses it can reach.
                    var str = string.Join("\r\n", Printer.PrinterUriSupported.Select(uri => (new UriBuilder(uri) { Host = context.Request.Url.Host }).ToString()));
                    var data = System.Text.Encoding.UTF8.GetBytes(str);
                    context.Response.ContentType = "text/plain";
                    context.Response.ContentLength64 = data.Length;
                    context.Response.Close(data, willBlock: true);
                    return;
                }

                context.Response.ContentLength64 = 0;
                context.Response.StatusCode = context.Request.HttpMethod == "GET" ? (int)HttpStatusCode.NotFound : (int)HttpStatusCode.BadRequest;
                context.Response.Close();
            }
            catch (Exception e)
            {
                Logger.LogError("Exceptoin: unable to send message to client - " + e.Message);
            }
        }

        /// <summary>
        /// Parses the IPP request, asks the printer for a reply and always sends a response in the
        /// finally block. That response is either the IPP reply or, after an authorization failure,
        /// a bare HTTP status with no body.
        /// </summary>
        void HandlerIppRequest(Net.HttpListenerContext context, IppPrinterObject printer)
        {
            int? requestId = null;
            IppMessage reply = null;

            try
            {
                var authorization = context.Request.Headers["Authorization"];
                CallContext callContext = new CallContext
                {
                    Host = context.Request.Headers["Host"],
                    RemoteEndpoint = context.Request.RemoteEndPoint,
                    RequestUri = context.Request.Url,
                    BasicCredential = GetBasicAuthCredential(authorization)
                };

                // The payload is stored through the printer's factory, or with a null store when
                // the printer has none.
                IppMessage message = new IppMessage(context.Request.InputStream, printer.JobDataStorageFactory?.Create());
                // Captured as soon as parsing succeeds, so a later failure can still echo the
                // client's request id.
                requestId = message.RequestId;

                Logger.LogInfo(string.Format("Request: {0}, from: {1}", message.OperationId, context.Request.RemoteEndPoint.Address), message);
                try
                {
                    reply = printer.ReplyTo(message, callContext);
                }
                catch (UnauthorizedAccessException e)
                {
                    Logger.LogInfo(string.Format("Request unauthorized: {0}", e.Message), null);

                    // Only the exact message "Unauthorized" triggers a 401 Basic challenge naming
                    // the printer. Any other refusal becomes 403. In both cases reply stays null,
                    // so no IPP body is sent.
                    if (e.Message == "Unauthorized")
                    {
                        var authentication = "Basic realm=\"" + printer.CompactName + "\"";
                        AddHeaderWithoutValidate(context.Response.Headers, "WWW-Authenticate", authentication);
                        context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                    }
                    else
                    {
                        context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                    }
                }
            }
            catch (Exception e)
            {
                // If no reply was built, the error message falls back to IPP version 2.0. If
                // parsing failed before a request id was read, id 0 is used.
                reply = new IppMessage(IppStatusCode.ClientErrorBadRequest, requestId ?? 0, reply == null ? new Version(2, 0) : reply.Version);
                Logger.LogError("Exception: " + e);
                Logger.LogInfo("  Return client status code: ClientErrorBadRequest", null);
            }
            finally
            {
                try
                {
                    if (reply == null)
                    {
                        Logger.LogInfo("Response: reply without body, status: " + context.Response.StatusCode, null);
                        context.Response.Close();
                    }
                    else
                    {
                        Logger.LogInfo("Response: " + reply.StatusCode, reply);
                        var data = reply.GetBytes(true);
                        context.Response.ContentType = "application/ipp";
                        context.Response.ContentLength64 = data.Length;
                        // An IPP-level error still goes out as HTTP 200 once a request id was
                        // read. HTTP 400 is used only when parsing never produced one.
                        context.Response.StatusCode = requestId == null ? (int)HttpStatusCode.BadRequest : (int)HttpStatusCode.OK;
                        context.Response.Close(data, willBlock: true);
                    }
                }
                catch (Exception e)
                {
                    Logger.LogError("Exceptoin: unable to send message to client - " + e.Message);
                }
            }
        }

        /// <summary>
        /// Takes the last space-separated token of the header and base64-decodes it as UTF-8
        /// "user:password", splitting at the first colon. For example, decoded text "bob:a:b" gives
        /// user "bob" and password "a:b". A null or empty header, bad base64 or text without a
        /// colon (where Substring throws) all give null.
        /// </summary>
        static System.Net.NetworkCredential GetBasicAuthCredential(string basicAuth)
        {
            var base64EncodeCred = (basicAuth ?? "").Split(' ').Last();
            if (string.IsNullOrEmpty(base64EncodeCred))
                return null;
            try
            {
                var pairs = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64EncodeCred));
                var delimiterPos = pairs.IndexOf(':');
                return new System.Net.NetworkCredential()
                {
                    UserName = pairs.Substring(0, delimiterPos),
                    Password = pairs.Substring(delimiterPos + 1)
                };
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Calls the non-public AddWithoutValidate through reflection so that WWW-Authenticate can
        /// be set on a response header collection.
        /// </summary>
        static void AddHeaderWithoutValidate(WebHeaderCollection headers, string name, string value)
        {
            typeof(WebHeaderCollection).GetMethod("AddWithoutValidate", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(headers, new[] { name, value });
        }

        /// <summary>
        /// Replaces a wildcard host with this machine's DNS name and takes the host part. It then
        /// returns the first certificate with a private key in the local machine's personal store
        /// whose Subject ends with that host. Any failure gives null.
        /// </summary>
        public static X509Certificate2 FindCertificate(string uriPrefix /* 'http://yourname:8066/' */)
        {
            try
            {
                var hostname = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).HostName;

                uriPrefix = uriPrefix.Replace("*", hostname).Replace("+", hostname);

                hostname = new Uri(uriPrefix).Host;

                var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.OfType<X509Certificate2>()
                            .Where(x => x.HasPrivateKey)
                            .FirstOrDefault(x => x.Subject.EndsWith(hostname, StringComparison.OrdinalIgnoreCase));
            }
            catch { return null; }
        }

        string NormalizePrefix(string prefix, bool getRoot)
        {
            bool wildplus = prefix.IndexOf("//+") > 0;
            bool wildstar = prefix.IndexOf("//*") > 0;
            if (wildplus | wildstar)
                prefix = prefix.Replace("//*", "//x").Replace("//+", "//x");

            var uribuilder = new UriBuilder(prefix);
            // A prefix with no explicit port gets 631, the same default used for the ipp schemes.
            if (uribuilder.Port < 0)
                uribuilder.Port = 631;

            if (uribuilder.Scheme.ToLower() == "ipp")
                uribuilder.Scheme = "http";
            if (uribuilder.Scheme.ToLower() == "ipps")
                uribuilder.Scheme = "https";

            if (getRoot)
                uribuilder.Path = "/";

            prefix = uribuilder.ToString();

            if (wildplus)
                prefix = prefix.Replace("//x", "//+");
            if (wildstar)
                prefix = prefix.Replace("//x", "//*");

            return prefix;
        }

        /// <summary>
        /// Runs on the timer thread and calls Update on the default printer and on every cached
        /// factory printer, holding the cache lock so no printer is added during the loop.
        /// </summary>
        void PurgerThread(object state)
        {
            Printer.Update();
            lock (createdPrinters)
                foreach (var printer in createdPrinters.Values)
                    printer.Update();
        }

        #region IDisposable members

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the listener and the timer if they were created. The disposing flag does not
        /// change what is released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this.httpListener != null)
                this.httpListener.Dispose();

            if (this.purgerTimer != null)
                this.purgerTimer.Dispose();
        }

        #endregion
    }
}

namespace ElteLix.IppCore.Server
{
    /// <summary>
    /// Writes to System.Diagnostics.Trace under the "ippcore.server" category. The switch defaults
    /// to "0", so nothing is written unless configuration turns it on.
    /// </summary>
    class TraceLogger : ILogger
    {
        static System.Diagnostics.BooleanSwitch Switch = new System.Diagnostics.BooleanSwitch("ippcore.server", "", "0");
        public void LogError(string msg)
        {
            System.Diagnostics.Trace.WriteLineIf(Switch.Enabled, msg, "ippcore.server");
        }

        public void LogInfo(string msg, object userData)
        {
            // userData is not written, so info and error lines look the same.
            System.Diagnostics.Trace.WriteLineIf(Switch.Enabled, msg, "ippcore.server");
        }
    }
}

namespace ElteLix.IppCore.Server
{
    /// <summary>
    /// Loads every embedded resource of this assembly into Web once, before first use.
    /// </summary>
    class Resources
    {
        public static readonly Dictionary<string, object> Web = new Dictionary<string, object>();
        static Resources()
        {
            var assembly = Assembly.GetExecutingAssembly();
            foreach (var resource in assembly.GetManifestResourceNames())
            {
                // Keys are the last two dot-separated parts of the resource name, lowercased. For
                // example, "A.B.Printer.PNG" becomes "printer.png". Two resources ending in the
                // same two parts overwrite each other.
                var name = (resource.Split('.') is var splitted && splitted.Length > 1 ? splitted[splitted.Length - 2] + "." + splitted[splitted.Length - 1] : resource).ToLower();
                using (var stream = assembly.GetManifestResourceStream(resource))
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    Web[name] = ms.ToArray();
                    // HTML resources are stored as strings and everything else as byte arrays,
                    // which is why the PNG handler casts to byte[].
                    if (name.EndsWith("html"))
                        Web[name] = System.Text.Encoding.UTF8.GetString(Web[name] as byte[]);
                }
            }
        }
    }
}

namespace ElteLix.IppCore.Net
{
    /// <summary>
    /// Owns one bound TCP socket with a backlog of 50. It serves each accepted connection through
    /// HttpConnection, synchronously on the accept callback's thread.
    /// </summary>
    sealed class EndPointListener
    {
        HttpListener httpListener;
        IPEndPoint endpoint;
        Socket sock;
        bool secure;
        int connections;

        public EndPointListener(HttpListener listener, IPEndPoint ipEndpoint, bool secure)
        {
            httpListener = listener;
            if (secure)
            {
                this.secure = secure;
            }
            endpoint = ipEndpoint;
            sock = new Socket(ipEndpoint.Address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            sock.Bind(endpoint);
            sock.Listen(50);

            // Starts the accept chain. Each completed accept re-arms it in onAccept.
            sock.BeginAccept(onAccept, this);
            Logger.Log("[EndPointListener.ctor] start listening on: {0}, secure={1}", sock.LocalEndPoint, this.secure);
        }

        /// <summary>
        /// Re-arms BeginAccept before processing, so new connections are accepted while this one is
        /// served. If EndAccept throws, for example after Close, the chain stops for good.
        /// </summary>
        static void onAccept(IAsyncResult asyncResult)
        {
            EndPointListener epListener = (EndPointListener)asyncResult.AsyncState;

            Socket accepted = null;
            try
            {
                accepted = epListener.sock.EndAccept(asyncResult);
                // To keep accepting the next connection request right after.
                epListener.sock.BeginAccept(onAccept, epListener);
            }
            catch
            {
                if (accepted != null)
                    accepted.Close();
                return;
            }

            epListener.processAccepted(accepted);
        }

        /// <summary>
        /// Counts live connections around ServeRequests. On any exception the connection and socket
        /// are closed and the count still drops.
        /// </summary>
        void processAccepted(Socket socket)
        {
            HttpConnection conn = null;

            try
            {
                Interlocked.Increment(ref connections);
                Logger.Log("[EndPointListener.processAccepted] current connections: {0}", connections);

                conn = new HttpConnection(httpListener, socket, secure, httpListener.ServerCertificate);
                conn.ServeRequests();
            }
            catch (Exception e)
            {
                if (conn != null)
                    conn.Close();

                socket.Close(2000);
                Logger.Log("[EndPointListener.processAccepted] closed the socket, due to HttpConnection exception: {0}", e);
            }

            Interlocked.Decrement(ref connections);
            Logger.Log("[EndPointListener.processAccepted] connection closed. existing connections: {0}", connections);
        }

        internal HttpListener Listener
        {
            get { return httpListener; }
        }

        /// <summary>
        /// Closing the socket makes the pending accept complete with an error, which ends the
        /// accept chain in onAccept.
        /// </summary>
        public void Close()
        {
            sock.Close();
        }
    }
}

namespace ElteLix.IppCore.Net
{
    static class WebHeaderCollectionExtentions
    {
        /// <summary>
        /// Prefers the non-public SetInternal(string, string) and falls back to the public
        /// Set(string, string) when that method is not found.
        /// </summary>
        static MethodInfo miSetInternal = typeof(WebHeaderCollection).GetMethod("SetInternal", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new[] { typeof(string), typeof(string) }, new ParameterModifier[0]) ?? typeof(WebHeaderCollection).GetMethod("Set", new[] { typeof(string), typeof(string) });
        public static void SetInternal(this WebHeaderCollection headers, string name, string value)
        {
            try
            {
                // The inner exception is rethrown so callers see the real error instead of
                // TargetInvocationException.
                miSetInternal.Invoke(headers, new[] { name, value });
            }
            catch (TargetInvocationException invocationEx)
            {
                if (invocationEx.InnerException != null)
                    throw invocationEx.InnerException;
                throw;
            }
        }
    }

    class HttpListenerRequestUriBuilder
    {
        static MethodInfo miGetRequestUri;
        static HttpListenerRequestUriBuilder()
        {
            // Looks up the framework's internal
            // System.Net.HttpListenerRequestUriBuilder.GetRequestUri in HttpListener's assembly,
            // once per process.
            miGetRequestUri = typeof(System.Net.HttpListener).Assembly.GetType("System.Net.HttpListenerRequestUriBuilder").GetMethod("GetRequestUri", BindingFlags.Public | BindingFlags.Static);
        }

        internal static Uri GetRequestUri(string raw_url, string scheme, string authority, string localPath, string query)
        {
            try
            {
                return (Uri)miGetRequestUri.Invoke(null, new object[] { raw_url, scheme, authority, localPath, query });
            }
            catch (TargetInvocationException invocationEx)
            {
                if (invocationEx.InnerException != null)
                    throw invocationEx.InnerException;
                throw;
            }
        }
    }
}

namespace ElteLix.IppCore.Net
{
    static class StreamExtension
    {
        /// <summary>
        /// Copies exactly size bytes in chunks of at most 4096. A size of 0 or less copies nothing.
        /// The IOException is thrown if the source ends before size bytes arrive.
        /// </summary>
        public static void OffLoadTo(this Stream src, Stream dst, int size)
        {
            byte[] buffer = new byte[4096];
            int offset = 0;

            while (offset < size)
            {
                int read = src.Read(buffer, 0, Math.Min(size - offset, buffer.Length));
                if(read == 0)
                    throw new IOException("Source stream is unexpectly closed."); // if remote client closed the socket, Stream.Read should return 0.
                dst.Write(buffer, 0, read);
                offset += read;
            }
        }

        // Always ignore \r and only check \n
        // https://tools.ietf.org/html/rfc2616#section-3.2
        // CRLF is the conventional way of expressing a linebreak in HTTP, but a receiver must be prepared to interpret the LF just as if it were CRLF.
        //
        // And in IPP request body, there's no mix of LF and CRLF, thus no risk of missing line break in body.
        // 'Usually' an IPP request would be like:
        // - Primary HTTP Entity Header
        // - Other HTTP header
        // - LF
        // - IPP Attributes, ended with end-of-attributes-tag
        // - IPP data
        public static string ReadLine(this Stream stream)
        {
            // Reads at most 32767 bytes and returns them decoded as UTF-8, without the line
            // ending. End of stream returns what was read so far, which is an empty string at EOF
            // and so looks the same as a blank line.
            List<byte> sb = new List<byte>();
            bool previousLineBreak = false;
            for (int i = 0; i < 32767; i++)
            {
                int c = stream.ReadByte();

                if (c < 0)
                    break;

                // A '\r' anywhere is dropped and only marks that a '\n' may follow. For example,
                // "a\rb\n" returns "ab", and because 'b' clears the flag the '\n' takes the
                // warning branch.
                if (c == '\r')
                {
                    previousLineBreak = true;
                    continue;
                }

                if (c == '\n')
                {
                    if (previousLineBreak)
                        break;

                    Logger.Log("[StreamExtension.ReadLine] warning, encounter '\\n' without a '\\r'");
                    break;
                }

                previousLineBreak = false;
                sb.Add((byte)c);
            }

            return Encoding.UTF8.GetString(sb.ToArray());
        }
    }
}
