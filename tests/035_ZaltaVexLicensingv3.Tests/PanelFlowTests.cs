/*
 * Runs a mandatory Registration limit through the licensing UI on a dedicated STA thread, with a
 * WinForms timer on that same thread acting as the user. On each tick the timer looks at the
 * newest open form, records what it shows and presses a button. It submits the first registration
 * panel, acknowledges the refusal and cancels the second panel. The record, the result and the
 * context's last error code are checked only after the thread is joined.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ZaltaVex.Licensing.v3.Tests
{
    /// <summary>The README's example: a registration that may show forms opens the SuperForm, and the refusal shows.</summary>
    public class PanelFlowTests
    {
        /// <summary>WinForms needs an X display: the run's own (DISPLAY), else an Xvfb started here that ends with this process.</summary>
        private static void EnsureDisplay()
        {
            if (Environment.GetEnvironmentVariable("DISPLAY") != null) return;
            // An existing DISPLAY is reused. Otherwise the display number is 200 plus the process
            // id modulo 700, so it lies in :200–:899; for example, process id 1234 gives :734.
            string display = ":" + (200 + Process.GetCurrentProcess().Id % 700);
            var xvfb = Process.Start(new ProcessStartInfo("Xvfb", display + " -screen 0 1024x768x24 -nolisten tcp -terminate") { UseShellExecute = false });
            AppDomain.CurrentDomain.ProcessExit += (s, e) => xvfb.Kill();
            // Gives Xvfb time to come up, and only then sets DISPLAY.
            Thread.Sleep(1500);
            Environment.SetEnvironmentVariable("DISPLAY", display);
        }

        private static Control Find(Control root, Func<Control, bool> match)
        {
            // Depth-first, pre-order search. It returns the root itself if it matches, else the
            // first matching descendant, or null.
            return match(root) ? root : root.Controls.Cast<Control>().Select(c => Find(c, match)).FirstOrDefault(c => c != null);
        }

        private static void Click(Form form, string text)
        {
            ((Button)Find(form, c => c is Button && c.Visible && c.Text == text)).PerformClick();
        }

        [Fact]
        public void RegistrationShowsItsPanelAndTheRefusal()
        {
            EnsureDisplay();
            LicenseServer.RefusingLicenseServer.Start();
            var license = LimitRuleTests.License("<Limit type='Registration' isMandatory='true'><Server address='http://127.0.0.1:8090/Register.asmx' /></Limit>");
            var context = SecureLicenseContext.CreateResolveContext(license);
            var seen = new List<string>();
            ValidationResult result = ValidationResult.Valid;
            var ui = new Thread(() =>
            {
                // The timer belongs to the UI thread, so its ticks run there while the forms that
                // Validate shows pump messages.
                var timer = new System.Windows.Forms.Timer { Interval = 700 };
                timer.Tick += (s, e) =>
                {
                    Form form = Application.OpenForms.Cast<Form>().Last();
                    // A message box carries the refusal: its label's text is recorded before OK
                    // closes it.
                    if (form is MessageBoxEx) { seen.Add(Find(form, c => c is Label).Text); Click(form, "OK"); return; }
                    Control panel = Find(form, c => c is SuperFormPanel && !(c is BlankPanel));
                    if (panel is RegisterOnlinePanel) return; // the request still runs
                    seen.Add(panel.GetType().Name);
                    // The first panel seen gets a name in its first text box and is submitted;
                    // every later panel is cancelled, which ends validation.
                    if (seen.Count == 1) { Find(form, c => c is TextBox).Text = "Demo User"; Click(form, "UI_Register"); }
                    else Click(form, "UI_Cancel");
                };
                timer.Start();
                result = license.Limits.Validate(context);
                timer.Dispose();
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Bounds the flow to one minute; the join also makes the thread's writes to seen and
            // result visible here.
            Assert.True(ui.Join(60000));

            Assert.Equal(new[] { "RegistrationPanel", "E_InvalidSerialOrFailure", "RegistrationPanel" }, seen);
            Assert.Equal(ValidationResult.Invalid, result);
            Assert.Equal("E_NotRegistered", context.LatestValidationRecord.ErrorCode);
        }
    }
}
