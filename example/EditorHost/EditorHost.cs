using System;
using System.Runtime.InteropServices;

/// <summary>
/// Does the editor's part for WEInit: it loads the plug-ins, then opens and closes windows
/// through the user32 stand-in in stubs/, as the editor's own window code would.
/// </summary>
public class EditorHost
{
    public const string MainWindowClass = "Warcraft III";
    public const string AboutCaption = "About Warcraft III World Editor UMS";

    [DllImport("user32")]
    public static extern IntPtr CreateWindow(string className, string title);
    [DllImport("user32")]
    public static extern void SetActiveWindow(IntPtr hWnd);
    [DllImport("user32")]
    public static extern void SetWindowText(IntPtr hWnd, string text);
    [DllImport("user32")]
    public static extern void DestroyWindow(IntPtr hWnd);

    public static void Main()
    {
        WEInit.load();
        IntPtr mainWindow = CreateWindow(MainWindowClass, "");
        SetActiveWindow(mainWindow);
        SetWindowText(mainWindow, "World Editor");
        IntPtr dialog = CreateWindow("#32770", "");
        SetActiveWindow(dialog);
        SetWindowText(dialog, AboutCaption);
        DestroyWindow(dialog);
        DestroyWindow(mainWindow);
    }
}
