/*
 * A modal dialog collects the server address (only while the settings lack one), a user name and a
 * password, and passes them to SignInAsync. SignInAsync posts them as JSON and turns the reply
 * into a CollectorServerResult. Only a success status that carries an admin object sets Identity
 * and closes the dialog with OK. Any other outcome shows its message and clears the password.
 */
using System.Text;
using System.Text.Json;

namespace WindowsPrinterDiagnostic;

/// <summary>
/// Administrator sign-in against the collector's server. Identity is set only when the server
/// accepted the credentials; every refusal is told in the dialog, which stays open.
/// </summary>
internal sealed class AdminLoginForm : Form
{
    /// <summary>
    /// The path has no leading slash, so SignInAsync appends it to the server's base path instead
    /// of replacing that path.
    /// </summary>
    private const string LoginPath = "api/printer-collector/admin/login";
    private readonly AppSettings _settings;
    private readonly bool _askServer;
    private readonly TextBox _serverBox = new();
    private readonly TextBox _usernameBox = new();
    private readonly TextBox _passwordBox = new();
    private readonly Button _signInButton = new();
    private readonly Button _cancelButton = new();
    private readonly Label _messageLabel = CollectorTheme.Label("", 9F, FontStyle.Regular, CollectorTheme.Danger);

    public CollectorAdminIdentity? Identity { get; private set; }

    public AdminLoginForm(AppSettings settings)
    {
        _settings = settings;
        // The server address is asked for only while the settings have none.
        _askServer = !settings.ServerConfigured;
        Text = "Obrelin - Acesso administrativo";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = CollectorTheme.Surface;
        ForeColor = CollectorTheme.Text;
        Icon = CollectorTheme.CreateApplicationIcon();
        // The dialog is 70 pixels taller when the address field is shown. The buttons are placed
        // from this height, so it must be set before them.
        ClientSize = new Size(420, _askServer ? 430 : 360);

        var title = CollectorTheme.Label("Obrelin", 16F, FontStyle.Bold);
        title.Location = new Point(28, 22);
        var subtitle = CollectorTheme.Label("Entre com um administrador para abrir o console.", 9F, FontStyle.Regular, CollectorTheme.Muted);
        subtitle.Location = new Point(30, 60);
        Controls.AddRange([title, subtitle]);

        // Each AddField call moves top down by 72. The message label therefore lands at 316 with
        // the address field and at 244 without it.
        var top = 100;
        if (_askServer) AddField("Endereço do servidor", _serverBox, "https://coletor.example", false, ref top);
        AddField("Usuário", _usernameBox, "usuario", false, ref top);
        AddField("Senha", _passwordBox, "senha", true, ref top);
        _messageLabel.Location = new Point(28, top);
        // A height of 0 leaves the label's height unbounded, while its width is capped at the
        // 364-pixel field width, so long messages wrap downward.
        _messageLabel.MaximumSize = new Size(364, 0);

        CollectorTheme.StyleSecondaryButton(_cancelButton, "Cancelar");
        _cancelButton.SetBounds(104, ClientSize.Height - 64, 140, 42);
        _cancelButton.DialogResult = DialogResult.Cancel;
        CollectorTheme.StylePrimaryButton(_signInButton, "Entrar");
        _signInButton.SetBounds(252, ClientSize.Height - 64, 140, 42);
        // Enter also reaches this handler through AcceptButton. Cancel and Esc close the dialog
        // through DialogResult.Cancel and leave Identity null.
        _signInButton.Click += async (_, _) => await SignInFromFormAsync();
        AcceptButton = _signInButton;
        CancelButton = _cancelButton;
        Controls.AddRange([_messageLabel, _cancelButton, _signInButton]);
    }

    /// <summary>
    /// Posts the credentials to the server's sign-in path (with the API token when one is set) and
    /// turns the answer into a result that carries the administrator only on success.
    /// </summary>
    internal static async Task<CollectorServerResult> SignInAsync(AppSettings settings, string username, string password)
    {
        try
        {
            using var client = MainForm.CreateHttpClient(settings);
            var loginUri = new Uri(new Uri(settings.ServerBaseUrl.TrimEnd('/') + "/"), LoginPath);
            var body = JsonSerializer.Serialize(new { username, password, machineName = Environment.MachineName });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(loginUri, content);
            // The body is read whatever the status, so the server's own message explains a
            // refusal. A body that is not JSON gives null, and the HTTP status is reported
            // instead.
            var answer = ReadAnswer(await response.Content.ReadAsStringAsync());
            // A success status without an admin object still counts as a refusal.
            if (response.IsSuccessStatusCode && answer?.Admin is not null)
                return new CollectorServerResult(true, answer.Message ?? "Acesso liberado.", answer.Admin);
            return new CollectorServerResult(false,
                answer?.Message ?? $"O servidor recusou o acesso (HTTP {(int)response.StatusCode} {response.ReasonPhrase}).");
        }
        catch (Exception exception)
        {
            // This also catches a malformed address, so callers always get a result instead of an
            // exception.
            return new CollectorServerResult(false, "Nao foi possivel falar com o servidor: " + exception.Message);
        }
    }

    /// <summary>
    /// Places the caption at top and the box 24 pixels below it, then advances top by 72 through
    /// the ref so that successive fields stack.
    /// </summary>
    private void AddField(string caption, TextBox textBox, string placeholder, bool password, ref int top)
    {
        var label = CollectorTheme.Label(caption, 9F, FontStyle.Bold, CollectorTheme.Muted);
        label.Location = new Point(28, top);
        CollectorTheme.StyleTextBox(textBox, placeholder, password);
        textBox.SetBounds(28, top + 24, 364, 30);
        Controls.AddRange([label, textBox]);
        top += 72;
    }

    private async Task SignInFromFormAsync()
    {
        // The typed address is written into the passed-in settings before Validate runs, because
        // Validate reads it from there. It stays there even when sign-in fails, but it is saved
        // only after a success.
        if (_askServer) _settings.ServerBaseUrl = _serverBox.Text.Trim();
        // The user name must contain non-blank text, while a password made of spaces is accepted.
        // The user name is trimmed when sent; the password is not.
        var error = string.IsNullOrWhiteSpace(_usernameBox.Text) || string.IsNullOrEmpty(_passwordBox.Text)
            ? "Informe usuario e senha."
            : _askServer ? _settings.Validate() : null;
        if (error is not null)
        {
            ShowMessage(error, CollectorTheme.Danger);
            return;
        }

        // The button is disabled while the request runs, so another click cannot start a second
        // sign-in.
        _signInButton.Enabled = false;
        ShowMessage("Validando o acesso no servidor...", CollectorTheme.Muted);
        var result = await SignInAsync(_settings, _usernameBox.Text.Trim(), _passwordBox.Text);
        _signInButton.Enabled = true;
        if (!result.Success || result.Identity is null)
        {
            ShowMessage(result.Message, CollectorTheme.Danger);
            _passwordBox.Clear();
            _passwordBox.Focus();
            return;
        }

        // A server address typed here is kept, so the console starts with it configured.
        if (_askServer)
        {
            _settings.ServerConfigured = true;
            _settings.Save(Program.GetSettingsPath());
        }
        Identity = result.Identity;
        // Setting DialogResult on a modal form closes it, so Identity must be assigned first for
        // the caller to read it.
        DialogResult = DialogResult.OK;
    }

    private void ShowMessage(string message, Color color)
    {
        _messageLabel.ForeColor = color;
        _messageLabel.Text = message;
    }

    /// <summary>
    /// Case-insensitive matching lets "message" and "admin" bind to the properties. Empty or
    /// non-JSON text, such as an HTML error page, gives null instead of throwing.
    /// </summary>
    private static LoginAnswer? ReadAnswer(string text)
    {
        try { return JsonSerializer.Deserialize<LoginAnswer>(text, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Any success flag in the reply is not read; SignInAsync decides from the status code and the
    /// presence of Admin.
    /// </summary>
    private sealed class LoginAnswer
    {
        public string? Message { get; set; }
        public CollectorAdminIdentity? Admin { get; set; }
    }
}
