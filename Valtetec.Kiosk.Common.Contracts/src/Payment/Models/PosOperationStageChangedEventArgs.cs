/*
 * Stage-change event data; Stage must be set at creation and Message is optional.
 */
using System;

namespace Valtetec.Kiosk.Common.Contracts.Payment.Models;

public sealed class PosOperationStageChangedEventArgs : EventArgs
{
    public required PosOperationStage Stage { get; init; }
    public string? Message { get; init; }
}
