using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using IXNORIA;
using Xunit;

namespace NorvoLia.Tests
{
    public class HashDatabaseTests
    {
        private sealed class ListHandler : HttpMessageHandler
        {
            private readonly string _list;
            public ListHandler(string list) { _list = list; }
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
                Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(_list) });
        }

        // The server's list replaces the cached one: a hash the server dropped is no longer allowed.
        [Fact]
        public async Task ServerListReplacesTheCachedHashes()
        {
            string revoked = new string('A', 64), kept = new string('B', 64);
            string cache = Path.GetTempFileName();
            try
            {
                File.WriteAllText(cache, revoked + "\n" + kept + "\n");
                var db = new HashDatabase();
                Assert.True(await db.LoadOnlineAsync("http://hashes.test/list.txt", cache, new HttpClient(new ListHandler(kept + "\n"))));
                Assert.True(db.IsHashAllowed(kept));
                Assert.False(db.IsHashAllowed(revoked));
            }
            finally { File.Delete(cache); File.Delete(cache + ".etag"); }
        }
    }
}
