using System;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class Checker : Form
{
    private static readonly Color Accent = Color.FromArgb(211, 253, 70);
    private HttpClient web = Connect();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private readonly TextBox username = new TextBox { Dock = DockStyle.Fill };
    private readonly TextBox password = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
    private readonly Button login = new Button { Text = "Iniciar sesión", AutoSize = true };
    private readonly Button logout = new Button { Text = "Cerrar sesión", AutoSize = true, Visible = false };
    private readonly Button simulate = new Button { Text = "Ver resultado", AutoSize = true, Enabled = false };
    private readonly Label status = new Label { Dock = DockStyle.Fill };
    private readonly ComboBox scenarios = new ComboBox();
    private readonly TableLayoutPanel credentials = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Margin = Padding.Empty };
    private readonly Label result = new Label();
    private readonly TableLayoutPanel cards = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Visible = false };
    private const int CredentialsHeight = 174;
    private readonly Label loader = new Label { Dock = DockStyle.Fill, Visible = false, ForeColor = Color.GreenYellow, BackColor = Color.FromArgb(24, 31, 19), Padding = new Padding(10, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft, AccessibleName = "Verificando credenciales" };
    private readonly Timer loadingTimer = new Timer { Interval = 75 };
    private int loadingFrame;
    private RowStyle credentialsRow;
    private static HttpClient Connect()
    {
        var handler = new HttpClientHandler();
        handler.AllowAutoRedirect = false;
        return new HttpClient(handler)
        {
            BaseAddress = new Uri(Catalog.WebUrl),
            Timeout = TimeSpan.FromSeconds(15)
        };
    }
    [STAThread]
    private static void Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--install-update")
        {
            CheckerUpdate.Install(args);
            return;
        }
        int restartProcessId;
        if (args.Length == 3 && args[0] == "--finish-update" && int.TryParse(args[2], out restartProcessId))
            CheckerUpdate.Finish(args[1], restartProcessId);
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Checker());
    }
    private Checker()
    {
        Text = "Black KardX — Checker";
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Font;
        Font = SystemFonts.MessageBoxFont;
        BackColor = Color.FromArgb(16, 17, 16);
        ForeColor = Color.WhiteSmoke;
        ClientSize = new Size(660, 590);
        MinimumSize = new Size(540, 610);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(24) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(layout);
        var update = new Button { Text = "↻ Buscar actualizaciones", AutoSize = true };
        StyleSecondaryButton(update);
        StyleSecondaryButton(logout);
        update.Click += async delegate
        {
            update.Enabled = false;
            try { await CheckerUpdate.Check(this, update); }
            finally { if (!update.IsDisposed) update.Enabled = true; }
        };
        var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        using (var stream = typeof(Checker).Assembly.GetManifestResourceStream("BelroTor.Logo"))
        using (var source = Image.FromStream(stream))
        {
            var logo = new PictureBox { Image = new Bitmap(source), SizeMode = PictureBoxSizeMode.Zoom, Width = 244, Dock = DockStyle.Left, AccessibleName = "Black KardX" };
            var image = logo.Image;
            logo.Disposed += delegate { image.Dispose(); };
            header.Controls.Add(logo, 0, 0);
        }
        header.Controls.Add(logout, 1, 0);
        AddRow(layout, header, 54);
        var title = AddLabel(layout, "Checker", 34);
        title.Font = new Font(Font.FontFamily, 19, FontStyle.Bold);
        title.ForeColor = Color.GreenYellow;
        credentials.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddLabel(credentials, "Inicia sesión con tu cuenta de Black KardX para ver las tarjetas de tus packs.", 42);
        AddLabel(credentials, "Usuario", 22);
        username.AccessibleName = "Usuario";
        AddRow(credentials, StyleInput(username), 44);
        AddLabel(credentials, "Contraseña", 22);
        password.AccessibleName = "Contraseña";
        AddRow(credentials, StyleInput(password), 44);
        AddRow(layout, credentials, CredentialsHeight);
        credentialsRow = layout.RowStyles[layout.GetRow(credentials)];
        var action = new FlowLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        login.FlatStyle = FlatStyle.Flat;
        login.BackColor = Accent;
        login.ForeColor = Color.FromArgb(16, 17, 16);
        login.Font = new Font(Font, FontStyle.Bold);
        login.Padding = new Padding(10, 2, 10, 2);
        action.Controls.Add(login);
        AddRow(layout, action, 40);
        var authState = new Panel { Dock = DockStyle.Fill };
        authState.Controls.AddRange(new Control[] { status, loader });
        AddRow(layout, authState, 48);
        loader.Font = new Font(FontFamily.GenericMonospace, Font.Size);
        loadingTimer.Tick += delegate { DrawLoadingFrame(); };
        login.Click += async delegate { await SignIn(); };
        logout.Click += async delegate { await SignOut(); };
        AcceptButton = login;
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(cards, 0, layout.RowCount++);
        var version = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty };
        version.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        version.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        version.Controls.Add(new Label { Text = "Versión " + typeof(Checker).Assembly.GetName().Version.ToString(3), ForeColor = Color.Silver, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        version.Controls.Add(update, 1, 0);
        AddRow(layout, version, 42);

        cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddLabel(cards, "Tarjeta", 24);
        scenarios.DropDownStyle = ComboBoxStyle.DropDownList;
        scenarios.Dock = DockStyle.Fill;
        scenarios.AccessibleName = "Tarjeta";
        scenarios.Enabled = false;
        AddRow(cards, scenarios, 38);
        simulate.Click += async delegate { await SimulateCard(); };
        scenarios.SelectedIndexChanged += delegate { result.Text = ""; };
        AddRow(cards, simulate, 42);
        result.Dock = DockStyle.Fill;
        result.Padding = new Padding(0, 8, 0, 0);
        result.ForeColor = Color.GreenYellow;
        cards.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        cards.Controls.Add(result, 0, cards.RowCount++);
    }
    private async System.Threading.Tasks.Task SimulateCard()
    {
        var scenario = scenarios.SelectedItem as Scenario;
        if (scenario == null || !simulate.Enabled)
            return;
        simulate.Enabled = scenarios.Enabled = logout.Enabled = false;
        var phases = new[] { "Escaneando tarjeta de prueba", "Buscando el escenario en el catálogo", "Preparando el resultado simulado" };
        try
        {
            for (var frame = 0; frame < 12; frame++)
            {
                result.Text = "> [" + new string('█', frame + 1) + new string('·', 12 - frame - 1) + "]  " + phases[frame / 4];
                await System.Threading.Tasks.Task.Delay(100);
                if (IsDisposed)
                    return;
            }
            result.Text = "Resultado simulado: " + scenario.Outcome + Environment.NewLine + scenario.Detail;
        }
        finally
        {
            if (!IsDisposed)
                simulate.Enabled = scenarios.Enabled = logout.Enabled = true;
        }
    }
    private static void StyleSecondaryButton(Button button)
    {
        button.Anchor = AnchorStyles.Right;
        button.Margin = Padding.Empty;
        button.Padding = new Padding(10, 4, 10, 4);
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = Color.FromArgb(24, 28, 22);
        button.ForeColor = Color.WhiteSmoke;
        button.FlatAppearance.BorderColor = Color.FromArgb(77, 88, 65);
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(39, 48, 30);
    }
    private static Panel StyleInput(TextBox input)
    {
        var background = Color.FromArgb(24, 28, 22);
        var border = Color.FromArgb(77, 88, 65);
        var field = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 8), Padding = new Padding(11, 8, 11, 0), BackColor = background };
        input.Dock = DockStyle.Top;
        input.BorderStyle = BorderStyle.None;
        input.BackColor = background;
        input.ForeColor = Accent;
        field.Controls.Add(input);
        field.Paint += delegate(object sender, PaintEventArgs e)
        {
            using (var pen = new Pen(input.Focused ? Accent : border))
                e.Graphics.DrawRectangle(pen, 0, 0, field.Width - 1, field.Height - 1);
        };
        field.Click += delegate { input.Focus(); };
        input.Enter += delegate { field.Invalidate(); };
        input.Leave += delegate { field.Invalidate(); };
        return field;
    }
    private static Label AddLabel(TableLayoutPanel layout, string text, int height)
    {
        var label = new Label { Text = text, Dock = DockStyle.Fill };
        AddRow(layout, label, height);
        return label;
    }
    private static void AddRow(TableLayoutPanel layout, Control control, int height)
    {
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        layout.Controls.Add(control, 0, layout.RowCount++);
    }
    private void DrawLoadingFrame()
    {
        var cycle = loadingFrame++ % 18;
        if (cycle >= 10)
            cycle = 18 - cycle;
        loader.Text = "> [" + new string('·', cycle) + "█" + new string('·', 9 - cycle) + "]  " + loader.AccessibleName;
    }
    private async System.Threading.Tasks.Task SignIn()
    {
        if (string.IsNullOrWhiteSpace(username.Text) || password.TextLength == 0)
        {
            status.Text = "Escribe tu usuario y contraseña.";
            return;
        }
        login.Enabled = false;
        status.Visible = false;
        loader.AccessibleName = "Verificando credenciales";
        loadingFrame = 0;
        DrawLoadingFrame();
        loader.Visible = true;
        loadingTimer.Start();
        var minimumLoading = System.Threading.Tasks.Task.Delay(650);
        try
        {
            using (var body = new StringContent(json.Serialize(new { userName = username.Text.Trim(), password = password.Text }), Encoding.UTF8, "application/json"))
            using (var response = await web.PostAsync("/api/login", body))
            {
                await minimumLoading;
                if (!response.IsSuccessStatusCode)
                {
                    Label targetStatus = status;
                    JavaScriptSerializer serializer = json;
                    string responseText = await response.Content.ReadAsStringAsync();
                    targetStatus.Text = serializer.Deserialize<ApiError>(responseText).error;
                    return;
                }
            }
            loader.AccessibleName = "Cargando tus packs";
            DrawLoadingFrame();
            var account = json.Deserialize<AccountPacks>(await web.GetStringAsync("/api/weekly"));
            foreach (var pack in account.claimedPacks)
                foreach (var card in pack.cards)
                {
                    string detail;
                    if (Catalog.Details.TryGetValue(card.scenarioId, out detail))
                        scenarios.Items.Add(new Scenario(pack.name + " · " + card.name + " · " + card.number + " · Vence " + card.expiry + " · CVC " + card.cvc, card.outcome, detail));
                }
            var hasCards = scenarios.Items.Count > 0;
            status.Text = account.name + (hasCards ? " · " + scenarios.Items.Count + " tarjetas de tus packs." : " · Aún no tienes tarjetas en tus packs.");
            username.Enabled = password.Enabled = false;
            credentials.Hide();
            credentialsRow.Height = 0;
            logout.Enabled = true;
            logout.Visible = true;
            login.Visible = false;
            cards.Visible = hasCards;
            scenarios.Enabled = simulate.Enabled = hasCards;
            if (hasCards)
                scenarios.SelectedIndex = 0;
            AcceptButton = hasCards ? simulate : null;
        }
        catch
        {
            scenarios.Items.Clear();
            status.Text = "No se pudo cargar tu cuenta. Comprueba que la web de Black KardX esté disponible.";
        }
        finally
        {
            if (!IsDisposed)
            {
                loadingTimer.Stop();
                loader.Visible = false;
                status.Visible = true;
                password.Clear();
                login.Enabled = username.Enabled;
            }
        }
    }
    private async System.Threading.Tasks.Task SignOut()
    {
        logout.Enabled = logout.Visible = cards.Visible = false;
        scenarios.Enabled = simulate.Enabled = false;
        scenarios.Items.Clear();
        result.Text = "";
        try
        {
            using (var body = new StringContent("{}", Encoding.UTF8, "application/json"))
            using (var response = await web.PostAsync("/api/logout", body))
                response.EnsureSuccessStatusCode();
            status.Text = "Sesión cerrada.";
        }
        catch { status.Text = "Se ocultaron tus tarjetas. La web no pudo confirmar el cierre de sesión."; }
        finally
        {
            web.Dispose();
            web = Connect();
            username.Enabled = password.Enabled = login.Enabled = true;
            credentialsRow.Height = CredentialsHeight;
            credentials.Show();
            login.Visible = true;
            AcceptButton = login;
        }
    }
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        loadingTimer.Dispose();
        web.Dispose();
        base.OnFormClosed(e);
    }
    private sealed class ApiError { public string error { get; set; } }
    private sealed class AccountPacks { public string name { get; set; } public Pack[] claimedPacks { get; set; } }
    private sealed class Pack { public string name { get; set; } public Card[] cards { get; set; } }
    private sealed class Card { public string scenarioId { get; set; } public string name { get; set; } public string number { get; set; } public string expiry { get; set; } public string cvc { get; set; } public string outcome { get; set; } }
    private sealed class Scenario
    {
        private readonly string label;
        public Scenario(string label, string outcome, string detail) { this.label = label; Outcome = outcome; Detail = detail; }
        public string Outcome { get; }
        public string Detail { get; }
        public override string ToString() { return label; }
    }
}
