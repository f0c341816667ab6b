// Stand-in for the job server that PelveNor polls. It listens on 127.0.0.1 only, answers /login and
// /system/getPrinserverJob, hands out a queue of jobs and writes each result that a poll carries.
// Run: mono JobServer.exe PORT COMPANY LOGIN PASSWORD JOBSFILE (one JSON job object a line).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JobServerStub
{
    public class JobServer
    {
        public readonly ConcurrentQueue<string> Jobs = new ConcurrentQueue<string>();
        private readonly HttpListener listener = new HttpListener();
        private readonly string company, login, password;
        private readonly Action<string> output;
        private string sk;
        private int lastJobId;

        public JobServer(int port, string company, string login, string password, Action<string> output)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            this.company = company;
            this.login = login;
            this.password = password;
            this.output = output;
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Close();

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var body = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                if (context.Request.Url.AbsolutePath == "/login")
                    Login(context, body);
                else
                    Poll(context, body);
            }
        }

        private void Login(HttpListenerContext context, JObject body)
        {
            if ((string)body["company"] != company || (string)body["login"] != login || (string)body["password"] != password)
            {
                Reply(context, 401, "wrong company, login or password");
                return;
            }
            sk = Guid.NewGuid().ToString("N");
            context.Response.AppendHeader("Set-Cookie", "sk=" + sk);
            Reply(context, 200, "ok");
        }

        private void Poll(HttpListenerContext context, JObject body)
        {
            var cookies = (context.Request.Headers["Cookie"] ?? "").Split(';');
            if (sk == null || !cookies.Any(cookie => cookie.Trim() == "sk=" + sk))
            {
                Reply(context, 401, "not logged in");
                return;
            }
            var result = body["jobResult"];
            if (result != null && result.Type != JTokenType.Null)
                output(new JObject { ["jobResultId"] = body["jobResultId"], ["jobResult"] = result }.ToString(Formatting.None));
            if (Jobs.TryDequeue(out var job))
            {
                Reply(context, 200, "{\"status\":\"job\",\"jobid\":" + ++lastJobId + ",\"job\":" + job + "}");
                return;
            }
            Thread.Sleep(1000);
            Reply(context, 200, "{\"status\":\"empty\",\"jobid\":0}");
        }

        private static void Reply(HttpListenerContext context, int status, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        static void Main(string[] args)
        {
            var server = new JobServer(int.Parse(args[0]), args[1], args[2], args[3], Console.WriteLine);
            foreach (var line in File.ReadAllLines(args[4]).Where(line => line.Trim() != ""))
                server.Jobs.Enqueue(line);
            server.Start();
            Console.WriteLine("job server on http://127.0.0.1:" + args[0] + "/, " + server.Jobs.Count + " jobs queued");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
