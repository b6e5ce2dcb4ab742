/*
 * Reports user input to a callback: each keyboard or mouse window message passing through a
 * message loop this filter is added to invokes it, leaving the message unchanged.
 */
namespace WindowsPrinterDiagnostic;

internal sealed class UserActivityMessageFilter : System.Windows.Forms.IMessageFilter
{
    private readonly System.Action _onActivity;

    public UserActivityMessageFilter(System.Action onActivity)
    {
        _onActivity = onActivity;
    }

    public bool PreFilterMessage(ref System.Windows.Forms.Message message)
    {
        const int firstKeyboard = 0x0100;
        const int lastKeyboard = 0x0109;
        const int firstMouse = 0x0200;
        const int lastMouse = 0x020E;
        if ((message.Msg is >= firstKeyboard and <= lastKeyboard) ||
            (message.Msg is >= firstMouse and <= lastMouse))
        {
            _onActivity();
        }

        // Returning false lets the message reach its control as usual.
        return false;
    }
}
