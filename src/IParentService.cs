/*
 * WCF service contract. Initialize takes a process id and returns arguments and a working
 * directory, while Log and TrySetResult send messages and a result status.
 */
using System.ServiceModel;
namespace CefSharpScraper
{
    [ServiceContract]
    public interface IParentService
    {
        [OperationContract]
        (string[] args, string workingDirectory) Initialize(int processId);
        [OperationContract]
        void Log(string message, LogSeverity severity);
        [OperationContract]
        void TrySetResult(GlobalResultStatus status, string result);
    }
}
