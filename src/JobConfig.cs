/*
 * Holds the program's settings as static properties, filled by readArguments from key=value launch
 * arguments and read elsewhere, such as by JobReader for login and polling, SerialWeight for the
 * scale port and CashalotApi for the certificate.
 */
using System.Windows.Forms;

namespace PelveNor
{
    public static class JobConfig
    {
        /// <summary>
        /// readArguments counts these six properties; pathToCert, passForCert and weightPort are
        /// read but not counted.
        /// </summary>
        public static string company { get; set; }
        public static string login { get; set; }
        public static string password { get; set; }
        public static string url { get; set; }
        public static string fiscalname { get; set; }
        public static string fiscaltype { get; set; }
        public static string pathToCert { get; set; }
        public static string passForCert { get; set; }
        public static string weightPort { get; set; }

        /// <summary>
        /// Считывает аргументы запуска программы
        /// </summary>
        /// <param name="args"></param>
        /// <param name="everyTrueResult">Если True, результат всегда будет True</param>
        /// <returns></returns>
        public static bool readArguments(string[] args, bool everyTrueResult = false)
        {
            var startConfCount = 0;
            // weightPort is reset to "com2" on every call and changes only if a weightport=
            // argument follows.
            weightPort = "com2";
            if (args != null)
            {
                foreach (var arg in args)
                {
                    // Keys match case-insensitively anywhere in the argument, and the value is
                    // everything after the first "=", with its case kept; for "Login=a=b" login
                    // becomes "a=b".
                    if (arg.ToLower().Contains("company="))
                    {
                        company = arg.Substring(arg.IndexOf("=") + 1);
                        // The count grows once per matching argument, not per distinct key, so a
                        // repeated key adds again.
                        startConfCount++;
                    }
                    if (arg.ToLower().Contains("fiscaltype="))
                    {
                        fiscaltype = arg.Substring(arg.IndexOf("=") + 1);
                        startConfCount++;
                    }
                    if (arg.ToLower().Contains("login="))
                    {
                        login = arg.Substring(arg.IndexOf("=") + 1);
                        startConfCount++;
                    }
                    if (arg.ToLower().Contains("password="))
                    {
                        password = arg.Substring(arg.IndexOf("=") + 1);
                        startConfCount++;
                    }
                    if (arg.ToLower().Contains("fiscalname="))
                    {
                        fiscalname = arg.Substring(arg.IndexOf("=") + 1);
                        startConfCount++;
                    }
                    if (arg.ToLower().Contains("url="))
                    {
                        url = arg.Substring(arg.IndexOf("=") + 1);
                        startConfCount++;
                    }
                    if (arg.ToLower().Contains("passforcrt="))
                    {
                        passForCert = arg.Substring(arg.IndexOf("=") + 1);
                    }
                    if (arg.ToLower().Contains("pathtocrt="))
                    {
                        pathToCert = arg.Substring(arg.IndexOf("=") + 1);
                    }
                    if (arg.ToLower().Contains("weightport="))
                    {
                        weightPort = arg.Substring(arg.IndexOf("=") + 1);
                    }
                }
            }
            // True when the count is exactly six or everyTrueResult is set; one argument for each
            // counted key gives six.
            return (startConfCount == 6 | everyTrueResult);
        }
    }
}
