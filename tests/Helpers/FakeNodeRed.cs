/*
 * Stands in for the admin API that the program's HTTP clients call. A sign-in issues a numbered
 * bearer token, and every other call is refused with 401 unless its Authorization parameter equals
 * the current token. GET returns the stored flows with the current rev, and any other method is
 * treated as a flow post. Tests read SignIns, FlowPosts and Rev to see what a client did, and
 * ExpireToken makes the next authorized call fail.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Rentenia.Configurator.Tests.Helpers;

/// <summary>
/// Node-RED's admin API in memory: a password sign-in at auth/token, and the flows in the v2
/// shape, with a new rev on each accepted POST and 409 on a stale one.
/// </summary>
public class FakeNodeRed : HttpMessageHandler
{
    /// <summary>
    /// Null until the first sign-in and again after ExpireToken; while null, every call except the
    /// sign-in gets 401.
    /// </summary>
    private string _token;

    public JArray Flows { get; set; } = [];
    public int Rev { get; private set; } = 1;
    public int SignIns { get; private set; }
    public int FlowPosts { get; private set; }

    public void ExpireToken() => _token = null;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Any request with content must carry a JSON object, or parsing throws here; requests
        // without content get a null body.
        var body = request.Content is null ? null : JObject.Parse(await request.Content.ReadAsStringAsync(cancellationToken));

        if (request.RequestUri.AbsolutePath == "/auth/token")
        {
            if ((string)body["username"] != "admin" || (string)body["password"] != "rentenia-admin")
            {
                return new HttpResponseMessage(HttpStatusCode.Unauthorized);
            }

            // The token embeds the sign-in count, so a second sign-in gives "token-2" and a client
            // still sending "token-1" is refused.
            _token = $"token-{++SignIns}";
            return Json(new JObject { { "access_token", _token }, { "expires_in", 604800 }, { "token_type", "Bearer" } });
        }

        if (_token is null || request.Headers.Authorization?.Parameter != _token)
        {
            return new HttpResponseMessage(HttpStatusCode.Unauthorized);
        }

        if (request.Method == HttpMethod.Get)
        {
            return Json(new JObject { { "flows", Flows.DeepClone() }, { "rev", Rev.ToString() } });
        }

        // Counted before the rev check, so rejected posts are counted too.
        FlowPosts++;
        // Rev is compared as a string: with Rev 3, a posted "3" is accepted and answered with "4",
        // and posting "3" again then gets 409.
        if ((string)body["rev"] != Rev.ToString())
        {
            return new HttpResponseMessage(HttpStatusCode.Conflict);
        }

        Flows = (JArray)body["flows"];
        return Json(new JObject { { "rev", (++Rev).ToString() } });
    }

    private static HttpResponseMessage Json(JToken content) =>
        new(HttpStatusCode.OK) { Content = new StringContent(content.ToString(), Encoding.UTF8, "application/json") };

    public JToken[] Nodes(string type) => Flows.Where(x => (string)x["type"] == type).ToArray();

    /// <summary>
    /// Single throws unless exactly one node has the id.
    /// </summary>
    public JToken Node(string id) => Flows.Single(x => (string)x["id"] == id);
}
