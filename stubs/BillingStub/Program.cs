/*
 * Stand-in for the billing and sign-in service; it is not that service. Listens on a loopback
 * prefix, answers GET /retention/offer with the offer file, and records the bodies of POST
 * /retention/accept, /auth/email and /telemetry as one line each in accept.jsonl, email.jsonl and
 * telemetry.jsonl of the records folder. Billing stays unpaid. Prints each request.
 * Usage: BillingStub.exe http://127.0.0.1:8790/ offer.json records
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace BillingStub
{
    public static class Program
    {
        private static readonly object Sync = new object();

        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: BillingStub <prefix> <offer file> <records folder>");
                return 2;
            }
            Start(args[0], args[1], args[2]);
            Console.WriteLine("listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        // Serves on a background thread until the returned listener is stopped.
        public static HttpListener Start(string prefix, string offerFile, string recordsFolder)
        {
            Directory.CreateDirectory(recordsFolder);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(delegate ()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    // A request that fails, such as one for a missing offer file, gets 500 and
                    // leaves the stand-in serving.
                    try { Answer(context, offerFile, recordsFolder); }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("failed: " + e.Message);
                        try
                        {
                            context.Response.StatusCode = 500;
                            context.Response.Close();
                        }
                        catch (Exception) { }
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext context, string offerFile, string recordsFolder)
        {
            HttpListenerRequest request = context.Request;
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);
            string body;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            string path = request.Url.AbsolutePath;
            string answer = "{\"ok\":true}";
            int status = 200;
            if (request.HttpMethod == "GET" && path == "/retention/offer")
                answer = File.ReadAllText(offerFile, Encoding.UTF8);
            else if (request.HttpMethod == "POST" && path == "/retention/accept")
            {
                Record(recordsFolder, "accept.jsonl", body);
                answer = "{\"ok\":true,\"paid\":false}";
            }
            else if (request.HttpMethod == "POST" && path == "/auth/email")
                Record(recordsFolder, "email.jsonl", body);
            else if (request.HttpMethod == "POST" && path == "/telemetry")
                Record(recordsFolder, "telemetry.jsonl", body);
            else
            {
                status = 404;
                answer = "{\"ok\":false}";
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static void Record(string recordsFolder, string name, string body)
        {
            lock (Sync)
                File.AppendAllText(Path.Combine(recordsFolder, name), body.Replace('\n', ' ') + "\n");
        }
    }
}
