/*
 * A batch of feedback messages for one client id. It is serialized as UTF-8 JSON using the web
 * defaults, so property names come out camel-cased.
 */
using System.Text.Json;

namespace Rentenia.Configurator.InternalApi.Dto;

public class FeedbackMessages
{
    public Guid ClientId { get; set; }
    public FeedbackMessage[] Messages { get; set; } = [];

    public byte[] MessagesToByteArray() => JsonSerializer.SerializeToUtf8Bytes(this, JsonSerializerOptions.Web);
}
