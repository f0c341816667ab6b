using System;
using System.Linq;
using System.IO.Ports;
using System.Windows.Forms;

namespace PelveNor
{
    public class WeightResult
    {
        public string status { get; set; }
        public string errormessage { get; set; }
        /// <summary>
        /// Вага на вразі
        /// </summary>
        public string weight { get; set; }
        /// <summary>
        /// Ціна за одиницю
        /// </summary>
        public string price { get; set; }
        /// <summary>
        /// Вартістьт загальна нарахована
        /// </summary>
        public string sum { get; set; }
    }

    /// <summary>
    /// Settings for one scale port; each call to SetCost or GetWeight opens its own SerialPort from
    /// these values and closes it before returning.
    /// </summary>
    public class SerialWeight
    {
        /// <summary>
        /// Назва порта
        /// </summary>
        public string PortName = JobConfig.weightPort;
        /// <summary>
        /// Швидкість передавання(бауд)
        /// </summary>
        public int BaudRate = 4800;
        /// <summary>
        /// Кiлькiсть бiтiв даних
        /// </summary>
        public int DataBits = 8;
        /// <summary>
        /// Кiлькiсть стоп-бiтiв
        /// </summary>
        public StopBits StopBits = StopBits.One;
        /// <summary>
        /// Контроль парностi
        /// </summary>
        public Parity Parity = System.IO.Ports.Parity.Mark;
        /// <summary>
        /// Протокол передавання квитирування
        /// </summary>
        public Handshake Handshake = System.IO.Ports.Handshake.XOnXOff;
        /// <summary>
        /// Встановлює кiлькiсть мiлiсекунд для очiкування, поки завершиться не будуть успiшно прочитанi данi.
        /// </summary>
        public int ReadTimeout = 500;
        /// <summary>
        /// Встановлює кiлькiсть мiлiсекунд для очiкування, поки завершиться успiшне записування.
        /// </summary>
        public int WriteTimeout = 500;
        public bool RtsEnable = true;
        public bool DtrEnable = true;

        /// <summary>
        /// Writes a two-byte 0x00 prefix, the command byte 0x02 and then costbytes as given, so the
        /// caller must already have the bytes in the order the scale expects. Any exception,
        /// including a failed Open, is returned as status "error" with its message rather than thrown.
        /// </summary>
        public static WeightResult SetCost(byte[] costbytes, SerialWeight conf)
        {
            WeightResult res_val = new WeightResult() { status = "OK" };
            using (SerialPort sp = new SerialPort())
            {
                try
                {
                    sp.PortName = conf.PortName;
                    sp.BaudRate = conf.BaudRate;
                    sp.DataBits = conf.DataBits;
                    sp.StopBits = conf.StopBits;
                    sp.Parity = conf.Parity;
                    sp.Handshake = conf.Handshake;
                    sp.ReadTimeout = conf.ReadTimeout;
                    sp.WriteTimeout = conf.WriteTimeout;
                    sp.RtsEnable = conf.RtsEnable;
                    sp.DtrEnable = conf.DtrEnable;
                    sp.Open();
                    try
                    {
                        // bytes to send 
                        byte[] SEND_CHAR = new byte[2] { 0x00, 0x00 };
                        //First step send 00 00 
                        sp.Write(SEND_CHAR, 0, SEND_CHAR.Length);
                        SEND_CHAR = new byte[1] { 0x02 };
                        sp.Write(SEND_CHAR, 0, SEND_CHAR.Length);
                        sp.Write(costbytes, 0, costbytes.Length);
                    }
                    finally { sp.Close(); }
                }
                catch (Exception ex)
                {
                    res_val.status = "error";
                    res_val.errormessage = ex.Message;
                }
            }
            return res_val;
        }
        /// <summary>
        /// Sends 00 00 then 0x03 and reads back exactly 18 characters. Success is reported as
        /// "success", while SetCost reports "OK". A timeout on any single read ends in status
        /// "error".
        /// </summary>
        public static WeightResult GetWeight(SerialWeight conf) {

            WeightResult res_val = new WeightResult() { status = "success" };
            using (SerialPort sp = new SerialPort())
            {
                try
                {
                    sp.PortName = conf.PortName;
                    sp.BaudRate = conf.BaudRate;
                    sp.DataBits = conf.DataBits;
                    sp.StopBits = conf.StopBits;
                    sp.Parity = conf.Parity;
                    sp.Handshake = conf.Handshake;
                    sp.ReadTimeout = conf.ReadTimeout;
                    sp.WriteTimeout = conf.WriteTimeout;
                    sp.RtsEnable = conf.RtsEnable;
                    sp.DtrEnable = conf.DtrEnable;
                    sp.Open();
                    try
                    {
                        byte[] SEND_CHAR = new byte[2] { 0x00, 0x00 };
                        sp.Write(SEND_CHAR, 0, SEND_CHAR.Length);
                        SEND_CHAR = new byte[1] { 0x03 };
                        sp.Write(SEND_CHAR, 0, SEND_CHAR.Length);
                        var buf_resp = new char[18];
                        try
                        {
                            int Offset = 0;
                            // Read may return fewer characters than asked, so the loop keeps
                            // asking one at a time until all 18 arrive or ReadTimeout throws.
                            while (Offset < buf_resp.Length)
                            {
                                int BytesRead = sp.Read(buf_resp, Offset, 1);
                                Offset += BytesRead;
                            }
                            // The reply holds three six-character fields, each in reversed order;
                            // reversing each in place makes it read left to right.
                            Array.Reverse(buf_resp, 0, 6);
                            Array.Reverse(buf_resp, 6, 6);
                            Array.Reverse(buf_resp, 12, 6);
                            // Dots are inserted from the highest index down so earlier inserts
                            // don't shift later positions. For "000123000456000789" the result is
                            // "000.1230004.560007.89", giving weight "000.123", price "0004.56"
                            // and sum "0007.89".
                            var res_c = string.Join("", buf_resp.Select(r => r.ToString())).Insert(16, ".").Insert(10, ".").Insert(3, ".");
                            res_val.sum = res_c.Substring(14, 7);
                            res_val.price = res_c.Substring(7, 7);
                            res_val.weight = res_c.Substring(0, 7);
                        }
                        catch (Exception ex)
                        {
                            res_val.status = "error";
                            res_val.errormessage = ex.Message;
                        }
                    }
                    finally { sp.Close(); }
                }
                catch (Exception ex)
                {
                    res_val.status = "error";
                    res_val.errormessage = ex.Message;
                }
            }
            return res_val;
        }

    }
}
