using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace AutoSync.Tests
{
    /// <summary>
    /// Answers the modal dialogs that an action opens on the calling thread, as a user would, and
    /// keeps their texts (with a message box's message).
    /// </summary>
    public static class Dialogs
    {
        /// <param name="answer">Called for each new dialog; it may fill the dialog in. It returns
        /// the result that closes the dialog, or null to leave the dialog to itself.</param>
        public static List<string> Answer(Action action, Func<Form, DialogResult?> answer)
        {
            var texts = new List<string>();
            var seen = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            var timer = new Timer { Interval = 200 };
            timer.Tick += (sender, e) =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().Where(x => x.Visible && seen.Add(x)).ToList())
                {
                    texts.Add(form.Text + " " + string.Join(" ", form.GetType()
                        .GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                        .Where(x => x.FieldType == typeof(string)).Select(x => x.GetValue(form))));
                    var result = answer(form);
                    if (result.HasValue)
                    {
                        form.DialogResult = result.Value;
                        form.Close();
                    }
                }
            };
            timer.Start();
            try
            {
                action();
            }
            finally
            {
                timer.Stop();
            }
            return texts;
        }

        public static List<string> Answer(Action action, DialogResult answer)
        {
            return Answer(action, form => answer);
        }
    }
}
