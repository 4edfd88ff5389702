/*
 * JSON formatter whose Newtonsoft settings map snake_case names such as access_token onto the
 * PascalCase properties of the token and flows reply classes.
 */
using System.Net.Http.Formatting;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Rentenia.Configurator.Infrastructure.NodeRedClient.Serialization;

internal class NodeRedApiFormatter :  JsonMediaTypeFormatter
{
    public NodeRedApiFormatter()
    {
        SerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new SnakeCaseNamingStrategy()
            }
        };
    }
}
