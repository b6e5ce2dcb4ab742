/*
 * Central dark palette plus helpers that give buttons, text boxes and labels a shared Segoe UI
 * font, colors and flat styling. The application icon is read once from the running executable and
 * cached in a static field, falling back to the stock application icon. Callers that need their
 * own instance get a clone instead of the shared one.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WindowsPrinterDiagnostic;

internal static class CollectorTheme
{
    /// <summary>
    /// Backgrounds grow lighter from Window through Navigation and Surface to SurfaceRaised; the
    /// accent and status colors follow.
    /// </summary>
    public static readonly Color Window = Color.FromArgb(8, 13, 22);
    public static readonly Color Navigation = Color.FromArgb(11, 18, 29);
    public static readonly Color Surface = Color.FromArgb(16, 25, 39);
    public static readonly Color SurfaceRaised = Color.FromArgb(20, 31, 48);
    public static readonly Color Border = Color.FromArgb(42, 58, 80);
    public static readonly Color Primary = Color.FromArgb(52, 125, 235);
    public static readonly Color PrimaryHover = Color.FromArgb(68, 141, 247);
    public static readonly Color Text = Color.FromArgb(242, 247, 255);
    public static readonly Color Muted = Color.FromArgb(145, 165, 193);
    public static readonly Color Success = Color.FromArgb(70, 211, 126);
    public static readonly Color Warning = Color.FromArgb(245, 181, 68);
    public static readonly Color Danger = Color.FromArgb(245, 104, 104);
    private static Icon? _applicationIcon;

    public static Icon ApplicationIcon
    {
        get
        {
            // Environment.ProcessPath can be null and ExtractAssociatedIcon can return null; both
            // fall back to SystemIcons.Application, and the result is cached for later reads.
            if (_applicationIcon is not null)
                return _applicationIcon;

            var processPath = Environment.ProcessPath;
            _applicationIcon = string.IsNullOrWhiteSpace(processPath)
                ? SystemIcons.Application
                : Icon.ExtractAssociatedIcon(processPath) ?? SystemIcons.Application;
            return _applicationIcon;
        }
    }

    /// <summary>
    /// Returns a separate copy, so disposing it leaves the cached icon usable.
    /// </summary>
    public static Icon CreateApplicationIcon() => (Icon)ApplicationIcon.Clone();

    public static void StylePrimaryButton(Button button, string text)
    {
        button.Text = text;
        button.Height = 42;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = Primary;
        button.ForeColor = Color.White;
        button.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        button.Cursor = Cursors.Hand;
        // Hover swaps the background between PrimaryHover and Primary; the secondary style
        // attaches no handlers and keeps one color.
        button.MouseEnter += (_, _) => button.BackColor = PrimaryHover;
        button.MouseLeave += (_, _) => button.BackColor = Primary;
    }

    public static void StyleSecondaryButton(Button button, string text)
    {
        button.Text = text;
        button.Height = 42;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderColor = Border;
        button.FlatAppearance.BorderSize = 1;
        button.BackColor = SurfaceRaised;
        button.ForeColor = Text;
        button.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        button.Cursor = Cursors.Hand;
    }

    public static void StyleTextBox(TextBox textBox, string placeholder, bool password = false)
    {
        textBox.BorderStyle = BorderStyle.FixedSingle;
        // Input background sits between Window and Navigation in brightness.
        textBox.BackColor = Color.FromArgb(10, 17, 28);
        textBox.ForeColor = Text;
        textBox.Font = new Font("Segoe UI", 10.5f);
        textBox.PlaceholderText = placeholder;
        textBox.UseSystemPasswordChar = password;
        textBox.Margin = new Padding(0, 6, 0, 0);
    }

    /// <summary>
    /// Builds an auto-sized transparent label with a new Font per call; color defaults to Text.
    /// </summary>
    public static Label Label(string text, float size = 9.0f, FontStyle style = FontStyle.Regular, Color? color = null) => new()
    {
        AutoSize = true,
        Text = text,
        Font = new Font("Segoe UI", size, style),
        ForeColor = color ?? Text,
        BackColor = Color.Transparent
    };
}
