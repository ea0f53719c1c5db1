using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Shared;

namespace Tests
{
    /// <summary>
    /// Runs the editor's side on one thread, since the hook belongs to the thread that called
    /// load(). A timer on that thread presses OK on each message box and keeps its text.
    /// </summary>
    public static class Editor
    {
        private static BlockingCollection<Action> work = new BlockingCollection<Action>();
        private static List<string> shown;

        static Editor()
        {
            Thread thread = new Thread(new ThreadStart(loop));
            thread.IsBackground = true;
            thread.Start();
        }

        private static void loop()
        {
            foreach (Action action in work.GetConsumingEnumerable())
            {
                action();
            }
        }

        private static void closeBoxes(object sender, EventArgs e)
        {
            foreach (Form form in new ArrayList(Application.OpenForms))
            {
                shown.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                form.Close();
            }
        }

        /// <summary>
        /// Runs action on the editor's thread and returns the texts of the message boxes it showed.
        /// </summary>
        public static List<string> Run(Action action)
        {
            Exception error = null;
            ManualResetEvent done = new ManualResetEvent(false);
            work.Add(delegate
            {
                shown = new List<string>();
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                timer.Interval = 50;
                timer.Tick += new EventHandler(closeBoxes);
                timer.Start();
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    error = e;
                }
                timer.Dispose();
                done.Set();
            });
            done.WaitOne();
            if (error != null)
            {
                throw new TargetInvocationException(error);
            }
            return shown;
        }
    }

    /// <summary>
    /// Loads the plug-ins once for the process, with a file beside the loader that is no assembly.
    /// </summary>
    public class Loaded
    {
        public List<string> Boxes;

        public Loaded()
        {
            string junk = Path.Combine(Path.GetDirectoryName(typeof(WEInit).Assembly.Location), "notAnAssembly.dll");
            File.WriteAllText(junk, "not an assembly");
            Boxes = Editor.Run(new Action(WEInit.load));
            File.Delete(junk);
        }
    }

    /// <summary>
    /// Found by WEInit.load() beside the loader as any plug-in is; records what it is told.
    /// </summary>
    public class Recorder : IWePlugin
    {
        public static List<string> Heard = new List<string>();

        public Version PluginVersion
        {
            get { return new Version("1.0"); }
        }

        public string PluginAuthor
        {
            get { return "Tests"; }
        }

        private IWeNotify notifier;

        public IWeNotify Notifier
        {
            get { return notifier; }
        }

        public IWeNotify RegisterNotify()
        {
            notifier = new PluginNotifier();
            notifier.OnRegisterPlugin += new delegateRegisterPlugin(notifier_OnRegisterPlugin);
            notifier.WindowCreated += new delegateWindowCreated(notifier_WindowCreated);
            notifier.WindowDestroyed += new delegateWindowDestroyed(notifier_WindowDestroyed);
            return notifier;
        }

        public static List<string> About(IntPtr hWnd)
        {
            return Heard.FindAll(delegate(string heard) { return heard.EndsWith("|" + hWnd); });
        }

        private void notifier_OnRegisterPlugin()
        {
            Heard.Add("registered");
        }

        private void notifier_WindowCreated(string className, string windowText, IntPtr hWnd)
        {
            Heard.Add("created " + className + "|" + windowText + "|" + hWnd);
        }

        private void notifier_WindowDestroyed(string className, string windowText, IntPtr hWnd)
        {
            Heard.Add("destroyed " + className + "|" + windowText + "|" + hWnd);
        }
    }
}
