/*
 * Fetches the SCIM side of a sync on a pool thread. It always reads users, reads groups when
 * EnableGroups is set, shared contacts unless EnableContacts is False, and domains when
 * EnableAliases is set. The four reads run one after another inside the single task, each through
 * ReadAll, which asks the shared Client for successive pages and checks the cancellation token
 * before every request.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GarmeMex.SCIM
{
    /// <summary>
    /// Reads every page of the SCIM resources that the enabled features need.
    /// </summary>
    public class DataProvider
    {
        private const int DomainListPageSize = 50;

        private readonly ADConfig _config;
        private readonly CancellationToken _cancelToken;
        private readonly Client _client;

        public DataProvider(ADConfig config, CancellationToken cancelToken)
        {
            _config = config;
            _cancelToken = cancelToken;
            // One Client, built from the config, serves every page of every read.
            _client = new Client(ClientOptions.Create(config));
        }

        public Task<DataSnapshot> GetDataSnapshotAsync()
        {
            return Task.Run(() => new DataSnapshot
            {
                Users = ReadAll<User>("Users", _config.ScimUserListPageSize),
                Groups = _config.EnableGroups ? ReadAll<Group>("Groups", _config.ScimGroupListPageSize) : null,
                Contacts = _config.EnableContacts != ADConfig.EnableFeature.False
                    ? ReadAll<SharedContact>("SharedContact", _config.ScimContactsListPageSize)
                    : null,
                Domains = _config.EnableAliases ? ReadAll<Domain>("Domains", DomainListPageSize) : null,
            }, _cancelToken);
        }

        /// <summary>
        /// startIndex is 1-based. Reading stops when totalResults items are in or a page is empty.
        /// </summary>
        private List<T> ReadAll<T>(string path, int pageSize)
        {
            var result = new List<T>();
            while (true)
            {
                _cancelToken.ThrowIfCancellationRequested();
                // The next startIndex is the number read so far plus one. With a page size of 100
                // and 250 results, requests start at 1, 101 and 201, and reading stops once 250
                // are in.
                var page = _client.GetResourcesPage<T>(path, result.Count + 1, pageSize);
                // A null page, a missing Resources list or an empty page ends the read. This also
                // ends the loop when totalResults is larger than what the server actually returns.
                if (page?.Resources == null || page.Resources.Count == 0)
                {
                    return result;
                }

                result.AddRange(page.Resources);
                if (result.Count >= page.TotalResults)
                {
                    return result;
                }
            }
        }
    }
}
