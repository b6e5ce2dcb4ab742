/*
 * Immutable result record: success flag, message, and an identity that defaults to null.
 */
namespace WindowsPrinterDiagnostic;

internal sealed record CollectorServerResult(
    bool Success,
    string Message,
    CollectorAdminIdentity? Identity = null);
