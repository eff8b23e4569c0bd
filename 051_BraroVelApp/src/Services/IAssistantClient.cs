/*
 * Declares an asynchronous assistant contract: ask with form context, messages and images, query
 * its status, and expose connection state.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BraroVel.App.Services
{
    public interface IAssistantClient
    {
        bool IsConnected { get; }
        Task<AssistantReply> AskAsync(string formTitle, string pack, IList<AssistantField> fields,
                                      IList<AssistantMessage> messages, IList<AssistantImage> images);
        Task<AssistantStatus> StatusAsync();
    }
}
