/*
 * Turns a terminal's sale response into a PaymentResultInterpretation. It checks, in order, the
 * user-cancel codes from metadata, then the success code, then the configured capture mode.
 * Failures go through a fixed code table, where timeouts stay open and require an inquiry while
 * other failures are final. Only a two-step success asks for finalize or reversal, and an
 * unsupported capture mode counts as success but is not final and requires an inquiry.
 */
using System;
using System.Linq;
using Valtetec.Kiosk.Common.Contracts.Payment;
using Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;
using Valtetec.Kiosk.Common.Contracts.POS.Enums;

namespace Valtetec.Kiosk.Payment.Services.Results;

internal static class PaymentResultInterpreter
{
    public static PaymentResultInterpretation InterpretSaleResult(
        POSResponse response,
        POSConfigurations config,
        IPosSharedMetadata? metadata)
    {
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(config);

        // Without metadata the success code is 0, so ResponseCode 0 is success and 51 is a
        // failure. With metadata whose Success is nonzero, a response of 0 becomes a failure and
        // falls to ProviderRejected.
        var successCode = metadata?.ResponseCodes.Success ?? 0;
        var providerSuccess = response.ResponseCode == successCode;

        // This check runs before the success check, so a code listed both as success and as
        // user-cancel is read as cancelled. With null metadata this branch never runs, and
        // cancellation shows only through the fixed code table.
        if (metadata is not null &&
            metadata.ResponseCodes.UserCancelledResponseCodes.Contains(response.ResponseCode))
        {
            return new PaymentResultInterpretation
            {
                Status = "CancelledByUser",
                IsProviderSuccess = false,
                IsFinal = true,
                RequiresFinalize = false,
                RequiresReversal = false,
                RequiresInquiry = false,
                TransactionState = PaymentTransactionState.CancelledByUser,
                FailureCategory = PaymentFailureCategory.UserCancelled,
                DeveloperMessage = "Payment was cancelled by the user/app before completion."
            };
        }

        if (!providerSuccess)
        {
            return InterpretFailedSale(response);
        }

        // Reached only on provider success; the capture mode, not the response, decides whether
        // the sale is final. Both two-step modes set RequiresFinalize and RequiresReversal
        // together, meaning the caller must do one of the two. The fallback arm keeps
        // IsProviderSuccess true but asks for an inquiry, since the capture state cannot be known.
        return config.CaptureMode switch
        {
            PaymentCaptureMode.OneStepImmediateCapture => new PaymentResultInterpretation
            {
                Status = "Success",
                IsProviderSuccess = true,
                IsFinal = true,
                RequiresFinalize = false,
                RequiresReversal = false,
                RequiresInquiry = false,
                TransactionState = PaymentTransactionState.ApprovedFinalized,
                FailureCategory = PaymentFailureCategory.None,
                DeveloperMessage = "One-step payment completed and captured."
            },

            PaymentCaptureMode.TwoStepAutoConfirm => new PaymentResultInterpretation
            {
                Status = "ApprovedFinalizeRequiredAutoConfirm",
                IsProviderSuccess = true,
                IsFinal = false,
                RequiresFinalize = true,
                RequiresReversal = true,
                RequiresInquiry = false,
                TransactionState = PaymentTransactionState.FinalizeRequired,
                FailureCategory = PaymentFailureCategory.None,
                DeveloperMessage = "Two-step payment first step approved. Confirm/finalize or reverse is required. Terminal may auto-confirm after timeout."
            },

            PaymentCaptureMode.TwoStepExplicitConfirm => new PaymentResultInterpretation
            {
                Status = "ApprovedFinalizeRequiredExplicit",
                IsProviderSuccess = true,
                IsFinal = false,
                RequiresFinalize = true,
                RequiresReversal = true,
                RequiresInquiry = false,
                TransactionState = PaymentTransactionState.FinalizeRequired,
                FailureCategory = PaymentFailureCategory.None,
                DeveloperMessage = "Two-step payment first step approved. Explicit confirm/finalize or reverse is required."
            },

            _ => new PaymentResultInterpretation
            {
                Status = "UnknownCaptureMode",
                IsProviderSuccess = true,
                IsFinal = false,
                RequiresFinalize = false,
                RequiresReversal = false,
                RequiresInquiry = true,
                TransactionState = PaymentTransactionState.Unknown,
                FailureCategory = PaymentFailureCategory.Unknown,
                DeveloperMessage = $"Provider returned success but CaptureMode is unsupported: {config.CaptureMode}."
            }
        };
    }

    /// <summary>
    /// Maps a non-success code to a category and builds either a timeout or a final failure result.
    /// The raw code, message, RRN and trace go into DeveloperMessage.
    /// </summary>
    private static PaymentResultInterpretation InterpretFailedSale(POSResponse response)
    {
        // These codes are fixed for every provider, independent of metadata. Any unmapped nonzero
        // code falls through to ProviderRejected.
        var category = response.ResponseCode switch
        {
            17 => PaymentFailureCategory.CancelledByTerminal,
            51 => PaymentFailureCategory.InsufficientFunds,
            54 => PaymentFailureCategory.ExpiredCard,
            55 => PaymentFailureCategory.IncorrectPin,
            61 => PaymentFailureCategory.ExchangeDeclined,
            68 or 99 => PaymentFailureCategory.Timeout,
            _ => PaymentFailureCategory.ProviderRejected
        };

        // Timeout codes 68 and 99 leave the outcome open: IsFinal is false and RequiresInquiry is
        // true, so the caller must query before treating the sale as failed.
        if (category == PaymentFailureCategory.Timeout)
        {
            return new PaymentResultInterpretation
            {
                Status = "TimeoutInquiryRequired",
                IsProviderSuccess = false,
                IsFinal = false,
                RequiresFinalize = false,
                RequiresReversal = false,
                RequiresInquiry = true,
                TransactionState = PaymentTransactionState.TimeoutInquiryRequired,
                FailureCategory = PaymentFailureCategory.Timeout,
                DeveloperMessage = BuildProviderFailureText(response)
            };
        }

        // Code 17 gives the CancelledByUser state with status "Cancelled" and category
        // CancelledByTerminal. The metadata cancel path differs: it returns status
        // "CancelledByUser" and category UserCancelled. By comparison, code 51 gives Failed with
        // InsufficientFunds.
        var transactionState = category is PaymentFailureCategory.CancelledByTerminal
            ? PaymentTransactionState.CancelledByUser
            : PaymentTransactionState.Failed;

        return new PaymentResultInterpretation
        {
            Status = category is PaymentFailureCategory.CancelledByTerminal
                ? "Cancelled"
                : "Failed",
            IsProviderSuccess = false,
            IsFinal = true,
            RequiresFinalize = false,
            RequiresReversal = false,
            RequiresInquiry = false,
            TransactionState = transactionState,
            FailureCategory = category,
            DeveloperMessage = BuildProviderFailureText(response)
        };
    }

    /// <summary>
    /// Null fields interpolate as empty text, so a missing RRN yields "RRN=; ".
    /// </summary>
    private static string BuildProviderFailureText(POSResponse response)
    {
        return $"Code={response.ResponseCode}; " +
               $"Message={response.ResponseEnglish}; " +
               $"RRN={response.RefNumberOrRRN}; " +
               $"Trace={response.ResNumberOrTraceNumber}";
    }
}
