/*
 * Loads plugin types from the libraries next to the running assembly and tells them when windows
 * on the loading thread get text or are destroyed. load() creates each type that implements
 * IWePlugin, installs a CBT hook on the current thread if any plugin was found, then registers
 * each plugin's notifier and fires its register event. The hook subclasses each activated window
 * with MyWndProc, which reports WM_SETTEXT to plugins as a window-created notice and then passes
 * the message on. On destruction the window's original procedure is put back and plugins get a
 * destroyed notice. The static lists wndProcs and plugins are shared by all these callbacks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using Shared;

public class WEInit
{
        private const int GWL_WNDPROC = -4;
        private const int WM_CREATE = 1;
        private const int WM_ACTIVATE = 6;
        private const int WM_SETTEXT = 12;
        /// <summary>
        /// One entry per subclassed window handle, added by SubclassHWnd, looked up by MyWndProc
        /// and removed by UnSubclassWindow.
        /// </summary>
        private static List<window> wndProcs = new List<window>();
        private static List<IWePlugin> plugins = new List<IWePlugin>();
        public enum HookType : int
        {
            WH_JOURNALRECORD = 0,
            WH_JOURNALPLAYBACK = 1,
            WH_KEYBOARD = 2,
            WH_GETMESSAGE = 3,
            WH_CALLWNDPROC = 4,
            WH_CBT = 5,
            WH_SYSMSGFILTER = 6,
            WH_MOUSE = 7,
            WH_HARDWARE = 8,
            WH_DEBUG = 9,
            WH_SHELL = 10,
            WH_FOREGROUNDIDLE = 11,
            WH_CALLWNDPROCRET = 12,
            WH_KEYBOARD_LL = 13,
            WH_MOUSE_LL = 14
        }
        public const int HCBT_ACTIVATE = 5;
        public const int HCBT_CREATEWND = 3;
        public const int HCBT_DESTROYWND = 4;
        public delegate int HookProc(int code, IntPtr wParam, IntPtr lParam);
        private static IntPtr hook;
        /// <summary>
        /// Kept in a static field so the delegate given to SetWindowsHookEx stays reachable for as
        /// long as the hook may call it.
        /// </summary>
        private static HookProc hookProc;
        private struct CREATESTRUCT
        {
            internal int lpCreateParams;
            internal int hInstance;
            internal int hMenu;
            internal int hWndParent;
            internal int cy;
            internal int cx;
            internal int y;
            internal int x;
            internal int style;
            internal string lpszName;
            internal string lpszClass;
            internal int ExStyle;
        }
        private delegate int Win32WndProc(IntPtr hWnd, Int32 Msg, int wParam, int lParam);
        private class window
        {
            /// <summary>
            /// Holding the delegate here keeps it alive while the window calls it through the
            /// function pointer made from it.
            /// </summary>
            public Win32WndProc newWndProc = null;
            public IntPtr oldWndProc = IntPtr.Zero;
            public IntPtr hWnd = IntPtr.Zero;
        }

        [DllImport("user32")]
        private static extern IntPtr SetWindowLong(IntPtr hWnd, int nIndex, IntPtr newProc);
        [DllImport("user32")]
        private static extern int CallWindowProc(IntPtr lpPrevWndFunc, IntPtr hWnd, int Msg, int wParam, int lParam);
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetWindowsHookEx(HookType hook, HookProc callback, IntPtr hMod, UInt32 dwThreadId);
        [DllImport("user32.dll")]
        public static extern int CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        public static extern bool UnhookWindowsHookEx(IntPtr hhk);
        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int GetClassName(IntPtr hWnd, System.Text.StringBuilder lpClassName, int nMaxCount);
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder lpString, int nMaxCount);
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern int GetWindowTextLength(IntPtr hWnd);
        /// <summary>
        /// Checks every entry first so a window activated more than once is subclassed only once. A
        /// second SetWindowLong would return MyWndProc itself as the old procedure, and forwarding
        /// would call back into MyWndProc.
        /// </summary>
        private static void SubclassHWnd(IntPtr hWnd)
        {
            bool subclassed = false;
                foreach (window wnd in wndProcs)
                {
                    if (wnd.hWnd == hWnd)
                    {
                        subclassed = true;
                    }
                }
                if (!subclassed)
                {
                    window wnd = new window();
                    wnd.hWnd = hWnd;
                    wnd.newWndProc = new Win32WndProc(MyWndProc);
                    // SetWindowLong returns the procedure being replaced. MyWndProc forwards
                    // messages to it, and UnSubclassWindow puts it back.
                    wnd.oldWndProc = SetWindowLong(hWnd, GWL_WNDPROC, Marshal.GetFunctionPointerForDelegate(wnd.newWndProc));
                    wndProcs.Add(wnd);
                }
        }

        /// <summary>
        /// Finds the entry for hWnd by linear search, stopping at the first match. Every message,
        /// handled or not, is then passed to that entry's saved procedure so the window keeps its
        /// normal behaviour.
        /// </summary>
        private static int MyWndProc(IntPtr hWnd, int Msg, int wParam, int lParam)
        {
            window wnd = null;
            foreach (window iWnd in wndProcs)
            {
                if (iWnd.hWnd == hWnd)
                {
                    wnd = iWnd;
                    break;
                }
            }
            switch (Msg)
            {
                case WM_SETTEXT:
                    string cName = GetCName(hWnd);
                        // For WM_SETTEXT, lParam points to the new text. It is read as an ANSI
                        // string and sent to plugins with the class name as a window-created
                        // notice.
                        string wText = Marshal.PtrToStringAnsi((IntPtr)lParam);
                        callWindowCreateForAllPlugins(cName, wText, hWnd);
                    break;
            }
            return CallWindowProc(wnd.oldWndProc, hWnd, Msg, wParam, lParam);
        }

        /// <summary>
        /// Sizes the buffer to the reported length plus one for the terminating null and passes
        /// that capacity as the maximum count, so the whole current text fits.
        /// </summary>
        public static string GetText(IntPtr hWnd)
        {
            // Allocate correct string length first
            int length = GetWindowTextLength(hWnd);
            System.Text.StringBuilder sb = new System.Text.StringBuilder(length + 1);
            GetWindowText(hWnd, sb, sb.Capacity);
            return sb.ToString();
        }

        public static string GetCName(IntPtr hWnd)
        {
            // Class names longer than this 100-character buffer come back cut to what fits.
            System.Text.StringBuilder className = new System.Text.StringBuilder(100);            
            GetClassName(hWnd, className, className.Capacity);
            return className.ToString();
        }

        private static void callWindowCreateForAllPlugins(string cName,string wText,IntPtr hWnd)
        {
            foreach( IWePlugin plugin in plugins )
            {
                // load() registers plugins one by one, so a window can come and go while a later
                // plugin has no notifier yet.
                if (plugin.Notifier != null)
                {
                    plugin.Notifier._fireWindowCreated(cName,wText,hWnd);
                }
            }
        }

        /// <summary>
        /// For a window whose class name equals the fixed string, only the CBT hook is removed: the
        /// window keeps its subclass and plugins are not told. Any other window first gets its
        /// original procedure back, then its text is read and the destroyed notice goes to every
        /// plugin that has a notifier.
        /// </summary>
        private static void callWindowDestroyedForAllPlugins(IntPtr hWnd)
        {
            string cName = GetCName(hWnd);
            if( cName == "Warcraft III")
            {
                UnhookWindowsHookEx(hook);
                return;
            }
            UnSubclassWindow(hWnd);
            string wText = GetText(hWnd);                            
            foreach (IWePlugin plugin in plugins)
            {
                if (plugin.Notifier != null)
                {
                    plugin.Notifier._fireWindowDestroyed(cName,wText,hWnd);
                }
            }
        }
 
        /// <summary>
        /// Collects matches first and removes them after the loop, because removing from wndProcs
        /// while enumerating it would throw.
        /// </summary>
        private static void UnSubclassWindow(IntPtr hWnd)
        {
            List<window> removeList = new List<window>();
            foreach (window wnd in wndProcs)
            {
                if (wnd.hWnd == hWnd)
                {
                    SetWindowLong(hWnd, GWL_WNDPROC, wnd.oldWndProc);
                    removeList.Add(wnd);
                }
            }
            foreach (window wnd in removeList)
            {
                wndProcs.Remove(wnd);
            }
        }

        /// <summary>
        /// Plugins are created before the hook is set, and the hook is set before RegisterNotify
        /// runs. Because of this order, window notices can reach a plugin whose Notifier is still
        /// null, which the notify methods check for.
        /// </summary>
        public static void load()
        {
            Assembly loaderAssembly = Assembly.GetExecutingAssembly();
            string foldername = loaderAssembly.Location.Replace("file://", "");
            foldername = Path.GetDirectoryName(foldername);
            string[] files = Directory.GetFiles(foldername, "*.dll");
            foreach (string file in files)
            {
                // The loader's own library is skipped so it is not loaded as a plugin.
                if (file != loaderAssembly.Location.Replace("file://", ""))
                {
                    try
                    {
                        Assembly assem = Assembly.LoadFrom(file);
                        Type[] types = assem.GetTypes();
                        foreach (Type type in types)
                        {
                            Type[] interfaces = type.GetInterfaces();
                            foreach (Type ifc in interfaces)
                            {
                                // Matches by interface name alone, so a type is taken if it
                                // implements any interface called IWePlugin. It is then built with
                                // its parameterless constructor and cast.
                                if (ifc.Name == "IWePlugin")
                                {
                                    IWePlugin plugin = (IWePlugin)Activator.CreateInstance(type);
                                    plugins.Add(plugin);
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            // With no plugins loaded, no hook is set, so no window is ever subclassed.
            if (plugins.Count > 0)
            {
                SetWindowCreateHook();
            }
            foreach ( IWePlugin plugin in plugins )
            {
                plugin.RegisterNotify();
                plugin.Notifier._fireRegisterEvent();
            }
        }

        private static void SetWindowCreateHook()
        {
            // A WH_CBT hook with the current thread id and no module handle sees only windows of
            // this thread.
            UInt32 threadId = GetCurrentThreadId();
            hookProc = new HookProc(HookCallback);
            hook = SetWindowsHookEx(HookType.WH_CBT, hookProc, IntPtr.Zero, threadId);
        }

        /// <summary>
        /// For HCBT_ACTIVATE and HCBT_DESTROYWND, wParam is the window handle. Subclassing happens
        /// on first activation, not on creation. The next hook is called for every code, and
        /// returning 0 lets the action go ahead.
        /// </summary>
        private static int HookCallback(int code, IntPtr wParam, IntPtr lParam)
        {
            switch (code)
            {                    
                case HCBT_ACTIVATE:
                    SubclassHWnd(wParam);
                    break;
                case HCBT_DESTROYWND:
                    callWindowDestroyedForAllPlugins(wParam);
                    break;
            }
            CallNextHookEx(hook, code, wParam, lParam);
            return 0;
        }
}
