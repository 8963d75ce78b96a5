using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace TestSupport
{
    /// <summary>
    /// Answers the modal dialogs (message boxes and forms) that open on any thread while it lives,
    /// and records each one as "caption: message".
    /// </summary>
    public sealed class DialogAnswerer : IDisposable
    {
        public readonly List<string> Seen = new List<string>();
        private readonly HashSet<Form> mAnswered = new HashSet<Form>();
        private readonly System.Threading.Timer mTimer;

        public DialogAnswerer(Func<Form, DialogResult> answer)
        {
            mTimer = new System.Threading.Timer(state =>
            {
                lock (Seen)
                {
                    try
                    {
                        foreach (Form form in Application.OpenForms.Cast<Form>().Where(form => form.Modal && form.IsHandleCreated && mAnswered.Add(form)).ToList())
                        {
                            FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                            Seen.Add(form.Text + ": " + text?.GetValue(form));
                            form.BeginInvoke(new Action(() => form.DialogResult = answer(form)));
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        // The list of open forms changed meanwhile; the next tick looks again.
                    }
                }
            }, null, 50, 50);
        }

        public void Dispose()
        {
            mTimer.Dispose();
        }
    }
}
