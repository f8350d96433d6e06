using System;

namespace custom_setup_before
{
    class Program
    {
        static void Main(string[] args)
        {
            // Any failure, such as a process exiting first or access being denied, is swallowed so
            // the installer still proceeds.
            try
            {
                killProcess();
            }
            catch (Exception e)
            {
            }

        }

        static void killProcess()
        {
            System.Diagnostics.Process[] procBySname;

            // Matches by process name without the ".exe" extension, so every running copy named
            // "invoice" is returned, including other users' copies.
            procBySname = System.Diagnostics.Process.GetProcessesByName("invoice");

            // A copy that exits first or denies access is skipped, and the rest are still ended.
            foreach (System.Diagnostics.Process proc in procBySname)
            {
                try
                {
                    proc.Kill();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
