/*
 * Shows a borderless sign-in and registration window that checks for a game update, installs it,
 * then passes the session token to the game or to an editor pipe and closes. The constructor
 * builds every control through small factory helpers that add them to the form. LayoutControls
 * positions them in a fixed 1040x640 design space multiplied by a scale factor, and OnPaint draws
 * the artwork, title bar and progress panel in the same units. Authenticate, CheckUpdate and
 * TryLaunch push network and disk work onto Task.Run and resume on the UI thread. The
 * authenticated and installed fields and the signingIn, launching and releaseReady flags decide
 * which path runs next, and closing the form cancels the shared lifetime token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Talmelix.DorrobexLauncher
{
    public sealed class LauncherForm : Form
    {
        static readonly Color BackgroundColor = Color.FromArgb(14, 19, 24);
        static readonly Color Gold = Color.FromArgb(223, 176, 111);
        static readonly Color Muted = Color.FromArgb(166, 176, 185);
        const int DesignWidth = 1040;
        const int DesignHeight = 640;
        /// <summary>
        /// X coordinate, in design units, of the vertical line between the artwork on the left and
        /// the form panel on the right.
        /// </summary>
        const int Split = 662;

        readonly bool preview;
        /// <summary>
        /// When non-null, TryLaunch sends the session to this pipe instead of starting an installed
        /// release, and the Shown handler skips the update check.
        /// </summary>
        readonly string editorPipe;
        readonly int editorPid;
        /// <summary>
        /// Cancelled in FormClosing; its token goes to every background call, so pending work stops
        /// when the window closes.
        /// </summary>
        readonly CancellationTokenSource lifetime;
        readonly AccountApi api;
        readonly Updater updater;
        readonly Image art;
        /// <summary>
        /// Controls that SetAuthEnabled enables or disables together; submit is toggled alongside
        /// them.
        /// </summary>
        readonly List<Control> authControls;
        readonly GoldButton submit;
        readonly GoldButton retry;
        readonly Button loginTab;
        readonly Button registerTab;
        readonly Button changeAccount;
        readonly Label heading;
        readonly Label hint;
        readonly Label feedback;
        readonly Label serverLabel;
        readonly Label userLabel;
        readonly Label identityLabel;
        readonly Label passwordLabel;
        readonly Label confirmLabel;
        readonly TextBox username;
        readonly TextBox identity;
        readonly TextBox password;
        readonly TextBox confirm;
        readonly Panel userBox;
        readonly Panel identityBox;
        readonly Panel passwordBox;
        readonly Panel confirmBox;
        readonly LinkLabel forgot;
        readonly Button passwordEye;
        /// <summary>
        /// Snapshot drawn by OnPaint's progress panel; it is replaced as a whole by progress
        /// callbacks and error handlers, never edited in place.
        /// </summary>
        UpdateProgress update;
        /// <summary>
        /// Non-null once sign-in succeeds; while set, tab switches and further submits are ignored.
        /// SignOut and FormClosed clear it.
        /// </summary>
        AuthResult authenticated;
        /// <summary>
        /// Release returned by updater.Update; TryLaunch needs it unless editorPipe is set.
        /// </summary>
        InstalledRelease installed;
        bool registering;
        bool signingIn;
        bool updating;
        bool launching;
        bool closing;
        /// <summary>
        /// Set after a successful update check, or at once in editor mode; the retry button then
        /// calls TryLaunch instead of CheckUpdate.
        /// </summary>
        bool releaseReady;
        /// <summary>
        /// Ratio from design units to client pixels, set in LayoutControls and used by Place,
        /// OnPaint and the title-bar hit tests.
        /// </summary>
        float scale;
        Point dragOrigin;
        bool dragging;

        public LauncherForm(LauncherConfig config, bool preview, string editorPipe, int editorPid, string renderPath, bool registrationPreview)
        {
            this.preview = preview;
            this.editorPipe = editorPipe;
            this.editorPid = editorPid;
            authControls = new List<Control>();
            update = new UpdateProgress { Message = "Sürüm kontrolü hazırlanıyor…" };
            scale = 1f;
            lifetime = new CancellationTokenSource();
            // new Uri throws if apiBaseUrl is not a valid absolute URI, so a bad config stops the
            // form from being built.
            api = new AccountApi(new Uri(config.apiBaseUrl), new Net(false));
            // Each channel gets its own install folder under the user's local application data.
            string localInstall = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TormeTo", "DorrobexOnline", config.channel);
            updater = new Updater(localInstall, new Uri(config.manifestUrl), new Net(false));
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("Dorrobex.Landscape.png"))
            {
                if (resource == null) throw new FileNotFoundException("Başlatıcı görseli bulunamadı.");
                // Copies the image into a new Bitmap because an image loaded from a stream needs
                // that stream to stay open, and the resource stream is disposed when the using
                // block ends.
                using (Image source = Image.FromStream(resource)) { art = new Bitmap(source); }
            }
            Text = "DORROBEX ONLINE";
            BackColor = BackgroundColor;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            // Scaling is done by hand through scale, so built-in autoscaling is turned off to
            // avoid applying it twice.
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            MaximizeBox = false;
            Icon = SystemIcons.Application;
            Size available = Screen.PrimaryScreen.WorkingArea.Size;
            float dpiScale = 1f;
            using (Graphics dpi = CreateGraphics()) { dpiScale = dpi.DpiX / 96f; }
            // Picks the smaller of the DPI scale and what fits the work area with a 32-pixel
            // margin. Example: DPI 144 gives 1.5; on a 1366x728 work area, width allows 1.2827 and
            // height 1.0875, so the client becomes 1131x696.
            float windowScale = Math.Min(dpiScale, Math.Min((available.Width - 32f) / DesignWidth, (available.Height - 32f) / DesignHeight));
            // Screenshot publishing must capture the 1040x640 design at its
            // intrinsic size; DPI or monitor-frame scaling creates empty edges.
            ClientSize = renderPath == null ? new Size((int)(DesignWidth * windowScale), (int)(DesignHeight * windowScale)) : new Size(DesignWidth, DesignHeight);
            loginTab = FlatButton("GİRİŞ YAP", () => SetRegistration(false));
            registerTab = FlatButton("KAYIT OL", () => SetRegistration(true));
            heading = Label("Hoş geldin", 23f, Color.FromArgb(235, 230, 218));
            userLabel = Label("Kullanıcı adı", 10f, Muted);
            // Input returns the bordered panel and hands back the inner TextBox through the out
            // parameter.
            userBox = Input(out username, false, "Kullanıcı adı");
            identityLabel = Label("Kullanıcı adı veya e-posta", 10f, Muted);
            identityBox = Input(out identity, false, "Kullanıcı adı veya e-posta");
            passwordLabel = Label("Şifre", 10f, Muted);
            passwordBox = Input(out password, true, "Şifre");
            confirmLabel = Label("Şifre tekrar", 10f, Muted);
            confirmBox = Input(out confirm, true, "Şifre tekrar");
            // The username's upper limit of 24 is enforced only by MaxLength; Authenticate checks
            // just the lower bound of 3.
            username.MaxLength = 24;
            identity.MaxLength = 254;
            password.MaxLength = confirm.MaxLength = 72;
            // Toggles masking on the password box only; the confirmation box stays masked.
            passwordEye = FlatButton("◉", () => { password.UseSystemPasswordChar = !password.UseSystemPasswordChar; });
            passwordEye.AccessibleName = "Şifreyi göster veya gizle";
            forgot = Link("Şifremi unuttum", () => MessageBox.Show("Hesap desteği için:\n" + config.supportEmail, "Şifre yardımı", MessageBoxButtons.OK, MessageBoxIcon.Information));
            submit = new GoldButton { Text = "GİRİŞ YAP", AccessibleName = "Giriş yap" };
            submit.Click += async (_, __) => await Authenticate();
            Controls.Add(submit);
            hint = Label("Giriş ve güncelleme tamamlanınca\noyun otomatik açılır.", 10f, Muted);
            hint.TextAlign = ContentAlignment.TopCenter;
            feedback = Label(string.Empty, 10f, Color.FromArgb(235, 163, 137));
            feedback.TextAlign = ContentAlignment.TopCenter;
            serverLabel = Label("●  Giriş bekleniyor", 9f, Muted);
            changeAccount = FlatButton("Hesabı değiştir", async () => await SignOut());
            changeAccount.Visible = false;
            retry = new GoldButton { Text = "Yeniden dene", Visible = false };
            // Reruns whichever step failed: launch if a release is ready, otherwise the update
            // check. Errors are shown in the progress panel, and retry stays visible.
            retry.Click += async (_, __) =>
            {
                try { if (releaseReady) await TryLaunch(); else await CheckUpdate(); }
                catch (Exception caught) { retry.Visible = true; update = new UpdateProgress { Message = Friendly(caught, true), Completed = 0, Total = 0 }; Invalidate(); }
            };
            Controls.Add(retry);
            LinkLabel news = Link("Duyurular", () => OpenWeb(config.newsUrl));
            news.Name = "News";
            LinkLabel support = Link("Destek", () => MessageBox.Show(config.supportEmail, "DORROBEX ONLINE • Destek"));
            support.Name = "Support";
            // Only the TextBoxes are listed, not their panels, so disabling greys out the inputs
            // while the borders stay drawn.
            authControls.AddRange(new Control[] { loginTab, registerTab, username, identity, password, confirm, passwordEye, forgot });
            AcceptButton = submit;
            registering = registrationPreview;
            // Must run after every control exists, because it positions all of them and looks up
            // News and Support by Name.
            LayoutControls();
            // Chooses one of three start modes: a preview with optional screenshot, an editor test
            // with nothing to download, or a normal update check.
            Shown += async (_, __) =>
            {
                try
                {
                    if (preview)
                    {
                        update = new UpdateProgress { Message = "Arayüz önizlemesi", Completed = 0, Total = 0 };
                        hint.Text = "Önizleme modu\nSunucuya veri gönderilmez.";
                        serverLabel.Text = "●  Önizleme";
                        Invalidate();
                        if (renderPath != null)
                        {
                            // Gives the first paint time to reach the screen, because
                            // CopyFromScreen copies whatever pixels are on screen over the client
                            // area.
                            await Task.Delay(200);
                            using (Bitmap shot = new Bitmap(ClientSize.Width, ClientSize.Height))
                            {
                                using (Graphics graphics = Graphics.FromImage(shot)) { graphics.CopyFromScreen(PointToScreen(Point.Empty), Point.Empty, ClientSize); }
                                shot.Save(renderPath, System.Drawing.Imaging.ImageFormat.Png);
                            }
                            Close();
                        }
                    }
                    else if (editorPipe != null)
                    {
                        // Editor mode treats the release as ready, so retry goes straight to
                        // TryLaunch and no download is attempted.
                        releaseReady = true;
                        update = new UpdateProgress { Message = "Unity Editor testi hazır", Completed = 1, Total = 1, Version = "R35" };
                        hint.Text = "Giriş başarılı olunca Unity'deki\nana menü açılır.";
                        Invalidate();
                    }
                    else
                    {
                        await CheckUpdate();
                    }
                }
                catch (Exception caught) { update = new UpdateProgress { Message = Friendly(caught, true), Completed = 0, Total = 0 }; Invalidate(); }
            };
            // Cancels before the form is torn down, so background calls see cancellation and
            // progress callbacks stop posting to the form.
            FormClosing += (_, __) => { closing = true; lifetime.Cancel(); };
            FormClosed += (_, __) =>
            {
                // Drops the session and clears password text once the window is gone. After
                // lifetime is disposed, a late read of its Token throws ObjectDisposedException,
                // which Friendly reports as an interrupted operation.
                authenticated = null;
                password.Clear();
                confirm.Clear();
                art.Dispose();
                lifetime.Dispose();
            };
        }

        Label Label(string text, float fontSize, Color color)
        {
            // AutoSize is off so the bounds set by Place hold. UseMnemonic is off so an ampersand
            // is shown literally.
            Label label = new Label { Text = text, AutoSize = false, ForeColor = color, BackColor = BackgroundColor, Font = new Font("Segoe UI", fontSize), UseMnemonic = false };
            Controls.Add(label);
            return label;
        }

        Button FlatButton(string text, Action action)
        {
            Button button = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = BackgroundColor, ForeColor = Muted, Cursor = Cursors.Hand, TabStop = true };
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(29, 35, 42);
            button.Click += (_, __) => action();
            Controls.Add(button);
            return button;
        }

        LinkLabel Link(string text, Action action)
        {
            LinkLabel link = new LinkLabel { Text = text, AutoSize = false, BackColor = BackgroundColor, LinkColor = Muted, ActiveLinkColor = Gold, VisitedLinkColor = Muted, LinkBehavior = LinkBehavior.HoverUnderline };
            link.LinkClicked += (_, __) => action();
            Controls.Add(link);
            return link;
        }

        Panel Input(out TextBox text, bool secret, string accessible)
        {
            Panel panel = new Panel { BackColor = Color.FromArgb(23, 29, 35) };
            // TextBoxes are borderless, so the panel draws a one-pixel frame inside its own edges.
            panel.Paint += (_, e) => { using (Pen border = new Pen(Color.FromArgb(80, 91, 103))) { e.Graphics.DrawRectangle(border, 0, 0, panel.Width - 1, panel.Height - 1); } };
            text = new TextBox { BorderStyle = BorderStyle.None, BackColor = panel.BackColor, ForeColor = Color.FromArgb(232, 234, 236), UseSystemPasswordChar = secret, AccessibleName = accessible, Font = new Font("Segoe UI", 11f) };
            panel.Controls.Add(text);
            Controls.Add(panel);
            return panel;
        }

        /// <summary>
        /// Converts design units to pixels by truncating each product. Example: at scale 1.0875, x
        /// 690 becomes 750 and width 322 becomes 350. Font size has a floor of 7, so 9 at scale 0.7
        /// gives 7, not 6.3.
        /// </summary>
        void Place(Control control, int x, int y, int width, int height, float fontSize = 10f)
        {
            control.SetBounds((int)(x * scale), (int)(y * scale), (int)(width * scale), (int)(height * scale));
            Font oldFont = control.Tag as Font;
            control.Font = new Font("Segoe UI", Math.Max(7f, fontSize * scale), control == submit ? FontStyle.Bold : FontStyle.Regular);
            // Tag holds the font this method created, so the next layout pass can dispose it once
            // its replacement is assigned.
            control.Tag = control.Font;
            if (oldFont != null) oldFont.Dispose();
        }

        void Field(Panel panel, TextBox input, Label label, int y)
        {
            Place(label, 690, y, 322, 20);
            Place(panel, 690, y + 25, 322, 42);
            // Input coordinates are relative to the panel. The password input is narrower (269
            // instead of 295) so it ends before the eye button laid over the box at x 974.
            Place(input, 12, 11, panel == passwordBox ? 269 : 295, 24, 11f);
        }

        void LayoutControls()
        {
            // Uses the smaller ratio so the whole design fits the client area without distortion.
            scale = Math.Min(ClientSize.Width / (float)DesignWidth, ClientSize.Height / (float)DesignHeight);
            Place(loginTab, 690, 65, 157, 38, 10.5f);
            Place(registerTab, 855, 65, 157, 38, 10.5f);
            Place(heading, 690, 132, 322, 40, 23f);
            heading.Text = registering ? "Hesap oluştur" : "Hoş geldin";
            userLabel.Visible = confirmLabel.Visible = confirmBox.Visible = userBox.Visible = registering;
            identityLabel.Text = registering ? "E-posta" : "Kullanıcı adı veya e-posta";
            // These are the sign-in positions. In sign-in mode the username field is placed but
            // hidden; when registering, the block below moves the same fields to tighter spacing,
            // and the later placement wins.
            Field(userBox, username, userLabel, 187);
            Field(identityBox, identity, identityLabel, registering ? 266 : 213);
            Field(passwordBox, password, passwordLabel, registering ? 345 : 302);
            if (registering)
            {
                Field(userBox, username, userLabel, 181);
                Field(identityBox, identity, identityLabel, 252);
                Field(passwordBox, password, passwordLabel, 323);
                Field(confirmBox, confirm, confirmLabel, 394);
            }
            // Eye button y is the password field's y plus 28, which sits 3 units below the top of
            // its box (the box starts 25 below the label).
            Place(passwordEye, 974, (registering ? 323 : 302) + 28, 34, 36, 14f);
            passwordEye.BackColor = passwordBox.BackColor;
            passwordEye.BringToFront();
            // The forgot-password link has a fixed position and is hidden while registering.
            Place(forgot, 876, 378, 136, 22, 9f);
            forgot.Visible = !registering;
            Place(submit, 690, registering ? 480 : 423, 322, 46, 11f);
            submit.Text = registering ? "HESABI OLUŞTUR" : "GİRİŞ YAP";
            Place(hint, 690, registering ? 536 : 492, 322, 36, 9.5f);
            Place(feedback, 690, registering ? 574 : 539, 322, registering ? 34 : 51, 9f);
            Place(serverLabel, 690, 612, 322, 20, 9f);
            Place(changeAccount, 690, 112, 322, 18, 9f);
            Place(retry, 495, 604, 142, 27, 9f);
            // Find plus First throws if no control has that Name, so the names set in the
            // constructor must stay in sync with these lookups.
            Place(Controls.Find("News", false).First(), 28, 606, 94, 23, 9f);
            Place(Controls.Find("Support", false).First(), 137, 606, 75, 23, 9f);
            loginTab.ForeColor = registering ? Muted : Gold;
            registerTab.ForeColor = registering ? Gold : Muted;
            // Only inputs and submit get explicit tab order; the tabs, eye button and links keep
            // their default indices.
            username.TabIndex = 2;
            identity.TabIndex = 3;
            password.TabIndex = 4;
            confirm.TabIndex = 5;
            submit.TabIndex = 7;
            Invalidate();
        }

        void SetRegistration(bool value)
        {
            // Ignored during sign-in, after success or while launching, so the form mode cannot
            // change under a request in flight.
            if (signingIn || authenticated != null || launching) return;
            registering = value;
            feedback.Text = string.Empty;
            // Clears the confirmation so a repeat typed in the other mode is not carried over.
            confirm.Clear();
            LayoutControls();
        }

        /// <summary>
        /// Validates input, then signs in or registers on a worker thread. Depending on the account
        /// and mode it then launches directly or updates first. Any failure re-enables the form
        /// with a readable message.
        /// </summary>
        async Task Authenticate()
        {
            if (signingIn || authenticated != null || launching) return;
            signingIn = true;
            SetAuthEnabled(false);
            // Reads every field before the password boxes are cleared. Because they are cleared
            // even when the call later fails, the user must retype the password.
            bool register = registering;
            string ident = identity.Text.Trim();
            string user = username.Text.Trim();
            string secret = password.Text;
            string repeated = confirm.Text;
            password.Clear();
            confirm.Clear();
            feedback.Text = register ? "Hesap oluşturuluyor…" : "Giriş doğrulanıyor…";
            serverLabel.Text = "●  Sunucu bekleniyor";
            try
            {
                if (register)
                {
                    // Registration-only checks; each throws InvalidOperationException, whose
                    // message Friendly shows verbatim.
                    if (ident.IndexOf('@') < 0) throw new InvalidOperationException("Geçerli bir e-posta girin.");
                    // Example: "ab_1" passes (length 4, allowed characters), "ab" fails on length,
                    // and "abc-d" fails on the hyphen.
                    if (!user.All(ch => (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_') || user.Length < 3)
                        throw new InvalidOperationException("Kullanıcı adı 3-24 karakter olmalı ve yalnız harf, rakam veya alt çizgi içermeli.");
                    // "abcdefg1" passes: it has 8 characters, a letter and a digit. char.IsLetter
                    // also accepts non-ASCII letters.
                    if (secret.Length < 8 || !secret.Any(char.IsLetter) || !secret.Any(char.IsDigit)) throw new InvalidOperationException("Şifre en az 8 karakter, harf ve rakam içermeli.");
                    if (!string.Equals(secret, repeated, StringComparison.Ordinal)) throw new InvalidOperationException("Şifreler aynı olmalı.");
                }
                // Runs the blocking call off the UI thread; any exception, including cancellation,
                // reaches the catch below.
                authenticated = await Task.Run(() => api.Authenticate(register, ident, user, secret, lifetime.Token));
                feedback.Text = "Giriş başarılı";
                serverLabel.Text = authenticated.Response.account.character == null ? "●  Karakter oluşturulacak" : "●  SUNUCU: HAZIR";
                serverLabel.ForeColor = Gold;
                // Inputs stay disabled after success; the change-account button becomes the way
                // back to the form.
                SetAuthEnabled(false);
                changeAccount.Visible = true;
                LayoutControls();
                if (editorPipe != null)
                {
                    await TryLaunch();
                }
                else if (authenticated.Response.account.character == null)
                {
                    // With no character yet, launch without waiting for the update. TryLaunch runs
                    // CheckUpdate first if nothing is installed; errors from that check reach the
                    // outer catch.
                    updating = true;
                    await TryLaunch();
                    updating = false;
                }
                else
                {
                    // launching is set before the update so sign-out and tab switches are blocked
                    // during the download. It is cleared on failure so retry and sign-out work
                    // again.
                    launching = true;
                    try { await CheckUpdate(); }
                    catch (Exception caught)
                    {
                        launching = false;
                        retry.Visible = true;
                        feedback.Text = Friendly(caught, true);
                    }
                }
            }
            catch (Exception caught)
            {
                // patch false makes a network failure name the account server rather than the
                // update server.
                feedback.Text = Friendly(caught, false);
                serverLabel.Text = "●  Giriş gerekli";
                serverLabel.ForeColor = Muted;
                SetAuthEnabled(true);
                password.Focus();
            }
            finally { signingIn = false; updating = false; }
        }

        void SetAuthEnabled(bool value)
        {
            foreach (Control control in authControls) control.Enabled = value;
            submit.Enabled = value;
        }

        async Task SignOut()
        {
            // Clears authenticated before awaiting, so repeated clicks return early while the
            // logout call is pending.
            if (authenticated == null || launching) return;
            string token = authenticated.Response.token;
            authenticated = null;
            changeAccount.Visible = false;
            signingIn = true;
            feedback.Text = "Oturum kapatılıyor…";
            // Any logout error, including cancellation on close, is ignored; the local sign-out
            // goes ahead whatever the server answers.
            try { await Task.Run(() => api.Logout(token, lifetime.Token)); } catch { }
            // When the form is closing, its controls are left untouched.
            if (!closing)
            {
                feedback.Text = string.Empty;
                serverLabel.Text = "●  Giriş bekleniyor";
                serverLabel.ForeColor = Muted;
                signingIn = false;
                SetAuthEnabled(true);
                LayoutControls();
            }
        }

        async Task CheckUpdate()
        {
            // The progress callback runs on the worker thread, so BeginInvoke marshals each
            // snapshot to the UI thread. The InvalidOperationException catch covers the handle
            // being destroyed between the check and the call. Errors from Update propagate to the
            // caller.
            installed = await Task.Run(() => updater.Update(value => { if (!closing && IsHandleCreated) { try { BeginInvoke(new Action(() => { update = value; Invalidate(); })); } catch (InvalidOperationException) { } } }, lifetime.Token));
            releaseReady = true;
            // Not signed in yet: the release waits, and the retry button is relabelled so the user
            // can apply it.
            if (authenticated == null)
            {
                updating = false;
                retry.Visible = true;
                retry.Text = "Sürümü uygula";
                feedback.Text = "Güncelleme hazır. Giriş yapınca otomatik uygulanır.";
                SetAuthEnabled(true);
                username.Focus();
            }
            else
            {
                updating = true;
                await TryLaunch();
                updating = false;
            }
        }

        async Task TryLaunch()
        {
            // If the session or the release is missing, CheckUpdate runs instead. Once both are
            // set, CheckUpdate calls back into TryLaunch.
            if (authenticated == null || (installed == null && editorPipe == null))
            {
                retry.Visible = true;
                await CheckUpdate();
                return;
            }
            launching = true;
            // The token is captured on the UI thread before the worker starts.
            string session = authenticated.Response.token;
            feedback.Text = "Oyun açılıyor…";
            try
            {
                if (editorPipe != null) await Task.Run(() => LauncherProcess.SendToEditor(editorPipe, editorPid, session, lifetime.Token));
                else await Task.Run(() => LauncherProcess.StartGame(installed, session, lifetime.Token));
                // Closing on success triggers FormClosing, which cancels lifetime.
                Close();
            }
            catch (Exception caught)
            {
                // releaseReady is still true here, so the retry button calls TryLaunch again.
                launching = false;
                retry.Visible = true;
                serverLabel.ForeColor = Color.FromArgb(235, 163, 137);
                feedback.Text = Friendly(caught, false);
            }
        }

        /// <summary>
        /// Order matters: ObjectDisposedException derives from InvalidOperationException, so it
        /// must be tested before the line that shows InvalidOperationException messages verbatim.
        /// patch chooses which server a network error names.
        /// </summary>
        static string Friendly(Exception ex, bool patch)
        {
            if (ex is OperationCanceledException || ex is ObjectDisposedException) return "İşlem kesildi. Tekrar deneyebilirsin.";
            if (ex is System.Net.WebException) return patch ? "Güncelleme sunucusuna ulaşılamadı. İnternetini kontrol edip yeniden dene." : "Hesap sunucusuna ulaşılamadı. İnternetini kontrol edip yeniden dene.";
            if (ex is IOException || ex is InvalidDataException || ex is InvalidOperationException) return ex.Message;
            return "İşlem tamamlanamadı. Lütfen tekrar dene.";
        }

        static void OpenWeb(string text)
        {
            Uri uri;
            // Only absolute https URLs are opened; anything else is silently ignored.
            if (!Uri.TryCreate(text, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps) return;
            // UseShellExecute lets the shell open the URL with the default browser instead of
            // treating it as an executable.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            // Drawing happens in design units, so these coordinates line up with the bounds set by
            // Place.
            g.ScaleTransform(scale, scale);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            Rectangle artRect = new Rectangle(1, 38, Split - 1, DesignHeight - 39);
            // Cover fit: the larger ratio fills the rectangle and crops the overflow evenly on
            // both sides. For a 1920x1080 image in 661x602, the ratio is 0.557, so a 1186x1080
            // source region starting at x 367 is drawn.
            float artScale = Math.Max(artRect.Width / (float)art.Width, artRect.Height / (float)art.Height);
            float srcW = artRect.Width / artScale, srcH = artRect.Height / artScale;
            g.DrawImage(art, artRect, (art.Width - srcW) * 0.5f, (art.Height - srcH) * 0.5f, srcW, srcH, GraphicsUnit.Pixel);
            // A 90-degree gradient darkens the top 220 units of the artwork, fading from mostly
            // opaque to transparent downward.
            using (LinearGradientBrush fade = new LinearGradientBrush(new Rectangle(0, 38, Split, 220), Color.FromArgb(175, 8, 17, 27), Color.Transparent, 90f))
                g.FillRectangle(fade, 1, 38, Split - 1, 220);
            using (SolidBrush panel = new SolidBrush(BackgroundColor))
            {
                g.FillRectangle(panel, Split, 38, DesignWidth - Split - 1, DesignHeight - 38);
                g.FillRectangle(panel, 1, 1, DesignWidth - 2, 37);
            }
            using (Pen frame = new Pen(Color.FromArgb(132, 100, 63))) g.DrawRectangle(frame, 0, 0, DesignWidth - 1, DesignHeight - 1);
            using (Pen line = new Pen(Color.FromArgb(56, 61, 65))) { g.DrawLine(line, 1, 38, DesignWidth - 1, 38); g.DrawLine(line, Split, 39, Split, DesignHeight - 1); }
            TextAt(g, "◆   DORROBEX ONLINE", 20f, 10f, 13f, Gold);
            // Minimize and close glyphs; their hit areas are tested in OnMouseDown at x above 950
            // and above 992.
            TextAt(g, "—", 969f, 8f, 17f, Gold);
            TextAt(g, "×", 1008f, 4f, 24f, Gold);
            using (Font heroFont = new Font("Georgia", 46f, FontStyle.Regular, GraphicsUnit.Pixel))
            using (SolidBrush gold = new SolidBrush(Color.FromArgb(239, 208, 161))) g.DrawString("DORROBEX ONLINE", heroFont, gold, 29f, 88f);
            TextAt(g, "Yeni bir yolculuk başlıyor", 34f, 150f, 15f, Color.FromArgb(225, 214, 196));
            Rectangle module = new Rectangle(24, 478, 613, 120);
            using (SolidBrush moduleBrush = new SolidBrush(Color.FromArgb(231, 11, 17, 23))) g.FillRectangle(moduleBrush, module);
            using (Pen moduleLine = new Pen(Color.FromArgb(85, 89, 85))) g.DrawRectangle(moduleLine, module);
            TextAt(g, editorPipe != null ? "GELİŞTİRİCİ TESTİ" : "OTOMATİK GÜNCELLEME", 42f, 492f, 11f, Gold);
            TextAt(g, update.Message, 42f, 514f, 18f, Color.FromArgb(235, 233, 226));
            // Percent is shown only when a total size is known.
            if (update.Total > 0) TextAt(g, "%" + update.Percent, 580f, 516f, 18f, Color.FromArgb(235, 233, 226));
            using (SolidBrush track = new SolidBrush(Color.FromArgb(43, 46, 49))) g.FillRectangle(track, 42f, 551f, 577f, 9f);
            if (update.Total > 0 && update.Percent > 0)
            {
                using (LinearGradientBrush fill = new LinearGradientBrush(new Rectangle(42, 551, 577, 9), Color.FromArgb(231, 194, 139), Color.FromArgb(167, 107, 51), 0f)) g.FillRectangle(fill, 42f, 551f, 577f * update.Percent / 100f, 9f);
            }
            // Byte counts appear only when Total exceeds 1; otherwise the text depends on preview
            // mode, editor mode, then whether a version is known.
            string detail = update.Total > 1 ? Bytes(update.Completed) + " / " + Bytes(update.Total) : preview ? "Görünüm testi • ağ bağlantısı kapalı" : editorPipe != null ? "Unity projesinin çalışan kodu kullanılır; oyun dosyası indirilmez." : string.IsNullOrEmpty(update.Version) ? "Güncelleme bulunursa otomatik indirilir." : "Sürüm " + update.Version;
            TextAt(g, detail, 42f, 574f, 11f, Muted);
            // Underlines the active tab, spanning the same x ranges as the tab bounds (690 to 847
            // and 855 to 1012).
            using (Pen tab = new Pen(Gold, 2f)) g.DrawLine(tab, registering ? 855 : 690, 108, registering ? 1012 : 847, 108);
        }
        /// <summary>
        /// Example: 157286400 bytes gives "150.0 MB"; the decimal separator follows the current
        /// culture.
        /// </summary>
        static string Bytes(long amount) { return (amount / (1024.0 * 1024.0)).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " MB"; }
        static void TextAt(Graphics g, string text, float x, float y, float size, Color color) { using (Font font = new Font("Segoe UI", size, FontStyle.Regular, GraphicsUnit.Pixel)) using (SolidBrush brush = new SolidBrush(color)) g.DrawString(text, font, brush, x, y); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only left clicks in the title bar, 38 design units high, are handled; the thresholds
            // are scaled to client pixels.
            if (e.Button != MouseButtons.Left || e.Y > 38 * scale) return;
            if (e.X > 992 * scale) { Close(); return; }
            if (e.X > 950 * scale) { WindowState = FormWindowState.Minimized; return; }
            dragging = true;
            dragOrigin = new Point(e.X, e.Y);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // e is in client coordinates, and the form moves with the cursor, so dragOrigin stays
            // the grab offset and each move shifts the window by the difference.
            if (dragging) Location = new Point(Location.X + e.X - dragOrigin.X, Location.Y + e.Y - dragOrigin.Y);
        }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); dragging = false; }
    }
}
