/*
 * Runs autotune across a device tree as an asynchronous single-shot service. BeforeRun writes the
 * status-bar labels, OnRun walks the owning device and its sub-devices, and AfterRun blanks the
 * labels again. During that walk, each device that offers the synchronous service
 * Nano3AutotuneManager runs it. Every label attribute is looked up by parameter path on the root
 * device's extra-data parameters, so the service owner may sit anywhere in the tree. The
 * constructor caches both the owner and that root.
 */
using ArchitectureLayer.Architecture;
using ArchitectureLayer.Architecture.Attributes;
using ArchitectureLayer.Architecture.Kernel;
using ArchitectureLayer.Services;
using DD.SysDev.Architecture;
using System;

namespace Nano3AutotuneServices
{
    /// <summary>
    /// Class Nano3AutotuneLauncher
    /// </summary>
    [DefaultService(true)]
    public class Nano3AutotuneLauncher : AsynchronousServiceSingle
    {
        #region Constant
        private const string SERVICE_ID = "Nano3AutotuneLauncher";
        /// <summary>
        /// These paths are resolved by the root device's ExtraDataParametersManager.GetAttribute in
        /// BeforeRun and AfterRun, and the casts there assume each attribute is a StringAttribute.
        /// </summary>
        private const string WARNINGLABEL_PATH = "MDL#Environment|CFG#DTMStatusBar|PRM#WarningMessage_Area|ATB#label.Text";
        private const string CURRENTOPERATION_LABEL = "MDL#Environment|CFG#DTMStatusBar|PRM#CurrentOperation_Area|ATB#label.Text";
        private const string PROGRESSBARVALUE_PATH = "MDL#Environment|CFG#DTMStatusBar|PRM#ProgressAction_Area|ATB#progressBar.Value";
        #endregion

        #region Private constants
        private delegate object[] ExecSyncService(String serviceId, params object[] arguments);
        #endregion

        #region Private Fields
        private readonly DeviceBrick device;
        private readonly DeviceBrick systemDevice;
        private ParametersManager.Valorizations.Attributes.StringAttribute warningLabelAttribute;

        private ParametersManager.Valorizations.Attributes.StringAttribute currentOperationLabelAttribute;
        private ParametersManager.Valorizations.Attributes.Int16Attribute progressBarValueAttribute;
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="serviceOwner"></param>
        public Nano3AutotuneLauncher(IDeviceBrick serviceOwner)
            : base(SERVICE_ID, serviceOwner)
        {
            device = (DeviceBrick)serviceOwner;
            // The root is resolved once here, and every label access goes through it rather than
            // through the owner.
            systemDevice = (DeviceBrick)GetRootDevice(device);
        }

        /// <summary>
        /// Climbs ParentDevice links from the given device and returns the topmost one.
        /// </summary>
        protected IDeviceBrick GetRootDevice(DeviceBrick deviceBrick)
        {

            IDeviceBrick root = deviceBrick;
            // The walk stops at a device with no parent or one that lists itself as its own
            // parent, so a self-parented root ends the loop. For example, owner→drive→system with
            // system.ParentDevice null returns system.
            while (root.ParentDevice != null && root.ParentDevice != root)
                root = root.ParentDevice;
            return root;
        }


        #region Redefinition of service methods

        ///<summary>
        /// Shows the autotune labels in the status bar
        ///</summary>
        ///<param name="arguments">no arguments</param>
        ///<returns>a boolean indicating success</returns>
        public override bool BeforeRun(params object[] arguments)
        {

            // Both attributes are fetched before either is written, and the labels are set before
            // OnRun starts the tree walk. The method returns true in every case.
            currentOperationLabelAttribute = (ParametersManager.Valorizations.Attributes.StringAttribute)systemDevice.ExtraDataParametersManager.GetAttribute(CURRENTOPERATION_LABEL);
            warningLabelAttribute = (ParametersManager.Valorizations.Attributes.StringAttribute)systemDevice.ExtraDataParametersManager.GetAttribute(WARNINGLABEL_PATH);

            warningLabelAttribute.ChangeFromString(this, Nano3AutotuneServices.Properties.Resources.Warning);
            currentOperationLabelAttribute.ChangeFromString(this, Nano3AutotuneServices.Properties.Resources.Autotune);

            return (true);
        }

        /// <summary>
        /// Executes after the service.
        /// </summary>
        /// <param name="interupted">Indicates if the service has been interupted.</param>
        public override object[] AfterRun(bool interupted, params object[] arguments)
        {
            // Each attribute is fetched again instead of reusing the fields set in BeforeRun, and
            // both labels are cleared whether or not the run was interrupted.
            currentOperationLabelAttribute = (ParametersManager.Valorizations.Attributes.StringAttribute)systemDevice.ExtraDataParametersManager.GetAttribute(CURRENTOPERATION_LABEL);
            currentOperationLabelAttribute.ChangeFromString(this, String.Empty);

            warningLabelAttribute = (ParametersManager.Valorizations.Attributes.StringAttribute)systemDevice.ExtraDataParametersManager.GetAttribute(WARNINGLABEL_PATH);
            warningLabelAttribute.ChangeFromString(this, String.Empty);

            // The result is {true} regardless of interrupted or arguments.
            return new object[] { true };
        }

        ///<summary>
        /// Executes the service.
        ///</summary>
        ///<param name="arguments">Service agruments.</param>
        protected override void OnRun(params object[] arguments)
        {
            // The combined success value from the tree walk is discarded here.
            LaunchAutotune(device);

        }
        #endregion
        /// <summary>
        /// LaunchAutotune
        /// </summary>
        /// <param name="device"> DeviceBrick</param>
        /// <returns>bool value</returns>
        private bool LaunchAutotune(IDeviceBrick device)
        {
            // Devices without the manager service count as succeeded, so they never pull the
            // combined result down to false.
            object[] cmdResultRun = { true };
            if (device.SynchronousServiceExists("Nano3AutotuneManager"))
            {
                cmdResultRun = device.ExecuteSynchronousDeviceService("Nano3AutotuneManager");
            }
            // The cast assumes the service's first result element is a boxed bool.
            bool result = (bool)cmdResultRun[0];

            foreach (IDeviceBrick subDevice in device.SubDevices.Values)
            {
                // The non-short-circuiting & visits every sub-device even after a failure. The
                // result is true only if this device and all its descendants report true.
                result &= LaunchAutotune(subDevice);
            }
            return result;
        }
    }
}
