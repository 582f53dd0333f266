/*
 * Applies a request that sets a delivery order's problem flag and problem comment. Process logs
 * the run and calls Update; on any exception it shows a user message, logs the request as JSON and
 * rethrows. Update loads the order and stops when both values already match. Otherwise it submits
 * one edit session under the current credentials, notifies the front, and then queues an upload of
 * the updated order.
 */
namespace Brarovo.Front.Api.Transport.UpdateOrder;

using System;

using global::iikoTransport.OrdersService.Contracts.Front.Incoming;
using global::iikoTransport.Utils;

using Extensions;
using Infrastructure;
using Infrastructure.Commands;
using MessagesQueue;

using Localization.Resources;

/// <summary>
/// Processor of command <see cref="UpdateOrderProblemRequest" />.
/// </summary>
public sealed class UpdateDeliveryProblemProcessor(
    IMessagesQueueManager messagesQueueManager) :
    CommandProcessor<UpdateOrderProblemRequest>(messagesQueueManager)
{
    #region CommandProcessor implementation

    protected override void Process(UpdateOrderProblemRequest request, CommandContextLogger log)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        log.Info("Start updating the delivery problem.");
        try
        {
            Update(request, log);
        }
        catch (Exception ex)
        {
            // The message severity follows the requested flag, not the kind of failure. A request
            // that sets a problem shows an error, and one that clears it shows a warning; a null
            // Problem falls back to fixed text.
            if (request.HasProblem)
            {
                PluginContext.Operations.AddErrorMessage(request.Problem ?? ("Unknown problem."), TransportLocalResources.Transport);
            }
            else
            {
                PluginContext.Operations.AddWarningMessage(request.Problem ?? ("Unknown warning."), TransportLocalResources.Transport);
            }

            log.Warn(($"Can not update delivery problem: [Request: {request.ToJson()}, Exception: {ex}]."));
            // A bare throw keeps the original stack trace, so the caller still sees the failure
            // after the message and log entry.
            throw;
        }

        log.Info(($"Finish updating the delivery problem: [OrderId: {request.OrderId}]."));
    }

    #endregion
    #region Methods

    private void Update(UpdateOrderProblemRequest request, CommandContextLogger log)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        if (log == null)
        {
            throw new ArgumentNullException(nameof(log));
        }

        var order = PluginContext.Operations.GetRequiredDeliveryOrder(request.OrderId);

        // When nothing would change, no edit session, front notification or queue upload takes
        // place. The comment check uses plain string equality, so null against an empty string
        // still counts as a change.
        if (order.HasProblem == request.HasProblem && order.ProblemComment == request.Problem)
        {
            return;
        }

        var cashier = PluginContext.Operations.GetCredentials();
        var editSession = PluginContext.Operations.CreateEditSession();

        // Status and comment go into the same session, so SubmitChanges applies them together.
        editSession.ChangeDeliveryProblemStatus(request.HasProblem, order);
        editSession.ChangeDeliveryProblemComment(request.Problem, order);

        PluginContext.Operations.SubmitChanges(editSession, cashier);

        // These steps run only after SubmitChanges returns; if submission throws, neither runs and
        // Process reports the error.
        PluginContextEx.OrderOperationsNotifier.PostChangeDeliveryOrderNotificationToFront(order.Number, order.ExpectedDeliverTime);

        MessagesQueueManager.UploadDeliveryOrderUpdate(request.OrderId, log.CorrelationId);
    }

    #endregion
}
