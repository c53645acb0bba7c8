/*
 * Runs DownFile.Download.Main against a local HttpListener that serves a plain page, a delayed
 * copy of it, an HTML error page and 404s, then checks the target files. Each test instance gets
 * its own port, serving loop and temporary directory from the constructor. Dispose closes the
 * listener, which ends the serving loop, and then deletes the directory. Because downloads finish
 * later, most checks go through ReadWhenHolds, which retries until a file holds the expected text
 * or ten seconds pass.
 */
namespace DownFile.Tests
{
    public class DownloadTests : System.IDisposable
    {
        private const string Page = "plain page\nsecond line\n";
        private const string ErrorPage = "<html><body><h1>Not here</h1></body>";

        private readonly System.Net.HttpListener listener = new System.Net.HttpListener();
        private readonly string baseUrl;
        /// <summary>
        /// A GUID-named folder under the temp path, so each test instance writes its files apart
        /// from the others.
        /// </summary>
        private readonly string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.Guid.NewGuid().ToString("N"));

        public DownloadTests()
        {
            // Binding to port 0 lets the OS pick a free port, which is read and released so that
            // HttpListener, which needs a concrete port in its prefix, can take it.
            System.Net.Sockets.TcpListener probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            baseUrl = string.Format("http://127.0.0.1:{0}/", port);
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            // Serve blocks on GetContext, so it runs on a pool task rather than on the
            // constructor's thread.
            System.Threading.Tasks.Task.Run(Serve);
            System.IO.Directory.CreateDirectory(dir);
        }

        // HEAD answers with the status and length, GET with the body, unknown paths with 404.
        // A GET of slow.txt is answered half a second late, on its own task.
        private void Serve()
        {
            while (listener.IsListening)
            {
                System.Net.HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (System.Exception)
                {
                    // GetContext throws once Dispose closes the listener, and returning here ends
                    // the loop.
                    return;
                }

                string path = context.Request.Url.AbsolutePath;
                if (path == "/slow.txt" && context.Request.HttpMethod == "GET")
                {
                    // The delayed answer runs in a continuation so the loop can accept the next
                    // request meanwhile, and continue keeps the same context from being answered
                    // twice.
                    System.Threading.Tasks.Task.Delay(500).ContinueWith(delay => Answer(context, Page));
                    continue;
                }

                Answer(context, path == "/page.txt" || path == "/slow.txt" ? Page : path == "/error.html" ? ErrorPage : null);
            }
        }

        private static void Answer(System.Net.HttpListenerContext context, string body)
        {
            if (body == null)
            {
                context.Response.StatusCode = 404;
            }
            else
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body);
                // The length is set for HEAD too, so a HEAD reply reports the page size without
                // sending a body.
                context.Response.ContentLength64 = bytes.Length;
                if (context.Request.HttpMethod == "GET")
                {
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
            }

            // Closing sends the response; a 404 goes out with no body.
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
            System.IO.Directory.Delete(dir, true);
        }

        private static string ReadWhenHolds(string file, string expected)
        {
            // Polls every 50 ms for up to ten seconds.
            System.DateTime deadline = System.DateTime.Now.AddSeconds(10);
            string text = null;
            while (System.DateTime.Now < deadline)
            {
                try
                {
                    // The file may not exist yet or may be held open by the download; such
                    // IOExceptions just mean another try after the sleep.
                    text = System.IO.File.ReadAllText(file);
                    if (text == expected)
                    {
                        break;
                    }
                }
                catch (System.IO.IOException)
                {
                }

                System.Threading.Thread.Sleep(50);
            }

            // Returns the last text read, or null if the file was never readable, so a failed
            // assertion shows what was actually found.
            return text;
        }

        [Xunit.Fact]
        public void PlainDownloadsStartedTogetherEachReplaceTheirOwnFile()
        {
            string first = System.IO.Path.Combine(dir, "a.txt");
            string second = System.IO.Path.Combine(dir, "b.txt");
            // The slow URL is started first and answered 500 ms late, so the two downloads
            // overlap; each must still end in its own file with no .temp left.
            DownFile.Download.Main(baseUrl + "slow.txt", first);
            DownFile.Download.Main(baseUrl + "page.txt", second);
            Xunit.Assert.Equal(Page, ReadWhenHolds(first, Page));
            Xunit.Assert.Equal(Page, ReadWhenHolds(second, Page));
            Xunit.Assert.False(System.IO.File.Exists(first + ".temp"));
            Xunit.Assert.False(System.IO.File.Exists(second + ".temp"));
        }

        [Xunit.Fact]
        public void WebDataReplacesTheOlderFile()
        {
            string file = System.IO.Path.Combine(dir, "page.txt");
            System.IO.File.WriteAllText(file, "older");
            DownFile.Download.Main(baseUrl + "page.txt", file, "webdata");
            Xunit.Assert.Equal(Page, ReadWhenHolds(file, Page));
            Xunit.Assert.False(System.IO.File.Exists(file + ".temp"));
        }

        [Xunit.Fact]
        public void WebDataErrorPageStaysAtTempAndKeepsTheOlderFile()
        {
            string file = System.IO.Path.Combine(dir, "error.html");
            System.IO.File.WriteAllText(file, "older");
            DownFile.Download.Main(baseUrl + "error.html", file, "webdata");
            Xunit.Assert.Equal(ErrorPage, ReadWhenHolds(file + ".temp", ErrorPage));
            // Give the completion handler time to run before checking that it left both files alone.
            System.Threading.Thread.Sleep(1000);
            Xunit.Assert.Equal("older", System.IO.File.ReadAllText(file));
            Xunit.Assert.True(System.IO.File.Exists(file + ".temp"));
        }

        [Xunit.Fact]
        public void NotFoundOrMalformedUrlDownloadsNothing()
        {
            string file = System.IO.Path.Combine(dir, "missing.txt");
            DownFile.Download.Main(baseUrl + "missing.txt", file, "webdata");
            // A 404 URL and a string that is not a URL are both passed, and the checks follow at
            // once, without polling.
            DownFile.Download.Main("no url", file, "webdata");
            Xunit.Assert.False(System.IO.File.Exists(file));
            Xunit.Assert.False(System.IO.File.Exists(file + ".temp"));
        }
    }
}
