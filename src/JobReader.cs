/*
 * Polls a web server for jobs with a session key taken from the "sk" cookie and sends back the
 * result of each job on the following poll. Execute repeats Login until a session exists, then
 * posts to getPrinserverJob with LastJobId and JobResult, takes a new key from any "sk" cookie in
 * the answer, and logs in again after any non-200 reply. A 200 reply clears the stored result, and
 * the job it carries is run: scale commands through SerialWeight, fiscal jobs through the
 * CashaLotProcessing delegate, and an "empty" status becomes a ping result. JobResult and
 * LastJobId are shared with the delegate under JobResultLocker, and the single HttpClient in
 * ServerClient serves every request.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Net;
using System.Threading.Tasks;
using System.Threading;

namespace PelveNor
{
    /// <summary>
    /// Only command and val are read from the job object, which is serialized again and
    /// deserialized into this type.
    /// </summary>
    public class JobRequestHeader
    {
        public string command { get; set; }
        public string val { get; set; }
    }

    public class JobRequest
    {
        /// <summary>
        /// ok- есть задание, empty- заданий нет
        /// </summary>
        public string status { get; set; }

        /// <summary>
        /// id задания
        /// </summary>
        public int jobid { get; set; }

        /// <summary>
        /// принтер по умолчанию (данные с сервера)
        /// </summary>
        public string default_printer { get; set; }


        /// <summary>
        /// The job is left untyped so each consumer can serialize it again into its own shape, here
        /// JobRequestHeader and, for fiscal jobs, FiscalJobRequest.
        /// </summary>
        public object job { get; set; }

        /// <summary>
        /// Текст ошибки пр команд get_job и ping
        /// </summary>
        public string cmd { get; set; }
    }


    public static class ServerClient
    {
        public static Object _httpconnectLocker = new object();

        private static HttpClient _httpconnect;

        /// <summary>
        /// Клиент для соединения с сервером
        /// </summary>
        public static HttpClient httpconnect
        {
            // The second null check inside the lock makes sure two threads that both saw null
            // create only one client; its 40-second timeout covers every send in Login and
            // Execute.
            get
            {
                if (_httpconnect == null)
                {
                    lock (_httpconnectLocker)
                    {
                        if (_httpconnect == null)
                        {
                            _httpconnect = new HttpClient();
                            _httpconnect.Timeout = TimeSpan.FromSeconds(40);
                        }
                    }
                }
                return _httpconnect;
            }
            set
            {
                _httpconnect = value;
            }
        }

        /// <summary>
        /// Returns the value of the first "sk" pair found in any Set-Cookie header, or null. For
        /// "sk=abc; Path=/" the split on ";" gives "sk=abc" and " Path=/", and the split on "="
        /// with a limit of two gives "sk" and "abc", so "abc" is returned. Pieces are not trimmed,
        /// so a pair after a "; " keeps its leading space and does not match.
        /// </summary>
        internal static string getAuthFromHeaders(System.Net.Http.Headers.HttpResponseHeaders headers)
        {
            if (headers.Contains("set-cookie"))
            {
                var cookies = headers.GetValues("set-cookie");
                foreach (var cookie in cookies)
                {
                    var cookieKeys = cookie.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var cookie_ in cookieKeys)
                    {
                        var key_value = cookie_.Split(new string[] { "=" }, 2, StringSplitOptions.RemoveEmptyEntries);
                        if (key_value.Length >= 2 && key_value[0].ToLower() == "sk")
                            return key_value[1];
                    }
                }
            }
            return null;
        }
    }

    public static class JobReader
    {
        public delegate void WriteLog(string str, bool wcr = true);

        public delegate void CashaLotProcessing(JobRequest data);

        /// <summary>
        /// JobResult holds the answer to the last job until a poll is answered with 200; LastJobId
        /// is sent with it as jobResultId.
        /// </summary>
        public static object JobResultLocker = new object();
        public static int LastJobId = 0;
        public static object JobResult = null;

        private static string authkey = "";

        /// <summary>
        /// Returns true when the login has to be tried again and false once a session key has been
        /// stored in authkey.
        /// </summary>
        public static bool Login(WriteLog writelog)
        {
            // Only TLS 1.1 and 1.2 are allowed for this process's connections from here on.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            var err = false;
            var relogin = true;

            writelog("Перевiрка облiкових даних...", false);
            writelog("", false);

            HttpRequestMessage httpMessage = new HttpRequestMessage();
            httpMessage.Method = HttpMethod.Post;
            httpMessage.RequestUri = new Uri(JobConfig.url + "/login");
            httpMessage.Content = new StringContent(JsonConvert.SerializeObject(new { company = JobConfig.company, login = JobConfig.login, password = JobConfig.password }), System.Text.Encoding.UTF8, "application/json");
            var wait = ServerClient.httpconnect.SendAsync(httpMessage);
            try
            {
                wait.Wait();
            }
            catch (Exception ex)
            {
                writelog(ex.ToString(), false);
                writelog(ex.Message, false);
            }


            // Wait() rethrows a fault or a timeout's cancellation, which is caught above; the status
            // check stops wait.Result from being read on a task that did not complete.
            if (wait.Status == TaskStatus.RanToCompletion)
            {
                var response = wait.Result;

                // Any status other than 200 counts as a failed login, and the response body is
                // logged as the reason.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    var respmsg = response.Content.ReadAsStringAsync();
                    respmsg.Wait();

                    writelog(" - ERROR", false);
                    writelog("Connect ERROR:(" + response.StatusCode.ToString() + ") " + respmsg.Result, true);
                    err = true;
                }

                if (!err)
                {
                    // A 200 answer without an "sk" cookie is still a failure, because later polls
                    // send that key as their only credential.
                    authkey = ServerClient.getAuthFromHeaders(response.Headers);
                    if (authkey == null)
                    {
                        writelog(" - ERROR", false);
                        writelog("not found sekure key in cookies", true);
                        err = true;
                    }
                    else
                        relogin = false;
                }
            }
            else
            {
                writelog(" - ERROR", false);
                writelog("Невдалося отримати облiковi данi", true);
                err = true;
            }
            if (!err)
            {
                relogin = false;
                writelog(" - OK", true);
            }
            return relogin;
        }

        /// <summary>
        /// Runs until cancellation; blocks its thread on every request and delay, so it is meant to
        /// run off the UI thread.
        /// </summary>
        public static void Execute(CancellationToken cancellToken, WriteLog writelog, CashaLotProcessing CashlotProcessing)
        {
            var StopJob = false;

            var relogin = true;

            var work = true;

            // A new token for each call of Execute, sent with every poll.
            var localJobResultToken = Guid.NewGuid();

            //чтоб не путаться в переключений драйверов
            if (JobConfig.fiscaltype.ToLower() == "cashalotapibridge".ToLower())
                JobConfig.fiscaltype = JobConfig.fiscaltype.ToLower();


            // The fiscaltype value was just lowercased only when it matched "cashalotapibridge"
            // ignoring case, so the switch below sees that exact text; any other value ends with
            // "bad api name".
            while (!StopJob)
            {
                if (relogin)
                {
                    relogin = JobReader.Login(writelog);
                    if (relogin)
                    {
                        // Without a session no poll can carry a pending result, so a cancellation
                        // ends the loop here.
                        if (cancellToken.IsCancellationRequested) break;
                        Task.Delay(1000).Wait();
                        continue;
                    }
                }

                // Cancellation only marks the loop to stop, so this pass still polls once more and
                // delivers any pending result before the loop exits.
                if (cancellToken.IsCancellationRequested) StopJob = true;

                if (work) { work = false; writelog("В роботi"); }

                using (HttpRequestMessage httpMessage = new HttpRequestMessage())
                {
                    httpMessage.Headers.Add("Cookie", "sk=" + authkey);
                    httpMessage.Method = HttpMethod.Post;
                    httpMessage.RequestUri = new Uri(JobConfig.url + "/system/getPrinserverJob");
                    // The result is read under the lock here and cleared only once the server has
                    // answered 200, so a poll that fails carries it again.
                    lock (JobResultLocker)
                    {
                        httpMessage.Content = new StringContent(JsonConvert.SerializeObject(new { fiscalname = JobConfig.fiscalname, jobResultId = LastJobId, jobResult = JobResult, localJobResultToken }), System.Text.Encoding.UTF8, "application/json");
                    }
                    Task<HttpResponseMessage> wait = null;
                    var wait_err = false;
                    try
                    {
                        // A send that faults or times out sets wait_err, which leads to this
                        // 1-second delay and then the 5-second delay further down.
                        wait = ServerClient.httpconnect.SendAsync(httpMessage);
                        wait.Wait();
                    }
                    catch
                    {
                        wait_err = true;
                        Task.Delay(1000).Wait();
                    }
                    if (!wait_err)
                    {

                        // The server may issue a new key in any answer, and it replaces the old
                        // one before the status is checked.
                        var authKey_ = ServerClient.getAuthFromHeaders(wait.Result.Headers);
                        if(authKey_!= null)
                        {
                            writelog("change auth_key");
                            authkey = authKey_;
                        }

                        var response = wait.Result;

                        // A non-200 reply keeps JobResult and LastJobId and forces a new login, so
                        // the same result goes out on the next poll.
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            writelog("error: " + response.StatusCode.ToString() + " (" + response.RequestMessage?.ToString() + ")");
                            relogin = true;
                            Task.Delay(5000).Wait();
                            continue;
                        }
                        lock (JobResultLocker)
                        {
                            LastJobId = 0;
                            JobResult = null;
                        }

                        var ReadAsStringAsync_result = response.Content.ReadAsStringAsync();
                        ReadAsStringAsync_result.Wait();

                        var ResultString = ReadAsStringAsync_result.Result;

                        var ResponceJob = JsonConvert.DeserializeObject<JobRequest>(ResultString);
                        writelog("response: " + ResultString);

                        // An unreadable or status-less answer produces no result, so the next poll
                        // reports nothing for this job.
                        if (ResponceJob == null || (String.IsNullOrEmpty(ResponceJob.status)))
                        {
                            writelog("erro: bad job data");
                            Task.Delay(3000).Wait();
                        }
                        else
                        {
                            var ResponceJobHeader = JsonConvert.DeserializeObject<JobRequestHeader>(JsonConvert.SerializeObject(ResponceJob.job));
                            // The id is stored before the job runs, and the next poll sends it as
                            // jobResultId along with whatever result was set.
                            LastJobId = ResponceJob.jobid;

                            // Scale commands are checked before the status, so they run whatever
                            // status comes with them.
                            if (ResponceJobHeader?.command == "setweightcost")
                            {
                                // The price text is reversed and cut to its first six characters,
                                // which keeps the last six characters of the original; each
                                // character is then cast to a byte.
                                var res = new string(ResponceJobHeader.val.ToCharArray().Reverse().ToArray());
                                if (res.Length > 6) res = res.Substring(0, 6);
                                // For "1234567" the reversed text "7654321" is cut to "765432",
                                // and each of those characters becomes one byte sent to the scale.
                                var bytecost = (res.ToCharArray().Select(r => (byte)r)).ToArray();
                                var val_res = SerialWeight.SetCost(bytecost, new SerialWeight() { PortName = JobConfig.weightPort });
                                JobResult = new { jobid = ResponceJob.jobid, result = "success", data = val_res };
                            }
                            else if (ResponceJobHeader?.command == "getweight")
                            {
                                var val_res = SerialWeight.GetWeight(new SerialWeight() { PortName = JobConfig.weightPort });
                                JobResult = new { jobid = ResponceJob.jobid, result = "success", data = val_res };
                            }
                            else if (ResponceJob.status == "job")
                            {
                                // The call is synchronous, so the delegate has stored its
                                // JobResult before the next poll reads it.
                                switch (JobConfig.fiscaltype)
                                {
                                    case "cashalotapibridge":
                                        CashlotProcessing(ResponceJob);
                                        break;
                                    default:
                                        JobResult = new { jobid = ResponceJob.jobid, result = "error", data = "bad api name" };
                                        break;
                                }
                            }
                            else if (ResponceJob.status == "empty")
                            {
                                // The "empty" status is answered with a ping result, so the server
                                // still gets a reply for a poll without work.
                                JobResult = new { jobid = ResponceJob.jobid, result = "success", data = "ping ok" };
                            }
                            else
                            {
                                // Any other status is answered with an error result naming it as a
                                // bad status type.
                                JobResult = new { jobid = ResponceJob.jobid, result = "error", data = "bad status type" };
                            }
                        }
                    }
                    else
                    {
                        writelog("error: receive error");
                        Task.Delay(5000).Wait();
                    }
                }
                // This short pause yields between polls when no delay has already run in this
                // pass.
                Task.Delay(1).Wait();
            }
        }

    }
}
