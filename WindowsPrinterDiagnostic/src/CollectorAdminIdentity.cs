/*
 * Immutable record with an administrator's id, name, username and role.
 */
namespace WindowsPrinterDiagnostic;

internal sealed record CollectorAdminIdentity(
    string Id,
    string Name,
    string Username,
    string Role);
