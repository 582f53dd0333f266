// Stand-in for the RazorEngine library: Engine.Razor, RazorEngineService and TemplateServiceConfiguration, compiling and rendering through RazorLight.
namespace RazorEngine
{
    using RazorEngine.Templating;

    public static class Engine
    {
        /// <summary>
        /// Null until assigned in this stub, unlike RazorEngine, whose Engine.Razor creates a
        /// default service when none has been set.
        /// </summary>
        public static IRazorEngineService Razor { get; set; }
    }
}

namespace RazorEngine.Configuration
{
    using System.Collections.Generic;

    public sealed class TemplateServiceConfiguration
    {
        // RazorEngine imports these into every template by default.
        public ISet<string> Namespaces { get; } = new HashSet<string> { "System", "System.Collections.Generic", "System.Linq" };
    }
}

namespace RazorEngine.Templating
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;
    using RazorEngine.Configuration;
    using RazorLight;
    using RazorLight.Razor;

    public interface IRazorEngineService
    {
        bool IsTemplateCached(string name, Type modelType);
        void Compile(string templateSource, string name, Type modelType);
        string Run(string name, Type modelType, object model);
    }

    public static class RazorEngineService
    {
        public static IRazorEngineService Create(TemplateServiceConfiguration config)
        {
            return new RazorLightService(config ?? throw new ArgumentNullException(nameof(config)));
        }
    }

    // A template is compiled strongly typed for its model type with the configured namespaces imported (as RazorEngine does),
    // by one RazorLight engine per model assembly, against that assembly's references.
    internal sealed class RazorLightService : IRazorEngineService
    {
        private readonly string usings;
        private readonly StringProject project = new StringProject();
        private readonly ConcurrentDictionary<Assembly, RazorLightEngine> engines = new ConcurrentDictionary<Assembly, RazorLightEngine>();

        public RazorLightService(TemplateServiceConfiguration config)
        {
            usings = string.Concat(config.Namespaces.Select(name => $"@using {name}\n"));
        }

        public bool IsTemplateCached(string name, Type modelType)
        {
            string key = Key(name, modelType);
            return GetEngine(modelType).Handler.Cache.RetrieveTemplate(key).Success;
        }

        public void Compile(string templateSource, string name, Type modelType)
        {
            if (templateSource == null)
            {
                throw new ArgumentNullException(nameof(templateSource));
            }
            string key = Key(name, modelType);
            project.Templates[key] = $"{usings}@model {modelType.FullName.Replace('+', '.')}\n{templateSource}";
            try
            {
                Task.Run(() => GetEngine(modelType).CompileTemplateAsync(key)).GetAwaiter().GetResult();
            }
            catch (RazorLight.Compilation.TemplateCompilationException e)
            {
                // As RazorEngine does, the message lists the compilation errors.
                throw new InvalidOperationException($"Errors while compiling a Template: {string.Join("; ", e.CompilationErrors)}", e);
            }
        }

        public string Run(string name, Type modelType, object model)
        {
            if (!IsTemplateCached(name, modelType))
            {
                throw new InvalidOperationException($"No template exists with name '{name}' for model type '{modelType}'.");
            }
            RazorLightEngine engine = GetEngine(modelType);
            string key = Key(name, modelType);
            return Task.Run(async () => await engine.RenderTemplateAsync(await engine.CompileTemplateAsync(key), model)).GetAwaiter().GetResult();
        }

        private static string Key(string name, Type modelType)
        {
            // A null model type throws ArgumentNullException here, in Compile and Run alike,
            // unlike RazorEngine, where a null model type means a template with a dynamic model.
            return (modelType ?? throw new ArgumentNullException(nameof(modelType))).FullName + "_" + (name ?? throw new ArgumentNullException(nameof(name)));
        }

        private RazorLightEngine GetEngine(Type modelType)
        {
            return engines.GetOrAdd(modelType.Assembly, assembly => new RazorLightEngineBuilder()
                .UseProject(project)
                .UseMemoryCachingProvider()
                .SetOperatingAssembly(assembly)
                .Build());
        }

        private sealed class StringProject : RazorLightProject
        {
            public ConcurrentDictionary<string, string> Templates { get; } = new ConcurrentDictionary<string, string>();

            public override Task<RazorLightProjectItem> GetItemAsync(string templateKey)
            {
                return Task.FromResult<RazorLightProjectItem>(new TextSourceRazorProjectItem(templateKey, Templates[templateKey]));
            }

            public override Task<IEnumerable<RazorLightProjectItem>> GetImportsAsync(string templateKey)
            {
                return Task.FromResult(Enumerable.Empty<RazorLightProjectItem>());
            }
        }
    }
}
