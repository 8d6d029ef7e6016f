/*
 * Plugs the client into dependency injection. AddLantick registers a named HttpClient without a
 * timeout of its own, plus a singleton factory that builds one LantickClient per Create call from
 * that named client and a typed logger. LantickConnectionOptions holds the module address,
 * credentials and timing settings; the client validates and clones it, then uses BuildUri for
 * every request and ToString as its Host label. LantickChannelNames wraps parsed channel names
 * behind a 1-based indexer.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace RalteVex.Lantic {

    /// <summary>
    /// Factory for Lantic clients inside host applications.
    /// </summary>
    public sealed class LantickClientFactory : ILantickClientFactory
    {
        /// <summary>
        /// The same name is used in AddLantick and in Create, so the factory receives the
        /// HttpClient configured there.
        /// </summary>
        public const string HttpClientName = "RalteVex.Lantic";

        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILoggerFactory _loggerFactory;

        public LantickClientFactory(IHttpClientFactory httpClientFactory, ILoggerFactory loggerFactory)
        {
            _httpClientFactory = httpClientFactory;
            _loggerFactory = loggerFactory;
        }

        /// <summary>
        /// Each call returns a new client that does not own its HttpClient, so disposing the client
        /// leaves the factory-managed handler alone.
        /// </summary>
        public ILantickClient Create(LantickConnectionOptions options)
            => new LantickClient(options, _httpClientFactory.CreateClient(HttpClientName), _loggerFactory.CreateLogger<LantickClient>());
    }

    /// <summary>
    /// Dependency injection support.
    /// </summary>
    public static class LantickServiceCollectionExtensions
    {
        public static IServiceCollection AddLantick(this IServiceCollection services)
        {
            ArgumentNullException.ThrowIfNull(services);

            // The client applies its own per-request timeout.
            services.AddHttpClient(LantickClientFactory.HttpClientName, client =>
            {
                // With this timeout infinite, the client's per-request RequestTimeout is the only
                // time limit.
                client.Timeout = Timeout.InfiniteTimeSpan;
            });
            // TryAdd keeps any existing ILantickClientFactory registration rather than replacing
            // it.
            services.TryAddSingleton<ILantickClientFactory, LantickClientFactory>();
            return services;
        }
    }

    /// <summary>
    /// Connection parameters of a LanTick module.
    /// </summary>
    public sealed class LantickConnectionOptions
    {
        public const string DefaultUsername = "admin";
        public const int DefaultHttpPort = 80;

        public string Host { get; set; } = string.Empty;

        public int Port { get; set; } = DefaultHttpPort;

        /// <summary>
        /// Defaults to admin; setting it to null or empty disables credentials even when a password
        /// is set.
        /// </summary>
        public string? Username { get; set; } = DefaultUsername;

        public string? Password { get; set; }

        public LantickModel? Model { get; set; }

        public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(3);

        public int ReadRetryCount { get; set; } = 1;

        public int DiagnosticLogCapacity { get; set; } = 200;

        /// <summary>
        /// Credentials need a non-empty user and a non-null password; an empty password still
        /// counts.
        /// </summary>
        public bool HasCredentials => !string.IsNullOrEmpty(Username) && Password is not null;

        internal Uri BuildUri(string pathAndQuery)
        {
            // The scheme is always http. Splitting at the first '?' keeps the query out of Path,
            // where UriBuilder would escape it; for example, "/x.php?a=1" gives path "/x.php" and
            // query "a=1".
            var builder = new UriBuilder(Uri.UriSchemeHttp, Host, Port);
            var queryStart = pathAndQuery.IndexOf('?');
            if (queryStart >= 0)
            {
                builder.Path = pathAndQuery[..queryStart];
                builder.Query = pathAndQuery[(queryStart + 1)..];
            }
            else
            {
                builder.Path = pathAndQuery;
            }
            return builder.Uri;
        }

        /// <summary>
        /// Called by the client constructor; DiagnosticLogCapacity is not checked here because the
        /// client raises values below 1 to 1.
        /// </summary>
        internal void Validate()
        {
            if (string.IsNullOrWhiteSpace(Host))
            {
                throw new ArgumentException("LanTick host (IP address) is required.", nameof(Host));
            }
            if (Port is < 1 or > 65535)
            {
                throw new ArgumentOutOfRangeException(nameof(Port), Port, "Port must be in range 1..65535.");
            }
            if (RequestTimeout <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(RequestTimeout), RequestTimeout, "Timeout must be positive.");
            }
            if (ReadRetryCount < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(ReadRetryCount), ReadRetryCount, "Retry count cannot be negative.");
            }
        }

        /// <summary>
        /// Shallow copy: strings and the Model reference are shared, and only later property
        /// assignments on the original stay separate.
        /// </summary>
        public LantickConnectionOptions Clone() => (LantickConnectionOptions)MemberwiseClone();

        /// <summary>
        /// Port 80 is left out; for example, host "relay" on port 8080 prints "relay:8080".
        /// </summary>
        public override string ToString() => Port != DefaultHttpPort ? $"{Host}:{Port}" : Host;
    }

    /// <summary>
    /// Names of the sixteen channels of a module (`/names.xml`).
    /// </summary>
    public sealed class LantickChannelNames
    {
        private readonly string[] _names;

        /// <summary>
        /// The array is stored without copying, and All exposes that same array.
        /// </summary>
        internal LantickChannelNames(string[] names, string productName, string userName)
        {
            _names = names;
            ProductName = productName;
            UserName = userName;
        }

        public string ProductName { get; }

        public string UserName { get; }

        public IReadOnlyList<string> All => _names;

        public string this[int channel]
        {
            get
            {
                // Channels are 1-based, so channel 1 reads _names[0].
                if (channel < 1 || channel > LantickModel.MaxChannels)
                {
                    throw new ArgumentOutOfRangeException(nameof(channel), channel, "Channel must be in range 1..16.");
                }
                return _names[channel - 1];
            }
        }
    }
}
