// Stand-in for the host framework's service classes: a synchronous service runs on the caller's
// thread, an asynchronous one on a thread of its own that the kernel starts.
using System;
using System.Threading;
using ArchitectureLayer.Architecture;
using ArchitectureLayer.Architecture.Kernel;
using DD.SysDev.Architecture;

namespace ArchitectureLayer.Services
{
    /// <summary>A service of a brick.</summary>
    public abstract class Service
    {
        protected Service(string serviceId, IServiceOwner serviceOwner)
        {
            ServiceId = serviceId;
            ServiceOwner = serviceOwner;
        }

        public string ServiceId { get; }

        public IServiceOwner ServiceOwner { get; }
    }

    /// <summary>A service that runs on the caller's thread and returns its result.</summary>
    public abstract class SynchronousService : Service
    {
        protected SynchronousService(string serviceId, IServiceOwner serviceOwner)
            : base(serviceId, serviceOwner)
        {
        }

        public object[] Execute(params object[] arguments)
        {
            return DoExecute(arguments);
        }

        protected abstract object[] DoExecute(params object[] arguments);
    }

    /// <summary>A service that runs on a thread of its own and tells its launcher when it ends.</summary>
    public abstract class AsynchronousService : Service
    {
        protected readonly Kernel kernel;

        protected AsynchronousService(string serviceId, IServiceOwner serviceOwner)
            : base(serviceId, serviceOwner)
        {
            kernel = ((DeviceBrick)serviceOwner).Kernel;
        }

        public abstract bool BeforeRun(params object[] arguments);

        public abstract object[] AfterRun(bool interupted, params object[] arguments);

        protected abstract void Run(object[] arguments);

        /// <summary>BeforeRun, then, when it returns true, the run and AfterRun; the launcher gets the result.</summary>
        public void Start(IAsynchronousServiceLauncher launcher, object[] arguments)
        {
            kernel.Start(() =>
            {
                object[] result = new object[] { false };
                if (BeforeRun(arguments))
                {
                    Run(arguments);
                    result = AfterRun(false, arguments);
                }
                launcher?.NotifyAsynchronousServiceExecutionFinished(ServiceId, ServiceOwner, result);
            });
        }
    }

    /// <summary>An asynchronous service that runs once.</summary>
    public abstract class AsynchronousServiceSingle : AsynchronousService
    {
        protected AsynchronousServiceSingle(string serviceId, IServiceOwner serviceOwner)
            : base(serviceId, serviceOwner)
        {
        }

        protected abstract void OnRun(params object[] arguments);

        protected override void Run(object[] arguments)
        {
            OnRun(arguments);
        }
    }

    /// <summary>An asynchronous service that runs one step after another until it is stopped.</summary>
    public abstract class AsynchronousServiceLoop : AsynchronousService
    {
        private readonly object gate = new object();
        private volatile bool stopped;
        private int waitTime;

        protected AsynchronousServiceLoop(string serviceId, IServiceOwner serviceOwner)
            : base(serviceId, serviceOwner)
        {
        }

        protected abstract void DoOneStep();

        /// <summary>Ends the loop; from another thread it also ends the wait.</summary>
        public void Stop()
        {
            lock (gate)
            {
                stopped = true;
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>Sets the wait between two steps, in milliseconds.</summary>
        public void ChangeWaitTime(int milliseconds)
        {
            waitTime = milliseconds;
        }

        protected override void Run(object[] arguments)
        {
            while (!stopped)
            {
                DoOneStep();
                lock (gate)
                    if (!stopped)
                        Monitor.Wait(gate, (int)(waitTime * kernel.TimeScale));
            }
        }
    }
}
