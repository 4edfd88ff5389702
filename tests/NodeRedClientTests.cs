/*
 * Checks how the registered INodeRedApiClient maps the shared FakeNodeRed's rejections to
 * NodeRedApiException, and that after a 401 the next call signs in again.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Rentenia.Configurator.Infrastructure.NodeRedClient;
using Rentenia.Configurator.Tests.Helpers;

namespace Rentenia.Configurator.Tests;

public class NodeRedClientTests : IClassFixture<ConfiguratorFactory>
{
    private readonly ConfiguratorFactory _factory;

    public NodeRedClientTests(ConfiguratorFactory factory) => _factory = factory;

    [Fact]
    public async Task RejectedFlowsAreMappedAndA401SignsInAgainOnTheNextCall()
    {
        var nodeRed = _factory.NodeRed;
        var client = _factory.Services.GetRequiredService<INodeRedApiClient>();
        var flows = JObject.Parse(await client.GetFlows());
        // Baseline taken after GetFlows, so sign-ins made up to now do not count toward the final
        // check.
        var signIns = nodeRed.SignIns;

        // "stale" never equals the fake's numeric rev, so the fake answers 409.
        var conflict = await Assert.ThrowsAsync<NodeRedApiException>(() => client.SetFlows("{\"flows\":[],\"rev\":\"stale\"}"));
        nodeRed.ExpireToken();
        // With the token cleared, this post gets 401 and the client raises it to the caller.
        var unauthorized = await Assert.ThrowsAsync<NodeRedApiException>(() => client.SetFlows(flows.ToString()));
        var response = await client.SetFlows(flows.ToString());

        Assert.Equal(HttpStatusCode.Conflict, conflict.StatusCode);
        Assert.Equal("Version mismatch for node-red flows", conflict.Response);
        Assert.Equal(HttpStatusCode.Unauthorized, unauthorized.StatusCode);
        Assert.Equal("Not authorized", unauthorized.Response);
        // Exactly one more sign-in shows the retry reused no stale token, and the returned rev is
        // the fake's newly incremented Rev.
        Assert.Equal(signIns + 1, nodeRed.SignIns);
        Assert.Equal(nodeRed.Rev.ToString(), response.Rev);
    }
}
