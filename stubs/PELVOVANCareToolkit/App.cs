// Stand-in for the host's application core (PELVOVANCareToolkit.App): the MEF container, the UI dispatcher,
// the state lock table, the WCF hosts, the cross-module messages and the host's start.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using PELVOVANCareToolkit.Plugins;
using PELVOVANCareToolkit.StateManager;

namespace PELVOVANCareToolkit
{
    public interface INavigationManager
    {
        void RestorePluginState();
    }

    public enum VCHostProcess { MainProcess, AdminProcess }
}

namespace PELVOVANCareToolkit.App
{
    public enum DispatchThread { MainThread, CurrentThread }

    public static class AppCore
    {
        public static ApplicationService ApplicationService { get; private set; }
        public static UIDispatcher UIDispatcher { get; } = new UIDispatcher();
        public static LockTable StateManager { get; } = new LockTable();
        public static VCHostProcess HostProcess { get; set; }
        public static WcfHostRegistry WcfHosts { get; private set; } = new WcfHostRegistry();
        internal static Dictionary<string, Delegate> Handlers = new Dictionary<string, Delegate>();

        /// <summary>
        /// Starts the host: composes the toolkit's exports with the plug-in's [Export] types
        /// and initializes each module.
        /// </summary>
        public static void Start(VCHostProcess hostProcess, Assembly plugin)
        {
            HostProcess = hostProcess;
            WcfHosts = new WcfHostRegistry();
            Handlers = new Dictionary<string, Delegate>();
            IEnumerable<Type> parts = typeof(AppCore).Assembly.GetTypes().Concat(plugin.GetTypes())
                .Where(type => type.IsDefined(typeof(ExportAttribute), false));
            ApplicationService = new ApplicationService(new TypeCatalog(parts));
            foreach (IModuleInit module in ApplicationService.GetExportedValues<IModuleInit>())
            {
                module.ConfigureLocalization();
                module.Initialize();
            }
        }
    }

    public class ApplicationService : CompositionContainer
    {
        public ApplicationService(ComposablePartCatalog catalog) : base(catalog, true)
        {
        }

        public T GetInstanceOf<T>()
        {
            return GetExportedValue<T>();
        }
    }

    public class UIDispatcher
    {
        readonly object _mainThread = new object();

        public void Invoke(Action action)
        {
            lock (_mainThread)
            {
                action();
            }
        }
    }

    public class WcfHostRegistry : Dictionary<string, ServiceHost>
    {
        public void RegisterHost(string name, ServiceHost host)
        {
            this[name] = host;
        }
    }

    public static class CrossModuleCommunication<T>
    {
        static readonly string EventName = typeof(T).FullName;

        public static void Subscribe(Action<T> handler, DispatchThread thread)
        {
            Action<T> call = handler;
            if (thread == DispatchThread.MainThread)
            {
                call = message => AppCore.UIDispatcher.Invoke(() => handler(message));
            }
            lock (AppCore.Handlers)
            {
                AppCore.Handlers[EventName] = Delegate.Combine(Find(EventName), call);
            }
        }

        public static void Publish(T message)
        {
            (Find(EventName) as Action<T>)?.Invoke(message);
        }

        public static void SubscribeForQuery(string name, Func<T, object> handler)
        {
            lock (AppCore.Handlers)
            {
                AppCore.Handlers[EventName + "/" + name] = handler;
            }
        }

        public static object Query(string name, T message)
        {
            return (Find(EventName + "/" + name) as Func<T, object>)?.Invoke(message);
        }

        static Delegate Find(string key)
        {
            lock (AppCore.Handlers)
            {
                Delegate handlers;
                AppCore.Handlers.TryGetValue(key, out handlers);
                return handlers;
            }
        }
    }
}

namespace PELVOVANCareToolkit.StateManager
{
    public enum LockType { SelfHeal }

    public class LockTable
    {
        readonly Dictionary<LockType, object> _owners = new Dictionary<LockType, object>();

        public bool RequestLock(object owner, LockType type)
        {
            lock (_owners)
            {
                if (_owners.ContainsKey(type))
                    return false;
                _owners[type] = owner;
                return true;
            }
        }

        public bool IsLocked(LockType type)
        {
            lock (_owners)
            {
                return _owners.ContainsKey(type);
            }
        }

        public void ReleaseLock(LockType type)
        {
            lock (_owners)
            {
                _owners.Remove(type);
            }
        }
    }
}

namespace PELVOVANCareToolkit.WcfHelper
{
    public abstract class AbstractWcfHost<TService, TContract> : ServiceHost
    {
        protected AbstractWcfHost() : base(typeof(TService))
        {
            AddServiceEndpoint(typeof(TContract), new NetNamedPipeBinding(), EndpointAddress().Uri);
        }

        public static EndpointAddress EndpointAddress()
        {
            return new EndpointAddress("net.pipe://localhost/PELVOVANCare/" + typeof(TService).FullName);
        }
    }
}
