/*
 * Checks a POS sale request against its provider configuration and returns either the summed
 * amount or a list of coded errors, each tagged with a field. ValidateSale is the entry point. It
 * first runs the configuration, feature-flag and capture-mode checks, then normalizes and parses
 * the amount strings, and stops early if anything has failed so far. Only when the amounts are
 * clean does it go on to the account-routing and identifier checks, and both of those use the
 * normalized amount count. Each check appends to one shared error list rather than throwing, and
 * NormalizeList trims and drops blank entries before any count is compared.
 */
using System.Globalization;
using Valtetec.Kiosk.Common.Contracts.Payment;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;
using Valtetec.Kiosk.Common.Contracts.Payment.Validation;

namespace Valtetec.Kiosk.Payment.Services.Validation;

/// <summary>
/// Holds no state. Every helper receives the request, the configuration and the error list from
/// ValidateSale, so the helpers affect one another only through the errors they append.
/// </summary>
internal static class PosRequestValidator
{
    /// <summary>
    /// Returns Failed with every collected error, or Success with the sum of the parsed amounts.
    /// For Amounts ["1000", " 2500 "] and no other errors, the result is Success(3500).
    /// </summary>
    public static PaymentValidationResult ValidateSale(
        POSRequest request,
        POSConfigurations config)
    {
        // Missing arguments throw instead of becoming validation errors, because none of the later
        // checks can run without them.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(config);

        var errors = new List<PaymentValidationError>();

        // These three checks read only configuration and simple request flags. They run before the
        // amounts are examined, so their errors are reported even when the amounts turn out empty
        // or unparsable.
        ValidateConfiguration(config, errors);
        ValidateFeatureFlags(request, config, errors);
        ValidateCaptureMode(config, errors);

        // The counts below come from this normalized list, so ["100", " ", null] counts as one
        // amount. The index in a parse error refers to the position among non-blank entries, not
        // in the original list.
        var normalizedAmounts = NormalizeList(request.Amounts);

        if (normalizedAmounts.Count == 0)
        {
            errors.Add(Error(
                "PAYMENT_AMOUNT_REQUIRED",
                "At least one payment amount is required.",
                nameof(POSRequest.Amounts)));

            // Returns at once because parsing and the routing checks all need at least one amount;
            // any configuration errors already collected are returned with this one.
            return PaymentValidationResult.Failed(errors);
        }

        var parsedAmounts = ParseAmounts(normalizedAmounts, errors);

        // Stops before the routing and identifier checks if anything has failed so far. Those
        // checks therefore only see a non-empty list of positive amounts and a configuration that
        // passed the earlier checks.
        if (errors.Count > 0)
        {
            return PaymentValidationResult.Failed(errors);
        }

        var totalAmount = parsedAmounts.Sum();

        if (totalAmount <= 0)
        {
            errors.Add(Error(
                "PAYMENT_TOTAL_AMOUNT_INVALID",
                "Total payment amount must be greater than zero.",
                nameof(POSRequest.Amounts)));
        }

        // Both mode checks get the normalized amount count, which every per-amount identifier list
        // must match. They run one after the other, and their errors are combined before the final
        // decision.
        ValidateAccountRoutingMode(
            request,
            config,
            normalizedAmounts.Count,
            errors);

        ValidateIdentifierMode(
            request,
            config,
            normalizedAmounts.Count,
            errors);

        if (errors.Count > 0)
        {
            return PaymentValidationResult.Failed(errors);
        }

        return PaymentValidationResult.Success(totalAmount);
    }

    private static void ValidateConfiguration(
        POSConfigurations config,
        List<PaymentValidationError> errors)
    {
        // IP and port matter only for the provider types that IsPcPosProvider lists. Any other
        // provider type skips both checks, even with an empty IP or a zero port.
        if (!IsPcPosProvider(config.POSProviderType))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(config.IP))
        {
            errors.Add(Error(
                "PAYMENT_POS_IP_REQUIRED",
                "POS IP address is required for PcPos providers.",
                nameof(POSConfigurations.IP)));
        }

        // Accepts 1 to 65535, so a port of 0 or 70000 gives PAYMENT_POS_PORT_INVALID.
        if (config.Port is <= 0 or > 65535)
        {
            errors.Add(Error(
                "PAYMENT_POS_PORT_INVALID",
                "POS port must be between 1 and 65535.",
                nameof(POSConfigurations.Port)));
        }
    }

    /// <summary>
    /// Each check fails only when the request or configuration actually uses the feature. A
    /// configuration that supports nothing still passes a request with no barcode, no print fields
    /// and a purchase mode other than multi-account.
    /// </summary>
    private static void ValidateFeatureFlags(
        POSRequest request,
        POSConfigurations config,
        List<PaymentValidationError> errors)
    {
        // A null or whitespace-only barcode counts as absent.
        if (!string.IsNullOrWhiteSpace(request.Barcode)
            && !config.SupportsBarcode)
        {
            errors.Add(Error(
                "PAYMENT_BARCODE_NOT_SUPPORTED",
                "Barcode was provided, but the selected POS provider configuration does not support barcode payment.",
                nameof(POSRequest.Barcode)));
        }

        // A null or empty CustomizedPrints collection counts as absent.
        if (request.CustomizedPrints is { Count: > 0 }
            && !config.SupportsCustomizedPrint)
        {
            errors.Add(Error(
                "PAYMENT_CUSTOM_PRINT_NOT_SUPPORTED",
                "Customized print fields were provided, but the selected POS provider configuration does not support customized printing.",
                nameof(POSRequest.CustomizedPrints)));
        }

        // Reads only the configuration: the purchase mode and the support flag must agree whatever
        // the request contains.
        if (config.POSPurchaseMode == POSPurchaseModes.MultiAccountPurchase
            && !config.SupportsMultiAccount)
        {
            errors.Add(Error(
                "PAYMENT_MULTI_ACCOUNT_NOT_SUPPORTED",
                "Multi-account purchase mode was selected, but the selected POS provider configuration does not support multi-account payment.",
                nameof(POSConfigurations.SupportsMultiAccount)));
        }
    }

    private static void ValidatePurchaseMode(
        POSRequest request,
        POSConfigurations config,
        int amountCount,
        List<PaymentValidationError> errors)
    {
        switch (config.POSPurchaseMode)
        {
            case POSPurchaseModes.DefaultPOSPurchase:
                ValidateDefaultPurchase(request, amountCount, errors);
                break;

            case POSPurchaseModes.SinglePurchaseIdPurchase:
                ValidateSinglePurchaseIdPurchase(request, amountCount, errors);
                break;

            case POSPurchaseModes.MultiAccountPurchase:
                ValidateMultiAccountPurchase(request, config, amountCount, errors);
                break;

            default:
                errors.Add(Error(
                    "PAYMENT_PURCHASE_MODE_UNSUPPORTED",
                    $"Unsupported POS purchase mode: {config.POSPurchaseMode}.",
                    nameof(POSConfigurations.POSPurchaseMode)));
                break;
        }
    }

    private static void ValidateDefaultPurchase(
        POSRequest request,
        int amountCount,
        List<PaymentValidationError> errors)
    {
        if (amountCount != 1)
        {
            errors.Add(Error(
                "PAYMENT_DEFAULT_MODE_REQUIRES_SINGLE_AMOUNT",
                "Default POS purchase mode requires exactly one amount.",
                nameof(POSRequest.Amounts)));
        }

        var purchaseIds = NormalizeList(request.PurchaseIDs);

        if (purchaseIds.Count > 0)
        {
            errors.Add(Error(
                "PAYMENT_DEFAULT_MODE_PURCHASE_ID_NOT_ALLOWED",
                "Purchase IDs should not be provided for default POS purchase mode.",
                nameof(POSRequest.PurchaseIDs)));
        }
    }

    private static void ValidateSinglePurchaseIdPurchase(
        POSRequest request,
        int amountCount,
        List<PaymentValidationError> errors)
    {
        if (amountCount != 1)
        {
            errors.Add(Error(
                "PAYMENT_SINGLE_PURCHASE_ID_MODE_REQUIRES_SINGLE_AMOUNT",
                "Single purchase ID mode requires exactly one amount.",
                nameof(POSRequest.Amounts)));
        }

        var purchaseIds = NormalizeList(request.PurchaseIDs);

        if (purchaseIds.Count != 1)
        {
            errors.Add(Error(
                "PAYMENT_SINGLE_PURCHASE_ID_REQUIRED",
                "Single purchase ID mode requires exactly one purchase ID.",
                nameof(POSRequest.PurchaseIDs)));
        }
    }

    private static void ValidateMultiAccountPurchase(
        POSRequest request,
        POSConfigurations config,
        int amountCount,
        List<PaymentValidationError> errors)
    {
        if (amountCount == 0)
        {
            errors.Add(Error(
                "PAYMENT_MULTI_ACCOUNT_AMOUNT_REQUIRED",
                "Multi-account payment requires at least one amount.",
                nameof(POSRequest.Amounts)));

            return;
        }

        if (!config.MultiAccountType.HasValue)
        {
            errors.Add(Error(
                "PAYMENT_MULTI_ACCOUNT_TYPE_REQUIRED",
                "Multi-account payment requires MultiAccountType.",
                nameof(POSConfigurations.MultiAccountType)));

            return;
        }

        switch (config.MultiAccountType.Value)
        {
            case MultiAccountTypes.ByIndex:
                RequireSameCount(
                    NormalizeList(request.AccountIDs),
                    amountCount,
                    "PAYMENT_MULTI_ACCOUNT_ACCOUNT_IDS_COUNT_MISMATCH",
                    "ByIndex multi-account payment requires one AccountID per amount.",
                    nameof(POSRequest.AccountIDs),
                    errors);
                break;

            case MultiAccountTypes.ByMultiPurchaseIds:
                RequireSameCount(
                    NormalizeList(request.PurchaseIDs),
                    amountCount,
                    "PAYMENT_MULTI_ACCOUNT_PURCHASE_IDS_COUNT_MISMATCH",
                    "ByMultiPurchaseIds multi-account payment requires one PurchaseID per amount.",
                    nameof(POSRequest.PurchaseIDs),
                    errors);
                break;

            case MultiAccountTypes.ByIBAN:
                RequireSameCount(
                    NormalizeList(request.Shabas),
                    amountCount,
                    "PAYMENT_MULTI_ACCOUNT_SHABA_COUNT_MISMATCH",
                    "ByIBAN multi-account payment requires one Shaba/IBAN per amount.",
                    nameof(POSRequest.Shabas),
                    errors);
                break;

            case MultiAccountTypes.ByDynamicApportion:
                ValidateDynamicApportion(request, config, amountCount, errors);
                break;

            default:
                errors.Add(Error(
                    "PAYMENT_MULTI_ACCOUNT_TYPE_UNSUPPORTED",
                    $"Unsupported multi-account type: {config.MultiAccountType}.",
                    nameof(POSConfigurations.MultiAccountType)));
                break;
        }
    }

    private static void ValidateDynamicApportion(
        POSRequest request,
        POSConfigurations config,
        int amountCount,
        List<PaymentValidationError> errors)
    {
        if (!config.DynamicApportionType.HasValue)
        {
            errors.Add(Error(
                "PAYMENT_DYNAMIC_APPORTION_TYPE_REQUIRED",
                "Dynamic apportion multi-account payment requires DynamicApportionType.",
                nameof(POSConfigurations.DynamicApportionType)));
        }

        var purchaseIdsCount = NormalizeList(request.PurchaseIDs).Count;
        var shabasCount = NormalizeList(request.Shabas).Count;
        var accountIdsCount = NormalizeList(request.AccountIDs).Count;

        if (purchaseIdsCount == 0
            && shabasCount == 0
            && accountIdsCount == 0)
        {
            errors.Add(Error(
                "PAYMENT_DYNAMIC_APPORTION_DESTINATION_REQUIRED",
                "Dynamic apportion payment requires at least one destination identifier: PurchaseIDs, Shabas, or AccountIDs.",
                nameof(POSRequest.PurchaseIDs)));
        }

        if (purchaseIdsCount > 0)
        {
            RequireSameCount(
                NormalizeList(request.PurchaseIDs),
                amountCount,
                "PAYMENT_DYNAMIC_APPORTION_PURCHASE_IDS_COUNT_MISMATCH",
                "Dynamic apportion PurchaseIDs count must match Amounts count.",
                nameof(POSRequest.PurchaseIDs),
                errors);
        }

        if (shabasCount > 0)
        {
            RequireSameCount(
                NormalizeList(request.Shabas),
                amountCount,
                "PAYMENT_DYNAMIC_APPORTION_SHABA_COUNT_MISMATCH",
                "Dynamic apportion Shabas count must match Amounts count.",
                nameof(POSRequest.Shabas),
                errors);
        }

        if (accountIdsCount > 0)
        {
            RequireSameCount(
                NormalizeList(request.AccountIDs),
                amountCount,
                "PAYMENT_DYNAMIC_APPORTION_ACCOUNT_IDS_COUNT_MISMATCH",
                "Dynamic apportion AccountIDs count must match Amounts count.",
                nameof(POSRequest.AccountIDs),
                errors);
        }
    }

    /// <summary>
    /// Returns only the amounts that passed. A failing entry adds an error and is left out, so the
    /// result can be shorter than the input; ValidateSale checks the error count before using it.
    /// </summary>
    private static IReadOnlyList<long> ParseAmounts(
        IReadOnlyList<string> amounts,
        List<PaymentValidationError> errors)
    {
        var result = new List<long>(amounts.Count);

        for (var index = 0; index < amounts.Count; index++)
        {
            // NumberStyles.None accepts digits only, with no sign, whitespace, decimal point or
            // thousands separator. So "-5", "1.5" and "1,000" all give PAYMENT_AMOUNT_INVALID, as
            // does any value larger than long.MaxValue. Surrounding spaces were already removed by
            // NormalizeList.
            if (!long.TryParse(
                    amounts[index],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var amount))
            {
                errors.Add(Error(
                    "PAYMENT_AMOUNT_INVALID",
                    $"Amount at index {index} must be a positive integer.",
                    $"{nameof(POSRequest.Amounts)}[{index}]"));

                continue;
            }

            // Since no sign is allowed, only zero values such as "0" or "000" reach this branch.
            if (amount <= 0)
            {
                errors.Add(Error(
                    "PAYMENT_AMOUNT_MUST_BE_POSITIVE",
                    $"Amount at index {index} must be greater than zero.",
                    $"{nameof(POSRequest.Amounts)}[{index}]"));

                continue;
            }

            result.Add(amount);
        }

        return result;
    }

    /// <summary>
    /// The two two-step modes need a positive timeout and an AutoConfirmAfterTimeout flag that
    /// matches the mode: true for auto-confirm, false for explicit-confirm. A value outside the
    /// listed enum members falls to the default error.
    /// </summary>
    private static void ValidateCaptureMode(
        POSConfigurations config,
        List<PaymentValidationError> errors)
    {
        switch (config.CaptureMode)
        {
            case PaymentCaptureMode.TwoStepAutoConfirm:
                // Both null and values of zero or below fail, so a timeout of 0 or -1 is rejected
                // just like a missing one.
                if (config.ConfirmationTimeoutSeconds is null or <= 0)
                {
                    errors.Add(Error(
                        "PAYMENT_CONFIRMATION_TIMEOUT_REQUIRED",
                        "Two-step auto-confirm payment requires a valid ConfirmationTimeoutSeconds value.",
                        nameof(POSConfigurations.ConfirmationTimeoutSeconds)));
                }

                if (!config.AutoConfirmAfterTimeout)
                {
                    errors.Add(Error(
                        "PAYMENT_AUTO_CONFIRM_FLAG_REQUIRED",
                        "TwoStepAutoConfirm requires AutoConfirmAfterTimeout to be true.",
                        nameof(POSConfigurations.AutoConfirmAfterTimeout)));
                }

                break;

            case PaymentCaptureMode.TwoStepExplicitConfirm:
                if (config.ConfirmationTimeoutSeconds is null or <= 0)
                {
                    errors.Add(Error(
                        "PAYMENT_CONFIRMATION_TIMEOUT_REQUIRED",
                        "Two-step explicit-confirm payment requires a valid ConfirmationTimeoutSeconds value.",
                        nameof(POSConfigurations.ConfirmationTimeoutSeconds)));
                }

                if (config.AutoConfirmAfterTimeout)
                {
                    errors.Add(Error(
                        "PAYMENT_EXPLICIT_CONFIRM_CANNOT_AUTO_CONFIRM",
                        "TwoStepExplicitConfirm should not auto-confirm after timeout.",
                        nameof(POSConfigurations.AutoConfirmAfterTimeout)));
                }

                break;

            // One-step capture needs neither the timeout nor the flag, and whatever values they
            // hold are not checked.
            case PaymentCaptureMode.OneStepImmediateCapture:
                break;

            default:
                errors.Add(Error(
                    "PAYMENT_CAPTURE_MODE_INVALID",
                    $"Unsupported payment capture mode: {config.CaptureMode}.",
                    nameof(POSConfigurations.CaptureMode)));
                break;
        }
    }

    private static void ValidateIdentifierMode(
        POSRequest request,
        POSConfigurations config,
        int amountCount,
        List<PaymentValidationError> errors)
    {
        // PurchaseIDs are normalized once here and shared by every branch, so blank entries never
        // count as identifiers.
        var purchaseIds = NormalizeList(request.PurchaseIDs);

        switch (config.IdentifierMode)
        {
            // With no identifier mode, PurchaseIDs are still allowed under
            // MultiAccountWithIdentifier routing, because that routing mode requires them itself.
            case PaymentIdentifierMode.None:
                if (config.AccountRoutingMode != AccountRoutingMode.MultiAccountWithIdentifier
                    && purchaseIds.Count > 0)
                {
                    errors.Add(Error(
                        "PAYMENT_IDENTIFIER_NOT_EXPECTED",
                        "PurchaseIDs/payment identifiers were provided, but IdentifierMode is None.",
                        nameof(POSRequest.PurchaseIDs)));
                }

                break;

            case PaymentIdentifierMode.TreasuryIdentifier:
                if (purchaseIds.Count == 0)
                {
                    errors.Add(Error(
                        "PAYMENT_IDENTIFIER_REQUIRED",
                        "Treasury identifier payment requires PurchaseIDs/payment identifier.",
                        nameof(POSRequest.PurchaseIDs)));

                    // Breaks here, so the format check is skipped when there is nothing to check.
                    break;
                }

                // Under MultiAccountWithIdentifier routing each amount needs its own identifier;
                // for example, three amounts need three PurchaseIDs. In any other routing mode
                // exactly one identifier is required.
                if (config.AccountRoutingMode == AccountRoutingMode.MultiAccountWithIdentifier)
                {
                    RequireSameCount(
                        purchaseIds,
                        amountCount,
                        "PAYMENT_IDENTIFIER_COUNT_MISMATCH",
                        "Multi-account identifier payment requires one PurchaseID/payment identifier per amount.",
                        nameof(POSRequest.PurchaseIDs),
                        errors);
                }
                else if (purchaseIds.Count != 1)
                {
                    errors.Add(Error(
                        "PAYMENT_SINGLE_IDENTIFIER_REQUIRED",
                        "Treasury identifier payment requires exactly one PurchaseID/payment identifier.",
                        nameof(POSRequest.PurchaseIDs)));
                }

                // Format is checked on every identifier even when the count check above failed, so
                // one request can get both a count error and per-index format errors.
                ValidateThirtyDigitIdentifiers(purchaseIds, errors);
                break;

            default:
                errors.Add(Error(
                    "PAYMENT_IDENTIFIER_MODE_INVALID",
                    $"Unsupported payment identifier mode: {config.IdentifierMode}.",
                    nameof(POSConfigurations.IdentifierMode)));
                break;
        }
    }

    /// <summary>
    /// Adds one error for each bad entry, tagged with its index in the normalized list. A value of
    /// 29 or 31 digits, or one containing a letter, fails. char.IsDigit accepts any Unicode decimal
    /// digit, not only 0 to 9.
    /// </summary>
    private static void ValidateThirtyDigitIdentifiers(
        IReadOnlyList<string> identifiers,
        List<PaymentValidationError> errors)
    {
        for (var index = 0; index < identifiers.Count; index++)
        {
            var value = identifiers[index];

            if (value.Length == 30 && value.All(char.IsDigit))
            {
                continue;
            }

            errors.Add(Error(
                "PAYMENT_IDENTIFIER_INVALID",
                $"Payment identifier at index {index} must be exactly 30 numeric digits.",
                $"{nameof(POSRequest.PurchaseIDs)}[{index}]"));
        }
    }

    private static void ValidateAccountRoutingMode(
        POSRequest request,
        POSConfigurations config,
        int amountCount,
        List<PaymentValidationError> errors)
    {
        // Each multi-account mode first checks the support flag and the item limit. It then
        // requires one destination entry per amount from the list that mode uses: AccountIDs,
        // Shabas or PurchaseIDs.
        switch (config.AccountRoutingMode)
        {
            case AccountRoutingMode.SingleAccount:
                ValidateSingleAccountRouting(
                    request,
                    amountCount,
                    errors);
                break;

            case AccountRoutingMode.MultiAccountByIndex:
                EnsureMultiAccountSupported(config, errors);
                ValidateMaxAccountItems(config, amountCount, errors);

                RequireSameCount(
                    NormalizeList(request.AccountIDs),
                    amountCount,
                    "PAYMENT_ACCOUNT_ID_COUNT_MISMATCH",
                    "Index-based multi-account payment requires one AccountID per amount.",
                    nameof(POSRequest.AccountIDs),
                    errors);

                break;

            // Both modes follow the same rule: one Shaba per amount.
            case AccountRoutingMode.MultiAccountByIban:
            case AccountRoutingMode.MultiAccountByShebaWithRef:
                EnsureMultiAccountSupported(config, errors);
                ValidateMaxAccountItems(config, amountCount, errors);

                RequireSameCount(
                    NormalizeList(request.Shabas),
                    amountCount,
                    "PAYMENT_SHABA_COUNT_MISMATCH",
                    "IBAN/Shaba multi-account payment requires one Shaba per amount.",
                    nameof(POSRequest.Shabas),
                    errors);

                break;

            case AccountRoutingMode.PercentageApportionment:
                // The support and limit errors are still added first, so they are reported
                // alongside the fixed error below.
                EnsureMultiAccountSupported(config, errors);
                ValidateMaxAccountItems(config, amountCount, errors);

                // This error is always added, so PercentageApportionment never passes validation.
                errors.Add(Error(
                    "PAYMENT_PERCENTAGE_APPORTIONMENT_NOT_MODELED",
                    "Percentage apportionment needs an explicit percentage model before provider packet building.",
                    nameof(POSConfigurations.AccountRoutingMode)));

                break;

            case AccountRoutingMode.MultiAccountWithIdentifier:
                EnsureMultiAccountSupported(config, errors);
                ValidateMaxAccountItems(config, amountCount, errors);

                RequireSameCount(
                    NormalizeList(request.PurchaseIDs),
                    amountCount,
                    "PAYMENT_MULTI_IDENTIFIER_COUNT_MISMATCH",
                    "Multi-account identifier payment requires one PurchaseID/payment identifier per amount.",
                    nameof(POSRequest.PurchaseIDs),
                    errors);

                // Identifiers are also format-checked here, so this routing mode requires 30-digit
                // PurchaseIDs whatever IdentifierMode is set to.
                ValidateThirtyDigitIdentifiers(
                    NormalizeList(request.PurchaseIDs),
                    errors);

                break;

            default:
                errors.Add(Error(
                    "PAYMENT_ACCOUNT_ROUTING_MODE_INVALID",
                    $"Unsupported account routing mode: {config.AccountRoutingMode}.",
                    nameof(POSConfigurations.AccountRoutingMode)));
                break;
        }
    }

    /// <summary>
    /// Single-account routing needs exactly one amount and forbids AccountIDs and Shabas.
    /// PurchaseIDs are not checked here and are left to the identifier-mode check.
    /// </summary>
    private static void ValidateSingleAccountRouting(
        POSRequest request,
        int amountCount,
        List<PaymentValidationError> errors)
    {
        if (amountCount != 1)
        {
            errors.Add(Error(
                "PAYMENT_SINGLE_ACCOUNT_REQUIRES_SINGLE_AMOUNT",
                "Single-account payment requires exactly one amount.",
                nameof(POSRequest.Amounts)));
        }

        var accountIds = NormalizeList(request.AccountIDs);
        var shabas = NormalizeList(request.Shabas);

        if (accountIds.Count > 0)
        {
            errors.Add(Error(
                "PAYMENT_SINGLE_ACCOUNT_ACCOUNT_IDS_NOT_ALLOWED",
                "Single-account payment should not include AccountIDs.",
                nameof(POSRequest.AccountIDs)));
        }

        if (shabas.Count > 0)
        {
            errors.Add(Error(
                "PAYMENT_SINGLE_ACCOUNT_SHABAS_NOT_ALLOWED",
                "Single-account payment should not include Shabas.",
                nameof(POSRequest.Shabas)));
        }
    }

    /// <summary>
    /// Adds its error without stopping, so the limit and count checks that follow still run and
    /// report their own errors.
    /// </summary>
    private static void EnsureMultiAccountSupported(
        POSConfigurations config,
        List<PaymentValidationError> errors)
    {
        if (!config.SupportsMultiAccount)
        {
            errors.Add(Error(
                "PAYMENT_MULTI_ACCOUNT_NOT_SUPPORTED",
                "Selected account routing mode requires multi-account support, but SupportsMultiAccount is false.",
                nameof(POSConfigurations.SupportsMultiAccount)));
        }
    }

    private static void ValidateMaxAccountItems(
        POSConfigurations config,
        int amountCount,
        List<PaymentValidationError> errors)
    {
        // A null or non-positive MaxAccountItems means no limit. With a limit of 4, five amounts
        // give PAYMENT_MULTI_ACCOUNT_ITEM_LIMIT_EXCEEDED, while four pass.
        if (config.MaxAccountItems is > 0
            && amountCount > config.MaxAccountItems.Value)
        {
            errors.Add(Error(
                "PAYMENT_MULTI_ACCOUNT_ITEM_LIMIT_EXCEEDED",
                $"Selected provider supports at most {config.MaxAccountItems.Value} account items, but request has {amountCount}.",
                nameof(POSRequest.Amounts)));
        }
    }

    /// <summary>
    /// Adds at most one error, using the code and message the caller passes in. Every caller passes
    /// an already normalized list, so blank entries do not count.
    /// </summary>
    private static void RequireSameCount(
        IReadOnlyList<string> values,
        int expectedCount,
        string code,
        string message,
        string fieldName,
        List<PaymentValidationError> errors)
    {
        if (values.Count != expectedCount)
        {
            errors.Add(Error(code, message, fieldName));
        }
    }

    /// <summary>
    /// Null yields an empty list, and null, empty or whitespace entries are dropped before
    /// trimming, so ["  A1 ", "", null] becomes ["A1"]. ToArray builds a new array, so later
    /// changes to the source collection do not affect the result.
    /// </summary>
    private static IReadOnlyList<string> NormalizeList(
        IEnumerable<string>? values)
    {
        if (values is null)
        {
            return Array.Empty<string>();
        }

        return values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .ToArray();
    }

    private static bool IsPcPosProvider(
        POSProviderTypes providerType)
    {
        // Matches only the three listed provider types; any other value returns false.
        return providerType is
            POSProviderTypes.Saman or
            POSProviderTypes.Parsian or
            POSProviderTypes.Pasargad;
    }

    /// <summary>
    /// Builds one error record. The field name is a request or configuration property, with an
    /// index suffix such as "Amounts[2]" for problems with a single entry.
    /// </summary>
    private static PaymentValidationError Error(
        string code,
        string message,
        string? fieldName = null)
    {
        return new PaymentValidationError
        {
            Code = code,
            Message = message,
            FieldName = fieldName
        };
    }
}
