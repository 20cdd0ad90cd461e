/*
 * A download outcome: whether it succeeded, and a message.
 */
namespace VelviNex.Shared.Net.Transfer
{
    public readonly record struct ApiDownloadResult(
    bool Success,
    string Message
);
}
