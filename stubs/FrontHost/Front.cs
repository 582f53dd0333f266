// Stand-in for the Front itself: starts the in-memory restaurant, fills PluginContext, loads plug-ins as the Front does and unloads them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Brarovo.Front.Api;
using FrontHost.Entities;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;

namespace FrontHost
{
    internal sealed class Disposable : IDisposable
    {
        private Action dispose;
        public Disposable(Action dispose) => this.dispose = dispose;
        public void Dispose() => Interlocked.Exchange(ref dispose, null)?.Invoke();
    }

    // A hot observable: subscribers get the values raised after they subscribed; a failing subscriber does not stop the others.
    internal sealed class Subject<T> : IObservable<T>
    {
        private readonly List<IObserver<T>> observers = new List<IObserver<T>>();

        public IDisposable Subscribe(IObserver<T> observer)
        {
            lock (observers)
                observers.Add(observer ?? throw new ArgumentNullException(nameof(observer)));
            return new Disposable(() => { lock (observers) observers.Remove(observer); });
        }

        public void OnNext(T value)
        {
            IObserver<T>[] current;
            lock (observers)
                current = observers.ToArray();
            foreach (var observer in current)
            {
                try
                {
                    observer.OnNext(value);
                }
                catch (Exception e)
                {
                    PluginContext.Log?.Error($"A subscriber of {typeof(T).Name} notifications failed.", e);
                }
            }
        }
    }

    internal sealed class NotificationService : INotificationService
    {
        internal readonly Subject<EntityChangedEventArgs<IUser>> UserChanged = new Subject<EntityChangedEventArgs<IUser>>();
        internal readonly Subject<IDeliverySettings> DeliverySettingsChanged = new Subject<IDeliverySettings>();
        internal readonly Subject<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged = new Subject<EntityChangedEventArgs<IDeliveryOrder>>();
        internal readonly Subject<EventArgs> StopListProductsRemainingAmountsChanged = new Subject<EventArgs>();
        internal readonly Subject<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged = new Subject<EntityChangedEventArgs<IKitchenOrder>>();
        internal readonly Subject<EntityChangedEventArgs<Ride>> DeliveryRideChanged = new Subject<EntityChangedEventArgs<Ride>>();
        internal readonly Subject<EntityChangedEventArgs<IReserve>> ReserveChanged = new Subject<EntityChangedEventArgs<IReserve>>();
        internal readonly Subject<EntityChangedEventArgs<IOrder>> OrderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        IObservable<EntityChangedEventArgs<IUser>> INotificationService.UserChanged => UserChanged;
        IObservable<IDeliverySettings> INotificationService.DeliverySettingsChanged => DeliverySettingsChanged;
        IObservable<EntityChangedEventArgs<IDeliveryOrder>> INotificationService.DeliveryOrderChanged => DeliveryOrderChanged;
        IObservable<EventArgs> INotificationService.StopListProductsRemainingAmountsChanged => StopListProductsRemainingAmountsChanged;
        IObservable<EntityChangedEventArgs<IKitchenOrder>> INotificationService.KitchenOrderChanged => KitchenOrderChanged;
        IObservable<EntityChangedEventArgs<Ride>> INotificationService.DeliveryRideChanged => DeliveryRideChanged;
        IObservable<EntityChangedEventArgs<IReserve>> INotificationService.ReserveChanged => ReserveChanged;
        IObservable<EntityChangedEventArgs<IOrder>> INotificationService.OrderChanged => OrderChanged;
    }

    public sealed class FrontLog : ILog
    {
        private readonly string directory;
        private readonly object sync = new object();

        public FrontLog(string directory) => this.directory = Directory.CreateDirectory(directory ?? throw new ArgumentNullException(nameof(directory))).FullName;

        private void Write(string level, string message)
        {
            var now = DateTime.Now;
            var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{Thread.CurrentThread.ManagedThreadId,3}] {level,-5} {message}";
            lock (sync)
            {
                Console.WriteLine(line);
                // Shared for writing too: Mono keeps the sharing of the first open handle, so a reader opened during a write
                // (the tests, the troubleshooter) would otherwise refuse the writes that follow until it closes.
                using (var writer = new StreamWriter(new FileStream(Path.Combine(directory, $"front-{now:yyyy-MM-dd}.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
                    writer.WriteLine(line);
            }
        }

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", $"{message} {exception}");
    }

    internal sealed class IntegrationService : IIntegrationService
    {
        private readonly string dataDirectory;
        public IntegrationService(string dataDirectory) => this.dataDirectory = dataDirectory;
        public string GetDataStorageDirectoryPath() => dataDirectory;
    }

    public sealed partial class Front : IDisposable
    {
        private readonly OperationService operations;
        private readonly List<IFrontPlugin> plugins = new List<IFrontPlugin>();
        private readonly List<ResolveEventHandler> resolvers = new List<ResolveEventHandler>();
        private bool disposed;

        private Front(string dataJsonPath, string dataDirectory)
        {
            DataDirectory = Directory.CreateDirectory(dataDirectory ?? throw new ArgumentNullException(nameof(dataDirectory))).FullName;
            Log = new FrontLog(Path.Combine(DataDirectory, "logs"));
            operations = new OperationService(RestaurantData.Load(dataJsonPath), Log);
        }

        public string DataDirectory { get; }
        public ILog Log { get; }
        public IOperationService Operations => operations;
        public INotificationService Notifications => operations.Notifications;
        public RestaurantData Restaurant => operations.Data;
        public IReadOnlyList<IFrontPlugin> Plugins { get { lock (plugins) return plugins.ToArray(); } }
        public IReadOnlyList<FrontMessage> Messages { get { lock (OperationService.Sync) return operations.Messages.ToArray(); } }
        public IReadOnlyList<string> PluginButtons { get { lock (OperationService.Sync) return operations.Buttons.Select(b => b.caption).ToArray(); } }
        public IReadOnlyList<JournalEvent> JournalEvents { get { lock (OperationService.Sync) return operations.Journal.ToArray(); } }

        public static Front Start(string dataJsonPath, string dataDirectory)
        {
            var front = new Front(dataJsonPath, dataDirectory);
            PluginContext.Log = front.Log;
            PluginContext.Operations = front.operations;
            PluginContext.Notifications = front.operations.Notifications;
            PluginContext.Integration = new IntegrationService(front.DataDirectory);
            var data = front.Restaurant;
            front.Log.Info($"Front started: {data.Restaurant.CompanyName}, terminal group {data.TerminalGroup.Name} ({data.TerminalGroup.Id}), " +
                           $"terminal {data.Terminals[0].Name}, {data.Products.Count} products, data in {front.DataDirectory}.");
            return front;
        }

        // As the Front does: load the assembly by path, find its one plug-in class and construct it with the parameterless constructor.
        public IFrontPlugin LoadPlugin(string pluginAssemblyPath)
        {
            var path = Path.GetFullPath(pluginAssemblyPath ?? throw new ArgumentNullException(nameof(pluginAssemblyPath)));
            var directory = Path.GetDirectoryName(path);
            ResolveEventHandler resolver = (sender, args) =>
            {
                var file = Path.Combine(directory, new AssemblyName(args.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };
            AppDomain.CurrentDomain.AssemblyResolve += resolver;
            lock (plugins)
                resolvers.Add(resolver);

            var assembly = Assembly.LoadFrom(path);
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            var pluginTypes = types.Where(t => typeof(IFrontPlugin).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract).ToList();
            if (pluginTypes.Count != 1)
                throw new InvalidOperationException($"{path} must have exactly one plug-in class, found {pluginTypes.Count}: {string.Join(", ", pluginTypes)}.");

            Log.Info($"Loading plug-in {pluginTypes[0].FullName} from {path}.");
            IFrontPlugin plugin;
            lock (plugins)
            {
                operations.CurrentModuleId = plugins.Count + 1;
                try
                {
                    plugin = (IFrontPlugin)Activator.CreateInstance(pluginTypes[0]);
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    throw;
                }
                plugins.Add(plugin);
            }
            Log.Info($"Plug-in {pluginTypes[0].FullName} loaded as module {operations.CurrentModuleId}.");
            return plugin;
        }

        public void ClickPluginButton(string caption)
        {
            Action<object> callback;
            lock (OperationService.Sync)
                callback = operations.Buttons.FirstOrDefault(b => b.caption == caption).callback ?? throw new ArgumentException($"No plug-in button '{caption}'.", nameof(caption));
            callback(null);
        }

        // What another plug-in does to hear the external notifications the plug-ins invoke.
        public IDisposable SubscribeExternalNotification(string notificationName, Action<string> handler)
        {
            lock (OperationService.Sync)
            {
                if (!operations.ExternalNotifications.TryGetValue(notificationName, out var handlers))
                    operations.ExternalNotifications[notificationName] = handlers = new List<Action<string>>();
                handlers.Add(handler ?? throw new ArgumentNullException(nameof(handler)));
            }
            return new Disposable(() => { lock (OperationService.Sync) operations.ExternalNotifications[notificationName].Remove(handler); });
        }

        public void Dispose()
        {
            IFrontPlugin[] loaded;
            lock (plugins)
            {
                if (disposed)
                    return;
                disposed = true;
                loaded = plugins.AsEnumerable().Reverse().ToArray();
                plugins.Clear();
            }
            foreach (var plugin in loaded)
            {
                Log.Info($"Unloading plug-in {plugin.GetType().FullName}.");
                try
                {
                    plugin.Dispose();
                }
                catch (Exception e)
                {
                    Log.Error($"Plug-in {plugin.GetType().FullName} failed to dispose.", e);
                }
            }
            resolvers.ForEach(r => AppDomain.CurrentDomain.AssemblyResolve -= r);
            Log.Info("Front stopped.");
        }
    }
}
