/*
 * Each test starts a JobServer on a free loopback port, runs JobReader.Execute on a task with a
 * CashalotApi, and then reads the results the server writes, matching them by jobResultId.
 * JobConfig, JobReader.JobResult and ServerClient.httpconnect are static and are changed by
 * several tests, so the assembly attribute below runs the tests one at a time. xUnit makes a new
 * instance for every test, so the constructor prepares the port, the server and the arguments each
 * time, and Dispose takes them down. Server results go through a BlockingCollection that ResultOf
 * reads with a time limit.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JobServerStub;
using Newtonsoft.Json.Linq;
using PelveNor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelveNor.Tests
{
    /// <summary>
    /// Runs JobReader.Execute with CashalotApi against the job server stand-in, as the main window
    /// joins them.
    /// </summary>
    public class JobReaderTests : IDisposable
    {
        /// <summary>
        /// Each entry is one compact JSON object with jobResultId and jobResult, added by the
        /// server's output delegate.
        /// </summary>
        private readonly BlockingCollection<string> results = new BlockingCollection<string>();
        private readonly StringBuilder log = new StringBuilder();
        /// <summary>
        /// GetTempFileName creates the file, so pathtocrt names a file that exists; Dispose deletes
        /// it.
        /// </summary>
        private readonly string keyFile = Path.GetTempFileName();
        private readonly int port;
        private JobServer server;
        private bool restartAfterJob;
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private Task execute;

        public JobReaderTests()
        {
            // Binding to port 0 lets the system choose a free port; the listener is stopped at
            // once so the JobServer can listen on that number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            StartServer();
            Assert.True(JobConfig.readArguments(new[] { "company=acme", "login=cashier", "password=secret", "url=http://127.0.0.1:" + port,
                "fiscalname=kasa1", "fiscaltype=CashalotApiBridge", "pathtocrt=" + keyFile }));
            // JobResult is static and outlives a test instance, so it is cleared here so that no
            // result is carried over from another test.
            JobReader.JobResult = null;
        }

        /// <summary>
        /// Every job is queued before Execute starts, so the server hands them out in this order
        /// with jobids 1, 2, 3, and so on, because each new JobServer counts from zero.
        /// </summary>
        private void Run(params string[] jobs)
        {
            foreach (var job in jobs)
                server.Jobs.Enqueue(job);
            var cashalot = new CashalotApi();
            execute = Task.Run(() => JobReader.Execute(cancellation.Token, WriteLog, cashalot.Processing));
        }

        // A refused login is answered by putting the right password back, so that the retry succeeds.
        private void WriteLog(string str, bool wcr)
        {
            lock (log) log.Append(str).Append(wcr ? "\n" : "");
            if (str.StartsWith("Connect ERROR")) JobConfig.password = "secret";
            // A restarted server has no session, so the poll that carries the job's result is refused.
            if (restartAfterJob && str.StartsWith("response: {\"status\":\"job\""))
            {
                // The flag is cleared first, so only the first job causes a restart. The new
                // server has no session, so the next poll is answered with 401.
                restartAfterJob = false;
                server.Stop();
                StartServer();
            }
        }

        private void StartServer()
        {
            // Both the first and the restarted server use the same port and add to the same
            // results collection, so ResultOf never notices the restart.
            server = new JobServer(port, "acme", "cashier", "secret", results.Add);
            server.Start();
        }

        private string Log()
        {
            // WriteLog runs on the Execute task's thread, so reading the log takes the same lock.
            lock (log) return log.ToString();
        }

        private JObject ResultOf(int jobid)
        {
            // The 30 s limit covers all the takes together. For example, after 29,500 ms only 500
            // ms are left, and at 0 TryTake returns at once. A result with a different jobid is
            // discarded, so callers ask for jobids in ascending order.
            var waited = Stopwatch.StartNew();
            while (results.TryTake(out var line, Math.Max(0, 30000 - (int)waited.ElapsedMilliseconds)))
            {
                var result = JObject.Parse(line);
                if ((int)result["jobResultId"] == jobid) return (JObject)result["jobResult"];
            }
            throw new TimeoutException("no result for job " + jobid + "; log: " + Log());
        }

        public void Dispose()
        {
            // Execute may make one last poll after cancellation; the wait of up to 60 s comes
            // before the server stops and the key file is deleted.
            cancellation.Cancel();
            execute?.Wait(60000);
            server.Stop();
            File.Delete(keyFile);
        }

        /// <summary>
        /// When returned is null it becomes a JSON null, which marks a sale rather than a return.
        /// </summary>
        private static string Check(string command, string lines, string pay, string returned = null) =>
            new JObject { ["command"] = command, ["rroFiscalNumber"] = "4000123456", ["strJSONData"] = lines, ["payDataJSON"] = pay,
                ["strFiscalNumReturnCheck"] = returned }.ToString();

        private const string OpenShift = "{\"command\":\"openshift\",\"rroFiscalNumber\":\"4000123456\"}";
        /// <summary>
        /// The amounts add up to 25.00 + 31.20 = 56.20, the sum the check tests expect.
        /// </summary>
        private const string Lines = "[{\"Name\":\"Bread\",\"Quantity\":2,\"price\":12.50,\"Amount\":25.00},{\"Name\":\"Milk\",\"Quantity\":1,\"price\":31.20,\"Amount\":31.20}]";

        [Fact]
        public void ProgramServesJobsFromItsWindow()
        {
            server.Jobs.Enqueue(OpenShift);
            // These are the same keys as the constructor's, but they go to PelveNor.exe run under
            // mono from the test output directory, so the job passes through the real window.
            var arguments = "PelveNor.exe company=acme login=cashier password=secret url=http://127.0.0.1:" + port +
                " fiscalname=kasa1 fiscaltype=cashalotapibridge pathtocrt=" + keyFile;
            using (var program = Process.Start(new ProcessStartInfo("mono", arguments) { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory }))
            {
                try
                {
                    Assert.Equal("1", (string)ResultOf(1)["data"]["Values"]["NumFiscal"]);
                }
                finally
                {
                    // The window never closes on its own, so the process is killed whatever the
                    // assertion finds.
                    program.Kill();
                }
            }
        }

        [Fact]
        public void ScaleTakesThePriceAndReportsWeightPriceAndSum()
        {
            var scale = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/scale/scale"));
            JobConfig.weightPort = Path.Combine(Path.GetTempPath(), "scale-" + port);
            // socat creates a pseudo-terminal linked at weightPort and runs the scale program with
            // the argument 1250 on its other end.
            using (var socat = Process.Start(new ProcessStartInfo("socat", "PTY,link=" + JobConfig.weightPort + ",raw,echo=0 EXEC:'" + scale + " 1250'") { UseShellExecute = false }))
            {
                try
                {
                    // This waits up to 100 × 50 ms = 5 s for socat to create the link.
                    for (var wait = 0; wait < 100 && !File.Exists(JobConfig.weightPort); wait++) Thread.Sleep(50);
                    Run("{\"command\":\"setweightcost\",\"val\":\"001250\"}", "{\"command\":\"getweight\"}");
                    Assert.Equal("OK", (string)ResultOf(1)["data"]["status"]);
                    var weight = ResultOf(2)["data"];
                    // The price comes from setweightcost and the sum is weight times price: 1.250
                    // × 12.50 = 15.625, which the test expects as 0015.63.
                    Assert.Equal(new[] { "success", "001.250", "0012.50", "0015.63" }, new[] { "status", "weight", "price", "sum" }.Select(key => (string)weight[key]));
                }
                finally
                {
                    socat.Kill();
                }
            }
        }

        [Fact]
        public void GetWeightOnAMissingPortReportsTheReason()
        {
            JobConfig.weightPort = "/dev/no-such-scale";
            Run("{\"command\":\"getweight\"}");
            var weight = ResultOf(1)["data"];
            Assert.Equal("error", (string)weight["status"]);
            // The test expects the system's own error text for the missing path.
            Assert.Equal("No such file or directory", (string)weight["errormessage"]);
        }

        [Fact]
        public void EmptyQueueIsAnsweredWithPingOk()
        {
            // When there are no jobs, the first poll gets status empty with jobid 0, so the answer
            // to it is the result for jobid 0.
            Run();
            Assert.Equal("ping ok", (string)ResultOf(0)["data"]);
            Assert.Contains(" - OK\nВ роботi\n", Log());
        }

        [Fact]
        public void RefusedLoginIsLoggedAndRetried()
        {
            // The first login is refused with 401. WriteLog then sees the Connect ERROR line and
            // puts the right password back, so the retried login can fetch job 1.
            JobConfig.password = "wrong";
            Run(OpenShift);
            Assert.Equal("success", (string)ResultOf(1)["result"]);
            Assert.Contains("Connect ERROR:(Unauthorized) wrong company, login or password", Log());
        }

        [Fact]
        public void ResultOfARefusedPollIsSentAgainAfterLogin()
        {
            // The poll that carries job 1's result reaches the restarted server and is refused, so
            // the test expects the result to be sent again after a new login.
            restartAfterJob = true;
            Run(OpenShift);
            Assert.Equal("success", (string)ResultOf(1)["result"]);
            Assert.Contains("error: Unauthorized", Log());
        }

        [Fact]
        public void UnansweredLoginIsRetriedUntilClosing()
        {
            // The listener never calls Accept, but the system still accepts connections on it, so
            // every request hangs until the 1 s client timeout. The test then expects Execute to
            // finish without fault within 5 s of cancellation.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            JobConfig.url = "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port;
            ServerClient.httpconnect = new HttpClient { Timeout = TimeSpan.FromSeconds(1) };
            try
            {
                Run();
                SpinWait.SpinUntil(() => Log().Contains("Невдалося отримати облiковi данi") || execute.IsCompleted, 10000);
                cancellation.Cancel();
                SpinWait.SpinUntil(() => execute.IsCompleted, 5000);
                Assert.Equal(TaskStatus.RanToCompletion, execute.Status);
            }
            finally
            {
                ServerClient.httpconnect = null;
                silent.Stop();
            }
        }

        [Fact]
        public void OtherFiscalTypeIsAnsweredWithBadApiName()
        {
            // Only the fiscal type is changed; the open-shift job is expected to come back as an
            // error with data "bad api name".
            JobConfig.fiscaltype = "otherapi";
            Run(OpenShift);
            var result = ResultOf(1);
            Assert.Equal("error", (string)result["result"]);
            Assert.Equal("bad api name", (string)result["data"]);
        }

        [Fact]
        public void FiscalCommandsGoThroughTheBridge()
        {
            Run(OpenShift,
                "{\"command\":\"servicein\",\"rroFiscalNumber\":\"4000123456\",\"sumVal\":\"100.50\"}",
                "{\"command\":\"serviceout\",\"rroFiscalNumber\":\"4000123456\",\"sumVal\":\"40\"}",
                Check("check", Lines, "{\"SumCash\":20,\"SumPayByCard\":30,\"SumPayByCredit\":6.20}"),
                Check("returncheck", "[{\"Name\":\"Milk\",\"Quantity\":1,\"price\":31.20,\"Amount\":31.20}]", "{\"SumCash\":31.20}", "4"),
                "{\"command\":\"closeshift\",\"rroFiscalNumber\":\"4000123456\"}");
            // Traced through the jobs: the shift opens with 0.00, and servicein and serviceout
            // give back their own sums ("40" gives 40.00). The check is paid with 20 + 30 + 6.20 =
            // 56.20, which covers its sum, and it takes NumFiscal 4, the number the return then
            // names. The return gives 31.20, and closeshift gives the total 56.20 − 31.20 = 25.00.
            // NumFiscal is expected to equal the jobid.
            var expected = new[] { "0.00", "100.50", "40.00", "56.20", "31.20", "25.00" };
            for (var jobid = 1; jobid <= expected.Length; jobid++)
            {
                var result = ResultOf(jobid);
                Assert.Equal("success", (string)result["result"]);
                Assert.Equal(jobid.ToString(), (string)result["data"]["Values"]["NumFiscal"]);
                Assert.Equal(expected[jobid - 1], (string)result["data"]["Values"]["Sum"]);
            }
        }

        [Fact]
        public void RefusedOrUnreadableDocumentsComeBackAsError()
        {
            Run(Check("check", Lines, "{\"SumCash\":100}"),
                OpenShift,
                Check("check", Lines, "{\"SumCash\":50}"),
                Check("returncheck", Lines, "{\"SumCash\":100}", "99"),
                "{\"command\":\"reprint\",\"rroFiscalNumber\":\"4000123456\"}",
                Check("check", "[{\"Name\":", "{\"SumCash\":100}"));
            // In order, the reasons are: a check before any open shift; the open shift itself; a
            // payment of 50 that falls short of 56.20; a return of a sale number that was never
            // issued; a command that is not known; and check lines cut off mid-JSON, which fail to
            // parse.
            var reasons = new[] { "shift is closed", null, "payments 50.00 don't cover the sum 56.20", "no sale with fiscal number 99", "unknown command: reprint", "Unexpected end" };
            for (var jobid = 1; jobid <= reasons.Length; jobid++)
            {
                var result = ResultOf(jobid);
                Assert.Equal(reasons[jobid - 1] == null ? "success" : "error", (string)result["result"]);
                // For the successful job the expected prefix is empty, and every string starts
                // with it.
                Assert.StartsWith(reasons[jobid - 1] ?? "", (string)result["data"]["ErrorString"]);
            }
        }
    }
}
