/*
 * Runs the launcher window: it finds a local game client folder, checks it against a release
 * manifest obtained through Updater, downloads what the scan reports as missing, and starts the
 * client executable. The constructor builds every control by hand; on Shown it runs VerifyClient
 * if a client folder is already known and the caller has not set SuppressStartupCheck.
 * VerifyClient and RepairClient store a scan result and a verified flag, and RefreshButtons reads
 * that state with running to enable or disable actions. Each long operation is wrapped in
 * BeginWork/EndWork, which owns a single cancellation source, and worker-thread progress reaches
 * the UI through SetStatus and SetProgress.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenbeZa
{
    /// <summary>
    /// Fixed-size bilingual launcher form; all layout uses absolute pixel coordinates against a
    /// 1080x648 client area.
    /// </summary>
    internal sealed class LauncherForm : Form
    {
        /// <summary>
        /// Theme palette shared by labels, buttons, the progress fill and the painted background.
        /// </summary>
        private readonly Color gold = Color.FromArgb(238, 198, 127);
        private readonly Color muted = Color.FromArgb(185, 176, 162);
        private readonly Color warm = Color.FromArgb(246, 235, 217);
        private readonly Color dark = Color.FromArgb(13, 15, 23);
        /// <summary>
        /// Both images are copied out of embedded resources in the constructor, owned by the form,
        /// and released in Dispose.
        /// </summary>
        private Image backdrop;
        private Image crest;
        private Label version;
        private Label headline;
        private Label description;
        private Label status;
        private Label cdnStatus;
        private Label gsStatus;
        private Label progressLabel;
        private Label location;
        private Label channel;
        private Label section;
        private Label headerMark;
        private Label gameTitle;
        private Label checkTitle;
        private Label cdnTitle;
        private Label gsTitle;
        private Label releaseTitle;
        private Button web;
        private Button languageButton;
        private Button choose;
        private Button check;
        private Button repair;
        private Button play;
        private Button cancel;
        private Button cdnTest;
        private Button news;
        private Panel bottom;
        private Panel statusPanel;
        private Panel line;
        private Panel progressBackground;
        private Panel progressFill;

        /// <summary>
        /// The empty string means no client folder; GameExe, RefreshButtons and VerifyClient all
        /// test for it instead of null.
        /// </summary>
        private string client = "";
        /// <summary>
        /// Only "ES" or "EN" ever appear here; L picks the Spanish text for "ES" and the English
        /// text otherwise.
        /// </summary>
        private string lang = "ES";
        /// <summary>
        /// True between BeginWork and EndWork, so every action button except cancel is disabled
        /// while work is in progress.
        /// </summary>
        private bool running;
        /// <summary>
        /// Set only when a finished scan reports zero missing files; it is cleared when a new
        /// folder is chosen or a verify or repair starts, and it gates the play button.
        /// </summary>
        private bool verified;
        /// <summary>
        /// One source per operation, created in BeginWork and disposed and nulled in EndWork; both
        /// the cancel button and FormClosing check it for null before signalling.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// Null until a verify completes. Repair is possible only while this holds at least one
        /// missing entry.
        /// </summary>
        private ScanResult scan;
        /// <summary>
        /// Shows a dash until a manifest has been fetched, after which it holds the manifest's
        /// version string.
        /// </summary>
        private string releaseVersion = "—";
        /// <summary>
        /// Read only in the Shown handler, so it must be set before the form is shown to skip the
        /// automatic verification.
        /// </summary>
        public bool SuppressStartupCheck;

        public LauncherForm()
        {
            Text = "PRINOVO — Interlude Reforged | Launcher 0.3.0";
            ClientSize = new Size(1080, 648);
            // Scaling is off so the hard-coded coordinates below, and the 523-pixel split used in
            // OnPaintBackground, stay aligned on high-DPI screens.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = dark;
            ForeColor = warm;
            DoubleBuffered = true;
            backdrop = LoadImage("PRINOVO.Backdrop");
            crest = LoadImage("PRINOVO.Crest");
            // A client at the default install path is picked up at once; otherwise the user must
            // choose a folder.
            if (File.Exists(@"C:\PRINOVO\client-interlude\system\L2.exe")) client = @"C:\PRINOVO\client-interlude";

            headerMark = LabelAt(this, "PRINOVO  /  OFFICIAL LAUNCHER", 28, 20, 510, 30, 12, true, gold, "Segoe UI");
            web = MakeButton(this, "WEB OFICIAL", 790, 14, 144, 38, false); web.Click += delegate { OpenWeb("https://portal.example/"); };
            languageButton = MakeButton(this, "ES / EN", 946, 14, 106, 38, false); languageButton.Click += delegate { lang = lang == "ES" ? "EN" : "ES"; RefreshLanguage(); };

            version = LabelAt(this, "INTERLUDE REFORGED  •  x30", 38, 316, 550, 25, 12, true, gold, "Segoe UI");
            headline = LabelAt(this, "RISEN OF THE\nANCIENTS", 35, 345, 620, 91, 31, true, warm, "Georgia");
            description = LabelAt(this, "Una nueva era de Interlude. Tu aventura comienza aquí.", 38, 440, 670, 28, 12, false, warm, "Segoe UI");
            news = MakeButton(this, "EXPLORAR TEMPORADA  →", 38, 472, 263, 35, false); news.Click += delegate { OpenWeb("https://portal.example/#events"); };

            statusPanel = new Panel { Location = new Point(788, 86), Size = new Size(264, 244), BackColor = Color.FromArgb(18, 20, 29) };
            // The rectangle is one pixel smaller than the panel so the right and bottom border
            // lines fall inside the painted area.
            statusPanel.Paint += delegate(object sender, PaintEventArgs e) { using (Pen p = new Pen(Color.FromArgb(118, 92, 55))) e.Graphics.DrawRectangle(p, 0, 0, statusPanel.Width - 1, statusPanel.Height - 1); };
            Controls.Add(statusPanel);
            section = LabelAt(statusPanel, "ESTADO DE SERVICIOS", 16, 13, 232, 24, 10, true, gold, "Segoe UI");
            cdnTitle = LabelAt(statusPanel, "CDN  /  HTTPS", 16, 46, 230, 22, 10, true, warm, "Segoe UI");
            cdnStatus = LabelAt(statusPanel, "●  Pendiente de comprobar", 16, 68, 230, 24, 10, false, muted, "Segoe UI");
            gsTitle = LabelAt(statusPanel, "GAME SERVER", 16, 100, 230, 22, 10, true, warm, "Segoe UI");
            gsStatus = LabelAt(statusPanel, "○  Sin API de estado", 16, 122, 230, 22, 10, false, muted, "Segoe UI");
            releaseTitle = LabelAt(statusPanel, "VERSIÓN DISPONIBLE", 16, 155, 230, 18, 9, true, gold, "Segoe UI");
            channel = LabelAt(statusPanel, "Stable  /  —", 16, 174, 232, 23, 10, false, muted, "Segoe UI");
            cdnTest = MakeButton(statusPanel, "PROBAR CDN", 16, 203, 232, 30, false); cdnTest.Click += async delegate { await TestCdn(); };

            // The bottom bar starts at y 523, the same height OnPaintBackground uses for its
            // gradient wash, so the wash ends where the bar begins.
            bottom = new Panel { Location = new Point(0, 523), Size = new Size(1080, 125), BackColor = Color.FromArgb(12, 14, 22) };
            Controls.Add(bottom);
            line = new Panel { Location = new Point(0, 0), Size = new Size(1080, 1), BackColor = Color.FromArgb(168, 119, 65) };
            bottom.Controls.Add(line);
            gameTitle = LabelAt(bottom, "CLIENTE LOCAL", 26, 11, 140, 19, 9, true, gold, "Segoe UI");
            location = LabelAt(bottom, client == "" ? "Sin carpeta seleccionada" : client, 24, 32, 450, 22, 10, false, warm, "Segoe UI"); location.AutoEllipsis = true;
            // ChooseFolder leaves client unchanged if the dialog is cancelled or the folder is
            // rejected, so a verify still runs afterwards whenever an earlier valid client exists.
            choose = MakeButton(bottom, "CARPETA", 490, 24, 109, 31, false); choose.Click += async delegate { ChooseFolder(); if (client != "" && File.Exists(GameExe)) await VerifyClient(); };
            checkTitle = LabelAt(bottom, "ACTUALIZACIONES  /  CANAL STABLE", 26, 65, 402, 17, 9, true, gold, "Segoe UI");
            progressBackground = new Panel { Location = new Point(26, 86), Size = new Size(567, 7), BackColor = Color.FromArgb(48, 46, 53) }; bottom.Controls.Add(progressBackground);
            // The fill sits inside the track at width 0; SetProgress later resizes it as a
            // fraction of the track width.
            progressFill = new Panel { Location = new Point(0, 0), Size = new Size(0, 7), BackColor = gold }; progressBackground.Controls.Add(progressFill);
            status = LabelAt(bottom, "Buscando una versión de producción firmada...", 24, 96, 580, 22, 9, false, muted, "Segoe UI"); status.AutoEllipsis = true;
            progressLabel = LabelAt(bottom, "0%", 550, 64, 55, 18, 9, false, muted, "Segoe UI"); progressLabel.TextAlign = ContentAlignment.MiddleRight;
            check = MakeButton(bottom, "VERIFICAR", 624, 25, 136, 36, false); check.Click += async delegate { await VerifyClient(); };
            repair = MakeButton(bottom, "REPARAR", 624, 69, 136, 36, false); repair.Click += async delegate { await RepairClient(); };
            play = MakeButton(bottom, "JUGAR LOCAL", 781, 24, 270, 80, true); play.Font = new Font("Georgia", 20, FontStyle.Bold); play.Click += delegate { LaunchGame(); };
            // Placed on the form itself rather than the bottom bar; RefreshButtons shows it only
            // while running is true.
            cancel = MakeButton(this, "CANCELAR", 938, 475, 114, 32, false); cancel.Visible = false; cancel.Click += delegate { if (cancellation != null) cancellation.Cancel(); };
            // Signals any running download or scan when the window closes; EndWork in that
            // operation's finally block then skips RefreshButtons once the form is disposed.
            FormClosing += delegate { if (cancellation != null) cancellation.Cancel(); };
            Shown += async delegate { if (!SuppressStartupCheck && client != "" && File.Exists(GameExe)) await VerifyClient(); };
            RefreshButtons();
        }

        /// <summary>
        /// The image is copied into a new Bitmap because GDI+ images built from a stream need that
        /// stream to stay open, and here the stream is disposed at once.
        /// </summary>
        private Image LoadImage(string name)
        {
            using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (Image img = Image.FromStream(s)) return new Bitmap(img);
        }

        /// <summary>
        /// Paints in layers: clear to the dark colour, stretch the backdrop over the whole client
        /// area, then a horizontal gradient over the top 523 pixels fading from alpha 228 on the
        /// left to 18 on the right. A 65-pixel header band and a gold rule at y 64 come next, and
        /// the crest last.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.Clear(dark);
            g.DrawImage(backdrop, new Rectangle(0, 0, ClientSize.Width, ClientSize.Height));
            using (var wash = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, ClientSize.Width, 523), Color.FromArgb(228, 9, 11, 19), Color.FromArgb(18, 9, 11, 19), 0f)) g.FillRectangle(wash, 0, 0, ClientSize.Width, 523);
            using (var top = new SolidBrush(Color.FromArgb(232, 12, 14, 22))) g.FillRectangle(top, 0, 0, ClientSize.Width, 65);
            using (var pen = new Pen(Color.FromArgb(154, 112, 66))) g.DrawLine(pen, 0, 64, ClientSize.Width, 64);
            g.DrawImage(crest, new Rectangle(28, 89, 428, 214));
        }

        /// <summary>
        /// Labels get a transparent background so the painted backdrop shows through, and they are
        /// added to the given parent before being returned.
        /// </summary>
        private Label LabelAt(Control parent, string text, int x, int y, int w, int h, float size, bool bold, Color color, string face = "Segoe UI")
        {
            Label l = new Label { Text = text, Location = new Point(x, y), Size = new Size(w, h), Font = new Font(face, size, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = color, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft };
            parent.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Primary buttons use a red fill with pale text and a brighter hover colour; the others
        /// use a dark fill with gold text. All share the same border and pressed colours.
        /// </summary>
        private Button MakeButton(Control parent, string text, int x, int y, int w, int h, bool primary)
        {
            Button b = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, h), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10, FontStyle.Bold), BackColor = primary ? Color.FromArgb(119, 43, 28) : Color.FromArgb(28, 29, 39), ForeColor = primary ? Color.FromArgb(255, 231, 172) : gold, UseVisualStyleBackColor = false, Cursor = Cursors.Hand };
            b.FlatAppearance.BorderColor = Color.FromArgb(163, 121, 64);
            b.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(152, 60, 34) : Color.FromArgb(48, 44, 50);
            b.FlatAppearance.MouseDownBackColor = Color.FromArgb(72, 43, 30);
            b.FlatAppearance.BorderSize = 1;
            parent.Controls.Add(b);
            return b;
        }

        private string L(string es, string en) { return lang == "ES" ? es : en; }

        /// <summary>
        /// Relabels every translated control for the current language. The status line is replaced
        /// only when idle, and the CDN indicator always goes back to "not checked", so an earlier
        /// test result is lost after a language switch.
        /// </summary>
        private void RefreshLanguage()
        {
            web.Text = L("WEB OFICIAL", "OFFICIAL SITE"); languageButton.Text = lang == "ES" ? "ES / EN" : "EN / ES";
            description.Text = L("Una nueva era de Interlude. Tu aventura comienza aquí.", "A new era of Interlude. Your adventure starts here.");
            news.Text = L("EXPLORAR TEMPORADA  →", "EXPLORE SEASON  →");
            section.Text = L("ESTADO DE SERVICIOS", "SERVICE STATUS"); gsStatus.Text = L("○  Sin API de estado", "○  Status API pending");
            releaseTitle.Text = L("VERSIÓN DISPONIBLE", "AVAILABLE VERSION"); cdnTest.Text = L("PROBAR CDN", "TEST CDN");
            gameTitle.Text = L("CLIENTE LOCAL", "LOCAL CLIENT"); location.Text = client == "" ? L("Sin carpeta seleccionada", "No folder selected") : client;
            checkTitle.Text = L("ACTUALIZACIONES  /  CANAL STABLE", "UPDATES  /  STABLE CHANNEL"); choose.Text = L("CARPETA", "FOLDER"); check.Text = L("VERIFICAR", "VERIFY");
            repair.Text = L("REPARAR", "REPAIR"); cancel.Text = L("CANCELAR", "CANCEL");
            if (!running) SetStatus(L("Listo. Manifiesto de producción pendiente.", "Ready. Production manifest pending."));
            cdnStatus.Text = L("●  Pendiente de comprobar", "●  Not checked"); RefreshButtons();
        }

        /// <summary>
        /// Yields an empty string with no client, and File.Exists returns false for an empty path,
        /// so callers treat that case as not ready.
        /// </summary>
        private string GameExe { get { return client == "" ? "" : Path.Combine(client, "system", "L2.exe"); } }
        /// <summary>
        /// Example: with a valid client, a finished scan listing 3 missing files and nothing
        /// running, verify and repair are enabled but play is not, and play reads "PENDING" because
        /// verified is false.
        /// </summary>
        private void RefreshButtons()
        {
            bool ready = client != "" && File.Exists(GameExe);
            choose.Enabled = !running; languageButton.Enabled = !running; cdnTest.Enabled = !running; check.Enabled = !running && ready;
            repair.Enabled = !running && ready && scan != null && scan.Missing.Count > 0; play.Enabled = !running && ready && verified;
            play.Text = verified ? L("JUGAR", "PLAY") : L("PENDIENTE", "PENDING"); cancel.Visible = running;
        }

        /// <summary>
        /// A folder is accepted only if it contains system/L2.exe. Accepting one discards the
        /// previous scan and verified state and resets the progress bar, so play stays disabled
        /// until a new verify passes.
        /// </summary>
        private void ChooseFolder()
        {
            using (FolderBrowserDialog f = new FolderBrowserDialog { Description = L("Selecciona la carpeta raíz del cliente (contiene system/L2.exe).", "Select the client root folder (contains system/L2.exe)."), SelectedPath = client, ShowNewFolderButton = false })
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    if (!File.Exists(Path.Combine(f.SelectedPath, "system", "L2.exe"))) MessageBox.Show(this, L("No se encontró system/L2.exe.", "system/L2.exe not found."), "PRINOVO", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    else { client = f.SelectedPath; location.Text = client; scan = null; verified = false; SetProgress(0); SetStatus(L("Cliente seleccionado.", "Client selected.")); RefreshButtons(); }
                }
            }
        }

        /// <summary>
        /// Scan and download callbacks run on worker threads, so the call is re-posted to the UI
        /// thread. The InvalidOperationException that BeginInvoke can throw once the window handle
        /// is gone is ignored.
        /// </summary>
        private void SetStatus(string text)
        {
            if (IsDisposed) return;
            if (InvokeRequired) { try { BeginInvoke(new Action(delegate { SetStatus(text); })); } catch (InvalidOperationException) { } return; }
            status.Text = text;
        }

        private void SetProgress(int value)
        {
            if (IsDisposed) return;
            if (InvokeRequired) { try { BeginInvoke(new Action(delegate { SetProgress(value); })); } catch (InvalidOperationException) { } return; }
            // The value is clamped to 0..100 before scaling. Example: 37 on the 567-pixel track
            // gives a fill width of (int)209.79 = 209 and the label "37%".
            value = Math.Min(100, Math.Max(0, value)); progressFill.Width = (int)(progressBackground.Width * value / 100.0); progressLabel.Text = value + "%";
        }

        /// <summary>
        /// running is set and the new token source exists before RefreshButtons runs, so the
        /// buttons lock before any await gives the user a chance to click again.
        /// </summary>
        private void BeginWork() { running = true; cancellation = new CancellationTokenSource(); SetProgress(0); RefreshButtons(); }
        /// <summary>
        /// The source is disposed only after the operation's awaits have finished, and
        /// RefreshButtons is skipped once the form is disposed, because this runs in finally blocks
        /// that can outlast the window.
        /// </summary>
        private void EndWork() { running = false; if (cancellation != null) { cancellation.Dispose(); cancellation = null; } if (!IsDisposed) RefreshButtons(); }

        /// <summary>
        /// Updater.CheckCdn returns a bool, and the indicator turns green for true and orange for
        /// false or a failure. Cancellation changes the indicator text but leaves its colour and
        /// the status line as they were.
        /// </summary>
        private async Task TestCdn()
        {
            BeginWork(); cdnStatus.Text = L("●  Comprobando…", "●  Checking…"); cdnStatus.ForeColor = muted;
            try { bool ok = await Updater.CheckCdn(cancellation.Token); cdnStatus.Text = ok ? L("●  CDN conectado", "●  CDN connected") : L("●  Respuesta inválida", "●  Invalid response"); cdnStatus.ForeColor = ok ? Color.FromArgb(118, 218, 158) : Color.FromArgb(236, 153, 108); SetStatus(ok ? L("Conexión HTTPS y archivo de prueba correctos.", "HTTPS and test object verified.") : L("El CDN respondió con datos inesperados.", "Unexpected CDN response.")); }
            catch (OperationCanceledException) { cdnStatus.Text = L("○  Cancelado", "○  Cancelled"); }
            catch (Exception ex) { cdnStatus.Text = L("○  No disponible", "○  Unavailable"); cdnStatus.ForeColor = Color.FromArgb(236, 153, 108); SetStatus(L("CDN no disponible: ", "CDN unavailable: ") + ex.Message); }
            finally { EndWork(); }
        }

        /// <summary>
        /// Does nothing without a valid client. The field is copied to local before Task.Run so the
        /// background scan works on a fixed path, and each progress report passes through
        /// SetProgress and SetStatus to reach the UI thread.
        /// </summary>
        private async Task VerifyClient()
        {
            if (client == "" || !File.Exists(GameExe)) return;
            scan = null; verified = false; BeginWork();
            try
            {
                SetStatus(L("Buscando manifiesto firmado…", "Looking for signed manifest…"));
                ReleaseManifest manifest = await Updater.FetchManifest(cancellation.Token);
                string local = client;
                scan = await Task.Run(delegate { return Updater.Scan(local, manifest, delegate(int n, int total, string p) { SetProgress(n * 100 / total); SetStatus(L("Verificando: ", "Verifying: ") + p); }, cancellation.Token); });
                // Reaching this line means the manifest fetch and scan succeeded, so the CDN
                // indicator is also marked connected.
                releaseVersion = manifest.version; channel.Text = "Stable  /  " + releaseVersion; cdnStatus.Text = L("●  CDN conectado", "●  CDN connected"); cdnStatus.ForeColor = Color.FromArgb(118, 218, 158);
                verified = scan.Missing.Count == 0;
                // Example: a DownloadBytes of 52428800 divided by 1048576 is shown as "50.0 MB"
                // next to the missing-file count.
                SetStatus(verified ? L("Archivos de la versión verificados.", "Release files verified.") : L("Archivos por reparar: ", "Files to repair: ") + scan.Missing.Count + "  •  " + (scan.DownloadBytes / 1048576.0).ToString("0.0") + " MB");
            }
            catch (OperationCanceledException) { SetStatus(L("Verificación cancelada.", "Verification cancelled.")); }
            catch (Exception ex) { SetStatus(L("Versión de producción no disponible o no válida: ", "Production release unavailable or invalid: ") + ex.Message); }
            finally { EndWork(); }
        }

        /// <summary>
        /// Runs only after a scan listed missing files and the user confirms. It fetches the
        /// manifest again and rescans before downloading, so the files applied come from the latest
        /// manifest rather than the earlier scan.
        /// </summary>
        private async Task RepairClient()
        {
            if (scan == null || scan.Missing.Count == 0) return;
            if (MessageBox.Show(this, L("Descargar y sustituir exclusivamente los archivos del manifiesto firmado?", "Download and replace only files from the signed manifest?"), "PRINOVO", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            BeginWork();
            try
            {
                string local = client; verified = false;
                ReleaseManifest latest = await Updater.FetchManifest(cancellation.Token); scan = await Task.Run(delegate { return Updater.Scan(local, latest, null, cancellation.Token); }); releaseVersion = latest.version; channel.Text = "Stable  /  " + releaseVersion;
                // The stopwatch starts after the rescan, so the speed ignores scanning time.
                // firstBytes of -1 marks that no progress report has arrived yet. Both variables
                // are captured and changed by the progress callback. Example ETA: 3725 s is shown
                // as 1 for the hours followed by ":02:05".
                Stopwatch timer = Stopwatch.StartNew(); long firstBytes = -1, lastUpdate = -1000;
                // Updates the UI at most every 150 ms, and always on the final report (n >=
                // total). Starting lastUpdate at -1000 makes the first report show at once. Speed
                // counts only bytes after the first report, and the 0.1 s floor prevents division
                // by zero. Example: firstBytes 10 MB, n 30 MB after 4 s gives 5 MB/s; with total
                // 80 MB the ETA is 10 s. ETA is capped at 86400 s and shown as h:mm:ss.
                await Task.Run(async delegate { await Updater.Apply(local, scan, delegate(long n, long total, string p) { long now = timer.ElapsedMilliseconds; if (firstBytes < 0) firstBytes = n; if (now - lastUpdate >= 150 || n >= total) { lastUpdate = now; double speed = Math.Max(0, n - firstBytes) / Math.Max(.1, timer.Elapsed.TotalSeconds), eta = speed > 0 ? Math.Min((total - n) / speed, 86400) : 0; SetProgress(total == 0 ? 100 : (int)(n * 100.0 / total)); SetStatus(L("Descargando: ", "Downloading: ") + p + " | " + (speed / 1048576.0).ToString("0.00") + " MB/s | ETA " + (speed > 0 ? (int)(eta / 3600) + TimeSpan.FromSeconds(eta).ToString(@"\:mm\:ss") : "--")); } }, cancellation.Token); });
                // After applying, the manifest is fetched once more and the client rescanned;
                // verified, and with it the play button, depends only on this final scan, and the
                // bar shows 100 or 0 to match.
                ReleaseManifest finalManifest = await Updater.FetchManifest(cancellation.Token); scan = await Task.Run(delegate { return Updater.Scan(local, finalManifest, null, cancellation.Token); }); releaseVersion = finalManifest.version; channel.Text = "Stable  /  " + releaseVersion; verified = scan.Missing.Count == 0; SetProgress(verified ? 100 : 0);
                SetStatus(verified ? L("ACTUALIZACIÓN COMPLETA. Archivos descargados y verificados.", "UPDATE COMPLETE. Downloaded files verified.") : L("No coinciden todos los archivos. Repite la reparación.", "Files do not match. Repair again."));
            }
            catch (OperationCanceledException) { SetStatus(L("Descarga cancelada. Los archivos parciales se conservan.", "Download cancelled. Partial files retained.")); }
            catch (Exception ex) { SetStatus(L("No se completó la reparación: ", "Repair incomplete: ") + ex.Message); }
            finally { EndWork(); }
        }

        /// <summary>
        /// The client is started only after a verified scan, with its working directory set to the
        /// system folder that holds the executable; a start failure is shown in a message box.
        /// </summary>
        private void LaunchGame()
        {
            if (!verified || !File.Exists(GameExe)) return;
            try { Process.Start(new ProcessStartInfo(GameExe) { WorkingDirectory = Path.GetDirectoryName(GameExe), UseShellExecute = true }); SetStatus(L("Cliente iniciado.", "Client launched.")); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "PRINOVO", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Shell execution hands the URL to the system's default browser; any failure is reported
        /// in a message box rather than thrown.
        /// </summary>
        private void OpenWeb(string url) { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "PRINOVO"); } }
        /// <summary>
        /// Releases the two bitmaps created in the constructor before the base class disposes the
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { if (backdrop != null) backdrop.Dispose(); if (crest != null) crest.Dispose(); } base.Dispose(disposing); }
    }
}
