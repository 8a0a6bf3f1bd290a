using Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;
using Valtetec.Kiosk.Common.Utilities;
using Valtetec.Kiosk.Payment.PcPos.Providers.Mellat.Internals;
using Valtetec.Kiosk.Payment.PcPos.Providers.Mellat.Messages;
using System.Net.Sockets;
using System.Text;

namespace Valtetec.Kiosk.Payment.PcPos.Providers.Mellat
{
    /// <summary>
    /// Talks to one card reader over a single TCP connection. Calls share one stream and one
    /// remembered RRN, so they are meant to run one at a time.
    /// </summary>
    public class MellatService : IPosService, IDisposable
    {
        private readonly POSConfigurations _config;
        private TcpClient? _client;
        private NetworkStream? _stream;
        /// <summary>
        /// RRN of the last payment reply, or null if that reply carried none. Finalize falls back to it when the
        /// caller passes no reference.
        /// </summary>
        private string? _lastRrn;

        // پیاده‌سازی اینترفیس جدید
        public IPosSharedMetadata Metadata => SharedMetadata;
        public IPosSharedMetadata SharedMetadata { get; } = new MellatSharedMetadata();

        public MellatService(POSConfigurations config)
        {
            _config = config;
            // ثبت انکودینگ برای فارسی (Windows-1256)
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        // --- متدهای عمومی IPosService ---

        public async Task<bool> ConnectAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Reuses the open connection. Connected only reflects the last socket operation,
                // so a peer that dropped silently still counts as connected until a write fails.
                if (_client != null && _client.Connected) return true;
                _client = new TcpClient();
                await _client.ConnectAsync(_config.IP, _config.Port, cancellationToken);
                _stream = _client.GetStream();
                return true;
            }
            catch
            {
                // Every failure, including cancellation, becomes false, so callers cannot tell a
                // refused connection from a timeout.
                return false;
            }
        }

        public async Task DisconnectAsync()
        {
            if (_stream != null && _client != null && _client.Connected)
            {
                try
                {
                    // ارسال دستور غیرفعال‌سازی قبل از بستن
                    var data = MellatProtocol.BuildDisposeRequest();
                    await _stream.WriteAsync(data);
                    await Task.Delay(300);
                }
                catch { /* ignore */ }
            }
            _stream?.Close();
            _client?.Close();
            // _stream is not nulled. Later calls still see a closed stream, but they check _client
            // first and stop there.
            _client = null;
        }

        public async Task<POSResponse> DoPaymentAsync(POSRequest request, CancellationToken cancellationToken)
        {
            // 103 goes through the translator's terminal-center connection text. The custom
            // Persian text replaces only the Persian message, not the English one. The manager
            // never calls ConnectAsync, so the connection is opened here when it is not open.
            if ((_client == null || !_client.Connected || _stream == null) && !await ConnectAsync(cancellationToken))
                return CreateErrorResponse(103, "No Connection (FA)");

            try
            {
                // ساخت پکت پرداخت
                byte[] requestData = MellatProtocol.BuildSaleRequest(request, _config);
                int timeout = SharedMetadata.Timers.PaymentTimeOutPeriodSeconds;

                // ارسال و دریافت
                _lastRrn = null;
                var response = await ExecuteTransactionAsync(requestData, timeout, cancellationToken);

                // ذخیره RRN برای تراکنش‌های موفق بعدی
                if (!string.IsNullOrEmpty(response.RefNumberOrRRN))
                {
                    _lastRrn = response.RefNumberOrRRN;
                }

                return response;
            }
            catch (Exception ex)
            {
                return new POSResponse
                {
                    ResponseCode = 96,
                    ResponsePersian = $"خطای داخلی: {ex.Message}",
                    ResponseEnglish = "Internal Error"
                };
            }
        }

        public async Task FinalizePaymentAsync(string referenceNumber, bool isSuccess, CancellationToken cancellationToken)
        {
            if (_client == null || !_client.Connected || _stream == null)
                throw new InvalidOperationException("Mellat finalize failed. No connection.");

            // Empty reference: use the last RRN, or send the command with no RRN tag if none
            // is stored.
            string rrn = string.IsNullOrEmpty(referenceNumber) ? _lastRrn ?? "" : referenceNumber;

            // استفاده از پروتکل برای ساخت دستور تایید/لغو
            byte[] cmd = MellatProtocol.BuildFinalizeRequest(rrn, isSuccess);

            // Uses a fixed 10-second wait. A failed send throws, and a reply other than success
            // (a timeout included) is thrown, so the caller knows the payment is not settled.
            var response = await ExecuteTransactionAsync(cmd, 10, cancellationToken);
            if (response.ResponseCode != SharedMetadata.ResponseCodes.Success)
                throw new InvalidOperationException(
                    $"Mellat finalize failed. Code={response.ResponseCode}, Message={response.ResponseEnglish}");
        }

        public async Task<POSResponse> InquiryAsync(InquiryRequest request, CancellationToken cancellationToken)
        {
            if ((_client == null || !_client.Connected || _stream == null) && !await ConnectAsync(cancellationToken))
                return CreateErrorResponse(103, "No Connection");

            try
            {
                byte[] requestData = MellatProtocol.BuildInquiryRequest(request);
                int timeout = SharedMetadata.Timers.PaymentTimeOutPeriodSeconds;

                return await ExecuteTransactionAsync(requestData, timeout, cancellationToken);
            }
            catch (Exception ex)
            {
                return new POSResponse
                {
                    ResponseCode = 96,
                    ResponsePersian = $"خطای استعلام: {ex.Message}",
                    ResponseEnglish = "Inquiry Error"
                };
            }
        }

        public async Task<bool> PingAsync(CancellationToken cancellationToken)
        {
            // Checks host reachability only, with a 1000 ms budget; it does not open or test the
            // TCP connection.
            return await NetworkHelper.PingHostAsync(_config.IP, 1000);
        }

        // --- منطق ارتباط شبکه ---

        private async Task<POSResponse> ExecuteTransactionAsync(byte[] dataToSend, int timeoutSeconds, CancellationToken token)
        {
            if (_stream == null) return CreateErrorResponse(103);

            // پاکسازی بافر قبل از ارسال
            while (_stream.DataAvailable) _stream.ReadByte();

            // ارسال
            await _stream.WriteAsync(dataToSend, token);

            // دریافت
            var responseBytes = new List<byte>();
            var buffer = new byte[1024];
            DateTime timeoutTime = DateTime.Now.AddSeconds(timeoutSeconds);
            bool dataReceived = false;

            // Cancellation exits the loop without throwing unless it lands during a delay. A
            // partial reply collected so far is still parsed.
            while (DateTime.Now < timeoutTime && !token.IsCancellationRequested)
            {
                if (_stream.DataAvailable)
                {
                    int bytesRead = _stream.Read(buffer, 0, buffer.Length);
                    responseBytes.AddRange(buffer.Take(bytesRead));
                    dataReceived = true;

                    // صبر کوتاه برای دریافت ادامه بسته‌ها
                    await Task.Delay(200, token);

                    // More data is pending, so the loop goes around again. dataReceived stays
                    // true, so the 100 ms idle wait is skipped from then on.
                    if (!_stream.DataAvailable) break;
                }
                if (!dataReceived) await Task.Delay(100, token);
            }

            if (responseBytes.Count == 0)
                return CreateErrorResponse(100); // Timeout

            // The parser receives the raw bytes as uppercase hex without separators, for example
            // bytes 0x0A 0xB5 become "0AB5".
            string hexResponse = BitConverter.ToString(responseBytes.ToArray()).Replace("-", "");

            // پارس کردن پاسخ
            var response = MellatResponseParser.ParseResponse(hexResponse);

            // ترجمه پیام بر اساس کد
            var msg = MellatErrorTranslator.GetMessage(response.ResponseCode);
            response.ResponsePersian = msg.Persian;
            response.ResponseEnglish = msg.English;

            return response;
        }

        // --- متدهای کمکی ---

        public void Dispose()
        {
            _stream?.Dispose();
            _client?.Dispose();
        }

        /// <summary>
        /// customMessage only overrides the Persian text; English always comes from the code.
        /// </summary>
        private POSResponse CreateErrorResponse(int code, string? customMessage = null)
        {
            var msg = MellatErrorTranslator.GetMessage(code);
            return new POSResponse
            {
                ResponseCode = code,
                ResponsePersian = customMessage ?? msg.Persian,
                ResponseEnglish = msg.English
            };
        }
    }
}
