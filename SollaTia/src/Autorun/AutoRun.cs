/*
 * Turns launch-at-logon on and off in two independent ways: an elevated scheduled task named after
 * the product that runs the executable when the console user logs on, and a shortcut in the
 * current user's Startup folder. Each check, enable and disable method touches only its own
 * mechanism, so the caller picks which one applies, and no state is kept between calls. Every
 * method except the scheduled-task check catches its own failures, logs them and shows an error
 * box instead of throwing. A failed shortcut check therefore reports false.
 */
using System;
using Microsoft.Win32.TaskScheduler;
using System.Management;
using System.IO;
using SollaTia.Native;

using WireSock.Core.Native;

using System.Linq;
using SollaTia.Logger;
using SollaTia.Controls.MsgBoxEx;
using SollaTia.Properties;

namespace SollaTia.Autorun
{
    internal class AutoRun
    {
        public static bool IsAutoRunForAdminEnabled()
        {
            using (var taskService = new TaskService())
            {
                // The true argument makes the lookup search every task folder, not just the root;
                // any exception here reaches the caller, unlike in the other methods.
                return taskService.FindTask(ApplicationEx.ProductName, true) != null;
            }
        }
        public static bool IsAutoRunForNonAdminEnabled()
        {
            try
            {
                string startupDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                // This shortcut name must stay the same in the enable and disable methods or the
                // check will miss the file.
                string linkPath = Path.Combine(startupDirectory, ApplicationEx.AppName + ".lnk");
                return File.Exists(linkPath);
            }
            catch (Exception ex)
            {
                // On failure, auto-run is reported as off, so an unreadable Startup folder looks
                // the same as a missing shortcut.
                CommonLoggers.AppLogger.Error("Error checking auto-run status: " + ex.Message);
                MessageBoxEx.Show(Resources.xstrErrorCheckingAutorunStatus + "\n" + ex.Message, ApplicationEx.ProductName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return false;
            }
        }
        public static void EnableAutoRunForAdmin()
        {
            try
            {
                // WMI gives the user signed in at the console, who can differ from the account
                // this elevated process runs under; First throws if the query returns nothing,
                // which is caught below.
                using var computerSystemQuery = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem");
                using var computerSystems = computerSystemQuery.Get();
                string userName = (string)computerSystems.Cast<ManagementBaseObject>().First()["UserName"];
                using (var taskService = new TaskService())
                {
                    TaskDefinition taskDefinition = taskService.NewTask();
                    taskDefinition.RegistrationInfo.Description = "Auto start for " + ApplicationEx.ProductName;
                    taskDefinition.Principal.UserId = userName;
                    // Highest run level starts the program with the user's full elevated rights at
                    // logon.
                    taskDefinition.Principal.RunLevel = TaskRunLevel.Highest;
                    LogonTrigger logonTrigger = new()
                    {
                        UserId = userName
                    };
                    taskDefinition.Triggers.Add(logonTrigger);

                    string path = ApplicationEx.AppFullPath;
                    // A running path that isn't an .exe is swapped for the same-named .exe beside
                    // it, e.g. C:\App\SollaTia.dll becomes C:\App\SollaTia.exe.
                    if (!path.EndsWith(".exe"))
                    {
                        string name = System.IO.Path.GetFileNameWithoutExtension(path);
                        string dir = System.IO.Path.GetDirectoryName(path);
                        // GetDirectoryName returns null for a root path, in which case the
                        // original path is kept.
                        if (dir != null)
                            path = System.IO.Path.Combine(dir, name + ".exe");
                    }
                    taskDefinition.Actions.Add(new ExecAction(path));
                    // Battery and idle settings are cleared so running on battery, unplugging or
                    // leaving idle neither blocks nor stops the launch.
                    taskDefinition.Settings.DisallowStartIfOnBatteries = false;
                    taskDefinition.Settings.StopIfGoingOnBatteries = false;
                    taskDefinition.Settings.WakeToRun = true;
                    taskDefinition.Settings.IdleSettings.StopOnIdleEnd = false;
                    // The task is registered at the root under the product name, the same name the
                    // check searches for and the disable step deletes.
                    taskService.RootFolder.RegisterTaskDefinition(ApplicationEx.ProductName, taskDefinition);
                }
            }
            catch (Exception ex)
            {
                CommonLoggers.AppLogger.Error("Error enabling autorun 1: " + ex.Message);
                MessageBoxEx.Show(Resources.xstrErrorEnablingAutorun + "\n" + ex.Message, ApplicationEx.ProductName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        public static void DisableAutoRunForAdmin()
        {
            try
            {
                using var taskService = new TaskService();
                // False means a missing task is not an error, so disabling twice is harmless.
                taskService.RootFolder.DeleteTask(ApplicationEx.ProductName, false);
            }
            catch (Exception ex)
            {
                CommonLoggers.AppLogger.Error("Error disabling autorun: " + ex.Message);
                MessageBoxEx.Show(Resources.xstrErrorDisablingAutorun + "\n" + ex.Message, ApplicationEx.ProductName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        public static void EnableAutoRunForNonAdmin()
        {
            try
            {
                string shortcutTarget = ApplicationEx.AppFullPath;
                // As for the scheduled task, a running path that is not an .exe points the
                // shortcut at the same-named .exe beside it.
                if (!shortcutTarget.EndsWith(".exe"))
                {
                    string name = System.IO.Path.GetFileNameWithoutExtension(shortcutTarget);
                    string dir = System.IO.Path.GetDirectoryName(shortcutTarget);
                    if (dir != null)
                        shortcutTarget = System.IO.Path.Combine(dir, name + ".exe");
                }
                string startupDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                string linkPath = Path.Combine(startupDirectory, ApplicationEx.AppName + ".lnk");
                // The shortcut file name must match the name checked and deleted elsewhere.
                using (var link = new ShellLink())
                {
                    link.TargetPath = shortcutTarget;
                    link.Save(linkPath);
                }
            }
            catch (Exception ex)
            {
                CommonLoggers.AppLogger.Error("Error enabling auto-run 2: " + ex.Message);
                MessageBoxEx.Show(Resources.xstrErrorEnablingAutorun + "\n" + ex.Message, ApplicationEx.ProductName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        public static void DisableAutoRunForNonAdmin()
        {
            try
            {
                string startupDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                string linkPath = Path.Combine(startupDirectory, ApplicationEx.AppName + ".lnk");
                if (File.Exists(linkPath))
                {
                    File.Delete(linkPath);
                }

                // A second shortcut name is removed the same way, each guarded by an existence
                // check so an absent file is skipped.
                linkPath = Path.Combine(startupDirectory, "wiresocklib.lnk");
                if (File.Exists(linkPath))
                {
                    File.Delete(linkPath);
                }
            }
            catch (Exception ex)
            {
                CommonLoggers.AppLogger.Error("Error disabling auto-run 2: " + ex.Message);
                MessageBoxEx.Show(Resources.xstrErrorDisablingAutorun + "\n" + ex.Message, ApplicationEx.ProductName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }
}
