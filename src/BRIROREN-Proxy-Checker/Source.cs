/*
 * Reads a config text, asks the user for parallelism, timeout, list source and proxy kind, gathers
 * proxy lines from a downloaded list or a local file, then tests each line in parallel by sending
 * a GET request through it. Main fixes the call order: ReadJson fills the shared data string that
 * CheckUrl and ScrapeUrl search, UserInput sets the static threads, timeout, source and proxyType,
 * and GrabProxy uses all of them. A check whose request finishes without an exception counts as
 * working: the proxy is printed in green, appended to Working.txt through the shared Writer and
 * the working counter rises, while any exception counts it as dead. The counters are shared by all
 * parallel workers, raised with Interlocked, and shown in the console title.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using xNet;

namespace FenmeZa
{
    /// <summary>
    /// All state and methods are static, so one run of Main owns a single set of counters and one
    /// proxy list.
    /// </summary>
    public class ProxyChecker
    {
        /// <summary>
        /// Tests one proxy as an HTTP proxy; the outcome depends only on whether the Get call
        /// throws, and every failure is kept inside this method so one bad proxy never stops the
        /// parallel loop.
        /// </summary>
        private static void CheckProxyHTTP(string proxy)
        {
            using (HttpRequest httpRequest = new HttpRequest())
            {
                try
                {
                    // Erstellen Sie eine neue Anfrage mit Headern und einer Proxy-Adresse.
                    httpRequest.UserAgent = "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/65.0.3325.183 Safari/537.36 Viv/1.96.1147.52";
                    // A line that cannot be parsed as a proxy address throws here, inside the try,
                    // so it is counted dead like an unreachable proxy.
                    httpRequest.Proxy = xNet.HttpProxyClient.Parse(proxy);

                    // Legen Sie die Verbindungszeit in Sekunden fest. ConnectTimeout und Timeout sind verschiedene Parameter.
                    httpRequest.ConnectTimeout = 1000 * ProxyChecker.timeout;

                    // Senden Sie eine GET-Anforderung und lesen Sie das HTTP-Antwortvertrag ok.
                    httpRequest.Get("https://api.proxyscrape.com/?request=getproxies&proxytype=http&timeout=10000&country=all&ssl=all&anonymity=all", null);

                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("Açık - " + proxy + " - " + "HTTP/S");

                    // The path is reassigned on the shared writer before every append, but every
                    // caller assigns the same WorkingPath, so the write always lands in
                    // Working.txt.
                    ProxyChecker.writer.FilePath = ProxyChecker.WorkingPath;
                    ProxyChecker.writer.AppendToFile(proxy);
                    // Several workers run this at once, so Interlocked keeps concurrent increments
                    // from being lost.
                    Interlocked.Increment(ref ProxyChecker.working);
                }
                catch (Exception)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Kapalı - " + proxy);
                    // Parse errors, refused connections and connect timeouts all end here; with
                    // timeout 5 the connect limit is 5000 ms.
                    Interlocked.Increment(ref ProxyChecker.dead);
                }
            }
        }

        /// <summary>
        /// Same flow as the HTTP check, but the address is parsed as a SOCKS4 proxy and a different
        /// list address is requested.
        /// </summary>
        private static void CheckProxySocks4(string proxy)
        {
            using (HttpRequest httpRequest = new HttpRequest())
            {
                try
                {
                    // Erstellen Sie eine neue Anfrage mit Headern und einer Proxy-Adresse.
                    httpRequest.UserAgent = "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/65.0.3325.183 Safari/537.36 Viv/1.96.1147.52";
                    httpRequest.Proxy = xNet.Socks4ProxyClient.Parse(proxy);

                    // Legen Sie die Verbindungszeit in Sekunden fest. ConnectTimeout und Timeout sind verschiedene Parameter.
                    httpRequest.ConnectTimeout = 1000 * ProxyChecker.timeout;

                    // Senden Sie eine GET-Anforderung und lesen Sie das HTTP-Antwortvertrag ok.
                    httpRequest.Get("https://api.proxyscrape.com/?request=getproxies&proxytype=socks4&timeout=10000&country=all", null);

                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("Açık - " + proxy + " - " + "Socks4");

                    ProxyChecker.writer.FilePath = ProxyChecker.WorkingPath;
                    ProxyChecker.writer.AppendToFile(proxy);
                    Interlocked.Increment(ref ProxyChecker.working);
                }
                catch (Exception)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Kapalı - " + proxy);
                    Interlocked.Increment(ref ProxyChecker.dead);
                }
            }
        }

        /// <summary>
        /// Same flow as the other checks with a SOCKS5 parser; its failure line also appends the
        /// exception message directly after the proxy, with no separator.
        /// </summary>
        private static void CheckProxySocks5(string proxy)
        {
            using (HttpRequest httpRequest = new HttpRequest())
            {
                try
                {
                    // Erstellen Sie eine neue Anfrage mit Headern und einer Proxy-Adresse.
                    httpRequest.UserAgent = "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/65.0.3325.183 Safari/537.36 Viv/1.96.1147.52";
                    httpRequest.Proxy = xNet.Socks5ProxyClient.Parse(proxy);

                    // Legen Sie die Verbindungszeit in Sekunden fest. ConnectTimeout und Timeout sind verschiedene Parameter.
                    httpRequest.ConnectTimeout = 1000 * ProxyChecker.timeout;

                    // Senden Sie eine GET-Anforderung und lesen Sie das HTTP-Antwortvertrag ok.
                    httpRequest.Get("https://api.proxyscrape.com/?request=getproxies&proxytype=socks5&timeout=10000&country=all", null);

                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("Açık - " + proxy + " - " + "Socks5");

                    ProxyChecker.writer.FilePath = ProxyChecker.WorkingPath;
                    ProxyChecker.writer.AppendToFile(proxy);
                    Interlocked.Increment(ref ProxyChecker.working);
                }
                catch (Exception ex)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Kapalı - " + proxy + ex.Message);
                    Interlocked.Increment(ref ProxyChecker.dead);
                }
            }
        }

        /// <summary>
        /// Captures, lazily, the text between the CheckUrl key's opening quote and the next quote,
        /// so a config containing "CheckUrl": "abc" yields abc.
        /// </summary>
        private static string CheckUrl(string data)
        {
            var match = new Regex("CheckUrl\": \"(.*?)\"", RegexOptions.None).Match(data);
            // Without a match the message stays on screen for five seconds and the process ends;
            // the return after Exit is there only because the compiler requires every path to
            // return a value.
            if (match.Success == false)
            {
                Console.WriteLine("Yüklenemedi config.json!");
                Thread.Sleep(5000);
                Environment.Exit(0);
                return "Yok";
            }
            return match.Groups[1].Value;
        }

        /// <summary>
        /// Filled once in GrabProxy before the parallel loop starts and only read during it; its
        /// Count is the total shown in the title.
        /// </summary>
        private static List<string> proxyList = new List<string>();

        private static int tested = 0;

        private static int working = 0;

        private static int dead = 0;

        /// <summary>
        /// Used both as the thread pool size and as the loop's maximum degree of parallelism.
        /// </summary>
        private static int threads = 0;

        /// <summary>
        /// Seconds; multiplied by 1000 for the millisecond ConnectTimeout.
        /// </summary>
        private static int timeout = 0;

        /// <summary>
        /// 1 downloads the CheckUrl list, 2 downloads the ScrapeUrl list, and any other number asks
        /// for a local file path.
        /// </summary>
        private static int source;

        /// <summary>
        /// 1, 2 and 3 choose HTTP, SOCKS4 and SOCKS5; any other value lets the loop run without
        /// testing or counting anything.
        /// </summary>
        private static int proxyType;

        /// <summary>
        /// Raw Config.json text; it must be set by ReadJson before GrabProxy asks CheckUrl or
        /// ScrapeUrl for an address.
        /// </summary>
        private static string data;

        /// <summary>
        /// Loads the proxy list according to source, then checks every entry in parallel and
        /// returns only after all checks have finished.
        /// </summary>
        private static void GrabProxy()
        {
            try
            {
                // File.Delete does not throw for a missing file, and other errors are swallowed so
                // a stale or locked file never stops the run.
                System.IO.File.Delete("HTTPProxies.txt");
                System.IO.File.Delete("HTTP_Working_Proxies.txt");
            }
            catch (Exception)
            {
            }
            using (WebClient webClient = new WebClient())
            {
                if (source == 1)
                {
                    // Each line of the downloaded file becomes one entry, blank lines included,
                    // and those later fail to parse and count as dead.
                    webClient.DownloadFile(CheckUrl(data), "HTTP_Working_Proxies.txt");
                    foreach (var proxy in File.ReadLines("HTTP_Working_Proxies.txt"))
                        proxyList.Add(proxy);
                }
                else
                {
                    if (source != 2)
                    {
                        try
                        {
                            Console.WriteLine("Proxy.txt : ");
                            // If the typed path cannot be read, the message is printed and the
                            // list stays empty, so the loop below runs over nothing.
                            string[] file = File.ReadAllLines(Console.ReadLine().ToString());
                            object[] array = file;
                            int upperBound = array.Length;

                            for (var num = 0; num < upperBound; num++)
                            {
                                object obj = array[num];
                                proxyList.Add(obj.ToString());
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message);
                        }
                    }
                    else
                    {
                        // Source 2 takes its address from ScrapeUrl, which ends the process if the
                        // key is missing.
                        webClient.DownloadFile(ScrapeUrl(data), "HTTPProxies.txt");
                        foreach (var proxy in File.ReadLines("HTTPProxies.txt"))
                            proxyList.Add(proxy);
                    }
                }
                // Worker and I/O thread counts are both set to the user's number; SetMinThreads
                // and SetMaxThreads return false instead of throwing for values they reject.
                ThreadPool.SetMinThreads(threads, threads);
                ThreadPool.SetMaxThreads(threads, threads);
                try
                {
                    var po = new ParallelOptions();
                    // A value of 0 throws here and the catch below prints the message, so nothing
                    // is tested, while -1 means no limit.
                    po.MaxDegreeOfParallelism = threads;
                    Parallel.ForEach(proxyList, po, delegate (string proxy, ParallelLoopState state)
                    {
                        if (proxyType == 1)
                        {
                            CheckProxyHTTP(proxy);
                            Interlocked.Increment(ref tested);
                            // The counters are read without a lock, so the title is a snapshot;
                            // after 3 of 10 checks with 2 working it reads Tested: 3/10 Açık: 2
                            // Kapalı: 1.
                            Console.Title = "ProxyChecker | By BRIROREN | Tested: " + tested + "/" + proxyList.Count + " Açık: " + working + " Kapalı: " + dead;
                        }
                        else
                        {
                            if (proxyType == 2)
                            {
                                CheckProxySocks4(proxy);
                                Interlocked.Increment(ref tested);
                                Console.Title = "ProxyChecker | By BRIROREN | Tested: " + tested + "/" + proxyList.Count + " Açık: " + working + " Kapalı: " + dead;
                            }
                            else
                            {
                                if (proxyType == 3)
                                {
                                    CheckProxySocks5(proxy);
                                    Interlocked.Increment(ref tested);
                                    Console.Title = "ProxyChecker | By BRIROREN | Tested: " + tested + "/" + proxyList.Count + " Açık: " + working + " Kapalı: " + dead;
                                }
                            }
                        }
                    });
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// Works like the HTTP check against a different address, but reports the result as a bool
        /// and leaves the shared counters unchanged.
        /// </summary>
        private static bool Http(string proxy)
        {
            bool result;
            using (HttpRequest httpRequest = new HttpRequest())
            {
                try
                {
                    // Erstellen Sie eine neue Anfrage mit Headern und einer Proxy-Adresse.
                    httpRequest.UserAgent = "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/65.0.3325.183 Safari/537.36 Viv/1.96.1147.52";
                    httpRequest.Proxy = xNet.HttpProxyClient.Parse(proxy);

                    // Legen Sie die Verbindungszeit in Sekunden fest. ConnectTimeout und Timeout sind verschiedene Parameter.
                    httpRequest.ConnectTimeout = 1000 * ProxyChecker.timeout;

                    // Senden Sie eine GET-Anforderung und lesen Sie das HTTP-Antwortvertrag ok.
                    httpRequest.Get("http://203.0.113.10/judge/", null);

                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("Açık - " + proxy + " - " + "HTTP");

                    ProxyChecker.writer.FilePath = ProxyChecker.WorkingPath;
                    ProxyChecker.writer.AppendToFile(proxy);
                    result = true;
                }
                catch (Exception)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Kapalı - " + proxy);
                    result = false;
                }
            }
            
            return result;
        }

        [STAThread]
        public static void Main(string[] args)
        {
            // The order matters: config text, then user settings, then loading and checking, which
            // needs both.
            ProxyChecker.ReadJson();
            ProxyChecker.UserInput();
            ProxyChecker.GrabProxy();
            // Waits for a key after all checks so the results stay visible.
            Console.ReadKey();
        }

        private static readonly string WorkingPath = "Working.txt";

        /// <summary>
        /// One instance shared by every worker thread.
        /// </summary>
        private static readonly Writer writer = new Writer();

        /// <summary>
        /// Reads the whole file as plain text with no JSON parsing; a missing file throws out of
        /// Main.
        /// </summary>
        private static void ReadJson()
        {
            data = System.IO.File.ReadAllText("Config.json");
        }

        /// <summary>
        /// The pattern needs a comma right after the closing quote, so "ScrapeUrl": "abc", matches
        /// while the same entry without a trailing comma makes the process exit.
        /// </summary>
        private static string ScrapeUrl(string data)
        {
            var match = new Regex("ScrapeUrl\": \"(.*?)\",", RegexOptions.None).Match(data);
            if (match.Success == false)
            {
                Console.WriteLine("Yüklenemedi config.json!");
                Thread.Sleep(5000);
                Environment.Exit(0);
                return "Yok";
            }
            return match.Groups[1].Value;
        }

        /// <summary>
        /// All four lines are read before any conversion, so a non-numeric answer throws a
        /// FormatException only after the last prompt, and nothing catches it.
        /// </summary>
        private static void UserInput()
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.Write("Proxy miktarı: ");
            // The first answer becomes threads and the second becomes timeout in seconds.
            string threadsInput = Console.ReadLine().ToString();
            Console.Write("Gecikme Süresi: ");
            string timeoutInput = Console.ReadLine().ToString();
            Console.ForegroundColor = ConsoleColor.DarkMagenta;
            Console.WriteLine("1 - Proxyscra.pe üzerinden proxy'leri yeniden kontrol edin (Zaten onlar tarafından kontrol edildi)");
            Console.WriteLine("2 - Çek proxyscra.pe'den alıntı yapıldı (Onlar tarafından kontrol edilmedi ancak henüz kazındı)");
            Console.WriteLine("3 - Proxy'leri kendi dosyasından kontrol edin");
            string sourceInput = Console.ReadLine().ToString();
            Console.ForegroundColor = ConsoleColor.DarkGray;
            Console.WriteLine("1 - HTTP/S");
            Console.WriteLine("2 - Socks4");
            Console.WriteLine("3 - Socks5");
            string proxyTypeInput = Console.ReadLine().ToString();

            threads = Convert.ToInt32(threadsInput);
            timeout = Convert.ToInt32(timeoutInput);
            source = Convert.ToInt32(sourceInput);
            proxyType = Convert.ToInt32(proxyTypeInput);
        }
    }

    /// <summary>
    /// Appends lines to a file one caller at a time, so parallel workers never interleave their
    /// writes.
    /// </summary>
    public class Writer
    {   
        /// <summary>
        /// Static, so even separate Writer instances share one lock.
        /// </summary>
        private static object locker = new object();

        public string FilePath
        {
            get
            {
                return _FilePath;
            }
            set
            {
                _FilePath = value;
            }
        }

        /// <summary>
        /// Opens the file in append mode on every call, creating it if needed, writes one line as
        /// UTF-16 and closes it again; StreamWriter writes the byte order mark only when the stream
        /// starts at position 0, so only the first write to a new file gets it.
        /// </summary>
        public void AppendToFile(string textToAppend)
        {
            object obj = locker;
            bool lockTaken = false;
            try
            {
                // The lockTaken flag lets the finally block release the monitor only when Enter
                // really acquired it, which is the same pattern the lock statement produces.
                Monitor.Enter(obj, ref lockTaken);
                using (var fileStream = new System.IO.FileStream(FilePath, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.Read))
                {

                    using (var streamWriter = new System.IO.StreamWriter(fileStream, Encoding.Unicode))
                    {
                        streamWriter.WriteLine(textToAppend);
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(obj);
                }
            }
        }

        public Writer()
        {
        }

        /// <summary>
        /// Backing field of FilePath, hidden from the debugger's variable views.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _FilePath;
    }
}
