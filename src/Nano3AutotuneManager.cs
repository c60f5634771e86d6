/*
 * Asks the user to confirm an autotune and, if confirmed, starts Nano3AutotuneLoop as an
 * asynchronous service with this manager as its launcher, then shows a waiting dialog. When the
 * loop finishes, NotifyAsynchronousServiceExecutionFinished receives its result and re-enables the
 * Nano3Autotune functions. It also writes "2" to StopConfirm and shows the result dialog with the
 * loop's status code. All dialogs go through a FunctionsManagerBrick fetched by element path in
 * the constructor.
 */
using ArchitectureLayer.Architecture;
using System;

using ArchitectureLayer.Services;
using ArchitectureLayer.Architecture.Attributes;
using ArchitectureLayer.Architecture.Kernel;
using DD.SysDev.Architecture;
using DD.FM.Architecture;


namespace Nano3AutotuneServices
{
    /// <summary>
    /// Class <c>Nano3AutotuneManager</c> is a service which lauches autotune using NANO protocol (old version).
    /// </summary>
    internal class Nano3AutotuneManager : SynchronousService, IAsynchronousServiceLauncher
    {
        #region Constant
        // Service ID
        private const string SERVICE_ID = "Nano3AutotuneManager";
        /// <summary>
        /// This is the same StopConfirm path that Nano3AutotuneLoop writes "1" to while the
        /// autotune is in progress.
        /// </summary>
        private const string _stopConfirmPath = "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#AutotuneStates|PRM#StopConfirm|ATB#value";
        #endregion

        #region Private Fields

        // Autotune brick
        private readonly IDeviceBrick device;
        private readonly DeviceBrick systemDevice;

        // FunctionManagerBrick
        private readonly FunctionsManagerBrick functionManager;

        // Final state of Autotune
        private byte autotuneServiceResult;

        #endregion

        #region Initializing

        /// <summary>
        /// Constructor of Nano3AutotuneManager.
        /// </summary>
        /// <param name="serviceOwner">associated Autotune brick</param>
        public Nano3AutotuneManager(IDeviceBrick serviceOwner)
            : base(SERVICE_ID, serviceOwner)
        {

            device = serviceOwner;
            systemDevice = (DeviceBrick)GetRootDevice((DeviceBrick)device);

            // The function manager is fetched once through the kernel's elements provider and used
            // by DoExecute and for the result dialog.
            functionManager = this.systemDevice.Kernel.ElementsProvider.GetElement<FunctionsManagerBrick>("ATV12#FunctionModule#FunctionModule.DD.UserFunctions");



        }

        protected IDeviceBrick GetRootDevice(DeviceBrick deviceBrick)
        {

            IDeviceBrick root = deviceBrick;
            while (root.ParentDevice != null && root.ParentDevice != root)
                root = root.ParentDevice;
            return root;
        }

        /// <summary>
        /// Returns {true} on every path, including a declined or null confirmation, so callers
        /// cannot tell from the result whether the autotune started.
        /// </summary>
        protected override object[] DoExecute(params object[] arguments)
        {
            object[] CmdResultRun = { true };
            object[] functionResult = this.functionManager.DisplayComplexDialogBoxNoBorder("AutotuneConfirmationID");
            if (functionResult != null)
            {
                string res = functionResult[0].ToString();


                // Only the exact string "1" starts the loop, and any other answer returns without
                // starting it.
                if (res == "1")
                {

                    // This manager is passed as the IAsynchronousServiceLauncher for the loop.
                    device.ExecuteAsynchronousDeviceService("Nano3AutotuneLoop", this, null);
                    functionManager.DisplayComplexDialogBoxNoBorder("AutotuneWaitServiceId");
                }
            }

            return CmdResultRun;
        }

        public void NotifyAsynchronousServiceExecutionFinished(string serviceId, IServiceOwner owner, object[] result)
        {
            byte resultCode = 0;
            systemDevice.functionManager.EnableFunctions("Nano3Autotune");
            // A result with one element or none yields code 0, which matches no loop status value.
            if (result.Length > 1)
            {
                // Element 1 is the status byte from the loop's AfterRun, and the cast assumes a
                // boxed byte.
                resultCode = (byte)result[1];
            }
            ParametersManager.Valorizations.Attributes.UInt16Attribute stopConfirm = (ParametersManager.Valorizations.Attributes.UInt16Attribute)systemDevice.extraDataParametersManager.GetAttribute(_stopConfirmPath);
            // "2" is written after the loop's last "1" writes, since this runs only once the loop
            // has finished.
            stopConfirm.ChangeFromString(this, "2");

            // Menu Result
            autotuneServiceResult = resultCode;
            functionManager.DisplayComplexDialogBox("AutotuneResultServiceId", autotuneServiceResult);

        }

        #endregion

    }
}
