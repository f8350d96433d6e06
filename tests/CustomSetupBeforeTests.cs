/*
 * Checks that the custom_setup_before program in the test output folder ends every running process
 * started from a file named invoice. It must leave another sleep process running and exit with 0
 * whether or not such processes exist.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class CustomSetupBeforeTests
{
    static int RunSetup()
    {
        using Process setup = Process.Start(Path.Combine(AppContext.BaseDirectory, "custom_setup_before"));
        setup.WaitForExit();
        return setup.ExitCode;
    }

    [Fact]
    public void EndsEveryInvoiceProcessAndLeavesOthers()
    {
        string invoice = Path.Combine(Directory.CreateTempSubdirectory().FullName, "invoice");
        // The copy of /bin/sleep differs from the other process only in its file name, so the
        // setup can tell them apart by name alone.
        File.Copy("/bin/sleep", invoice);
        Process[] invoices = { Process.Start(invoice, "60"), Process.Start(invoice, "60") };
        Process other = Process.Start("sleep", "60");
        try
        {
            Assert.Equal(0, RunSetup());
            Assert.All(invoices, p => Assert.True(p.WaitForExit(5000)));
            Assert.False(other.HasExited);
        }
        finally
        {
            // Kills whatever is still running so that a failed assertion does not leave sleeps
            // behind.
            foreach (Process p in new[] { invoices[0], invoices[1], other })
            {
                if (!p.HasExited) p.Kill();
            }
        }
    }

    [Fact]
    public void ExitsWithZeroWhenNoInvoiceRuns()
    {
        Assert.Equal(0, RunSetup());
    }
}
