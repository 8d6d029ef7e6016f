/*
 * Talks to a LanTick module over plain HTTP GET. Read methods fetch /status.xml or /names.xml
 * without credentials. Control methods first check their arguments against the known model, then
 * build a path and query with LantickHttpProtocol and send it through ExecuteCommandAsync with the
 * Basic header. Every request goes through SendAsync, which retries connection failures for reads
 * only, and then SendOnceAsync. SendOnceAsync holds a one-slot gate, applies the per-request
 * timeout, turns HTTP and transport failures into Lantick exceptions and records each attempt in
 * the diagnostic log. Each parsed status document updates the cached last status and may replace
 * the model, so later range checks follow the detected module.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using RalteVex.Lantic.Diagnostics;
using RalteVex.Lantic.Protocol;

namespace RalteVex.Lantic
{
    /// <summary>
    /// Client of a LanTick module.
    ///
    /// The client is cheap to construct and internally synchronized. Methods are safe to call
    /// from multiple tasks concurrently; requests are serialized against the module.
    /// </summary>
    public sealed class LantickClient : ILantickClient
    {
        /// <summary>
        /// A private shallow copy of the caller's options, so the caller can reassign its own
        /// properties later without affecting this client.
        /// </summary>
        private readonly LantickConnectionOptions _options;
        private readonly HttpClient _http;
        /// <summary>
        /// True only when the public constructor created the HttpClient; Dispose disposes _http
        /// only in that case and leaves injected clients to their owner.
        /// </summary>
        private readonly bool _ownsHttpClient;
        private readonly ILogger _logger;
        private readonly LantickDiagnosticLog _diagnostics;
        /// <summary>
        /// Prebuilt Basic header value, null when the options carry no credentials; it is attached
        /// only to requests sent with authenticate true.
        /// </summary>
        private readonly System.Net.Http.Headers.AuthenticationHeaderValue? _authorization;

        /// <summary>
        /// Single-slot gate taken by SendOnceAsync, so at most one HTTP request is in flight
        /// against the module, even with several concurrent callers.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);

        /// <summary>
        /// Most recent successfully parsed status, from either a read or a command reply; it is
        /// volatile because whichever task finishes a request writes it.
        /// </summary>
        private volatile LantickStatus? _lastStatus;
        /// <summary>
        /// Starts as the configured model, possibly null, and is replaced by a model detected in a
        /// status document; range checks read it and fall back to LantickModel.MaxChannels when it
        /// is null.
        /// </summary>
        private volatile LantickModel? _model;
        /// <summary>
        /// Set true after a successful authenticated request and set false by any 401 reply,
        /// whether or not that request carried credentials.
        /// </summary>
        private volatile bool _isAuthenticated;
        private bool _disposed;

        /// <summary>
        /// Creates and owns its HttpClient; pooled connections on this handler are recycled after
        /// five minutes.
        /// </summary>
        public LantickClient(LantickConnectionOptions options, ILogger<LantickClient>? logger = null)
            : this(options, new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) }),
                ownsHttpClient: true, logger)
        {
        }

        /// <summary>
        /// Uses a caller-supplied HttpClient that this client never disposes, so the HttpClient
        /// must stay alive for as long as the client is used.
        /// </summary>
        public LantickClient(LantickConnectionOptions options, HttpClient httpClient, ILogger<LantickClient>? logger = null)
            : this(options, httpClient, ownsHttpClient: false, logger)
        {
        }

        private LantickClient(LantickConnectionOptions options, HttpClient httpClient, bool ownsHttpClient, ILogger? logger)
        {
            ArgumentNullException.ThrowIfNull(options);
            ArgumentNullException.ThrowIfNull(httpClient);
            // Validation runs on the caller's object before cloning, so invalid options throw here
            // and never reach a client.
            options.Validate();

            _options = options.Clone();
            _http = httpClient;
            _ownsHttpClient = ownsHttpClient;
            _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
            // A capacity of zero or below is passed as 1.
            _diagnostics = new LantickDiagnosticLog(Math.Max(1, _options.DiagnosticLogCapacity));
            _model = _options.Model;

            if (_options.HasCredentials)
            {
                // The credentials are the string user:password encoded as UTF-8 and then Base64;
                // for example, user admin is sent as the Base64 of "admin:" followed by the
                // password.
                var raw = Encoding.UTF8.GetBytes(_options.Username + ":" + _options.Password);
                _authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(raw));
            }
        }

        /// <inheritdoc />
        public string Host => _options.ToString();

        /// <inheritdoc />
        public LantickModel? Model => _model;

        /// <inheritdoc />
        public LantickStatus? LastStatus => _lastStatus;

        /// <inheritdoc />
        public bool IsAuthenticated => _isAuthenticated;

        /// <inheritdoc />
        public ILantickDiagnosticLog Diagnostics => _diagnostics;

        /// <inheritdoc />
        public async Task<LantickDeviceInfo> LoginAsync(CancellationToken cancellationToken = default)
        {
            // Login sends a control request to /stat.php, so it carries credentials and a 401
            // surfaces as LantickAuthenticationException; the reply, or a follow-up status read,
            // becomes the returned status.
            var status = await ExecuteCommandAsync("Login", "/stat.php", cancellationToken).ConfigureAwait(false);

            LantickChannelNames? names = null;
            try
            {
                // Channel names are optional for login: a LantickException here is logged and the
                // device info gets null names, while other exceptions such as cancellation still
                // propagate.
                names = await GetChannelNamesAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (LantickException ex)
            {
                _logger.LogWarning(ex, "LanTick {Host}: could not read channel names", Host);
            }

            _logger.LogInformation("LanTick {Host}: logged in as {User}, model {Model} ({ProductName})",
                Host, _options.Username, status.Model.Name, status.ProductName);

            return new LantickDeviceInfo(Host, status, names);
        }

        /// <inheritdoc />
        public async Task<LantickHealthCheckResult> CheckHealthAsync(bool verifyCredentials = true, CancellationToken cancellationToken = default)
        {
            // Times only the status read; the credential check below is not part of the reported
            // response time.
            var stopwatch = Stopwatch.StartNew();
            LantickStatus status;
            try
            {
                status = await GetStatusAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (LantickException ex)
            {
                // A failed status read yields an unhealthy result with no response time, and it
                // reports the cached model instead of a detected one.
                return new LantickHealthCheckResult(Host, false, null, null, _model, ex.Message, DateTimeOffset.Now);
            }
            var responseTime = stopwatch.Elapsed;

            bool? credentialsValid = null;
            string? error = null;
            // credentialsValid stays null when verification is skipped or no credentials exist,
            // and also when the check fails for another reason, such as a timeout, in which case
            // only error is set.
            if (verifyCredentials && _options.HasCredentials)
            {
                try
                {
                    // Control commands verify authentication (readings would be allowed anonymously).
                    await ExecuteCommandAsync("VerifyCredentials", "/stat.php", cancellationToken).ConfigureAwait(false);
                    // Reaching this line means the module accepted the Basic header.
                    credentialsValid = true;
                }
                catch (LantickAuthenticationException ex)
                {
                    credentialsValid = false;
                    error = ex.Message;
                }
                catch (LantickException ex)
                {
                    // Other failures leave the credential verdict unknown, and the module still
                    // counts as reachable because the status read succeeded.
                    error = ex.Message;
                }
            }

            // Healthy here means the status read succeeded, but error may still carry a message
            // from the credential check.
            return new LantickHealthCheckResult(Host, true, credentialsValid, responseTime, status.Model, error, DateTimeOffset.Now);
        }

        /// <inheritdoc />
        public async Task<LantickStatus> GetStatusAsync(CancellationToken cancellationToken = default)
        {
            // Status reads go without credentials and, on connection failures, are retried up to
            // ReadRetryCount extra times.
            var body = await SendAsync("GetStatus", "/status.xml", authenticate: false, isRead: true, cancellationToken).ConfigureAwait(false);
            // Parsing also refreshes LastStatus and may replace the model; unparseable content
            // throws LantickProtocolException quoting at most the first 120 characters.
            return ParseStatusOrThrow(body, "/status.xml");
        }

        /// <inheritdoc />
        public async Task<LantickChannelNames> GetChannelNamesAsync(CancellationToken cancellationToken = default)
        {
            var body = await SendAsync("GetChannelNames", "/names.xml", authenticate: false, isRead: true, cancellationToken).ConfigureAwait(false);
            // A false return or a null names object both count as unexpected content.
            if (!LantickXmlParser.TryParseNames(body, out var names) || names is null)
            {
                throw new LantickProtocolException(Host, "Unexpected /names.xml content: " + Shorten(body));
            }
            return names;
        }

        /// <inheritdoc />
        public Task<LantickStatus> TurnOnAsync(int output, CancellationToken cancellationToken = default)
        {
            // This method is not async, so an out-of-range output or a model without outputs
            // throws synchronously before any request is made, not inside the returned task.
            ValidateOutput(output);
            return ExecuteCommandAsync($"TurnOn({output})", LantickHttpProtocol.TurnOn(output), cancellationToken);
        }

        /// <inheritdoc />
        public Task<LantickStatus> TurnOffAsync(int output, CancellationToken cancellationToken = default)
        {
            ValidateOutput(output);
            return ExecuteCommandAsync($"TurnOff({output})", LantickHttpProtocol.TurnOff(output), cancellationToken);
        }

        /// <inheritdoc />
        public Task<LantickStatus> SetOutputAsync(int output, bool on, CancellationToken cancellationToken = default)
            => on ? TurnOnAsync(output, cancellationToken) : TurnOffAsync(output, cancellationToken);

        /// <inheritdoc />
        public Task<LantickStatus> ToggleAsync(int output, CancellationToken cancellationToken = default)
        {
            ValidateOutput(output);
            return ExecuteCommandAsync($"Toggle({output})", LantickHttpProtocol.Toggle(output), cancellationToken);
        }

        /// <inheritdoc />
        public Task<LantickStatus> TriggerAsync(int output, CancellationToken cancellationToken = default)
        {
            ValidateOutput(output);
            return ExecuteCommandAsync($"Trigger({output})", LantickHttpProtocol.Trigger(output), cancellationToken);
        }

        /// <inheritdoc />
        public Task<LantickStatus> PulseAsync(int output, TimeSpan duration, TimeSpan delay = default, CancellationToken cancellationToken = default)
        {
            ValidateOutput(output);
            var query = LantickHttpProtocol.Pulse(output, duration, delay);
            // The operation text appears only in logs and diagnostics; for example, output 3 with
            // a 500 ms duration and no delay gives "Pulse(3, 500ms, delay 0ms)".
            return ExecuteCommandAsync($"Pulse({output}, {duration.TotalMilliseconds:0}ms, delay {delay.TotalMilliseconds:0}ms)", query, cancellationToken);
        }

        /// <inheritdoc />
        public Task<LantickStatus> BlinkAsync(int output, TimeSpan onTime, TimeSpan offTime, CancellationToken cancellationToken = default)
        {
            ValidateOutput(output);
            var query = LantickHttpProtocol.Blink(output, onTime, offTime);
            return ExecuteCommandAsync($"Blink({output}, {onTime.TotalMilliseconds:0}/{offTime.TotalMilliseconds:0}ms)", query, cancellationToken);
        }

        /// <inheritdoc />
        public Task<LantickStatus> SetOutputsAsync(IReadOnlyDictionary<int, LantickOutputAction> actions, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(actions);
            foreach (var channel in actions.Keys)
            {
                // Every key is checked before the pattern is built, so one bad channel rejects the
                // whole request.
                ValidateOutput(channel);
            }

            // The pattern width is the model's output count, or LantickModel.MaxChannels while the
            // model is still unknown.
            var pattern = LantickHttpProtocol.BuildSetPattern(_model?.OutputCount ?? LantickModel.MaxChannels, actions);
            return ExecuteCommandAsync("SetOutputs(" + pattern + ")", LantickHttpProtocol.SetOutputs(pattern), cancellationToken);
        }

        /// <inheritdoc />
        public Task<LantickStatus> SetAllOutputsAsync(bool on, CancellationToken cancellationToken = default)
        {
            // Checked here because an empty dictionary has no keys for SetOutputsAsync to
            // validate, so it would never reach EnsureHasOutputs.
            EnsureHasOutputs();
            var count = _model?.OutputCount ?? LantickModel.MaxChannels;
            // For example, a model with 4 outputs and on set to true gives {1: On, 2: On, 3: On,
            // 4: On}.
            var actions = Enumerable.Range(1, count).ToDictionary(o => o, _ => on ? LantickOutputAction.On : LantickOutputAction.Off);
            return SetOutputsAsync(actions, cancellationToken);
        }

        /// <inheritdoc />
        public Task<LantickStatus> SetCounterAsync(int channel, ulong value, CancellationToken cancellationToken = default)
        {
            // Counters are bounded by the model's channel count, not its output count; with no
            // known model, channels 1 to MaxChannels are accepted.
            var limit = _model?.ChannelCount ?? LantickModel.MaxChannels;
            if (channel < 1 || channel > limit)
            {
                throw new ArgumentOutOfRangeException(nameof(channel), channel, $"{_model?.Name ?? "LanTick"} has channels 1..{limit}.");
            }
            // The ulong value must fit in 32 bits: 4294967295 is accepted and 4294967296 is
            // rejected.
            if (value > uint.MaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "Counters are 32-bit.");
            }
            return ExecuteCommandAsync($"SetCounter({channel}, {value})", LantickHttpProtocol.SetCounter(channel, value), cancellationToken);
        }

        /// <inheritdoc />
        public async Task<LantickStatus> SetInputCounterAsync(int input, ulong value, CancellationToken cancellationToken = default)
        {
            // With no known model, a status read is made first to learn it, and that read can also
            // cache the detected model through TryParseStatus.
            var model = _model ?? (await GetStatusAsync(cancellationToken).ConfigureAwait(false)).Model;
            if (!model.HasInputs)
            {
                throw new NotSupportedException(model.Name + " has no inputs.");
            }
            // GetInputChannel turns the input number into a counter channel, which SetCounterAsync
            // then range-checks.
            return await SetCounterAsync(model.GetInputChannel(input), value, cancellationToken).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public Task<LantickStatus> ResetInputCounterAsync(int input, CancellationToken cancellationToken = default)
            => SetInputCounterAsync(input, 0, cancellationToken);

        /// <inheritdoc />
        public Task<LantickStatus> ControlShutterAsync(int shutter, LantickShutterCommand command, CancellationToken cancellationToken = default)
        {
            ValidateShutter(shutter);
            return ExecuteCommandAsync($"Shutter({shutter}, {command})", LantickHttpProtocol.Shutter(shutter, command), cancellationToken);
        }

        /// <inheritdoc />
        public Task<LantickStatus> SetShutterPositionAsync(int shutter, int percent, CancellationToken cancellationToken = default)
        {
            ValidateShutter(shutter);
            if (percent is < 0 or > 100)
            {
                throw new ArgumentOutOfRangeException(nameof(percent), percent, "Position must be in range 0..100 %.");
            }
            // Only a model known to lack positioning is rejected; with no model the request is
            // sent anyway.
            if (_model is { SupportsShutterPositioning: false })
            {
                throw new NotSupportedException(_model.Name + " cannot position shutters (requires a module with inputs).");
            }
            return ExecuteCommandAsync($"ShutterPosition({shutter}, {percent}%)", LantickHttpProtocol.ShutterPosition(shutter, percent), cancellationToken);
        }

        /// <inheritdoc />
        public Task<LantickStatus> SetInputSimulationAsync(bool enabled, CancellationToken cancellationToken = default)
            => ExecuteCommandAsync($"InputSimulation({enabled})", LantickHttpProtocol.InputSimulation(enabled), cancellationToken);

        /// <inheritdoc />
        public void Dispose()
        {
            // Repeated calls return here; any call made after disposal throws
            // ObjectDisposedException from SendAsync.
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            if (_ownsHttpClient)
            {
                _http.Dispose();
            }
            _gate.Dispose();
        }

        // --- transport -------------------------------------------------------

        /// <summary>
        /// Executes an authenticated command. When the reply is not a status document,
        /// /status.xml is read instead.
        /// </summary>
        private async Task<LantickStatus> ExecuteCommandAsync(string operation, string pathAndQuery, CancellationToken cancellationToken)
        {
            // isRead false means a single attempt, so a command that failed in transit is not
            // resent; a resent Toggle would, for example, flip the output back.
            var body = await SendAsync(operation, pathAndQuery, authenticate: true, isRead: false, cancellationToken).ConfigureAwait(false);
            // When the command reply is itself a status document it is used directly, which saves
            // a second request.
            if (TryParseStatus(body, out var status))
            {
                return status!;
            }

            _logger.LogDebug("LanTick {Host}: {Operation} response is not a status document, reading status.xml", Host, operation);
            // The fallback read is a separate request that takes the gate again, so another
            // caller's request can run between the command and this read.
            return await GetStatusAsync(cancellationToken).ConfigureAwait(false);
        }

        private async Task<string> SendAsync(string operation, string pathAndQuery, bool authenticate, bool isRead, CancellationToken cancellationToken)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            // Reads get 1 + ReadRetryCount attempts and commands get exactly one; the default
            // ReadRetryCount of 1 allows two attempts.
            var attempts = isRead ? 1 + _options.ReadRetryCount : 1;
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    return await SendOnceAsync(operation, pathAndQuery, authenticate, cancellationToken).ConfigureAwait(false);
                }
                catch (LantickConnectionException) when (attempt < attempts && !cancellationToken.IsCancellationRequested)
                {
                    // Linear backoff of 200 ms after the first failure and 400 ms after the
                    // second; only LantickConnectionException is retried, the last failure
                    // propagates unchanged, and a cancelled token makes this delay throw.
                    await Task.Delay(TimeSpan.FromMilliseconds(200 * attempt), cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private async Task<string> SendOnceAsync(string operation, string pathAndQuery, bool authenticate, CancellationToken cancellationToken)
        {
            // One request at a time against the module.
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            // Start time and stopwatch begin after the gate is acquired, so recorded durations
            // exclude time spent waiting for other requests.
            var startedAt = DateTimeOffset.Now;
            var stopwatch = Stopwatch.StartNew();
            // Stays null when no response arrived, so entries for timeouts and connection failures
            // carry no HTTP status.
            int? httpStatus = null;

            try
            {
                // The linked source cancels on either the caller's token or RequestTimeout; the
                // catch clauses below tell the two apart by checking the caller's token.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(_options.RequestTimeout);

                using var request = new HttpRequestMessage(HttpMethod.Get, _options.BuildUri(pathAndQuery));
                if (authenticate && _authorization is not null)
                {
                    request.Headers.Authorization = _authorization;
                }
                // One connection per request; it is not kept alive.
                request.Headers.ConnectionClose = true;

                using HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, timeout.Token).ConfigureAwait(false);
                httpStatus = (int)response.StatusCode;
                // The body is read before the status code is checked, under the same timeout as
                // the send.
                var content = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);

                // Any 401 marks the client unauthenticated.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    _isAuthenticated = false;
                    throw new LantickAuthenticationException(Host,
                        _authorization is null
                            ? "The module requires a login but no credentials are configured."
                            : $"The module rejected the credentials of user '{_options.Username}'.");
                }

                // Any other non-2xx status becomes a protocol error that carries the numeric HTTP
                // status.
                if (!response.IsSuccessStatusCode)
                {
                    throw new LantickProtocolException(Host, $"HTTP {httpStatus} {response.ReasonPhrase} for {pathAndQuery}.",
                        httpStatus);
                }

                // Anonymous reads leave IsAuthenticated unchanged, so only a successful
                // authenticated request sets it.
                if (authenticate)
                {
                    _isAuthenticated = true;
                }
                Record(startedAt, stopwatch.Elapsed, operation, pathAndQuery, httpStatus, success: true, message: null);
                return content;
            }
            catch (LantickException ex)
            {
                // Lantick exceptions thrown in the try block above are recorded once here and
                // rethrown as they are.
                Record(startedAt, stopwatch.Elapsed, operation, pathAndQuery, httpStatus, success: false, ex.Message);
                throw;
            }
            catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                // A cancellation while the caller's token is still live means RequestTimeout
                // fired; it is reported as a connection failure, so SendAsync may retry reads.
                var exception = new LantickConnectionException(Host, $"No response from the module within {_options.RequestTimeout.TotalMilliseconds:0} ms.", ex);
                Record(startedAt, stopwatch.Elapsed, operation, pathAndQuery, httpStatus, success: false, exception.Message);
                throw exception;
            }
            catch (HttpRequestException ex)
            {
                // Transport errors become LantickConnectionException, which SendAsync retries for
                // reads.
                var exception = new LantickConnectionException(Host, "Cannot connect to the module: " + ex.Message, ex);
                Record(startedAt, stopwatch.Elapsed, operation, pathAndQuery, httpStatus, success: false, exception.Message);
                throw exception;
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation is recorded, then rethrown unchanged and never retried.
                Record(startedAt, stopwatch.Elapsed, operation, pathAndQuery, httpStatus, success: false, "Cancelled by caller.");
                throw;
            }
            finally
            {
                // Runs on every path after the gate is acquired; if WaitAsync itself is cancelled
                // the try is never entered, so nothing is released.
                _gate.Release();
            }
        }

        /// <summary>
        /// Called from SendOnceAsync's success path and from each of its catch clauses; each call
        /// adds one diagnostic entry and logs at Debug on success or Warning on failure.
        /// </summary>
        private void Record(DateTimeOffset startedAt, TimeSpan duration, string operation, string request, int? httpStatus, bool success, string? message)
        {
            var entry = new LantickDiagnosticEntry(startedAt, Host, operation, request, httpStatus, duration, success, message);
            _diagnostics.Add(entry);
            if (success)
            {
                _logger.LogDebug("LanTick {Host}: {Operation} {Request} -> {Status} in {Duration} ms", Host, operation, request, httpStatus, (int)duration.TotalMilliseconds);
            }
            else
            {
                _logger.LogWarning("LanTick {Host}: {Operation} {Request} failed after {Duration} ms: {Message}", Host, operation, request, (int)duration.TotalMilliseconds, message);
            }
        }

        private LantickStatus ParseStatusOrThrow(string body, string source)
        {
            if (TryParseStatus(body, out var status))
            {
                return status!;
            }
            throw new LantickProtocolException(Host, "Unexpected " + source + " content: " + Shorten(body));
        }

        private bool TryParseStatus(string body, out LantickStatus? status)
        {
            // The parser gets the current model and the current time; a false return or a null
            // result both mean the body is not a status document.
            if (!LantickXmlParser.TryParseStatus(body, _model, DateTimeOffset.Now, out var parsed) || parsed is null)
            {
                status = null;
                return false;
            }

            // Model changes (replacement or configuration mistake) must be visible in the log.
            if (parsed.IsModelDetected && _model != parsed.Model)
            {
                // A first detection with no configured model is taken silently; only a change away
                // from an already known model logs a warning.
                if (_model is not null)
                {
                    _logger.LogWarning("LanTick {Host}: configured model {Configured} differs from detected {Detected}; using detected",
                        Host, _model.Name, parsed.Model.Name);
                }
                // From here on, range checks and later parses use the detected model.
                _model = parsed.Model;
            }

            _lastStatus = parsed;
            status = parsed;
            return true;
        }

        private void ValidateOutput(int output)
        {
            EnsureHasOutputs();
            // With an unknown model, outputs 1 to LantickModel.MaxChannels are accepted.
            var limit = _model?.OutputCount ?? LantickModel.MaxChannels;
            if (output < 1 || output > limit)
            {
                throw new ArgumentOutOfRangeException(nameof(output), output, $"{_model?.Name ?? "LanTick"} has outputs 1..{limit}.");
            }
        }

        private void EnsureHasOutputs()
        {
            if (_model is { HasOutputs: false })
            {
                throw new NotSupportedException(_model.Name + " has no relay outputs.");
            }
        }

        private void ValidateShutter(int shutter)
        {
            EnsureHasOutputs();
            // With no model, shutters 1 to 8 are accepted; a model whose ShutterCount is 0 rejects
            // every shutter number.
            var limit = _model?.ShutterCount ?? 8;
            if (shutter < 1 || shutter > limit)
            {
                // A limit of 0 can only come from a known model, because a null model yields 8;
                // that is why the name is used directly in the second message.
                var message = limit != 0 ? $"{_model?.Name ?? "LanTick"} has shutters 1..{limit}." : _model?.Name + " does not support shutters.";
                throw new ArgumentOutOfRangeException(nameof(shutter), shutter, message);
            }
        }

        private static string Shorten(string? text)
        {
            if (text is null)
            {
                return "<empty>";
            }
            // Longer text is cut to 120 characters plus "..."; for example, a 300-character page
            // becomes 123 characters in the message.
            return text.Length > 120 ? text[..120] + "..." : text;
        }
    }
}
