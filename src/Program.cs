/*
 * Starts the Windows Forms application after hooking assembly resolution, so the bridge library is
 * loaded from a fixed folder.
 */
using System;
using System.Windows.Forms;
using CashaLotApiBridge;
using Newtonsoft.Json;

namespace PelveNor
{
    static class Program
    {
        /// <summary>
        /// Runs only for assemblies the runtime cannot find; names without "CashaLotApiBridge" get
        /// null, and the load fails as usual.
        /// </summary>
        static System.Reflection.Assembly CurrentDomain_AssemblyResolve(Object sender, ResolveEventArgs args)
        {
            if (args.Name.Contains("CashaLotApiBridge"))
            {
                return System.Reflection.Assembly.LoadFrom("c:\\ProgramData\\cashalot\\cashalot\\CashaLotApiBridge.dll");
            }
            return null;
        }

        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Registered before the form starts, before any code touches the bridge types.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FPelveNor());
        }
    }
}
