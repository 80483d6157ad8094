/*
 * Runs a bridge between named pipes and HTTP. Each line read from the request pipe describes one
 * web request, and each line gets its own thread. That thread issues the HTTP call and replies on
 * a separate pipe named after the request id. The id pipe is created before the HTTP call. The
 * worker then blocks until a client connects to it and writes one line: "id OK <base64 body>" or
 * "id Error <exception text>".
 */
using System;
using System.Net;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Collections.Generic;
using System.Threading;

namespace RalvaRio
{
    class Program
    {
        /// <summary>
        /// StartServer runs on the main thread, so ReadKey is reached only after the request pipe
        /// reaches end of stream or disconnects.
        /// </summary>
        static void Main(string[] args)
        {
            StartServer();

            Console.ReadKey();
        }

        static void StartServer()
        {
            Console.WriteLine("StartServer");

            Console.WriteLine("Server task started ME-WebPipe");
            // This is a single server instance, so only one client can feed requests.
            // WaitForConnection blocks until that client connects.
            NamedPipeServerStream requests = new NamedPipeServerStream("ME-WebPipe-Requests");
            requests.WaitForConnection();
            Console.WriteLine("connected request pipe");
            StreamReader requestreader = new StreamReader(requests);

            while (requests.IsConnected)
            {
                // The variable is declared inside the loop, so each lambda captures its own line
                // rather than one shared variable that later reads would overwrite.
                string line = "";
                // ReadLine returns null at end of stream, which ends the loop and returns to Main.
                // Worker threads are started and never joined.
                if ((line = requestreader.ReadLine()) != null)
                {
                    Thread th = new Thread(new ThreadStart(() => { SendHttpWebRequest(line); }));
                    th.Start();
                }
                else
                    break;
            }
        }

        /// <summary>
        /// Expects the line "id url timeoutSeconds headers base64Body" with exactly single spaces.
        /// A URL or field containing a space gives the wrong part count and the line is only
        /// logged.
        /// </summary>
        public static void SendHttpWebRequest(string line)
        {
            string[] lineparts = line.Split(' ');
            // An empty line splits into one empty part and fails this test. The final else-if then
            // skips it without logging.
            if (lineparts != null && lineparts.Length == 5)
            {
                string id = lineparts[0];
                string url = lineparts[1];
                string timeout = lineparts[2];
                int seconds;
                // -1 marks an unparsable timeout. It becomes -1000 ms below, which keeps the
                // request's default timeout.
                if (!int.TryParse(timeout, out seconds))
                    seconds = -1;
                string headerstr = lineparts[3];
                byte[] postdata;
                try
                {
                    // An empty fifth field decodes to an empty array, which later leaves the
                    // request as GET with no body written.
                    postdata = Convert.FromBase64String(lineparts[4]);
                }
                catch (FormatException)
                {
                    Console.WriteLine("ERROR: Got bad post data from string \"" + lineparts[4] + "\".");
                    return;
                }

                using NamedPipeServerStream respond = new NamedPipeServerStream("ME-WebPipe-" + id);

                HttpWebRequest httpWebRequest;
                try
                {
                    httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                }
                catch (Exception excep)
                {
                    Console.WriteLine("ERROR: Got bad url \"" + url + "\". " + excep.Message);
                    return;
                }

                // For example, "20" gives 20000 ms and is applied, while a failed parse gives -1
                // second, which is negative and only logged.
                TimeSpan timeoutspan = TimeSpan.FromSeconds(seconds);
                if((int)timeoutspan.TotalMilliseconds >= 0)
                    httpWebRequest.Timeout = (int)timeoutspan.TotalMilliseconds;
                else
                    Console.WriteLine("ERROR: Got bad timeout value " + timeoutspan.TotalMilliseconds + " from string \"" + timeout + "\". Using default.");

                // The default proxy is process-wide, so setting its credentials here affects every
                // concurrent worker thread.
                httpWebRequest.UseDefaultCredentials = true;
                if (WebRequest.DefaultWebProxy != null)
                    WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultNetworkCredentials;

                Console.WriteLine("SendHttpRequest with url " + url + " headerstr " + headerstr);

                // The method switches to POST only for a non-empty body. Otherwise it stays at the
                // request's default.
                if (postdata != null && postdata.Length > 0)
                    httpWebRequest.Method = "POST";

                // Headers arrive as "Name=value&Name=value". Only the value is percent-decoded, so
                // a literal & or = in a value must be escaped by the sender.
                string[] headers = headerstr.Split('&');
                if (headers != null && headers.Length > 0)
                {
                    foreach (string headerPair in headers)
                    {
                        string[] split = headerPair.Split('=');
                        // A pair with no '=' or with more than one, such as "a=b=c", is silently
                        // dropped.
                        if (split != null && split.Length == 2)
                        {
                            string headerValue = Uri.UnescapeDataString(split[1]);
                            try
                            {
                                // Content-Type and Accept are restricted headers that Headers.Add
                                // rejects, so they are set through properties. ContentLength is
                                // set only when a Content-Type pair is supplied.
                                if (split[0] == "Content-Type")
                                {
                                    httpWebRequest.ContentType = headerValue;
                                    if (postdata.Length > 0)
                                        httpWebRequest.ContentLength = postdata != null ? postdata.Length : 0;
                                }
                                else if (split[0] == "Accept")
                                {
                                    httpWebRequest.Accept = headerValue;
                                }
                                else
                                    httpWebRequest.Headers.Add(split[0], headerValue);
                            }
                            catch (ArgumentException excep)
                            {
                                // Headers.Add throws ArgumentException for other restricted or
                                // malformed names. Those headers are skipped and the request still
                                // goes out.
                                Console.WriteLine("ERROR: Got bad header \"" + headerPair + "\". Skipping it. " + excep.Message);
                            }
                        }
                    }

                    //send post data.
                    if (postdata != null && postdata.Length > 0)
                    {
                        try
                        {
                            // The body is written before GetResponse, because the request stream
                            // must be filled before the response is requested.
                            Stream newStream = httpWebRequest.GetRequestStream();
                            newStream.Write(postdata, 0, postdata.Length);
                            newStream.Close();
                        }
                        catch (Exception excep)
                        {
                            Console.WriteLine("Catch Exception " + excep.ToString() + " at 132. Is connected? " + respond.IsConnected.ToString());
                            try
                            {
                                // The client is expected to connect to the id pipe even on
                                // failure. This blocks until it does, then reports the error and
                                // abandons the request.
                                respond.WaitForConnection();
                                StreamWriter dummyresponse = new StreamWriter(respond);
                                string exceptionstr = id + " Error " + excep.ToString();
                                dummyresponse.WriteLine(exceptionstr);
                                dummyresponse.Flush();
                            }
                            catch (Exception excep2)
                            {
                                Console.WriteLine("Exception occurred reporting exception. " + excep2.ToString());
                            }
                            return;
                        }
                    }
                }

                //send web request and get response. wait for there to be a connection.
                try
                {
                    using WebResponse webresponse = httpWebRequest.GetResponse();
                    // The whole body is buffered in memory before anything is written to the pipe,
                    // so the client receives it in one line.
                    Stream stream = webresponse.GetResponseStream();

                    //this function call will wait until the response stream closes before returning.
                    byte[] bytesresponse = ReadFully(stream);
                    stream.Close();
                    webresponse.Close();

                    Console.WriteLine("Got response from web request - length: " + bytesresponse.Length);

                    //response
                    respond.WaitForConnection();
                    StreamWriter response = new StreamWriter(respond);
                    // Base64 keeps arbitrary bytes on a single line. For example, a body "hi" for
                    // id 1 is sent as "1 OK aGk=".
                    string outputstrresponse = id + " OK " + Convert.ToBase64String(bytesresponse);
                    response.WriteLine(outputstrresponse);
                    response.Flush();

                    Console.WriteLine("response pipe disconnected for id " + id);
                }
                catch (Exception excep)
                {
                    Console.WriteLine("Catch Exception " + excep.ToString() + " at 177. Is connected? " + respond.IsConnected.ToString());
                    try
                    {
                        // Same reply path as the body-write failure: wait for the client on the id
                        // pipe, then send "id Error" with the exception text.
                        respond.WaitForConnection();
                        StreamWriter dummyresponse = new StreamWriter(respond);
                        string exceptionstr = id + " Error " + excep.ToString();
                        dummyresponse.WriteLine(exceptionstr);
                        dummyresponse.Flush();
                    }
                    catch (Exception excep2)
                    {
                        Console.WriteLine("Exception occurred reporting exception. " + excep2.ToString());
                    }
                }
            }
            else if (line != "")
                Console.WriteLine("line doesn't match : " + line + " parts " + lineparts.Length + "\n");
        }

        /// <summary>
        /// Copies the stream in 16 KiB chunks until Read returns 0. An empty stream yields an empty
        /// array.
        /// </summary>
        public static byte[] ReadFully(Stream input)
        {
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }

        void TestGetUserExample()
        {
            // Builds a request line in the same form a pipe client would send. The header values
            // contain no '&' or '=', so they pass through the decoding unchanged.
            Dictionary<string, string> reqHeaders = new Dictionary<string, string>();
            reqHeaders.Add("Accept", "application/json");
            reqHeaders.Add("Content-Type", "application/x-www-form-urlencoded");

            string headerstr = "";
            if (reqHeaders != null)
            {
                foreach (var keyvalue in reqHeaders)
                {
                    if (headerstr.Length > 0)
                        headerstr += "&";

                    headerstr += keyvalue.Key + "=" + keyvalue.Value;
                }
            }

            string jsonStr = "method=GetUserInfo&UserUID=5370";

            // The form-encoded body is turned into UTF-8 bytes and then base64, so it occupies
            // exactly one space-free field.
            byte[] postdata = Encoding.UTF8.GetBytes(jsonStr);

            // The five fields are id 1, the URL, a 20-second timeout, the header string and the
            // body. This runs the request synchronously on the calling thread instead of through
            // the pipe.
            SendHttpWebRequest("1 http://api-staging.example/gateway.php?method=GetUserInfo 20 " + headerstr + " " + Convert.ToBase64String(postdata));
        }
    }
}
