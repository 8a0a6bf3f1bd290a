/*
 * GetPriceInfo and UpdateByPriceInfo share state through _priceInfo: a successful read stores the
 * prescription, a payment takes its id from it, and a committed payment clears it, so each payment
 * needs a fresh read first. Each public call opens its own connection through Open and disposes it
 * on return. Command builds every statement, binding the parameters and attaching the transaction
 * when one is given. A payment reads the kiosk settings and the terminal row in the same
 * transaction as its three inserts and the optional lock, so a refusal or an exception partway
 * leaves none of them written.
 */
using IxriVia.Dtos;
using IxriVia.Enums;
using IxriVia.Extensions;
using Microsoft.Data.Sqlite;

namespace IxriVia.Services;

/// <summary>
/// The kiosk's access to the pharmacy database (tables in IxdetecKioskSchema.sql): reads a
/// prescription's price and lines, and records a card payment against the prescription last read.
/// The connection string is a Microsoft.Data.Sqlite one; every value goes in as a parameter.
/// </summary>
public class IxdetecKioskMainService
{
    /// <summary>PayType of a card payment on a kiosk terminal.</summary>
    private const int CardPayType = 1;

    private readonly string _connectionString;
    private readonly string _terminalNo;
    /// <summary>
    /// Set only by a successful GetPriceInfo; cleared when any GetPriceInfo starts and after a
    /// committed payment. UpdateByPriceInfo refuses to run while it is null.
    /// </summary>
    private IxdetecKioskPriceInfoDto? _priceInfo;

    public IxdetecKioskMainService(string connectionString, string terminalNo)
    {
        _connectionString = connectionString;
        _terminalNo = terminalNo;
    }

    /// <summary>
    /// Loads the prescription and, with includeDetails, its lines. A prescription that is locked
    /// or has nothing left to pay is refused as already paid. On success the service keeps it for
    /// UpdateByPriceInfo.
    /// </summary>
    public IxdetecKioskResult<IxdetecKioskPriceInfoDto> GetPriceInfo(int prescriptionId, bool includeDetails)
    {
        // Cleared before anything else, so a read that fails or is refused never leaves an earlier
        // prescription behind for a payment.
        _priceInfo = null;
        using var connection = Open();
        // The subquery nets every pay row of this prescription's cash documents: payback documents
        // count negative and all others positive, and COALESCE gives 0 when there are none. For
        // example, receipts of 300 and 200 and a payback of 100 give a PaidPrice of 400.
        using var command = Command(connection, null, """
            SELECT p.PrescriptionPatientName, p.InsurePrescriptionTypeStr, p.PrescriptionMainPrice,
                   p.TotalDiscountPrice, p.IsLocked,
                   (SELECT COALESCE(SUM(CASE c.DocType WHEN $payback THEN -i.Amount ELSE i.Amount END), 0)
                      FROM BptPayInfo i JOIN BptCashDetail c ON c.Id = i.CashDetailId
                     WHERE c.PrescriptionId = p.PrescriptionId)
              FROM Prescription p WHERE p.PrescriptionId = $id
            """, ("$id", prescriptionId), ("$payback", (int)IxdetecKioskDocType.Payback));
        IxdetecKioskPriceInfoDto info;
        bool isLocked;
        using (var reader = command.ExecuteReader())
        {
            // No matching prescription returns IsSuccess false with no Data.
            if (!reader.Read())
                return new() { Message = "نسخه با این شماره یافت نشد" };
            info = new IxdetecKioskPriceInfoDto
            {
                PrescriptionId = prescriptionId,
                PrescriptionPatientName = reader.IsDBNull(0) ? null : reader.GetString(0),
                InsurePrescriptionTypeStr = reader.IsDBNull(1) ? null : reader.GetString(1),
                PrescriptionMainPrice = reader.GetDecimal(2),
                TotalDiscountPrice = reader.GetDecimal(3),
                PaidPrice = reader.GetDecimal(5)
            };
            isLocked = reader.GetBoolean(4);
        }

        // For example, a main price of 1,000,000, a discount of 100,000 and 400,000 already paid
        // leave 500,000 to pay.
        info.CurrentPayablePrice = info.PrescriptionMainPrice - info.TotalDiscountPrice - info.PaidPrice;
        // A lock refuses the prescription regardless of amounts. Without any payment, a payable of
        // zero or less still passes: a main price of 0 with nothing paid gives a payable of 0 and
        // is returned.
        if (isLocked || (info.PaidPrice > 0 && info.CurrentPayablePrice <= 0))
            return new() { Message = "این نسخه قبلا پرداخت شده است" };

        if (includeDetails)
        {
            using var lines = Command(connection, null, """
                SELECT Id, RowId, DrugId, UnitPrice, ExchangePrice, YaranePrice, SupportPrice,
                       DiscountPrice, PresentQnt, Tahvil, DrugName
                  FROM BptCashDetailPrDetail WHERE PrescriptionId = $id ORDER BY RowId
                """, ("$id", prescriptionId));
            using var reader = lines.ExecuteReader();
            while (reader.Read())
            {
                info.PrDetails.Add(new IxdetecKioskCashDetailPrDetailDto
                {
                    Id = reader.GetInt64(0),
                    RowId = reader.GetInt32(1),
                    DrugId = reader.GetInt64(2),
                    UnitPrice = reader.GetDecimal(3),
                    ExchangePrice = reader.GetDecimal(4),
                    YaranePrice = reader.GetDecimal(5),
                    SupportPrice = reader.GetDecimal(6),
                    DiscountPrice = reader.GetDecimal(7),
                    PresentQnt = reader.GetFloat(8),
                    Tahvil = reader.GetBoolean(9),
                    DrugName = reader.GetString(10)
                });
            }
        }

        // Stored only once the read has fully succeeded, with its lines when they were asked for.
        _priceInfo = info;
        return new() { IsSuccess = true, Data = info };
    }

    /// <summary>
    /// Records a card payment of amount for the prescription last read by GetPriceInfo: a receive
    /// cash document, its pay row and the POS result (CashDetailID is filled in), in one
    /// transaction; locks the prescription when the kiosk settings say so.
    /// </summary>
    public IxdetecKioskResult UpdateByPriceInfo(IxdetecKioskPosResultDto posResult, decimal amount)
    {
        // A payment needs a successful GetPriceInfo since the last committed payment.
        if (_priceInfo is null)
            return new() { Message = "اطلاعات نسخه بارگذاری نشده است" };
        // Zero or negative amounts are refused before any connection is opened.
        if (amount <= 0)
            return new() { Message = "مبلغ پرداخت معتبر نیست" };

        using var connection = Open();
        // Every early return below leaves without Commit; disposing the uncommitted transaction
        // rolls it back.
        using var transaction = connection.BeginTransaction();
        var setting = ReadSetting(connection, transaction);
        // Without a settings row there is no cash id or user id for the cash document, so nothing
        // is written.
        if (setting is null)
            return new() { Message = "تنظیمات صندوق کیوسک در داروخانه تعریف نشده است" };

        using (var pos = Command(connection, transaction,
                   "SELECT ID, IsActivePos FROM KioskPosInfo WHERE TerminalNo = $terminal",
                   ("$terminal", _terminalNo)))
        using (var reader = pos.ExecuteReader())
        {
            // A missing terminal row is refused, and so is an IsActivePos of false; a null
            // IsActivePos counts as active.
            if (!reader.Read() || (!reader.IsDBNull(1) && !reader.GetBoolean(1)))
                return new() { Message = $"پایانه {_terminalNo} در داروخانه تعریف یا فعال نشده است" };
            var payInfo = new IxdetecKioskPayInfoDto { PayType = CardPayType, Amount = amount, PosId = reader.GetInt64(0) };
            // Closed here because its using scope ends only after the inserts below, which run on
            // the same connection.
            reader.Close();

            // The SELECT after the INSERT returns the new row id in the same command;
            // ExecuteScalar gives that value as a long. LogDate is stored in the round-trip "O"
            // text format.
            using (var cash = Command(connection, transaction, """
                       INSERT INTO BptCashDetail (PrescriptionId, DocType, HowSendToCash, CashId, UserId, Amount, LogDate)
                       VALUES ($id, $docType, $howSend, $cashId, $userId, $amount, $logDate);
                       SELECT last_insert_rowid();
                       """,
                       ("$id", _priceInfo.PrescriptionId), ("$docType", (int)IxdetecKioskDocType.Receive),
                       ("$howSend", (int)setting.PrescriptionHowSendDataToCash), ("$cashId", setting.KioskCashId),
                       ("$userId", setting.KioskUserId), ("$amount", amount), ("$logDate", payInfo.LogDate.ToString("O"))))
                payInfo.CashDetailId = (long)cash.ExecuteScalar()!;

            // Links the terminal's result to the cash document just created.
            posResult.CashDetailID = payInfo.CashDetailId;
            // BIN is derived only when none was sent and the PAN has at least six characters; for
            // example, PAN "1234567890123456" gives BIN "123456".
            if (posResult.PAN.Length >= 6 && posResult.BIN.Length == 0)
                posResult.BIN = posResult.PAN[..6];

            using (var pay = Command(connection, transaction, """
                       INSERT INTO BptPayInfo (CashDetailId, PayType, Amount, LogDate, PosId, PocketTypeId)
                       VALUES ($cashDetailId, $payType, $amount, $logDate, $posId, $pocketTypeId)
                       """,
                       ("$cashDetailId", payInfo.CashDetailId), ("$payType", payInfo.PayType), ("$amount", payInfo.Amount),
                       ("$logDate", payInfo.LogDate.ToString("O")), ("$posId", payInfo.PosId), ("$pocketTypeId", payInfo.PocketTypeId)))
                pay.ExecuteNonQuery();
        }

        using (var result = Command(connection, transaction, """
                   INSERT INTO BptPosResult (CashDetailID, LogDate, TerminalNo, TraceNumber, TransactionDate,
                       TransactionTime, AccountNo, PAN, SerialTransaction, BIN)
                   VALUES ($cashDetailId, $logDate, $terminalNo, $trace, $date, $time, $accountNo, $pan, $serial, $bin)
                   """,
                   ("$cashDetailId", posResult.CashDetailID), ("$logDate", posResult.LogDate),
                   ("$terminalNo", posResult.TerminalNo), ("$trace", posResult.TraceNumber),
                   ("$date", posResult.TransactionDate), ("$time", posResult.TransactionTime),
                   ("$accountNo", posResult.AccountNo), ("$pan", posResult.PAN),
                   ("$serial", posResult.SerialTransaction), ("$bin", posResult.BIN)))
            result.ExecuteNonQuery();

        // With the setting off, the prescription stays open and can be read again for a further
        // payment.
        if (setting.LockPrescriptionAfterCashSave)
        {
            using var lockCommand = Command(connection, transaction,
                "UPDATE Prescription SET IsLocked = 1 WHERE PrescriptionId = $id", ("$id", _priceInfo.PrescriptionId));
            lockCommand.ExecuteNonQuery();
        }

        transaction.Commit();
        // Cleared only after the commit, so the same read cannot back a second payment.
        _priceInfo = null;
        return new() { IsSuccess = true };
    }

    /// <summary>
    /// Reads the first row of KioskPrescriptionSetting, or returns null when the table is empty.
    /// </summary>
    private static IxdetecKioskPrescriptionSettingResultDto? ReadSetting(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var command = Command(connection, transaction, """
            SELECT PrescriptionHowSendDataToCash, KioskCashId, KioskUserId, LockPrescriptionAfterCashSave, HowDrugName
              FROM KioskPrescriptionSetting LIMIT 1
            """);
        using var reader = command.ExecuteReader();
        return reader.Read()
            ? new IxdetecKioskPrescriptionSettingResultDto
            {
                PrescriptionHowSendDataToCash = (HowSendToCashType)reader.GetInt32(0),
                KioskCashId = reader.GetInt32(1),
                KioskUserId = reader.GetInt32(2),
                LockPrescriptionAfterCashSave = reader.GetBoolean(3),
                HowDrugName = reader.GetString(4)
            }
            : null;
    }

    /// <summary>
    /// The caller owns the opened connection and must dispose it.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Null values are bound as DBNull; the caller disposes the returned command.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }
}
