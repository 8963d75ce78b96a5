/*
 * Turns an unhandled exception event into a warning box that shows the exception's type and
 * message, or the thrown object as text when it is not an Exception, owned by a throwaway topmost
 * form so it shows in front.
 */
using System;
using System.Windows.Forms;

namespace FabricationAddin
{
    public static class AddinExceptionHandler
    {
        public static void AddinAppDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            Form topForm = null;
            string details = ex != null ? "Exception Type:" + ex.GetType().Name + "\nDetails: " + ex.Message : Convert.ToString(e.ExceptionObject);

            topForm = new Form();

            topForm.TopMost = true;
            MessageBox.Show(topForm, details, "Addin Unhandled Exception", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            topForm.Dispose();
        }
    }
}
