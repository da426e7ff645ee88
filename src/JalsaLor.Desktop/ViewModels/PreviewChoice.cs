/*
 * Pairs a storage entry with its connection id and a selection flag.
 */
using JalsaLor.Domain.Storage;

namespace JalsaLor.Desktop.ViewModels;

public sealed record PreviewChoice(Guid ConnectionId, ObjectEntry Entry, bool IsSelected);
