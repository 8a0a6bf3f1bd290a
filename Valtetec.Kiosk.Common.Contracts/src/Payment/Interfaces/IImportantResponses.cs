/*
 * Named POS response codes; the cancel codes default to an empty array.
 */
using System;
using System.Collections.Generic;

namespace Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;

public interface IImportantResponses
{
    IReadOnlyCollection<int> UserCancelledResponseCodes => Array.Empty<int>();
    int Success { get; }
}
