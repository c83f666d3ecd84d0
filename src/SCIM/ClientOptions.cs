/*
 * Holds the connection settings for the SCIM client and derives its base address from them.
 */
using System;

namespace GarmeMex.SCIM
{
    public class ClientOptions
    {
        public string Token { get; set; }
        public string DomainId { get; set; }
        public string DomainUrl { get; set; }
        public bool DryRun { get; set; }
        public int MaxRetryCount { get; set; }

        /// <summary>
        /// Rebuilt on each read: DomainUrl wins when set; otherwise the address is built from
        /// DomainId and ends in a slash, so relative paths append to it.
        /// </summary>
        public Uri BaseUri
        {
            get
            {
                if (DomainUrl != null)
                {
                    return new Uri(DomainUrl);
                }

                return new Uri($"https://{DomainId}.scim-api.passport.yandex.net/v2/");
            }
        }

        /// <summary>
        /// Copies the matching ADConfig fields one to one.
        /// </summary>
        public static ClientOptions Create(ADConfig config)
        {
            return new ClientOptions()
            {
                Token = config.BearerToken_,
                DomainId = config.DomainId_,
                DomainUrl = config.DomainUrl_,
                DryRun = config.DryRun_,
                MaxRetryCount = config.ScimMaxRetryCount,
            };
        }
    }
}
