// Stand-in for the host's device brick: a node of the device tree that holds its services and,
// on the root brick, the kernel's parameter model, protocols manager and functions manager.
using System;
using System.Collections.Generic;
using ArchitectureLayer.Architecture;
using ArchitectureLayer.Architecture.Kernel;
using ArchitectureLayer.Services;
using DD.FM.Architecture;
using DD.ProtMgr.Architecture;
using ParametersManager;

namespace DD.SysDev.Architecture
{
    /// <summary>A brick of the device tree.</summary>
    public class DeviceBrick : IDeviceBrick
    {
        private readonly Dictionary<string, Type> services = new Dictionary<string, Type>();

        public ParameterModel extraDataParametersManager;
        public IProtocolsManagerPort protocolsManager;
        public FunctionsManagerBrick functionManager;

        /// <summary>A brick under parent, or the root brick with a new kernel when parent is null.</summary>
        public DeviceBrick(string name, DeviceBrick parent)
        {
            ParentDevice = parent;
            Kernel = parent?.Kernel ?? new Kernel();
            parent?.SubDevices.Add(name, this);
        }

        public Kernel Kernel { get; }

        public IDeviceBrick ParentDevice { get; }

        public Dictionary<string, IDeviceBrick> SubDevices { get; } = new Dictionary<string, IDeviceBrick>();

        public ParameterModel ExtraDataParametersManager
        {
            get { return extraDataParametersManager; }
        }

        public IProtocolsManagerPort ProtocolsManager
        {
            get { return protocolsManager; }
        }

        /// <summary>Puts a service class on this brick alone.</summary>
        public void AddService(Type serviceType)
        {
            services[serviceType.Name] = serviceType;
        }

        public bool SynchronousServiceExists(string serviceId)
        {
            return services.TryGetValue(serviceId, out Type type) && typeof(SynchronousService).IsAssignableFrom(type);
        }

        public object[] ExecuteSynchronousDeviceService(string serviceId, params object[] arguments)
        {
            return ((SynchronousService)Create(serviceId)).Execute(arguments);
        }

        public void ExecuteAsynchronousDeviceService(string serviceId, IAsynchronousServiceLauncher launcher, params object[] arguments)
        {
            ((AsynchronousService)Create(serviceId)).Start(launcher, arguments);
        }

        /// <summary>A fresh instance of the service, owned by this brick.</summary>
        private object Create(string serviceId)
        {
            if (!services.TryGetValue(serviceId, out Type type))
                type = Kernel.DefaultServices[serviceId];
            return Activator.CreateInstance(type, this);
        }
    }
}
