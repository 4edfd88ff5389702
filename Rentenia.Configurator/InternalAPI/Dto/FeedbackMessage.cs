/*
 * One feedback line for a browser, tagged with the kind of message it is.
 */
namespace Rentenia.Configurator.InternalApi.Dto;

public class FeedbackMessage
{
    public FeedbackMessageCommandType CommandType { get; set; }
    public string Message { get; set; }
}
