/*
 * A fixed-size Windows Forms launcher window that paints a background image and lays borderless
 * inputs and transparent buttons over regions of that image. It runs two async workflows. Register
 * checks the login and passwords locally, fetches a CSRF token from the portal, posts the account
 * as JSON and shows the server's message. Play resolves the client folder and runs
 * ClientUpdater.Update, with its status and progress callbacks marshalled to the UI thread; it
 * then starts the returned executable unless the client is already running. The updating flag is
 * shared by Play and the FormClosing handler, so an update cannot run twice and the window cannot
 * close during one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class Launcher : Form
{
    /// <summary>
    /// Base URL for the CSRF and account endpoints, and the page opened by the site button.
    /// </summary>
    private const string Portal = "https://game-portal.example";
    /// <summary>
    /// Converts artwork pixel coordinates to client pixels; for example SX(460) = round(299.0) =
    /// 299.
    /// </summary>
    private const float SkinScale = 0.65f;
    private readonly TextBox login = new TextBox(), password = new TextBox(), confirmation = new TextBox();
    private readonly Button register = new Button();
    private readonly Label result = new Label();
    private readonly Label updateStatus = new Label();
    private readonly Panel progressTrack = new Panel(), progressFill = new Panel();
    /// <summary>
    /// True while Play is running; it blocks a second Play and cancels window closing.
    /// </summary>
    private bool updating;
    private readonly Color gold = Color.FromArgb(214, 181, 112);
    /// <summary>
    /// Loaded once from an embedded resource; OnPaintBackground crops the top 44 rows of this
    /// image.
    /// </summary>
    private readonly Image artwork = Image.FromStream(typeof(Launcher).Assembly.GetManifestResourceStream("battle-world-launcher.png"));

    [STAThread]
    static void Main() {
        // Forces TLS 1.2 for the HttpClient requests made by Register.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Launcher());
    }

    private Launcher()
    {
        Text = "BATTLE WORLD | Launcher";
        ClientSize = new Size(949, 670);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.None;
        DoubleBuffered = true;
        BackColor = Color.FromArgb(15, 12, 11);
        ForeColor = Color.FromArgb(236, 222, 200);
        Font = new Font("Segoe UI", 10);
        // Positions are artwork coordinates, which SkinInput scales with SX and SY.
        SkinInput(login, 864, 355, 460, false);
        SkinInput(password, 864, 486, 460, true);
        SkinInput(confirmation, 864, 616, 460, true);
        SkinButton("Jogar", 156, 735, 535, 80, async (s, e) => await Play());
        SkinButton("Configurações do jogo", 170, 828, 506, 55, (s, e) => new GameSettings(ClientDirectory()).ShowDialog(this));
        SkinButton("Abrir site seguro", 170, 900, 506, 55, (s, e) => Process.Start(new ProcessStartInfo(Portal) { UseShellExecute = true }));
        // register is kept as a field rather than built by SkinButton, so Register can disable it
        // while a request is pending.
        register.SetBounds(SX(864), SY(713), SX(460), SX(74));
        MakeSkinButton(register, "Criar minha conta");
        Controls.Add(register);
        register.Click += async (s, e) => await Register();
        result.SetBounds(SX(860), SY(793), SX(465), SX(35));
        result.Font = new Font("Segoe UI", 9);
        result.BackColor = Color.FromArgb(15, 12, 11);
        Controls.Add(result);
        // The status label and progress bar use raw client coordinates, not SX and SY.
        updateStatus.SetBounds(35, 610, 470, 48);
        updateStatus.BackColor = Color.FromArgb(15, 12, 11);
        updateStatus.ForeColor = Color.WhiteSmoke;
        updateStatus.Text = "Jogar instala, verifica e atualiza o cliente automaticamente.";
        Controls.Add(updateStatus);
        updateStatus.BringToFront();
        progressTrack.SetBounds(35, 600, 470, 8);
        progressTrack.BackColor = Color.FromArgb(45, 33, 26);
        // The fill starts at zero width, and SetProgress widens it inside the track.
        progressFill.SetBounds(0, 0, 0, 8);
        progressFill.BackColor = gold;
        progressTrack.Controls.Add(progressFill);
        progressTrack.Visible = false;
        Controls.Add(progressTrack);
        progressTrack.BringToFront();
        FormClosing += (sender, e) => { if (updating) { e.Cancel = true; updateStatus.Text = "Aguarde a atualização terminar."; } };
    }

    /// <summary>
    /// Rounds instead of truncating, so 0.65 multiples land on the nearest pixel.
    /// </summary>
    private static int SX(int value) { return (int)Math.Round(value * SkinScale); }
    /// <summary>
    /// Subtracts 44 first because the background drops the top 44 image rows; for example SY(369) =
    /// SX(325) = round(211.25) = 211.
    /// </summary>
    private static int SY(int value) { return SX(value - 44); }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // The source rectangle skips the first 44 rows and stretches the rest over the whole
        // client area, which is why SY shifts y by 44.
        e.Graphics.DrawImage(artwork, new Rectangle(0, 0, ClientSize.Width, ClientSize.Height), new Rectangle(0, 44, artwork.Width, artwork.Height - 44), GraphicsUnit.Pixel);
    }

    private void SkinInput(TextBox field, int x, int y, int width, bool secret)
    {
        // Insets the box by 14 image pixels on each side, hence width minus 28, so the text sits
        // inside the painted frame.
        field.SetBounds(SX(x + 14), SY(y + 14), SX(width - 28), SX(30));
        field.Font = new Font("Segoe UI", 13); field.BorderStyle = BorderStyle.None;
        // MaxLength 12 matches the upper bound of both patterns checked in Register.
        field.BackColor = Color.FromArgb(19, 19, 18); field.ForeColor = ForeColor; field.MaxLength = 12;
        field.UseSystemPasswordChar = secret;
        Controls.Add(field);
    }

    private void MakeSkinButton(Button button, string accessibleName)
    {
        // With empty text the painted label on the artwork shows through, and AccessibleName still
        // names the button for screen readers.
        button.Text = "";
        button.AccessibleName = accessibleName;
        button.BackColor = Color.Transparent;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        // Alpha 45 on hover and 70 on press only tint the painted button instead of hiding it.
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(45, 180, 65, 20);
        button.FlatAppearance.MouseDownBackColor = Color.FromArgb(70, 180, 25, 10);
        button.Cursor = Cursors.Hand;
    }

    private void SkinButton(string name, int x, int y, int width, int height, EventHandler action)
    {
        Button button = new Button();
        MakeSkinButton(button, name);
        button.SetBounds(SX(x), SY(y), SX(width), SX(height));
        button.Click += action;
        Controls.Add(button);
    }

    private void AddLabel(string text, int x, int y, int width, int height, float size, Color color)
    {
        Label label = new Label { Text = text, ForeColor = color, Font = new Font("Segoe UI", size) };
        label.SetBounds(x, y, width, height);
        Controls.Add(label);
    }

    private void AddInput(TextBox field, int x, int y, bool secret, int max)
    {
        field.SetBounds(x, y, 340, 32); field.Font = new Font("Segoe UI", 14); field.MaxLength = max;
        field.UseSystemPasswordChar = secret; field.BackColor = Color.FromArgb(43, 29, 20); field.ForeColor = ForeColor;
        field.BorderStyle = BorderStyle.FixedSingle; Controls.Add(field);
    }

    private void StyleButton(Button button)
    {
        button.BackColor = gold; button.ForeColor = Color.FromArgb(28, 19, 14); button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0; button.Font = new Font("Segoe UI", 11, FontStyle.Bold);
        button.Cursor = Cursors.Hand;
    }

    private Button AddButton(string text, int x, int y, int width, int height)
    {
        Button button = new Button { Text = text }; button.SetBounds(x, y, width, height); StyleButton(button); Controls.Add(button); return button;
    }

    private async Task Register()
    {
        // The trimmed login must be 4–12 ASCII letters or digits, and the password 8–12 printable
        // non-space ASCII characters from ! to ~. The \A and \z anchors force a whole-string
        // match. The confirmation must equal the password exactly, and on failure the fields are
        // left untouched.
        if (!Regex.IsMatch(login.Text.Trim(), "\\A[a-zA-Z0-9]{4,12}\\z") ||
            !Regex.IsMatch(password.Text, "\\A[!-~]{8,12}\\z") ||
            password.Text != confirmation.Text)
        {
            result.Text = "Confira o login e as senhas. Elas devem ser iguais.";
            return;
        }
        // Prevents duplicate submissions while the request is in flight; the finally block
        // re-enables it and clears both password boxes.
        register.Enabled = false;
        result.Text = "Criando sua conta…";
        try
        {
            using (HttpClientHandler handler = new HttpClientHandler())
            {
                // Cookies set by the CSRF response are stored and sent again with the POST.
                // Redirects are not followed, so a redirect reaches the body parsing below as it
                // is.
                handler.CookieContainer = new CookieContainer();
                handler.AllowAutoRedirect = false;
                using (HttpClient client = new HttpClient(handler))
                {
                    // A timeout surfaces as an exception and ends in the generic connection
                    // message.
                    client.Timeout = TimeSpan.FromSeconds(20);
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    using (HttpResponseMessage session = await client.GetAsync(Portal + "/api/csrf"))
                    {
                        session.EnsureSuccessStatusCode();
                        var token = serializer.Deserialize<Dictionary<string, object>>(await session.Content.ReadAsStringAsync());
                        // A missing "token" key or a non-string value throws and lands in the
                        // catch below.
                        client.DefaultRequestHeaders.Add("X-WELVEREN-CSRF", (string)token["token"]);
                    }
                    // Added after the CSRF request, so only the POST carries the Origin header.
                    client.DefaultRequestHeaders.Add("Origin", Portal);
                    string json = serializer.Serialize(new
                    {
                        name = login.Text.Trim(),
                        password = password.Text,
                        confirm = confirmation.Text,
                        website = ""
                    });
                    using (StringContent content = new StringContent(json, Encoding.UTF8, "application/json"))
                    using (HttpResponseMessage response = await client.PostAsync(Portal + "/api/accounts", content))
                    {
                        // The body is parsed whatever the status. A non-JSON body or a missing
                        // "message" key throws into the catch, while the status code only picks
                        // the text colour.
                        var body = serializer.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
                        result.Text = (string)body["message"];
                        result.ForeColor = response.IsSuccessStatusCode ? Color.LightGreen : Color.LightSalmon;
                    }
                }
            }
        }
        catch (Exception)
        {
            result.ForeColor = Color.LightSalmon;
            result.Text = "Não foi possível conectar com segurança. Tente novamente em instantes.";
        }
        finally { password.Clear(); confirmation.Clear(); register.Enabled = true; }
    }

    private void OnUi(Action action)
    {
        // Ignores callbacks that arrive after the form is disposed; BeginInvoke queues the action
        // without waiting for the UI thread.
        if (IsDisposed) return;
        if (InvokeRequired) BeginInvoke(action); else action();
    }

    private void SetProgress(int value)
    {
        // Clamps to 0–100; with a 470-pixel track, 50 gives 235 and 150 is clamped to fill all
        // 470.
        value = Math.Max(0, Math.Min(100, value));
        progressFill.Width = progressTrack.Width * value / 100;
    }

    private static string ClientDirectory()
    {
        // Checks the bundled folder first, then the launcher folder, each needing both Mesh and UI
        // subfolders; otherwise it falls back to a per-user LocalApplicationData path that may not
        // exist yet.
        string root = AppDomain.CurrentDomain.BaseDirectory;
        string bundled = Path.Combine(root, "Cliente-WELVEREN-Teste", "Client-aws");
        if (Directory.Exists(Path.Combine(bundled, "Mesh")) && Directory.Exists(Path.Combine(bundled, "UI"))) return bundled;
        if (Directory.Exists(Path.Combine(root, "Mesh")) && Directory.Exists(Path.Combine(root, "UI"))) return root;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BattleWorld", "Client");
    }

    private async Task Play()
    {
        // Checked and set on the UI thread before the first await, so a second click during the
        // update returns here.
        if (updating) return;
        updating = true;
        try
        {
            string directory = ClientDirectory();
            progressTrack.Visible = true;
            SetProgress(0);
            // Update may report from other threads, so both callbacks go through OnUi before
            // touching controls.
            string executable = await ClientUpdater.Update(directory, m => OnUi(() => updateStatus.Text = m), p => OnUi(() => SetProgress(p)));
            // Checked after updating; returning here still runs the finally block, which clears
            // updating.
            if (ClientUpdater.Running(directory)) { updateStatus.Text = "O cliente já está aberto."; return; }
            ProcessStartInfo start = new ProcessStartInfo(executable);
            // Runs the client with its own folder as the working directory.
            start.WorkingDirectory = directory;
            start.UseShellExecute = true;
            Process.Start(start);
            updateStatus.Text = "Cliente atualizado. Conecte-se ao servidor Primordial no jogo.";
        }
        catch (Exception ex) { updateStatus.Text = "Não foi possível atualizar. Tente novamente."; MessageBox.Show(this, ex.Message, "Atualização do WELVEREN", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { updating = false; }
    }
}
