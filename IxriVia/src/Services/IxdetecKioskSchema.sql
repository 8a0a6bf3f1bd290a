-- Pharmacy database tables that IxriVia.Services.IxdetecKioskMainService reads and writes (SQLite).
-- IxdetecKioskPrescriptionSettingResultDto: one row, the kiosk's cash settings.
CREATE TABLE IF NOT EXISTS KioskPrescriptionSetting (
    PrescriptionHowSendDataToCash INTEGER NOT NULL DEFAULT 0, -- HowSendToCashType
    KioskCashId INTEGER NOT NULL,
    KioskUserId INTEGER NOT NULL,
    LockPrescriptionAfterCashSave INTEGER NOT NULL DEFAULT 0,
    HowDrugName TEXT NOT NULL DEFAULT '');
-- IxdetecKioskPosInfoDto: the card terminals, found by TerminalNo.
CREATE TABLE IF NOT EXISTS KioskPosInfo (
    ID INTEGER PRIMARY KEY, PosName TEXT, IsActivePos INTEGER, PortName TEXT, BaudRate TEXT,
    ProviderID INTEGER, LanIp TEXT, TerminalNo TEXT NOT NULL, AlroliaReg TEXT);
-- The prescription header.
CREATE TABLE IF NOT EXISTS Prescription (
    PrescriptionId INTEGER PRIMARY KEY,
    PrescriptionPatientName TEXT,
    InsurePrescriptionTypeStr TEXT,
    PrescriptionMainPrice NUMERIC NOT NULL,
    TotalDiscountPrice NUMERIC NOT NULL DEFAULT 0,
    IsLocked INTEGER NOT NULL DEFAULT 0);
-- IxdetecKioskCashDetailPrDetailDto: the prescription's lines.
CREATE TABLE IF NOT EXISTS BptCashDetailPrDetail (
    Id INTEGER PRIMARY KEY,
    PrescriptionId INTEGER NOT NULL REFERENCES Prescription(PrescriptionId),
    RowId INTEGER NOT NULL, DrugId INTEGER NOT NULL,
    UnitPrice NUMERIC NOT NULL DEFAULT 0, ExchangePrice NUMERIC NOT NULL DEFAULT 0,
    YaranePrice NUMERIC NOT NULL DEFAULT 0, SupportPrice NUMERIC NOT NULL DEFAULT 0,
    DiscountPrice NUMERIC NOT NULL DEFAULT 0, PresentQnt REAL NOT NULL DEFAULT 0,
    Tahvil INTEGER NOT NULL DEFAULT 0, DrugName TEXT NOT NULL);
-- The cash document (IxdetecKioskPosResultDto.CashDetailID), one per payment.
CREATE TABLE IF NOT EXISTS BptCashDetail (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    PrescriptionId INTEGER NOT NULL REFERENCES Prescription(PrescriptionId),
    DocType INTEGER NOT NULL, -- IxdetecKioskDocType
    HowSendToCash INTEGER NOT NULL, -- HowSendToCashType
    CashId INTEGER NOT NULL, UserId INTEGER NOT NULL,
    Amount NUMERIC NOT NULL, LogDate TEXT NOT NULL);
-- IxdetecKioskPayInfoDto
CREATE TABLE IF NOT EXISTS BptPayInfo (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CashDetailId INTEGER NOT NULL REFERENCES BptCashDetail(Id),
    PayType INTEGER NOT NULL, Amount NUMERIC NOT NULL, LogDate TEXT NOT NULL,
    PosId INTEGER NOT NULL, PocketTypeId INTEGER);
-- IxdetecKioskPosResultDto
CREATE TABLE IF NOT EXISTS BptPosResult (
    CashDetailID INTEGER NOT NULL REFERENCES BptCashDetail(Id),
    LogDate TEXT NOT NULL, TerminalNo TEXT, TraceNumber TEXT, TransactionDate TEXT,
    TransactionTime TEXT, AccountNo TEXT, PAN TEXT, SerialTransaction TEXT, BIN TEXT);
