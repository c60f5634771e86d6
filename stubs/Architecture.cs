// Stand-in for the host framework's architecture layer: the brick interfaces, the attribute that
// puts a service on every brick, and the kernel that runs the services and provides the elements.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace ArchitectureLayer.Architecture
{
    /// <summary>What owns services.</summary>
    public interface IServiceOwner
    {
    }

    /// <summary>A brick of the device tree.</summary>
    public interface IDeviceBrick : IServiceOwner
    {
        IDeviceBrick ParentDevice { get; }
        Dictionary<string, IDeviceBrick> SubDevices { get; }
        bool SynchronousServiceExists(string serviceId);
        object[] ExecuteSynchronousDeviceService(string serviceId, params object[] arguments);
        void ExecuteAsynchronousDeviceService(string serviceId, IAsynchronousServiceLauncher launcher, params object[] arguments);
    }

    /// <summary>Told when an asynchronous service it launched has finished.</summary>
    public interface IAsynchronousServiceLauncher
    {
        void NotifyAsynchronousServiceExecutionFinished(string serviceId, IServiceOwner owner, object[] result);
    }
}

namespace ArchitectureLayer.Architecture.Attributes
{
    /// <summary>Marks a service class that every brick has.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultServiceAttribute : Attribute
    {
        public DefaultServiceAttribute(bool isDefault)
        {
            IsDefault = isDefault;
        }

        public bool IsDefault { get; }
    }
}

namespace ArchitectureLayer.Architecture.Kernel
{
    /// <summary>The host's kernel: the default services, the named elements and the running services.</summary>
    public class Kernel
    {
        private readonly List<Thread> running = new List<Thread>();

        public ElementsProvider ElementsProvider { get; } = new ElementsProvider();

        /// <summary>The service classes marked [DefaultService(true)], by class name.</summary>
        public Dictionary<string, Type> DefaultServices { get; } = new Dictionary<string, Type>();

        /// <summary>Multiplies every wait of a service loop; tests make it small.</summary>
        public double TimeScale { get; set; } = 1;

        /// <summary>Registers the default services of a plug-in assembly.</summary>
        public void LoadServices(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes())
                if (type.GetCustomAttribute<Attributes.DefaultServiceAttribute>()?.IsDefault == true)
                    DefaultServices[type.Name] = type;
        }

        /// <summary>Starts an asynchronous service's thread.</summary>
        public void Start(ThreadStart run)
        {
            Thread thread = new Thread(run) { IsBackground = true };
            lock (running)
                running.Add(thread);
            thread.Start();
        }

        /// <summary>Waits until every service started, and every one they start, has finished.</summary>
        public void WaitServices()
        {
            while (true)
            {
                Thread thread;
                lock (running)
                {
                    if (running.Count == 0)
                        return;
                    thread = running[0];
                    running.RemoveAt(0);
                }
                thread.Join();
            }
        }
    }

    /// <summary>Gives the kernel's elements by their id.</summary>
    public class ElementsProvider
    {
        private readonly Dictionary<string, object> elements = new Dictionary<string, object>();

        public void Add(string id, object element)
        {
            elements[id] = element;
        }

        public T GetElement<T>(string id)
        {
            return (T)elements[id];
        }
    }
}
