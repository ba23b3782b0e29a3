/*
 * Starts a hidden Windows Forms app, but only when InitializeAsFirstInstance returns true.
 * Otherwise Main returns without doing anything. The first instance ends at once if given a
 * shutdown argument. If not, it registers global exception handlers, builds the main form, passes
 * it to SingleInstance.SetHandler and runs a message loop with no main form.
 */
using SimpleInstance;
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using winforms = System.Windows.Forms;

namespace Valmeza
{
    internal class Program
    {
        private const string AppUnique = "aacf9d25-6961-42a1-9585-46cc19ed0017";

        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                if (SingleInstance.InitializeAsFirstInstance(AppUnique, null))
                {
                    
                    foreach (string arg in args)
                    {
                        // Both "/shutdown" and "shutdown" match, in any letter case; returning
                        // here ends the program before any window exists.
                        if (string.Equals(arg, "/shutdown", StringComparison.OrdinalIgnoreCase) || string.Equals(arg, "shutdown", StringComparison.OrdinalIgnoreCase))
                            return;
                    }

                    // SetCompatibleTextRenderingDefault throws once any window has been created,
                    // so this must stay ahead of new MainForm().
                    winforms.Application.SetCompatibleTextRenderingDefault(false);
                    winforms.Application.EnableVisualStyles();
                    winforms.Application.DoEvents();

                    winforms.Application.ThreadException += Application_ThreadException;
                    AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                    
                    var mainForm = new MainForm();
                    SingleInstance.SetHandler(mainForm);

                    mainForm.Visible = false;
                    
                    // Run with no form argument does not stop when mainForm closes; the loop lasts
                    // until Application.Exit or ExitThread is called.
                    Application.Run();
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "Last Chance Exception: " + ex.GetType());
            }
        }

        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {

            System.Windows.Forms.MessageBox.Show(string.Format("{0}\r\nType: {1}\r\nStack: {2}\r\nRaised by: {3}", e.Exception.Message, e.Exception.GetType(), e.Exception.StackTrace, e.Exception.TargetSite), "Unhandled Thread Exception");
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // For a missing file, the box shows FileName instead of the stack trace.
            if (e.ExceptionObject is FileNotFoundException feex)
            {
                winforms.MessageBox.Show(feex.Message + " fex:" + feex.FileName, "Unhandled UI Exception: " + feex.GetType());
            }
            else
            {
                Exception exx = e.ExceptionObject as Exception;
                winforms.MessageBox.Show(string.Format("{0}\r\nType: {1}\r\nStack: {2}\r\nRaised by: {3}", exx.Message, exx.GetType(), exx.StackTrace, exx.TargetSite), "Unhandled UI Exception");
            }
        }
        
    }
}
