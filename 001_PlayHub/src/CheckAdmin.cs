/*
 * Checks for administrator rights through the current Windows token's membership in the built-in
 * Administrators role. One helper shows an error and shuts down when the process is not elevated.
 * The other restarts the executable through the shell's runas verb with the same arguments and
 * shuts this instance down.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Windows;

public static class CheckAdmin
{
    public static bool IsRunAsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    public static void AssertAdminOrExit()
    {
        if (!IsRunAsAdministrator())
        {
            MessageBox.Show(
                "Launcher requires administrator privileges to install games.\nExiting...",
                "Please run PlayHub as admin.",
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
            // Shutdown is only requested and the method returns normally, so the caller keeps
            // running until the dispatcher processes the request.
            Application.Current.Shutdown();
        }
    }

    public static bool RelaunchAsAdminIfNeeded()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
        {
            var exePath = Process.GetCurrentProcess().MainModule!.FileName!;
            var psi = new ProcessStartInfo(exePath)
            {
                UseShellExecute = true,
                Verb = "runas",
                // Array form quotes each element independently, preserving empty and spaced arguments.
            };
            // Element zero is the executable path; the remaining arguments are forwarded so the
            // elevated copy receives the same request.
            foreach (var argument in Environment.GetCommandLineArgs().Skip(1))
                psi.ArgumentList.Add(argument);
            try
            {
                // The runas verb needs UseShellExecute; a declined UAC prompt throws and is
                // reported by the catch below.
                Process.Start(psi);
            }
            catch
            {
                MessageBox.Show(
                    "Administrator permission required to continue.",
                    "Elevation Cancelled",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
            Application.Current.Shutdown();
            // False tells the caller to stop startup whether or not the elevated copy started.
            return false;
        }
        return true;
    }
}
