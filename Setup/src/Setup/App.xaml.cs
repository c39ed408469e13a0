/*
 * Sets up two process-wide handlers when the application object is built. One serves assembly
 * loads from DLLs embedded as manifest resources when normal probing fails. The other shows a
 * fatal-error dialog for any unhandled exception. The Startup and Exit handlers are empty, so all
 * setup work happens in the main window's code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace Setup
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            // This is registered in the constructor, before any window is created, so types from
            // embedded DLLs can be resolved from then on.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
        }

        /// <summary>
        /// The dialog only reports the error; the runtime still ends the process after this event,
        /// which is why the message says setup will exit.
        /// </summary>
        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = ((Exception)e.ExceptionObject);
            String msg = "Setup will exit.\n";
            msg += ex.Message + "\n\n";
            if (!String.IsNullOrEmpty(ex.StackTrace))
                msg += ex.StackTrace.Substring(0, Math.Min(880, ex.StackTrace.Length)) + "\n\n";
            // Only one level of inner exception is reported.
            if (ex.InnerException != null && !String.IsNullOrEmpty(ex.InnerException.Message))
                msg += ex.InnerException.Message + "\n\n";
            if (!String.IsNullOrEmpty(ex.Source))
                msg += ex.Source + "\n\n";
            MessageBox.Show(msg, "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private static System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // The version, culture and key parts are dropped, and the name is lowercased. For
            // example, "Yaulw, Version=..., Culture=neutral" becomes "yaulw.dll".
            String tgt_asm_name = (new AssemblyName(args.Name).Name + ".dll").ToLower(); // args.Name contains assembly version, public key, etc...
            String[] resources = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames();
            System.IO.Stream stream;
            byte[] buffer;
            System.Reflection.Assembly result;
            foreach (String strRes in resources)
            {
                // Matching is a case-insensitive suffix test, so a resource name with any prefix
                // before "yaulw.dll" matches; the first match wins.
                if (strRes.ToLower().EndsWith(tgt_asm_name))
                {
                    stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(strRes);
                    if (stream != null)
                    {
                        using (stream)
                        {
                            buffer = new byte[(int)stream.Length];
                            stream.Read(buffer, 0, buffer.Length);
                            // The assembly is loaded from the byte array, not from a file on disk.
                            result = System.Reflection.Assembly.Load(buffer);
                        }
                        return result;
                    }
                }
            }
            // Returning null lets the runtime raise its normal load failure for names with no
            // embedded match.
            return null;
        }
    }
}
