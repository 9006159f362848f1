/*
 * Base user control for the pages of a licensing dialog that a FormHost displays. Each page paints
 * a themed backdrop, which is either a slice of a host-supplied image or a radial glow. It creates
 * buttons and footer labels and hands them to the host for placement, and it recolors its child
 * controls from the host's theme whenever ThemeChanged is raised. Dialogs are marshalled onto the
 * UI thread, and navigation records a callback and direction before passing the target page to the
 * host. Derived pages must override InitializePanel, and Ctrl+Alt+F10 imports a .lic file into the
 * license folder.
 */
using System; using Microsoft.Win32; using System.Xml; using System.Data; using System.Text; using System.Drawing; using System.Drawing.Imaging; using System.Collections; using System.IO; using System.Windows.Forms; using System.Reflection; using System.Runtime.InteropServices; using System.Net; using System.Diagnostics; using System.Security; using System.Globalization; using System.Threading; using System.Drawing.Drawing2D; using System.ComponentModel; using System.Resources; namespace ZaltaVex.Licensing.Ui {
internal class SuperFormPanel : System.Windows.Forms.UserControl {
internal CompletionCallback Navigation;
internal bool NavigatesBack;
private EventHandler themeChanged;
/// <summary>
/// Lock-free subscribe and unsubscribe: CompareExchange is retried until no other thread has
/// swapped the delegate between the read and the write, so concurrent changes are not lost.
/// </summary>
public event EventHandler ThemeChanged { add { EventHandler current = themeChanged; EventHandler original; do {	original = current; EventHandler combined = (EventHandler)Delegate.Combine(original, value); current = Interlocked.CompareExchange(ref themeChanged, combined, original); } while(original != current); } remove { EventHandler current = themeChanged; EventHandler original; do {	original = current; EventHandler combined = (EventHandler)Delegate.Remove(original, value); current = Interlocked.CompareExchange(ref themeChanged, combined, original); } while(original != current); } }
/// <summary>
/// ApplyColors and Invalidate touch controls, so a call from a worker thread is marshalled to the
/// UI thread with Invoke.
/// </summary>
protected internal virtual void RaiseThemeChanged(EventArgs e) { if(InvokeRequired) { EventHandler handler = new EventHandler(HandleThemeChanged); Invoke(handler, new object[] {this, e}); } else HandleThemeChanged(this, e); }
/// <summary>
/// Colors are applied before subscribers run, so handlers already see the new colors;
/// Invalidate(true) also repaints child controls.
/// </summary>
private void HandleThemeChanged(object sender, EventArgs e) { ApplyColors(); if(themeChanged != null) themeChanged(this, e); Invalidate(true); }
internal bool AllowNext = true;
private bool footerVisible = true;
/// <summary>
/// Turns on double-buffered user painting and turns off transparent back colors; the default size
/// is 684x421 with 8 pixels of padding on every side.
/// </summary>
protected SuperFormPanel(Limit limit): base() { this.limit = limit; SetStyle(ControlStyles.ContainerControl | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); Size = new Size(684, 421); BackColor = SuperFormTheme.DefaultBaseColor; DockPadding.All = 8; SetStyle(ControlStyles.SupportsTransparentBackColor, false); BackgroundImageLayout = ImageLayout.None; }
/// <summary>
/// Chains to the main constructor with a null Limit, so Limit returns null for pages built this
/// way.
/// </summary>
private SuperFormPanel (): this(null) { }
internal FormHost PanelHost;
public FormHost Host {
get {
return PanelHost; } }
private Limit limit;
public Limit Limit {
get {
return limit; } }
private bool isBusy;
public virtual bool IsBusy {
get {
return isBusy; }
set {
// Forwards the flag to PanelHost.Ճ only when a host is attached; OnBusyChanged is not called from
// here.
isBusy = value; if(PanelHost != null) PanelHost.Ճ(value); } }
public bool CanNavigateNext {
get {
return AllowNext; } }
public bool FooterVisible {
get {
return footerVisible; }
set {
footerVisible = value; } }
/// <summary>
/// Painting is replaced entirely by PaintBackdrop, which calls the base background and paint
/// itself.
/// </summary>
protected override void OnPaint(PaintEventArgs e) { PaintBackdrop(e); }
internal void PaintBackdrop(PaintEventArgs e) {
base.OnPaintBackground(e); base.OnPaint(e);
Image image = null; if(PanelHost != null && PanelHost.azn != null) image = PanelHost.Ռ(PanelHost.azn.azo["Panel", "Base"], null);
if(image != null) {
// The source rectangle starts at the parent's location, or the page's own location when it has no
// parent, and spans the page size. That slice of the image is drawn at the page's top-left corner.
Point location = Parent == null ? Location : Parent.Location;
e.Graphics.DrawImage(image, 0, 0, new Rectangle(location.X, location.Y, Width, Height), GraphicsUnit.Pixel);
}
else {
// The ellipse is centred at (Width-50, Height). At the default 684x421 the rectangle is
// (284,121,700,600), so the glow rises from the bottom edge near the right and fades to
// transparent.
Rectangle rectangle = new Rectangle(Width - 400, Height - 300, 700, 600);
GraphicsPath path = new GraphicsPath();
try {
path.AddEllipse(rectangle);
PathGradientBrush pathGradientBrush = new PathGradientBrush(path);
try {
// Looks up PanelFade with BaseLight and Base as fallbacks, and uses the fixed RGB when there is no
// host or no color.
pathGradientBrush.CenterColor = GetThemeColor(Color.FromArgb(119, 145, 191), "PanelFade", "BaseLight", "Base");
pathGradientBrush.SurroundColors = new Color[] {
Color.Transparent };
e.Graphics.FillPath(pathGradientBrush, path); } finally { if(pathGradientBrush != null) ((IDisposable)(pathGradientBrush)).Dispose(); } } finally { if(path != null) ((IDisposable)(path)).Dispose(); } }
// Only in the designer, a black 170x21 strip is drawn at the bottom-left.
if(DesignMode) e.Graphics.FillRectangle(Brushes.Black, new Rectangle(0, Height - 21, 170, 21)); }
protected internal virtual void Configure(ActivationState state) { }
/// <summary>
/// Derived pages must build their controls here; the base method always throws.
/// </summary>
protected internal virtual void InitializePanel() { throw new NotSupportedException("You must override InitializePanel. Do not call base.InitializePanel."); }
protected internal virtual void OnBusyChanged(bool busy) { }
protected Button CreateButton(string textId, int index) {
SkinnedButton button = new SkinnedButton();
button.Height = 25; button.Top = 4; button.Text = Localizer.aov(textId);
// A 1x1 bitmap exists only to provide a Graphics for measuring text.
using(Bitmap image = new Bitmap(1, 1, PixelFormat.Format32bppArgb)) {
using(Graphics graphics = Graphics.FromImage(image)) {
StringFormat format = new StringFormat(StringFormat.GenericTypographic);
// With HotkeyPrefix.Show the mnemonic '&' is not measured as a character.
format.HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.Show;
SizeF size = graphics.MeasureString(button.Text, Font, Host.Width, format);
// Text measured at 85.3 gives Ceiling(85.3)+20 = 106; any width of 70 or less gives a fixed 90.
// Host.Width caps the layout width, so a host must be attached.
if(size.Width > 70f) button.Width = (int)Math.Ceiling(size.Width) + 20;
else button.Width = 90;
} }
AddControl(button, index); return button;
}
protected Button CreateButton(string textId) { return CreateButton(textId, -1); }
protected Label CreateFooterLabel(string textId, string link, System.Drawing.Image image, int index) {
ShadowLabel label = new ShadowLabel();
// When textId is null, the link string itself is shown unlocalized.
label.Text = textId == null ? link : Localizer.aov(textId); label.es_ = link; label.Image = image; label.AutoSize = true; label.TextAlign = ContentAlignment.MiddleLeft; label.BackColor = Color.Transparent;
label.aza = new string[] {
"FooterLinkText", "FooterText" }; label.Top = -1;
AddControl(label, index);
// The label is added with AutoSize on, so its natural width is known here. It is then frozen at 32
// pixels high, 8 pixels wider, and moved to Top 0.
int width = label.Width; label.AutoSize = false; label.Height = 32; label.Width = width + 8; label.Top = 0;
return label;
}
protected Label CreateFooterLabel(string textId, string link, System.Drawing.Image image) { return CreateFooterLabel(textId, link, image, -1); }
/// <summary>
/// An index of -1 is passed when no position is wanted.
/// </summary>
protected void AddControl(Control control, int index) { Host.Լ(control, index); }
protected void AddControl(Control control) { Host.Լ(control, -1); }
protected void RefreshLayout() { Host.Խ(); }
protected void SetStatusText(string text, string detail) { Host.Ծ(text, detail); }
protected void RequestAction(PanelResult result) { Host.Ի(result); }
/// <summary>
/// The callback and direction are stored on this page before the host's Զ receives the target page.
/// </summary>
protected void NavigateTo(SuperFormPanel panel, CompletionCallback callback, bool navigatesBack) { Navigation = callback; NavigatesBack = navigatesBack; PanelHost.Զ(panel, true); }
protected void NavigateTo(SuperFormPanel panel, CompletionCallback callback) { NavigateTo(panel, callback, false); }
protected internal virtual void OnActivated() { }
protected DialogResult ShowFormDialog(Form form) { return PanelHost.Կ(form); }
protected DialogResult ShowExceptionDialog(string message, Exception ex, string messageId, MessageOptions options, MessageBoxButtons buttons) {
// When called off the UI thread, Ձ runs here and again inside the marshalled call, so it runs
// twice.
PanelHost.Ձ();
if(InvokeRequired) { ShowExceptionHandler handler = new ShowExceptionHandler(ShowExceptionDialog); return (DialogResult)Invoke(handler, new object[] {message, ex, messageId, options, buttons}); }
    ExceptionReporter dialog = ExceptionReporter.բ(this, message, ex, messageId, options, buttons);
    dialog.fw_ = true;
    return ShowFormDialog(dialog);
}
protected DialogResult ShowMessageDialog(string messageId, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, MessageOptions options, object param) {
// The default caption is a text id, and it is set before marshalling so the re-entered call keeps
// it.
if(caption == null) caption = "UI_ValidationNoticeTitle";
if(InvokeRequired) { ShowMessageHandler handler = new ShowMessageHandler(ShowMessageDialog); return (DialogResult)Invoke(handler, new object[] {messageId, text, caption, buttons, icon, defaultButton, options, param}); }
using(ExceptionReporter dialog = new ExceptionReporter(messageId, text, caption, buttons, icon, defaultButton, options, param)) {
dialog.fw_ = true;
return ShowFormDialog(dialog); } }
private delegate DialogResult ShowExceptionHandler(string message, Exception ex, string messageId, MessageOptions options, MessageBoxButtons buttons);
protected DialogResult ShowMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) { return ShowMessageDialog(null, text, caption, buttons, icon, MessageBoxDefaultButton.Button1, MessageOptions.Զ, null); }
/// <summary>
/// Shows an OK-only message with no icon and the default caption.
/// </summary>
protected DialogResult ShowNotice(string text) { return ShowMessage(text, null, MessageBoxButtons.OK, MessageBoxIcon.None); }
protected void ApplyTriState(TriBool state, params Control[] controls) { Host.Հ(state, controls); }
private delegate DialogResult ShowMessageHandler(string messageId, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, MessageOptions options, object param);
protected internal virtual void ApplyColors() {
if(PanelHost == null) return;
BackColor = PanelHost.azn.gb_["Panel", "Base"];
ApplyControlColors(Controls, this, false); }
/// <summary>
/// Once a SkinnedPanel is reached, glass stays true for all nested panels below it, so their labels
/// keep the glass text color.
/// </summary>
private void ApplyControlColors(Control.ControlCollection controls, Control parent, bool glass) {
Color color = GetThemeColor(Color.White, "Text");
if(parent is SkinnedPanel || glass) {
color = GetThemeColor(Color.Black, "GlassPanelText");
glass = true; }
// Labels are tested first, then radio buttons, check boxes and skinned buttons, and panels are
// recursed into. Controls of any other type are left unchanged.
foreach(Control control in controls) {
if(control is Label) {
control.ForeColor = color;
ShadowLabel label = control as ShadowLabel;
if(label != null) {
if(label.eq_) control.Font = PanelHost.fy_;
// The first entry of aza is the primary key and the whole array serves as fallbacks; footer labels
// use FooterLinkText, then FooterText.
if(label.aza != null) label.ForeColor = GetThemeColor(color, label.aza[0], label.aza);
}
}
else if(control is RadioButton) control.ForeColor = color;
else if(control is CheckBox) control.ForeColor = color;
else if(control is SkinnedButton) ((SkinnedButton)control).azb = PanelHost.azn.gc_;
else if(control is Panel) ApplyControlColors(control.Controls, control, glass);
} }
protected Color GetThemeColor(Color defaultColor, string key, params string[] fallbacks) {
if(PanelHost == null) return defaultColor;
Color color = PanelHost.azn.gb_[key, fallbacks];
// Color.Empty from the theme lookup counts as missing and yields the default.
if(color == Color.Empty) return defaultColor;
return color; }
protected internal virtual void HandleKeyDown(object sender, KeyEventArgs e) {
// KeyData must match exactly, so adding Shift to Ctrl+Alt+F10 does not trigger the import.
if(e.KeyData == (Keys.F10 | Keys.Control | Keys.Alt)) ImportLicenseFile();
}
protected virtual void ImportLicenseFile() {
using(OpenFileDialog dialog = new OpenFileDialog()) {
dialog.Title = Localizer.aov("UI_SelectLicenseFile");
dialog.Filter = string.Format("{0} (*.lic)|*.lic;*.lic.xml", Localizer.aov("UI_LicenseFiles"));
if(dialog.ShowDialog(this) == DialogResult.OK) {
try {
LicenseFile file = new LicenseFile(dialog.FileName);
// The copy keeps the selected file's name inside LicenseFolders.jj_.
string path = Path.Combine(LicenseFolders.jj_, Path.GetFileName(dialog.FileName));
if(File.Exists(path)) {
// Only Yes continues; No and Cancel both abort without copying.
if(ShowMessage("UI_LicenseFileExists", null, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning) != DialogResult.Yes) return; }
// The file is written with Ղ, handed to the context's լ, and then PanelResult.Ե is requested from
// the host.
file.Ղ(path, false, default(LicenseSigner), false);
PanelHost.Context.լ(file, null);
RequestAction(PanelResult.Ե); }
catch(Exception ex) { ShowExceptionDialog(null, ex, null, MessageOptions.Զ, MessageBoxButtons.OK); } } } }
/// <summary>
/// Resolves the license's az_ value against the host context and navigates to a LinkRequest page
/// with no callback.
/// </summary>
protected virtual void ShowLicenseDetails() { NavigateTo(new LinkRequest(LimitValueHelper.Հ(Limit.License.az_, PanelHost.Context).ToString(), null), null); }
/// <summary>
/// Does nothing unless Limit implements IPurchaseLimit; otherwise the resolved Խ value is passed to
/// ClipboardService.Ձ.
/// </summary>
protected virtual void OpenPurchasePage() { if(Limit is IPurchaseLimit) ClipboardService.Ձ(LimitValueHelper.Հ(((IPurchaseLimit)Limit).Խ, PanelHost.Context).ToString(), true); }
/// <summary>
/// Scales by DPI relative to a 96-dpi design baseline.
/// </summary>
private void InitializeComponent() { SuspendLayout(); AutoScaleDimensions = new SizeF(96f, 96f); AutoScaleMode = AutoScaleMode.Dpi; AutoSize = true; Name = "SuperFormPanel"; ResumeLayout(false); }
}}
