/*
 * Runs on a single-threaded apartment thread, as WPF requires, calls
 * EmbeddedAssemblyResolver.Register first and only then hands control to AudioNote.App.Main.
 */
using System;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Controls.Primitives;
using NAudio.Wave;
using System.Windows.Interop;
using System.Diagnostics;
using System.Windows.Threading;

internal static class AppLauncher
{
    [STAThread]
    [DebuggerNonUserCode()]
    private static void Main()
    {
        EmbeddedAssemblyResolver.Register();
        AudioNote.App.Main();
    }
}
