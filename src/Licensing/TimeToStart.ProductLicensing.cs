using System;
using System.Collections.Generic;

namespace TimeToStart.Licensing
{

    /// <summary>
    /// Where this product's license is validated, and the keys a license is verified against.
    /// </summary>
    public sealed record ProductLicensing(string AppName, string ProductCode, string KeyPrefix, IReadOnlyDictionary<string, string> TrustedKeys,
        Uri ApiBase, Uri BuyPage, Uri ManagePage, Uri OfflinePage)
    {
        /// <summary>
        /// Every licensing address is resolved relative to this base, so it has to end in '/' or
        /// the last path segment would be replaced.
        /// </summary>
        static readonly Uri Site = new("https://www.vendor.example/licensing/");

        // TIMETOSTART_LICENSE_SERVER points the licensing calls at another server, such as a local instance.
        static Uri Base
        {
            get
            {
                // Read each time the property is used; the TimeToStart instance reads it once,
                // when the type is first used.
                var server = Environment.GetEnvironmentVariable("TIMETOSTART_LICENSE_SERVER");
                // A trailing slash is added when missing so "api/v1/" and the page names land
                // under the given path rather than replacing its last segment.
                if (!string.IsNullOrEmpty(server))
                    return new Uri(server.EndsWith('/') ? server : server + "/");
                return Site;
            }
        }

        /// <summary>
        /// TrustedKeys maps a key id to a PEM public key; adding a new id keeps licenses signed
        /// under older ids checkable.
        /// </summary>
        public static ProductLicensing TimeToStart { get; } = new("TimeToStart", "timetostart", "TTS",
            new Dictionary<string, string>
            {
                ["tts-2026-1"] = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE/PzRnPanGF1WkZ9HOxsRqkZPBqiU\ngkXxc4EO4B6vJa8hcmqw6sY2d0OufuT/58E7ZY9OmXk9trbvZPsinOZwdQ==\n-----END PUBLIC KEY-----",
            },
            new Uri(Base, "api/v1/"),
            new Uri(Base, "buy.php?product=timetostart"),
            new Uri(Base, "manage.php?product=timetostart"),
            new Uri(Base, "offline.php?product=timetostart"));

        /// <summary>
        /// The one-time purchase price, as shown to the buyer.
        /// </summary>
        public const string PriceText = "$9.95";

        // The upgrade price, paired with PriceText so both are kept in one place.
        public const string UpgradePriceText = "$4.99";

        /// <summary>How many days a download may be used before it asks for a key.</summary>
        public const int TrialDays = 15;
    }
}
