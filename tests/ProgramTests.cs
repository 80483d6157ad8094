/*
 * Tests a separately started program that reads request lines from a named pipe, makes the HTTP
 * call, and writes the result to a pipe named for each request id. Every test gets a fresh setup:
 * a listener on a free loopback port, Program.dll started with its stdout captured, and a
 * connection to the request pipe. Send writes a line and waits for the relayed request to arrive.
 * Answer completes that request, and Reply reads the program's result line. A request line holds
 * the id, url, method, timeout, url-encoded headers and a base64 body, separated by spaces.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RalvaRio.Tests
{
    // Plays the client of the program's pipes and, with an HttpListener on 127.0.0.1, the web server.
    // The request pipe's name is fixed, so all tests stay in this one class and run one at a time.
    public class ProgramTests : IDisposable
    {
        readonly HttpListener server = new HttpListener();
        readonly string url;
        readonly Process program;
        readonly StringBuilder output = new StringBuilder();
        readonly NamedPipeClientStream requests = new NamedPipeClientStream("ME-WebPipe-Requests");
        readonly StreamWriter requestwriter;

        public ProgramTests()
        {
            // Port 0 lets the OS choose an unused port, which is read back and then released so
            // HttpListener can bind it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            server.Prefixes.Add(url);
            server.Start();

            ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Program.dll"));
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            program = Process.Start(start);
            // The handler runs on another thread, so the lock keeps appends from racing with
            // AssertPrinted's reads.
            program.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            program.BeginOutputReadLine();
            // Blocks for up to 10 seconds until the program has created the server end, and throws
            // if it has not.
            requests.Connect(10000);
            requestwriter = new StreamWriter(requests) { AutoFlush = true };
        }

        public void Dispose()
        {
            // Closing the request pipe first ends the program's input, so WaitForExit normally
            // returns before the Kill fallback is needed.
            requests.Dispose();
            if (!program.WaitForExit(5000))
                program.Kill();
            server.Close();
        }

        HttpListenerContext Send(string line)
        {
            requestwriter.WriteLine(line);
            Task<HttpListenerContext> context = server.GetContextAsync();
            // The request line is the failure message, so a timeout shows which request never
            // reached the listener.
            Assert.True(context.Wait(10000), line);
            return context.Result;
        }

        static void Answer(HttpListenerContext context, int status, string body)
        {
            context.Response.StatusCode = status;
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        static string Reply(string id)
        {
            using (NamedPipeClientStream respond = new NamedPipeClientStream("ME-WebPipe-" + id))
            {
                respond.Connect(10000);
                // The program answers with a single line, either "id OK base64" or "id Error ...".
                return new StreamReader(respond).ReadLine();
            }
        }

        static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        void AssertPrinted(string text)
        {
            Assert.True(SpinWait.SpinUntil(() => { lock (output) return output.ToString().Contains(text); }, 5000), text);
        }

        [Fact]
        public void GetRelaysHeadersAndAnswersWithTheBody()
        {
            // X-Bad decodes to a value containing a newline and must not be sent, while %20
            // becomes a space. The trailing space leaves the body field empty.
            HttpListenerContext context = Send("1 " + url + "get 5 Accept=text%2Fplain&X-Bad=a%0Ab&X-Test=a%20b ");
            Assert.Equal("GET", context.Request.HttpMethod);
            Assert.Equal("text/plain", context.Request.Headers["Accept"]);
            Assert.Equal("a b", context.Request.Headers["X-Test"]);
            Assert.Null(context.Request.Headers["X-Bad"]);
            Answer(context, 200, "hello");
            Assert.Equal("1 OK " + Base64("hello"), Reply("1"));

            // Reusing id 1 shows that the same response pipe name can be served a second time.
            Answer(Send("1 " + url + "again 5  "), 200, "again");
            Assert.Equal("1 OK " + Base64("again"), Reply("1"));
        }

        [Fact]
        public void PostSendsTypeAndData()
        {
            // Base64 keeps the form body inside one space-delimited field, and the listener
            // receives the decoded text.
            HttpListenerContext context = Send("2 " + url + "post 5 Content-Type=application%2Fx-www-form-urlencoded " + Base64("method=GetUserInfo&UserUID=5370"));
            Assert.Equal("POST", context.Request.HttpMethod);
            Assert.Equal("application/x-www-form-urlencoded", context.Request.ContentType);
            Assert.Equal("method=GetUserInfo&UserUID=5370", new StreamReader(context.Request.InputStream).ReadToEnd());
            Answer(context, 200, "posted");
            Assert.Equal("2 OK " + Base64("posted"), Reply("2"));
        }

        [Fact]
        public void FailedRequestsAnswerError()
        {
            Answer(Send("3 " + url + "missing 5  "), 404, "");
            Assert.StartsWith("3 Error System.Net.WebException", Reply("3"));

            // With a timeout field of 1 and no answer from the listener, the program reports a
            // WebException. Abort then releases the unanswered context.
            HttpListenerContext slow = Send("4 " + url + "slow 1  ");
            Assert.StartsWith("4 Error System.Net.WebException", Reply("4"));
            slow.Response.Abort();
        }

        [Fact]
        public void BadLinesAreReported()
        {
            // Three malformed lines come before the valid requests 5 and 8, and those being served
            // shows that the loop continues past each bad line.
            requestwriter.WriteLine("not a request");
            requestwriter.WriteLine("6 " + url + "post 5  not-base64");
            requestwriter.WriteLine("7 not-a-url 5  ");
            // Timeouts of -1 and x are reported as bad, yet the request is still made and
            // answered.
            Answer(Send("5 " + url + "default -1  "), 200, "served");
            Assert.Equal("5 OK " + Base64("served"), Reply("5"));
            Answer(Send("8 " + url + "default x  "), 200, "served");
            Assert.Equal("8 OK " + Base64("served"), Reply("8"));
            AssertPrinted("line doesn't match : not a request");
            AssertPrinted("ERROR: Got bad timeout value");
            AssertPrinted("ERROR: Got bad post data");
            AssertPrinted("ERROR: Got bad url");
        }

        [Fact]
        public void ClosingTheRequestPipeEndsTheLoop()
        {
            requests.Dispose();
            Assert.True(program.WaitForExit(10000));
        }
    }
}
