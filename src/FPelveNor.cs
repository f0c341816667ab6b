using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelveNor
{
    public partial class FPelveNor : Form
    {
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private Task job;

        public FPelveNor()
        {
            InitializeComponent();
        }

        private void FPelveNor_Load(object sender, EventArgs e)
        {
            if (!JobConfig.readArguments(Environment.GetCommandLineArgs()))
            {
                WriteLog("Потрiбнi аргументи запуску: company= login= password= url= fiscalname= fiscaltype=");
                return;
            }
            var cashalot = new CashalotApi();
            job = Task.Run(() => JobReader.Execute(cancellation.Token, WriteLog, cashalot.Processing));
        }

        /// <summary>
        /// BeginInvoke, not Invoke: closing waits for the job on the UI thread.
        /// </summary>
        private void WriteLog(string str, bool wcr = true)
        {
            BeginInvoke(new Action(() => tbLog.AppendText(wcr ? str + Environment.NewLine : str)));
        }

        /// <summary>
        /// The job sends one last poll after cancellation, so a pending result still reaches the
        /// server; that poll takes no longer than the client's timeout.
        /// </summary>
        private void FPelveNor_FormClosing(object sender, FormClosingEventArgs e)
        {
            cancellation.Cancel();
            job?.Wait(ServerClient.httpconnect.Timeout);
        }
    }
}
