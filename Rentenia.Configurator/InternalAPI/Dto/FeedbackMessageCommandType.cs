/*
 * Kinds of feedback message; System.Text.Json writes each one as its member name, such as "Warn",
 * rather than as a number.
 */
using System.Text.Json.Serialization;

namespace Rentenia.Configurator.InternalApi.Dto;

[JsonConverter(typeof(JsonStringEnumConverter<FeedbackMessageCommandType>))]
public enum FeedbackMessageCommandType
{
    Debug,
    Info,
    Information,
    Warn,
    Error,
    Log,
    Feedback
}
