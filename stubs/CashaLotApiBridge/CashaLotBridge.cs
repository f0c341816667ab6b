// Stand-in for the cash register program's bridge assembly CashaLotApiBridge.dll, which can't be
// had here. It keeps each RRO's shift and numbers the fiscal documents that it issues, in memory,
// and answers JSON text in the shape of PelveNor's CashalotApiRsp (Ret, ErrorString, Values).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CashaLotApiBridge
{
    public class CashaLotBridge
    {
        private class Shift
        {
            public bool Open;
            public int Checks;
            public decimal Total;
        }

        private readonly string pathToCert;
        private readonly Dictionary<string, Shift> shifts = new Dictionary<string, Shift>();
        private readonly HashSet<string> sales = new HashSet<string>();
        private int lastNumFiscal;

        public CashaLotBridge(string pathToCert, string passForCert)
        {
            this.pathToCert = pathToCert;
        }

        public string OpenShift(string numFiscal) => Document(numFiscal, false, shift =>
        {
            shift.Open = true;
            shift.Checks = 0;
            shift.Total = 0;
            return 0;
        });

        public string CloseShift(string numFiscal) => Document(numFiscal, true, shift =>
        {
            shift.Open = false;
            return shift.Total;
        });

        public string ServiceInput(string numFiscal, decimal sum) => Document(numFiscal, true, shift => sum);

        public string ServiceOutput(string numFiscal, decimal sum) => Document(numFiscal, true, shift => sum);

        /// <summary>
        /// checkJson holds the lines (Amount each) and the payments; a return names the fiscal
        /// number of the sale returned and takes its sum off the shift's total.
        /// </summary>
        public string RegisterCheck(string numFiscal, string checkJson, string returnedNumFiscal) => Document(numFiscal, true, shift =>
        {
            var check = JObject.Parse(checkJson);
            var lines = check["Lines"] as JArray;
            if (lines == null || lines.Count == 0)
                throw new InvalidOperationException("check has no lines");
            var sum = lines.Sum(line => (decimal)line["Amount"]);
            var pay = check["Pay"];
            var paid = (decimal)pay["SumCash"] + (decimal)pay["SumPayByCard"] + (decimal)pay["SumPayByCredit"];
            if (paid < sum)
                throw new InvalidOperationException("payments " + Money(paid) + " don't cover the sum " + Money(sum));
            if (returnedNumFiscal != null && !sales.Contains(returnedNumFiscal))
                throw new InvalidOperationException("no sale with fiscal number " + returnedNumFiscal);
            if (returnedNumFiscal == null)
                sales.Add((lastNumFiscal + 1).ToString());
            shift.Checks++;
            shift.Total += returnedNumFiscal == null ? sum : -sum;
            return sum;
        });

        private string Document(string numFiscal, bool needsOpenShift, Func<Shift, decimal> issue)
        {
            var values = new Dictionary<string, string>();
            var error = String.Empty;
            try
            {
                if (!File.Exists(pathToCert))
                    throw new InvalidOperationException("key file not found: " + pathToCert);
                if (!shifts.TryGetValue(numFiscal ?? "", out var shift))
                    shifts[numFiscal ?? ""] = shift = new Shift();
                if (shift.Open != needsOpenShift)
                    throw new InvalidOperationException(shift.Open ? "shift is already open" : "shift is closed");
                values["Sum"] = Money(issue(shift));
                values["NumFiscal"] = (++lastNumFiscal).ToString();
                values["Checks"] = shift.Checks.ToString();
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return JsonConvert.SerializeObject(new { Ret = error == String.Empty, ErrorString = error, Values = values });
        }

        private static string Money(decimal sum) => sum.ToString("0.00", CultureInfo.InvariantCulture);
    }
}
