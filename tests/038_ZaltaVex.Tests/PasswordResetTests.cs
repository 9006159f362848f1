/*
 * Tests the password reset web part against the hosted farm, a separate LDAP server process and
 * small loopback listeners. Every test calls Start first, because Start replaces the static
 * HttpContext and SPContext, brings up the farm and starts a background HTTP listener that serves
 * files from the host's layouts folder. The tests reach the form's non-public members by
 * reflection. CreateForm and OnPreRender set up the captcha. Reset takes an account, three
 * answers, a mailed code and a captcha reply, and returns the message the user would see. SendCode
 * mails a code, which a one-message SMTP sink catches. Test parallelization is turned off because
 * all tests share the static contexts and the farm.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SharePoint.PasswordResetWebpart.Tests
{
    public class PasswordResetTests
    {
        /// <summary>
        /// Resolves four folders up from the test output directory to the host's stub tree. The
        /// listener serves layouts files from it, and the runtime uses it as the application root.
        /// </summary>
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        /// <summary>
        /// Instance members of any visibility, used to reach the non-public methods, fields and
        /// properties of the web part and of Control.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>The farm on a free loopback port where a tiny listener serves the layouts images (GetCaptcha fetches captcha3.jpg from its web).</summary>
        private static StringWriter Output;

        private static string Start(string query)
        {
            // Binding to port 0 lets the OS pick a free loopback port. The probe is stopped at
            // once so the HttpListener below can take the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(() =>
            {
                // GetContext blocks until a request arrives, so this loop runs on a background
                // thread that does not keep the test process alive.
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    // Maps the path after /_layouts/ onto the host's 14\TEMPLATE\LAYOUTS folder.
                    // For example, /_layouts/15/x/a.jpg is read from LAYOUTS/15/x/a.jpg.
                    var file = Path.Combine(HostRoot, "14", "TEMPLATE", "LAYOUTS", context.Request.Url.AbsolutePath.Substring("/_layouts/".Length));
                    var bytes = File.ReadAllBytes(file);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            // The farm's URL is the listener's URL without its trailing slash, so a request for a
            // file under the web's layouts folder reaches this listener.
            HostRuntime.Start(HostRoot, url.TrimEnd('/'));
            // These AppDomain values give HttpRuntime an application virtual path of / and a
            // physical path at the host root, which HttpContext needs when running outside a web
            // server.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            // The request goes to the captcha handler with the caller's query string, and the
            // response writes into Output, which the tests read back.
            HttpContext.Current = new HttpContext(new HttpRequest("", url + "_layouts/15/Prirador.PasswordResetWebpart/GetCaptcha.ashx", query), new HttpResponse(Output = new StringWriter()));
            // SPContext is set after the new HttpContext so that the part and the handler see the
            // hosted site's root web as their current web.
            SPContext.Current = new SPContext(HostRuntime.Site, HostRuntime.Site.RootWeb);
            return url;
        }

        [Fact]
        public void CaptchaRoundTripAnswersAJpeg()
        {
            // CaptchaUrl is a private static helper. Given the answer K7P2Q, it yields the handler
            // URL whose query GetCaptcha reads.
            var url = (string)typeof(PasswordResetWebpart).GetMethod("CaptchaUrl", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { "K7P2Q" });
            // Start runs here because it resets HttpContext.Current and the farm, and the next
            // line then replaces the context with a worker-request one.
            Start("");
            // A worker request, so that the handler's bytes reach a writer when the response is flushed.
            HttpContext.Current = new HttpContext(new System.Web.Hosting.SimpleWorkerRequest("/", Path.GetFullPath(HostRoot), "_layouts/15/Prirador.PasswordResetWebpart/GetCaptcha.ashx", url.Substring(url.IndexOf('?') + 1), Output = new StringWriter()));
            // The site context is set again for the worker-request context just created.
            SPContext.Current = new SPContext(HostRuntime.Site, HostRuntime.Site.RootWeb);
            new GetCaptcha().ProcessRequest(HttpContext.Current);
            Assert.Equal("image/jpeg", HttpContext.Current.Response.ContentType);
            HttpContext.Current.Response.Flush();
            // Flushing pushes the buffered image bytes through the worker request into Output.
            // More than 100 characters shows that an image body was written, not just an empty
            // reply.
            Assert.True(Output.ToString().Length > 100);
        }

        /// <summary>What the control's view state holds, which travels to the browser.</summary>
        private static object[] ViewStateOf(Control control)
        {
            // ViewState is protected on Control, so it is read by reflection. Its values are what
            // the page would serialize into its hidden view-state field.
            var state = (System.Web.UI.StateBag)typeof(Control).GetProperty("ViewState", Members).GetValue(control);
            // Only the values are returned, one per key, so the assertions can check that no
            // secret ended up among them.
            return state.Keys.Cast<string>().Select(key => state[key]).ToArray();
        }

        /// <summary>The captcha's answer as the image shows it: GetCaptcha's reading of the token that the form's image carries.</summary>
        private static string CaptchaShown(PasswordResetWebpart part)
        {
            // OnPreRender is invoked directly. The test relies on it to render the captcha image
            // markup into the private captchaImage literal.
            typeof(PasswordResetWebpart).GetMethod("OnPreRender", Members).Invoke(part, new object[] { EventArgs.Empty });
            var image = ((LiteralControl)typeof(PasswordResetWebpart).GetField("captchaImage", Members).GetValue(part)).Text;
            // The image tag's URL carries CaptchaText=token inside single quotes. The match stops
            // at the closing quote, and the value is URL-decoded back to base64.
            var token = HttpUtility.UrlDecode(Regex.Match(image, "CaptchaText=([^']+)").Groups[1].Value);
            // The base64 token is decoded to bytes and passed to the assembly's internal
            // CaptchaCrypto.DecryptToString, which yields the plain answer.
            return (string)typeof(PasswordResetWebpart).Assembly.GetType("CaptchaCrypto").GetMethod("DecryptToString", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { Convert.FromBase64String(token) });
        }

        [Fact]
        public void TheCaptchasAnswerStaysOnTheServerAndServesOneTry()
        {
            Start("");
            using (var ldap = new Slapd())
            {
                // ShowCaptcha turns the captcha on. With Question1 set and ADCustomField1 =
                // description, the answers are compared against the directory's description
                // attribute.
                var part = new PasswordResetWebpart { DomainNameText = "127.0.0.1:" + ldap.Port + "/dc=example,dc=org", ShowCaptcha = true, Question1 = "Pet?", ADCustomField1 = "description" };
                // CreateForm builds the form controls, including the captchaImage literal that
                // OnPreRender fills.
                typeof(PasswordResetWebpart).GetMethod("CreateForm", Members).Invoke(part, null);
                var reset = typeof(PasswordResetWebpart).GetMethod("Reset", Members);
                var answer = CaptchaShown(part);
                // Five characters is the length the test expects of a drawn answer.
                Assert.Equal(5, answer.Length);
                Assert.DoesNotContain(answer, ViewStateOf(part));
                // Reset's arguments are the account, three answers, a mailed code and the captcha
                // reply. A wrong reply is refused before any answer is checked.
                Assert.Equal("The code in the picture does not match.", reset.Invoke(part, new object[] { "jdoe", new string[3], null, "WRONG" }));
                // The previously correct answer is now refused as well, because the failed try
                // used up that captcha. An answer therefore serves only one attempt.
                Assert.Equal("The code in the picture does not match.", reset.Invoke(part, new object[] { "jdoe", new string[3], null, answer }));
                // A freshly drawn answer passes the captcha check, so the call reaches the
                // security question, which the empty answers fail.
                Assert.Equal("The answers do not match.", reset.Invoke(part, new object[] { "jdoe", new string[3], null, CaptchaShown(part) }));
            }
        }

        [Fact]
        public void ASeededUserAnsweringTheQuestionGetsANewPasswordThatBinds()
        {
            Start("");
            using (var ldap = new Slapd())
            {
                var directory = "127.0.0.1:" + ldap.Port + "/dc=example,dc=org";
                // The admin account is the bind used to write the new password. AllowResetFromOUs
                // names ou=Staff, where both seeded users live.
                var part = new PasswordResetWebpart
                {
                    DomainNameText = directory, AccountNameText = "cn=admin,dc=example,dc=org", PasswordText = "secret",
                    AllowResetFromOUs = "ou=Staff", Question1 = "Name of your first pet?", ADCustomField1 = "description", ValidUser = true
                };
                var reset = typeof(PasswordResetWebpart).GetMethod("Reset", Members);
                // Behind the check: the form's Reset button.
                Assert.Equal("The answers do not match.", reset.Invoke(part, new object[] { "jdoe", new[] { "Tom", null, null }, null, null }));
                // The settings' "valid user" check: an account without a valid mail is not reset.
                Assert.Equal("This account has no valid e-mail address.", reset.Invoke(part, new object[] { "kroe", new[] { "rex", null, null }, null, null }));
                // jdoe's description is Rex, so accepting the reply rex shows the test expects
                // answers to be compared without regard to case.
                var answer = (string)reset.Invoke(part, new object[] { "jdoe", new[] { "rex", null, null }, null, null });
                Assert.StartsWith("Your new password: ", answer);
                // The new password is the text that follows the fixed prefix in Reset's reply.
                var password = answer.Substring("Your new password: ".Length);
                // AuthenticationTypes.None makes a simple bind as jdoe's DN. FindOne forces the
                // bind, so a wrong password throws instead of returning null.
                Func<string, System.DirectoryServices.SearchResult> bindAs = secret => new System.DirectoryServices.DirectorySearcher(new System.DirectoryServices.DirectoryEntry(
                    "LDAP://" + directory, "uid=jdoe,ou=Staff,dc=example,dc=org", secret, System.DirectoryServices.AuthenticationTypes.None), "(uid=jdoe)").FindOne();
                Assert.NotNull(bindAs(password));
                // The seeded old-secret no longer binds, so the reset replaced the old password.
                Assert.ThrowsAny<Exception>(() => bindAs("old-secret"));
                // An account that is not in the directory gets its own message, whatever answers
                // are given.
                Assert.Equal("Unknown account.", reset.Invoke(part, new object[] { "nobody", new string[3], null, null }));
            }
        }

        [Fact]
        public void AMailedCodeResetsThePasswordAndMailsIt()
        {
            Start("");
            var app = HostRuntime.Site.WebApplication;
            var sink = new TcpListener(IPAddress.Any, 0);
            sink.Start();
            // A mail service instance is set on the shared web application, and the finally block
            // clears it so later tests start without one.
            app.OutboundMailServiceInstance = new Microsoft.SharePoint.Administration.SPOutboundMailServiceInstance();
            // The farm's outbound mail goes to the sink's port. The sink listens on all
            // interfaces.
            app.OutboundMailPort = ((IPEndPoint)sink.LocalEndpoint).Port;
            try
            {
                using (var ldap = new Slapd())
                {
                    var directory = "127.0.0.1:" + ldap.Port + "/dc=example,dc=org";
                    // ShowPassToUser is off, so Reset's reply only reports that the password was
                    // mailed, and the test reads the password from the second mail.
                    var part = new PasswordResetWebpart
                    {
                        DomainNameText = directory, AccountNameText = "cn=admin,dc=example,dc=org", PasswordText = "secret",
                        Mode = 1, ConfirmationEmailMessage = true, ShowPassToUser = false, Subject = "Password reset"
                    };
                    // Behind the check: the form's "Send code" button, then Reset with the code from the mail.
                    var mail = Task.Run(() => ReceiveOneMail(sink));
                    // The sink task is already waiting, because AcceptTcpClient blocks, when
                    // SendCode connects to send its mail.
                    typeof(PasswordResetWebpart).GetMethod("SendCode", Members).Invoke(part, new object[] { "jdoe" });
                    // Ten seconds bounds the wait, so a mail that never arrives fails the test
                    // instead of hanging it.
                    Assert.True(mail.Wait(10000));
                    // The recipient is jdoe's mail attribute from the seeded directory.
                    Assert.Contains("RCPT TO:<jdoe@example.org>", mail.Result);
                    // The code is the digits after the fixed text in the mail body. For example,
                    // "Your confirmation code: 123456" gives 123456.
                    var code = Regex.Match(mail.Result, @"Your confirmation code: (\d+)").Groups[1].Value;
                    Assert.Equal(6, code.Length);
                    // No view-state value may contain the code, so the code cannot be read back
                    // from the page.
                    Assert.DoesNotContain(ViewStateOf(part), value => value.ToString().Contains(code));
                    var reset = typeof(PasswordResetWebpart).GetMethod("Reset", Members);
                    // A wrong code is refused, and the password stays unchanged.
                    Assert.Equal("The confirmation code does not match.", reset.Invoke(part, new object[] { "jdoe", null, "000000", null }));
                    // A fresh sink task is started for the password mail, because each call
                    // handles only one connection.
                    mail = Task.Run(() => ReceiveOneMail(sink));
                    Assert.Equal("Your password was reset and mailed to you.", reset.Invoke(part, new object[] { "jdoe", null, code, null }));
                    Assert.True(mail.Wait(10000));
                    var password = Regex.Match(mail.Result, @"Your new password: (\S+)").Groups[1].Value;
                    // The mailed password binds as jdoe, which shows it was written to the
                    // directory.
                    Assert.NotNull(new System.DirectoryServices.DirectorySearcher(new System.DirectoryServices.DirectoryEntry(
                        "LDAP://" + directory, "uid=jdoe,ou=Staff,dc=example,dc=org", password, System.DirectoryServices.AuthenticationTypes.None), "(uid=jdoe)").FindOne());
                }
            }
            finally { sink.Stop(); app.OutboundMailServiceInstance = null; }
        }

        /// <summary>A one-message SMTP sink: the session as the client sent it.</summary>
        private static string ReceiveOneMail(TcpListener listener)
        {
            // Handles exactly one client connection. The listener stays open for the next call.
            using (var client = listener.AcceptTcpClient())
            using (var stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                // SMTP lines end in CRLF, and AutoFlush sends each reply at once so the client is
                // never left waiting for it.
                var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                var log = new StringBuilder();
                // The 220 greeting goes first, because the client sends nothing until it arrives.
                writer.WriteLine("220 sink");
                for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    log.AppendLine(line);
                    // The verb is the first four characters upper-cased, so "mail FROM:<x>" gives
                    // MAIL. Lines shorter than four characters are used whole.
                    var verb = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line.ToUpperInvariant();
                    if (verb == "DATA")
                    {
                        // After the 354 reply, the client sends the message until a line holding
                        // only a dot. Those lines are logged too, so the log includes the headers
                        // and the body.
                        writer.WriteLine("354 go on");
                        while ((line = reader.ReadLine()) != null && line != ".") log.AppendLine(line);
                        writer.WriteLine("250 queued");
                    }
                    else if (verb == "QUIT") { writer.WriteLine("221 bye"); break; }
                    else writer.WriteLine("250 ok");
                }
                // The log holds only what the client sent, not the sink's replies.
                return log.ToString();
            }
        }

        [Fact]
        public void UnlicensedTheWebPartShowsItsNoticeOnly()
        {
            Start("");
            // The part needs a page. The page's private _context field is set by reflection
            // because the page never runs through the request pipeline.
            var page = new Page { AppRelativeVirtualPath = "~/WebPartPage.aspx" };
            typeof(Page).GetField("_context", Members).SetValue(page, HttpContext.Current);
            var part = new PasswordResetWebpart { ID = "reset" };
            page.Controls.Add(part);
            // CreateChildControls is protected on Control and is invoked directly to build the
            // part as a page would.
            typeof(Control).GetMethod("CreateChildControls", Members).Invoke(part, null);
            Assert.Contains("Your License of Prirador Password Reset for SharePoint 2013 is expired.", ((HtmlGenericControl)part.FindControl("divLicense")).InnerHtml);
            // No account box exists, so the reset form was not built at all.
            Assert.Null(part.FindControl("account"));
            // The registration feature ran at host start.
            Assert.Contains(new Prirador.Licensing.Registration.ProductRegistration().GetProductsFromFarm(), p => p.Name == "Prirador Password Reset for SharePoint 2013");
        }
    }
}
