/*
 * Wraps a process-wide RazorEngine service that compiles and runs templates cached under the MD5
 * hash of the template text together with the model type. The helper namespace is imported into
 * every template.
 */
using RazorEngine;
using RazorEngine.Configuration;
using RazorEngine.Templating;
using Brarovo.Front.Api.Transport.DeliverySms.Extensions;

namespace Brarovo.Front.Api.Transport.DeliverySms
{
  public sealed class SmsRazorService
  {
    static SmsRazorService()
    {
      Engine.Razor = RazorEngineService.Create(GetRazorConfig());
    }

    private static TemplateServiceConfiguration GetRazorConfig()
    {
      return new TemplateServiceConfiguration
      {
        Namespaces =
        {
          typeof(SmsTemplatesHelper).Namespace
        },
      };
    }

    public void Compile<T>(string razorTemplate)
    {
      // Identical template text gives the same key, so compiling it again for the same model type
      // does nothing.
      string hash = razorTemplate.CalculateMd5Hash();
      if (!Engine.Razor.IsTemplateCached(hash, typeof(T)))
      {
        Engine.Razor.Compile(razorTemplate, hash, typeof(T));
      }
    }

    public string Run<T>(string razorTemplate, T model)
    {
      string hash = razorTemplate.CalculateMd5Hash();
      return Engine.Razor.Run(hash, typeof(T), model);
    }
  }
}
