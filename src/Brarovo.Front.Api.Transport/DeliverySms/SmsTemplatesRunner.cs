/*
 * Keeps compiled Delivery-model templates in step with the delivery settings and renders SMS text
 * from them. The notifier's settings pipeline calls UpdateCachedTemplates with each settings
 * value, and every non-empty template is compiled. A failed compile is logged for that template
 * only, so the remaining templates still compile. GenerateSmsMessageSafe renders a template and
 * returns null instead of throwing.
 */
using Brarovo.Front.Api.Transport.DeliverySms.TemplateModel;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Organization;

namespace Brarovo.Front.Api.Transport.DeliverySms
{
  internal static class SmsTemplatesRunner
  {
#region Static and consts

    private static readonly SmsRazorService razorService = new SmsRazorService();

#endregion

#region Public methods and operators

    public static void UpdateCachedTemplates(IDeliverySettings deliverySettings)
    {
      DeliverySmsNotificationTemplates templates = deliverySettings.SmsNotificationTemplates;
      CompileTemplateIfNeeded(templates.SumChange);
      CompileTemplateIfNeeded(templates.ChangeToUnconfirmedStatus);
      CompileTemplateIfNeeded(templates.ChangeToNewStatus);
      CompileTemplateIfNeeded(templates.ChangeToCookingStartedStatus);
      CompileTemplateIfNeeded(templates.ChangeToCookingCompletedStatus);
      CompileTemplateIfNeeded(templates.ChangeToWaitingStatus);
      CompileTemplateIfNeeded(templates.ChangeToOnWayStatus);
      CompileTemplateIfNeeded(templates.ChangeToDeliveredStatus);
      CompileTemplateIfNeeded(templates.ChangeToClosedStatus);
      CompileTemplateIfNeeded(templates.ChangeToCancelledStatus);
    }

    /// <summary>
    /// Null or empty templates are skipped, and exceptions are logged rather than rethrown.
    /// </summary>
    private static void CompileTemplateIfNeeded(string template)
    {
      try
      {
        if (!string.IsNullOrEmpty(template))
        {
          razorService.Compile<Delivery>(template);
        }
      }
      catch (System.Exception exc)
      {
        PluginContextEx.Log.Error($"{exc}");
      }
    }

    public static string GenerateSmsMessageSafe(Delivery model, string template)
    {
      if (model == null)
      {
        throw new System.ArgumentNullException(nameof(model));
      }

      try
      {
        string message = GenerateSmsMessageInternal(model, template);
        // Strips leading and trailing newlines and spaces; for example, "\n Order ready \n"
        // becomes "Order ready".
        return message.Trim('\n', ' ');
      }
      catch (System.Exception exc)
      {
        PluginContextEx.Log.Error("Can't generate message by model", exc);
        // Null tells the caller to skip both the send and the state save.
        return null;
      }
    }

    private static string GenerateSmsMessageInternal(Delivery model, string template)
    {
      if (model == null)
      {
        throw new System.ArgumentNullException(nameof(model));
      }

      return razorService.Run(template, model);
    }

    #endregion
  }
}
