/*
 * Defines the contract between the editor-side loader and its plug-ins. A plug-in reports its
 * version and author, and RegisterNotify hands the host an IWeNotify. The host raises the
 * register, window-created and window-destroyed events through that notifier's _fire methods.
 * PluginNotifier is a ready implementation of IWeNotify that a plug-in can subscribe its own
 * handlers to.
 */
using System;

namespace Shared
{
    public delegate void delegateRegisterPlugin();
    public delegate void delegateWindowCreated(string className, string windowText, IntPtr hWnd);
    public delegate void delegateWindowDestroyed(string className, string windowText, IntPtr hWnd);

    public interface IWePlugin
    {
        Version PluginVersion { get; }
        string PluginAuthor { get; }
        IWeNotify Notifier { get; }
        IWeNotify RegisterNotify();
    }

    public interface IWeNotify
    {
        event delegateRegisterPlugin OnRegisterPlugin;
        event delegateWindowCreated WindowCreated;
        event delegateWindowDestroyed WindowDestroyed;
        void _fireRegisterEvent();
        void _fireWindowCreated(string className, string windowText, IntPtr hWnd);
        void _fireWindowDestroyed(string className, string windowText, IntPtr hWnd);
    }

    public class PluginNotifier : IWeNotify
    {
        public event delegateRegisterPlugin OnRegisterPlugin;
        public event delegateWindowCreated WindowCreated;
        public event delegateWindowDestroyed WindowDestroyed;

        public void _fireRegisterEvent()
        {
            // With no handler attached the event field is null and invoking it would throw
            // NullReferenceException, so firing an event nobody listens to does nothing. An
            // exception from a handler reaches the caller of the _fire method.
            if (OnRegisterPlugin != null)
            {
                OnRegisterPlugin();
            }
        }

        public void _fireWindowCreated(string className, string windowText, IntPtr hWnd)
        {
            if (WindowCreated != null)
            {
                WindowCreated(className, windowText, hWnd);
            }
        }

        public void _fireWindowDestroyed(string className, string windowText, IntPtr hWnd)
        {
            if (WindowDestroyed != null)
            {
                WindowDestroyed(className, windowText, hWnd);
            }
        }
    }
}
