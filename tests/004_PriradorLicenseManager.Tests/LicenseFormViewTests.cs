using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.ManagementConsole;
using SharePointHost;
using Xunit;
using ZaltaVex.Licensing.v3;

namespace Prirador.LicenseManager.Tests
{
    /// <summary>A product's licence class (no licence is made for it: the runtime refuses it).</summary>
    public class TestProductLicense { }

    public class LicenseFormViewTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");

        /// <summary>WinForms needs an X display: without one, a virtual one (Xvfb) is started for this test run.</summary>
        private static Process EnsureDisplay()
        {
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return null;
            var display = ":" + (90 + Process.GetCurrentProcess().Id % 100);
            var xvfb = Process.Start(new ProcessStartInfo("Xvfb", display + " -nolisten tcp") { UseShellExecute = false });
            Thread.Sleep(2000);
            Environment.SetEnvironmentVariable("DISPLAY", display);
            return xvfb;
        }

        [Fact]
        public void SnapInShowsTheLicenceInformationAndTheProductsStatus()
        {
            var xvfb = EnsureDisplay();
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080", "http://127.0.0.1:8081");
            // An empty licence object (no serial number, no limits): what the view shows of a licence, not a licence that passes.
            var node = new LicenseScopeNode { DisplayName = "Prirador Test", ActivatorType = typeof(TestProductLicense), License = new SecureLicense() };
            var form = FormView.Show(node, typeof(LicenseFormView), typeof(LicenseFormViewControl));
            try
            {
                var boxes = form.Controls[0].Controls.Find("textBoxLicenseStatus", true);
                Assert.Equal("Error", boxes[0].Text);
                Assert.Equal(Color.Red, boxes[0].ForeColor);
                Assert.Equal("License Information", ((LogoControl)form.Controls[0].Controls.Find("logoControl", true)[0]).Caption);
            }
            finally
            {
                form.Close();
                if (xvfb != null) xvfb.Kill();
            }
        }
    }
}
