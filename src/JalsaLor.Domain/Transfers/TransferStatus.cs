/*
 * Enums for a transfer's lifecycle state and the kind of operation it performs.
 */
namespace JalsaLor.Domain.Transfers;

public enum TransferStatus
{
    Queued,
    Running,
    Completed,
    Failed,
    Cancelled,
}

public enum TransferType
{
    Upload,
    Download,
    Delete,
    Move,
}
