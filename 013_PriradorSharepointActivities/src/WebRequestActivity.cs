/*
 * Sends an HTTP request from a SharePoint workflow and stores the reply's status code and body in
 * the HttpStatusCode and Response properties. Designer-bound inputs are held as workflow
 * dependency properties. Execute checks the license first. It then sets ExecutionContext only
 * while ExecActivity runs. ExecActivity builds the request from WebUrl, User, Password, Method and
 * Headers, with Headers parsed by SetRequestHeaders. It writes PostData either as UTF-8 text or,
 * when Mode is 1, as the bytes of a file found through SharePoint, the local disk or a URL. HTTP
 * error replies are captured as results rather than thrown.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Diagnostics;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.Activities;
using System.Workflow.Runtime;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WorkflowActions;
using Prirador.Sharepoint.Activities.Utils;

namespace Prirador.Sharepoint.Activities
{
	[global::System.ComponentModel.LicenseProviderAttribute(typeof(global::ZaltaVex.Licensing.v3.SecureLicenseManager))]
	public class WebRequestActivity : BaseSharepointActivity
	{
		/// <summary>
		/// Workflow context whose Web is used in file mode to find the SharePoint file named by
		/// PostData.
		/// </summary>
		public static readonly DependencyProperty __ContextProperty =
			DependencyProperty.Register("__Context", typeof(WorkflowContext), typeof(WebRequestActivity));

		[Description("Current SharePoint Site")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public WorkflowContext __Context
		{
			get
			{
				return ((WorkflowContext)(base.GetValue(__ContextProperty)));
			}
			set
			{
				base.SetValue(__ContextProperty, value);
			}
		}

		public static readonly DependencyProperty __ListIdProperty =
			DependencyProperty.Register("__ListId", typeof(System.String),
										typeof(WebRequestActivity));

		[Description("ID of the list we are working with")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public string __ListId
		{
			get
			{
				return ((string)(base.GetValue(__ListIdProperty)));
			}
			set
			{
				base.SetValue(__ListIdProperty, value);
			}
		}

		public static readonly DependencyProperty __ListItemProperty =
			DependencyProperty.Register("__ListItem", typeof(System.Int32),
										typeof(WebRequestActivity));

		[Description("ID of the list item we are working with")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public int __ListItem
		{
			get
			{
				return ((int)(base.GetValue(__ListItemProperty)));
			}
			set
			{
				base.SetValue(__ListItemProperty, value);
			}
		}

		/// <summary>
		/// Passed through ProcessStringField before the request is created.
		/// </summary>
		public static readonly DependencyProperty WebUrlProperty =
			DependencyProperty.Register("WebUrl", typeof(string), typeof(WebRequestActivity));

		[Description("Url of the html to sent http post")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public string WebUrl
		{
			get
			{
				return ((string)(base.GetValue(WebUrlProperty)));
			}
			set
			{
				base.SetValue(WebUrlProperty, value);
			}
		}

		public static readonly DependencyProperty MethodProperty =
			DependencyProperty.Register("Method", typeof(string), typeof(WebRequestActivity));

		[Description("Method")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public string Method
		{
			get
			{
				return ((string)(base.GetValue(MethodProperty)));
			}
			set
			{
				base.SetValue(MethodProperty, value);
			}
		}

		/// <summary>
		/// One header per line in "Name: value" form; passed through ProcessStringField before
		/// parsing.
		/// </summary>
		public static readonly DependencyProperty HeadersProperty =
			DependencyProperty.Register("Headers", typeof(string), typeof(WebRequestActivity));

		[Description("Post http headers")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public string Headers
		{
			get
			{
				return ((string)(base.GetValue(HeadersProperty)));
			}
			set
			{
				base.SetValue(HeadersProperty, value);
			}
		}

		/// <summary>
		/// Request body text or, when Mode is 1, a reference to a file whose bytes become the body.
		/// </summary>
		public static readonly DependencyProperty PostDataProperty =
			DependencyProperty.Register("PostData", typeof(string), typeof(WebRequestActivity));

		[Description("Post request data")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public string PostData
		{
			get
			{
				return ((string)(base.GetValue(PostDataProperty)));
			}
			set
			{
				base.SetValue(PostDataProperty, value);
			}
		}

		/// <summary>
		/// Accepts "name@domain" or "domain\name"; ExecActivity splits either form into user name
		/// and domain.
		/// </summary>
		public static readonly DependencyProperty UserProperty =
			DependencyProperty.Register("User", typeof(string), typeof(WebRequestActivity));

		[Description("User")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public string User
		{
			get
			{
				return ((string)(base.GetValue(UserProperty)));
			}
			set
			{
				base.SetValue(UserProperty, value);
			}
		}

		public static readonly DependencyProperty PasswordProperty =
			DependencyProperty.Register("Password", typeof(string), typeof(WebRequestActivity));

		[Description("Password")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public string Password
		{
			get
			{
				return ((string)(base.GetValue(PasswordProperty)));
			}
			set
			{
				base.SetValue(PasswordProperty, value);
			}
		}

		/// <summary>
		/// Only the value 1 selects file mode; any other value sends PostData as text.
		/// </summary>
		public static readonly DependencyProperty ModeProperty =
			DependencyProperty.Register("Mode", typeof(Int32), typeof(WebRequestActivity));

		[Description("Mode")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public Int32 Mode
		{
			get
			{
				return ((Int32)(base.GetValue(ModeProperty)));
			}
			set
			{
				base.SetValue(ModeProperty, value);
			}
		}

		/// <summary>
		/// Filled from the HTTP reply, including error replies; a response that is not HTTP yields
		/// 200.
		/// </summary>
		public static readonly DependencyProperty HttpStatusCodeProperty =
			DependencyProperty.Register("HttpStatusCode", typeof(Int32), typeof(WebRequestActivity));

		[Description("HttpStatusCode")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public Int32 HttpStatusCode
		{
			get
			{
				return ((Int32)(base.GetValue(HttpStatusCodeProperty)));
			}
			set
			{
				base.SetValue(HttpStatusCodeProperty, value);
			}
		}

		public static readonly DependencyProperty ResponseProperty =
			DependencyProperty.Register("Response", typeof(string), typeof(WebRequestActivity));

		[Description("Response")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public string Response
		{
			get
			{
				return ((string)(base.GetValue(ResponseProperty)));
			}
			set
			{
				base.SetValue(ResponseProperty, value);
			}
		}

		public WebRequestActivity()
		{
			// Sets the activity name to "WebRequest".
			InitializeComponent();
		}

		protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
		{
			VLicense lvl = new VLicense();
			// A failed license check closes the activity without sending any request.
			if (!lvl.CheckLicense(this, executionContext, true))
				// Closed means that validation activity execution
				return ActivityExecutionStatus.Closed;

			try
			{
				// Set the current execution context
				ExecutionContext = executionContext;
				ExecActivity();
			}
			catch (System.Exception ex)
			{
				// The exception is traced and logged, then rethrown so the workflow sees the
				// fault; base.Execute is not reached.
				Trace.WriteLine(ex.ToString());
				LogException(ex);
				throw;
			}
			finally
			{
				// Unset the current execution context
				ExecutionContext = null;
			}

			// Reached only when ExecActivity completes, including when an HTTP error status was
			// captured.
			return base.Execute(executionContext);
		}

		private void ExecActivity()
		{
			var webRequest = WebRequest.Create(ProcessStringField(WebUrl));

			// Explicit credentials need a non-empty User and a non-null Password, so an empty
			// password string still counts. Otherwise the process's default network credentials
			// are sent.
			if (!string.IsNullOrEmpty(User) && this.Password != null)
			{
				string domain = User.Trim();
				string authority = string.Empty;

				if (domain.Contains("@"))
				{
					if (string.IsNullOrEmpty(authority))
						authority = domain.Substring(domain.IndexOf('@') + 1);
					domain = domain.Substring(0, domain.IndexOf('@'));
				}
				else if (domain.Contains("\\"))
				{
					if (string.IsNullOrEmpty(authority))
						authority = domain.Substring(0, domain.IndexOf('\\'));
					domain = domain.Substring(domain.IndexOf('\\') + 1);
				}
				webRequest.Credentials = new NetworkCredential(domain, this.Password, authority);
			}
			else
			{
				webRequest.Credentials = CredentialCache.DefaultNetworkCredentials;
			}
			// The method is upper-cased, so "get" becomes "GET"; a null or empty Method means
			// POST.
			if (!string.IsNullOrEmpty(Method))
			{
				webRequest.Method = Method.ToUpper();
			}
			else
			{
				webRequest.Method = "POST";
			}
			if (!string.IsNullOrEmpty(Headers))
			{
				SetRequestHeaders(webRequest, ProcessStringField(Headers));
			}

			// Method, credentials and headers are all set before GetRequestStream, because
			// HttpWebRequest rejects changes to them once the body has started. A body is written
			// only when the processed PostData is non-empty.
			string postData = ProcessStringField(PostData);
			if (!string.IsNullOrEmpty(postData))
			{
				using (Stream requestStream = webRequest.GetRequestStream())
				{
					if (this.Mode == 1 /* file */)
					{
						// Lookup order is fixed: a SharePoint file first, then an existing local
						// file that passes IsInFilesFolder, then an absolute URL that passes
						// IsWebUrl. Anything else throws NotSupportedException.
						var attFile = SharePointWorkflowHelpers.GetFileAsUser(__Context.Web, this, postData);
						if (attFile != null)
						{
							// The whole file is loaded into memory before it is copied into the
							// request body.
							var fileData = attFile.OpenBinary();
							requestStream.Write(fileData, 0, fileData.Length);
						}
						else if (System.IO.File.Exists(postData) && SharePointWorkflowHelpers.IsInFilesFolder(postData))
						{
							using (Stream stream = System.IO.File.OpenRead(postData))
							{
								byte[] data = SharePointWorkflowHelpers.ReadStreamToBytes(stream);
								requestStream.Write(data, 0, data.Length);
							}
						}
						else if (System.Uri.IsWellFormedUriString(postData, UriKind.Absolute) && SharePointWorkflowHelpers.IsWebUrl(postData))
						{
							WebRequest file = WebRequest.Create(postData);
							// Farm URLs are fetched with the default network credentials; other
							// URLs get no credentials set here.
							if (SharePointWorkflowHelpers.IsFarmUrl(postData))
							{
								file.Credentials = CredentialCache.DefaultNetworkCredentials;
							}
							WebResponse webResponse = file.GetResponse();
							using (Stream stream = webResponse.GetResponseStream())
							{
								byte[] data = SharePointWorkflowHelpers.ReadStreamToBytes(stream);
								requestStream.Write(data, 0, data.Length);
							}
						}
						else
						{
							throw new NotSupportedException("Could not process '" + postData + "' url.");
						}
					}
					else {
						// UTF8Encoding(false) writes no byte order mark. Disposing the writer
						// flushes the body and closes the request stream before GetResponse.
						using (StreamWriter writer = new StreamWriter(requestStream, new UTF8Encoding(false)))
						{
							writer.Write(postData);
						}
					}
				}
			}
			try
			{
				using (WebResponse webResponse = webRequest.GetResponse())
				{
					// A non-HTTP WebRequest, for example one for a file: URI, has no status code,
					// so 200 is recorded.
					if (webResponse is HttpWebResponse)
					{
						this.HttpStatusCode = (int)((HttpWebResponse)webResponse).StatusCode;
					}
					else {
						this.HttpStatusCode = 200;
					}
					using (Stream stream = webResponse.GetResponseStream())
					{
						// The true argument lets byte order marks choose the decoding; otherwise
						// UTF-8 is used.
						using (StreamReader reader = new StreamReader(stream, true))
						{
							this.Response = reader.ReadToEnd();
						}
					}
				}
			}
			catch (WebException wex)
			{
				// HttpWebRequest throws WebException for 4xx and 5xx replies but attaches the
				// response. For example, a 404 yields HttpStatusCode 404, the error body becomes
				// Response, and the activity completes normally.
				if (wex.Response is HttpWebResponse)
				{
					this.HttpStatusCode = (int)((HttpWebResponse)wex.Response).StatusCode;
					using (Stream stream = wex.Response.GetResponseStream())
					{
						using (StreamReader reader = new StreamReader(stream, true))
						{
							this.Response = reader.ReadToEnd();
						}
					}
				}
				else {
					// Failures with no HTTP reply, such as timeouts or name-resolution errors, are
					// rethrown to Execute.
					throw;
				}
			}
		}

		/// <summary>
		/// Populates the HTTP properties of the given web request.
		/// </summary>
		/// <param name="webRequest">Web request.</param>
		/// <param name="headers">String of headers.</param>
		internal static void SetRequestHeaders(WebRequest webRequest, string headers)
		{
			if (webRequest == null) throw new ArgumentNullException("webRequest");
			// Empty header text is a no-op, so an empty processed Headers value is harmless.
			if (string.IsNullOrEmpty(headers)) return;

			// Splitting on both CR and LF with empty entries removed turns "Accept:
			// text/html\r\nX-Key: 1" into two entries, with no blank entry from CRLF.
			foreach (string header in headers.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
			{
				// Restricted headers must be set through their properties, because Headers.Add
				// rejects them. Matching is a case-sensitive prefix that includes the colon, so
				// "accept: x" falls through to Headers.Add.
				if (header.StartsWith("Accept:"))
				{
					((HttpWebRequest)webRequest).Accept = header.Substring("Accept:".Length).Trim();
				}
				else if (header.StartsWith("Connection:"))
				{
					((HttpWebRequest)webRequest).Connection = header.Substring("Connection:".Length).Trim();
				}
				else if (header.StartsWith("Content-Type:"))
				{
					// Text after the colon is trimmed, so "Content-Type:  text/xml" sets
					// "text/xml".
					webRequest.ContentType = header.Substring("Content-Type:".Length).Trim();
				}
				else if (header.StartsWith("Content-Length:"))
				{
					// long.Parse throws FormatException when the value is not a whole number.
					webRequest.ContentLength = long.Parse(header.Substring("Content-Length:".Length).Trim());
				}
				else if (header.StartsWith("Date:"))
				{
					// ignored
				}
				else if (header.StartsWith("Expect:"))
				{
					((HttpWebRequest)webRequest).Expect = header.Substring("Expect:".Length).Trim();
				}
				else if (header.StartsWith("Host:"))
				{
					// ignored
				}
				else if (header.StartsWith("If-Modified-Since:"))
				{
					((HttpWebRequest)webRequest).IfModifiedSince = DateTime.Parse(header.Substring("If-Modified-Since:".Length).Trim());
				}
				else if (header.StartsWith("User-Agent:"))
				{
					((HttpWebRequest)webRequest).UserAgent = header.Substring("User-Agent:".Length).Trim();
				}
				else if (header.StartsWith("Referer:"))
				{
					((HttpWebRequest)webRequest).Referer = header.Substring("Referer:".Length).Trim();
				}
				else if (header.StartsWith("Proxy-Connection:"))
				{
					// Proxy-Connection lines are dropped, as are Date and Host lines, so none of
					// the three reaches the request.
					continue;
				}
				else {
					// Headers.Add(string) expects "name:value" and throws ArgumentException for a
					// line without a colon.
					webRequest.Headers.Add(header);
				}
			}
		}

		/// <summary>
		/// Sets the default activity name shown in the workflow.
		/// </summary>
		[DebuggerNonUserCode]
		private void InitializeComponent()
		{
			this.Name = "WebRequest";
		}
	}
}
