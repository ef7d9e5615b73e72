/*
 * Lets a test answer a modal form before the call that shows it. The answer waits on
 * Application.Idle, which the form's own message loop raises, and it runs once a visible form of
 * the wanted type exists.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// The tests share the program's folder (Portals.xml, Translations.xml, Data\...): one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nortavex.Startup.Tests
{
    static class Dialogs
    {
        static EventHandler s_Pending;

        /// <summary>
        /// Acts once on the newest shown form of type T, from the message loop that shows it; replaces an answer not yet given.
        /// </summary>
        public static void Answer<T>(Action<T> answer) where T : Form
        {
            // Only one answer is pending at a time; an earlier answer that was never used is
            // dropped here.
            Application.Idle -= s_Pending;
            EventHandler idle = null;
            s_Pending = idle = (sender, e) =>
            {
                // The last visible form in OpenForms is the one shown most recently, so a form
                // already open beneath a modal box is not picked.
                var form = Application.OpenForms.OfType<T>().LastOrDefault(f => f.Visible);
                if (form == null)
                    return;
                // Unhooking before answering makes the answer run only once, even if the answer
                // closes the form and the loop goes idle again.
                Application.Idle -= idle;
                answer(form);
            };
            Application.Idle += idle;
        }
    }
}
