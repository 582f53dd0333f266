// Stand-in for the Front's other plug-ins: the external operations they register and call through the Front.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Exceptions;

namespace FrontHost
{
    public sealed class ExternalCall
    {
        public ExternalCall(int moduleId, string service, string operation, string request, string callerName, int callerModuleId, Guid terminalId)
        {
            ModuleId = moduleId;
            Service = service;
            Operation = operation;
            Request = request;
            CallerName = callerName;
            CallerModuleId = callerModuleId;
            TerminalId = terminalId;
        }

        public int ModuleId { get; }
        public string Service { get; }
        public string Operation { get; }
        public string Request { get; }
        public string CallerName { get; }
        public int CallerModuleId { get; }
        public Guid TerminalId { get; }
        public override string ToString() => $"module {ModuleId} {Service}/{Operation} from {CallerName} (module {CallerModuleId}, terminal {TerminalId}): {Request}";
    }

    public sealed partial class Front
    {
        private readonly List<ExternalCall> externalCalls = new List<ExternalCall>();

        public IReadOnlyList<ExternalCall> ExternalCalls { get { lock (externalCalls) return externalCalls.ToArray(); } }

        // Another plug-in, loaded as module moduleId, registers an operation taking and answering a string; each call is recorded.
        public IDisposable RegisterPluginOperation(int moduleId, string serviceName, string operationName, Func<string, string> answer = null)
        {
            lock (plugins)
            {
                var loading = operations.CurrentModuleId;
                operations.CurrentModuleId = moduleId;
                try
                {
                    return operations.RegisterExternalOperation<string, string>(serviceName, operationName, call =>
                    {
                        var recorded = new ExternalCall(moduleId, serviceName, operationName, call.request, call.callerPluginName, call.callerPluginModuleId, call.callerTerminalId);
                        lock (externalCalls)
                            externalCalls.Add(recorded);
                        Log.Info($"External operation called: {recorded}");
                        return answer?.Invoke(call.request);
                    });
                }
                finally
                {
                    operations.CurrentModuleId = loading;
                }
            }
        }

        // Another plug-in, loaded as module callerModuleId, calls an external operation as it would through the Front.
        public TResponse CallPluginOperation<TRequest, TResponse>(int callerModuleId, string serviceName, string operationName, TRequest request)
        {
            var target = operations.GetExternalOperations().FirstOrDefault(o => o.serviceName == serviceName && o.operationName == operationName);
            if (target.serviceName == null)
                throw new ExternalOperationCallingException(ExternalOperationCallingExceptionReason.OperationNotFound, $"External operation {serviceName}/{operationName} is not registered.");
            return operations.CallExternalOperation<TRequest, TResponse>(target.moduleId, serviceName, operationName, request, null, $"Plug-in {callerModuleId}", callerModuleId);
        }
    }
}
