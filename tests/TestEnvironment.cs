using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Points the app data folder (settings, data, error log) at a folder of this test run, before
    /// anything reads it.
    /// </summary>
    public static class TestEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "aep-tests-" + Guid.NewGuid().ToString("N"));

        static TestEnvironment()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("OUTLOOK_STUB_STORE", Path.Combine(Root, "store"));
        }

        public static void Init()
        {
        }

        /// <summary>
        /// Runs an action that may show message boxes: each box is closed as soon as it waits for
        /// the user, and its text is returned.
        /// </summary>
        public static List<string> CloseMessageBoxes(Action action)
        {
            var texts = new List<string>();
            EventHandler closeOpenForms = (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    texts.Add(string.Join(" ", form.Controls.Cast<Control>().Select(c => c.Text).Prepend(form.Text)));
                    form.Close();
                }
            };
            Application.Idle += closeOpenForms;
            try
            {
                action();
            }
            finally
            {
                Application.Idle -= closeOpenForms;
            }
            return texts;
        }
    }
}
