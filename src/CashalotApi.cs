using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.Remoting.Channels;
using System.Windows.Forms;
using CashaLotApiBridge;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Remoting.Messaging;

namespace PelveNor
{
    /// <summary>
    /// The response shape used for calls into the cash-register bridge; Ret defaults to false and
    /// ErrorString to empty.
    /// </summary>
    public class CashalotApiRsp
    {
        public bool Ret { get; set; } = false;
        public string ErrorString { get; set; } = String.Empty;
        public Dictionary<string, string> Values { get; set; }
    }

    public class PayData
    {
        public decimal SumCash { get; set; }
        public decimal SumPayByCard { get; set; }
        public decimal SumPayByCredit { get; set; }
    }

    public class ReceiptLine
    {
        public string VendorCode { get; set; }
        /// <summary>
        /// Название товара или услуги
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Единица измерения
        /// </summary>
        public string UnitType { get; set; }
        /// <summary>
        /// Кол-во
        /// </summary>
        public decimal Quantity { get; set; }
        /// <summary>
        /// Цена по которой товар уходит в продажу
        /// </summary>
        public decimal price { get; set; }
        /// <summary>
        /// суммарная стоимость по данному товару со скидкой
        /// </summary>
        public decimal Amount { get; set; }
        /// <summary>
        /// сумма скидки
        /// </summary>
        public decimal DiscountSum { get; set; }
        public bool IsExcise { get; set; }
        public int GoodsType { get; set; }
        public decimal VATRate { get; set; }

        public string Comment { get; internal set; }
    }

    /// <summary>
    /// A fiscal job as received from the server; strJSONData and payDataJSON carry nested JSON held
    /// as strings.
    /// </summary>
    public class FiscalJobRequest
    {
        public string command { get; set; }
        public string rroFiscalNumber { get; set; }
        public string sumVal { get; set; }
        public string strJSONData { get; set; }
        public string payDataJSON { get; set; }
        public string strFiscalNumReturnCheck { get; set; }
    }

    /// <summary>
    /// Serves the fiscal jobs of JobReader through the cash register program's bridge, which it
    /// creates once from the certificate settings.
    /// </summary>
    public class CashalotApi
    {
        private readonly CashaLotBridge bridge = new CashaLotBridge(JobConfig.pathToCert, JobConfig.passForCert);

        /// <summary>
        /// Fits JobReader.CashaLotProcessing; the bridge's answer is stored as the job's result, and
        /// an unknown command or unreadable data ends in "error" with the reason in ErrorString.
        /// </summary>
        public void Processing(JobRequest data)
        {
            CashalotApiRsp rsp;
            try
            {
                var job = JsonConvert.DeserializeObject<FiscalJobRequest>(JsonConvert.SerializeObject(data.job));
                rsp = JsonConvert.DeserializeObject<CashalotApiRsp>(CallBridge(job));
            }
            catch (Exception ex)
            {
                rsp = new CashalotApiRsp() { ErrorString = ex.Message };
            }
            lock (JobReader.JobResultLocker)
            {
                JobReader.JobResult = new { jobid = data.jobid, result = rsp.Ret ? "success" : "error", data = rsp };
            }
        }

        private string CallBridge(FiscalJobRequest job)
        {
            switch (job.command)
            {
                case "openshift":
                    return bridge.OpenShift(job.rroFiscalNumber);
                case "closeshift":
                    return bridge.CloseShift(job.rroFiscalNumber);
                case "servicein":
                    return bridge.ServiceInput(job.rroFiscalNumber, decimal.Parse(job.sumVal, System.Globalization.CultureInfo.InvariantCulture));
                case "serviceout":
                    return bridge.ServiceOutput(job.rroFiscalNumber, decimal.Parse(job.sumVal, System.Globalization.CultureInfo.InvariantCulture));
                case "check":
                case "returncheck":
                    var check = new
                    {
                        Lines = JsonConvert.DeserializeObject<List<ReceiptLine>>(job.strJSONData),
                        Pay = JsonConvert.DeserializeObject<PayData>(job.payDataJSON)
                    };
                    return bridge.RegisterCheck(job.rroFiscalNumber, JsonConvert.SerializeObject(check), job.command == "returncheck" ? job.strFiscalNumReturnCheck : null);
                default:
                    throw new NotSupportedException("unknown command: " + job.command);
            }
        }
    }

}
