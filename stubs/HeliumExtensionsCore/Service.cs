// Stand-in for the maker's HeliumExtensionsCore library (not available): the contract of the node
// service that a controlling program calls over a named pipe.
using System;
using System.ServiceModel;
using System.Threading.Tasks;

namespace HeliumExtensionsCore.Service
{
    [ServiceContract]
    public interface IHeliumNodeService
    {
        [OperationContract]
        int GetBrowserCount();

        /// <summary>Runs JavaScript in the node's main browser and gives its JSON result.</summary>
        [OperationContract]
        Task<string> RunScript(string script, TimeSpan timeout);

        /// <summary>Runs code of the language and gives the JSON it writes.</summary>
        [OperationContract]
        Task<string> Evaluate(string code, TimeSpan timeout);

        [OperationContract]
        void Debug();
    }
}
