/*
 * Supplies fixed author and version values and, when RegisterNotify runs, creates a notifier and
 * attaches two handlers that show message boxes, one on plugin registration and one when a created
 * window has an exact title. Notifier is null until then.
 */
using System;
using Shared;
using System.Windows.Forms;

namespace pluginTest
{
    public class MyCoolPlugin: IWePlugin
    {
        private Version version;
        public Version PluginVersion
        {
            get { return version; }
        }

        public MyCoolPlugin()
        {
            author = "Jordan Vale";
            version = new Version("1.0");
        }

        private string author;

        public string PluginAuthor
        {
            get { return author; }
        }

        private IWeNotify notifier;

        public IWeNotify Notifier
        {
            get { return notifier; }
        }

        /// <summary>
        /// Each call creates a new notifier and replaces the stored one, so earlier notifiers keep
        /// only their own handlers.
        /// </summary>
        public IWeNotify RegisterNotify()
        {
            notifier = new PluginNotifier();

            notifier.OnRegisterPlugin += new delegateRegisterPlugin(notifier_OnRegisterPlugin);
            notifier.WindowCreated += new delegateWindowCreated(notifier_WindowCreated);
            return notifier;
        }

        private void notifier_WindowCreated(string className, string windowText, IntPtr hWnd)
        {
            // Exact, case-sensitive match on window text; className and hWnd are ignored.
            if (windowText == "About Warcraft III World Editor UMS")
            {
                MessageBox.Show("Cool");
            }
        }

        private void notifier_OnRegisterPlugin()
        {
            MessageBox.Show("Hello WorldEdit!");
        }
    }
}
