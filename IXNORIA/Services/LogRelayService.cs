using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace IXNORIA.Services
{
    public sealed class LogRelayPayload
    {
        [JsonProperty("channel")]
        public string channel { get; set; }

        [JsonProperty("title")]
        public string title { get; set; }

        [JsonProperty("description")]
        public string description { get; set; }

        [JsonProperty("color")]
        public string color { get; set; }

        [JsonProperty("content")]
        public string content { get; set; }

        [JsonProperty("ts")]
        public string ts { get; set; }

        [JsonProperty("token")]
        public string token { get; set; }

        [JsonProperty("hwid")]
        public string hwid { get; set; }
    }

    public sealed class LogRelayService : IDisposable
    {
        private static readonly HttpClient s_http = CreateHttp();
        private readonly string _relayUrl;
        private readonly Func<string> _getSessionToken;
        private readonly Func<string> _getHwid;
        private readonly Action<string> _debugAppend;

        private CancellationTokenSource _cts;
        private Task _workerTask;
        private int _started;

        private static readonly TimeSpan MinIntervalPerMessage = TimeSpan.FromMilliseconds(6200);
        private static readonly TimeSpan DefaultRateLimitBackoff = TimeSpan.FromSeconds(12);
        private const int MaxQueueSize = 200;

        private sealed class Item
        {
            public string channel;
            public string title;
            public string description;
            public string color;
            public string content;
            public string token;
            public string hwid;
            public int attempts;
            public DateTime notBeforeUtc;
            public bool priority;
        }

        private readonly ConcurrentQueue<Item> _qPri = new ConcurrentQueue<Item>();
        private readonly ConcurrentQueue<Item> _qBulk = new ConcurrentQueue<Item>();
        private readonly SemaphoreSlim _signal = new SemaphoreSlim(0, int.MaxValue);
        private DateTime _gateUtc = DateTime.MinValue;
        private int _queued;

        private static HttpClient CreateHttp()
        {
            var h = new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                AllowAutoRedirect = true,
                MaxAutomaticRedirections = 6,
                UseProxy = true,
                Proxy = WebRequest.DefaultWebProxy,
                DefaultProxyCredentials = CredentialCache.DefaultCredentials,
                SslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13
            })
            { Timeout = TimeSpan.FromSeconds(8) };
            try { h.DefaultRequestHeaders.UserAgent.ParseAdd(IXNORIA.Secrets.HttpUserAgent); } catch { }
            return h;
        }

        public LogRelayService(string relayUrl, Func<string> getSessionToken, Func<string> getHwid, Action<string> debugAppend = null)
        {
            _relayUrl = relayUrl ?? throw new ArgumentNullException(nameof(relayUrl));
            _getSessionToken = getSessionToken ?? throw new ArgumentNullException(nameof(getSessionToken));
            _getHwid = getHwid ?? throw new ArgumentNullException(nameof(getHwid));
            _debugAppend = debugAppend ?? (_ => { });
        }

        public void Start()
        {
            if (Interlocked.CompareExchange(ref _started, 1, 0) != 0) return;
            _cts = new CancellationTokenSource();
            _workerTask = Task.Run(() => WorkerLoop(_cts.Token), _cts.Token);
        }

        public void Enqueue(string channel, string title, string description, string colorHex, bool priority = false, string content = null)
        {
            var token = _getSessionToken?.Invoke();
            if (string.IsNullOrWhiteSpace(token)) return;

            var it = new Item
            {
                channel = (channel ?? "").Trim(),
                title = title ?? "",
                description = description ?? "",
                color = string.IsNullOrWhiteSpace(colorHex) ? "9399FF" : colorHex,
                content = content ?? "",
                token = token,
                hwid = _getHwid?.Invoke() ?? "",
                attempts = 0,
                notBeforeUtc = DateTime.UtcNow,
                priority = priority
            };

            if (priority) _qPri.Enqueue(it);
            else _qBulk.Enqueue(it);

            if (Interlocked.Increment(ref _queued) > MaxQueueSize)
            {
                Item dropped;
                if (_qBulk.TryDequeue(out dropped))
                {
                    Interlocked.Decrement(ref _queued);
                }
                else if (!priority)
                {
                    Interlocked.Decrement(ref _queued);
                    return;
                }
            }

            _signal.Release();
        }

        private async Task WorkerLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await _signal.WaitAsync(ct);
                    while (!ct.IsCancellationRequested)
                    {
                        Item it;
                        if (!TryDequeue(out it)) break;

                        var now = DateTime.UtcNow;
                        if (it.notBeforeUtc > now)
                        {
                            Requeue(it);
                            var waitMs = Math.Min(1500, (it.notBeforeUtc - now).TotalMilliseconds);
                            await Task.Delay(TimeSpan.FromMilliseconds(waitMs), ct);
                            continue;
                        }

                        if (now < _gateUtc)
                        {
                            var d = _gateUtc - now;
                            if (d > TimeSpan.Zero) await Task.Delay(d, ct);
                        }

                        var res = await SendOne(it, ct);
                        if (res.ok)
                        {
                            Interlocked.Decrement(ref _queued);
                            _gateUtc = DateTime.UtcNow.Add(MinIntervalPerMessage);
                        }
                        else
                        {
                            it.attempts++;
                            if (it.attempts > 6)
                            {
                                Interlocked.Decrement(ref _queued);
                            }
                            else
                            {
                                TimeSpan wait;
                                if (res.rateLimited)
                                {
                                    wait = res.retryAfter > TimeSpan.Zero ? res.retryAfter : DefaultRateLimitBackoff;
                                    _gateUtc = DateTime.UtcNow.Add(wait);
                                }
                                else
                                {
                                    var exp = Math.Min(5, it.attempts);
                                    wait = TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, exp)));
                                    _gateUtc = DateTime.UtcNow.Add(MinIntervalPerMessage);
                                }

                                it.notBeforeUtc = DateTime.UtcNow.Add(wait);
                                Requeue(it);
                                await Task.Delay(TimeSpan.FromMilliseconds(200), ct);
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { }
                catch { }
            }
        }

        private bool TryDequeue(out Item it)
        {
            if (_qPri.TryDequeue(out it)) return true;
            if (_qBulk.TryDequeue(out it)) return true;
            it = null;
            return false;
        }

        private void Requeue(Item it)
        {
            if (it == null) return;
            if (it.priority) _qPri.Enqueue(it);
            else _qBulk.Enqueue(it);
        }

        private async Task<(bool ok, bool rateLimited, TimeSpan retryAfter)> SendOne(Item it, CancellationToken ct)
        {
            try
            {
                var payload = new LogRelayPayload
                {
                    channel = (it.channel ?? "").Trim(),
                    title = it.title,
                    description = it.description,
                    color = it.color,
                    content = it.content,
                    ts = DateTime.UtcNow.ToString("o"),
                    token = it.token ?? "",
                    hwid = it.hwid ?? ""
                };

                var json = JsonConvert.SerializeObject(payload);
                var content = new StringContent(json, Encoding.UTF8, IXNORIA.Secrets.HttpJsonContentType);
                using (var resp = await s_http.PostAsync(_relayUrl, content, ct))
                {
                    string body = "";
                    try { body = await resp.Content.ReadAsStringAsync(); } catch { }

                    _debugAppend?.Invoke($"[LOGRELAY] ch={it.channel} code={(int)resp.StatusCode} ok={resp.IsSuccessStatusCode} body={body}");

                    var ok = resp.IsSuccessStatusCode;
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(body) && body.IndexOf("no_recipients", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            ok = false;
                        }
                    }
                    catch { }

                    if (resp.StatusCode == (HttpStatusCode)429)
                    {
                        var ra = DefaultRateLimitBackoff;
                        try
                        {
                            if (resp.Headers.RetryAfter?.Delta != null) ra = resp.Headers.RetryAfter.Delta.Value;
                        }
                        catch { }
                        return (ok: false, rateLimited: true, retryAfter: ra);
                    }

                    return (ok: resp.IsSuccessStatusCode && ok, rateLimited: false, retryAfter: TimeSpan.Zero);
                }
            }
            catch (Exception ex)
            {
                _debugAppend?.Invoke($"[LOGRELAY] EX ch={it?.channel} {ex.Message}");
                return (ok: false, rateLimited: false, retryAfter: TimeSpan.Zero);
            }
        }

        public async Task StopAsync(int maxWaitMs = 1200)
        {
            try { _cts?.Cancel(); } catch { }
            var t = _workerTask;
            if (t != null)
            {
                try { await Task.WhenAny(t, Task.Delay(maxWaitMs)).ConfigureAwait(false); } catch { }
            }
            try { _cts?.Dispose(); } catch { }
            _cts = null;
            _workerTask = null;
            Interlocked.Exchange(ref _started, 0);
        }

        public void Dispose()
        {
            try { StopAsync(600).Wait(); } catch { }
            GC.SuppressFinalize(this);
        }
    }
}
