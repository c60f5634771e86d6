/*
 * Drives one autotune on the drive as a polling loop. BeforeRun checks that the system is
 * synchronized, locks the protocol, sends the start request and links the StopAsked parameter. The
 * loop base class then calls DoOneStep repeatedly: each step counts toward a timeout and polls the
 * drive until the status byte leaves the in-progress and pending codes. A user stop arrives
 * through NotificationLinkedDataHasChanged and changes the same status field under stepLock.
 * AfterRun releases the protocol lock and returns the final status byte, which the launching
 * Nano3AutotuneManager reads as its result code.
 */
using ArchitectureLayer.Architecture;
using System;

using ArchitectureLayer.Architecture.Attributes;
using ArchitectureLayer.Services;
using ArchitectureLayer.Architecture.Kernel;
using DD.SysDev.Architecture;
using DD.ProtMgr.Architecture;
using Linker;

namespace Nano3AutotuneServices
{
    /// <summary>
    /// Class Nano3AutotuneLoop
    /// </summary>
    [DefaultService(true)]
    public class Nano3AutotuneLoop : AsynchronousServiceLoop, ILinkerOwner
    {
        #region Constant
        private const string SERVICE_ID = "Nano3AutotuneLoop";
        #endregion

        #region private consts
        private const string ACTION_ID = "AutoTune";
        /// <summary>
        /// The timeout is counted in DoOneStep calls, not in time, and fires on the 181st step,
        /// when ++timer first exceeds 180.
        /// </summary>
        private const int time_out_delay = 180;
        /// <summary>
        /// This byte is sent with every IocMessaging request. Each request method sets its own
        /// DeviceServiceCode just before sending.
        /// </summary>
        private const byte DeviceServiceId = 0xC0;
        #endregion

        #region constants
        /// <summary>
        /// IsConnected compares this enum attribute's string form with
        /// _SynchronizedAttributeEnumYesId.
        /// </summary>
        protected const string _SynchronizedAttributeParametersManagerPath = "MDL#Environment|CFG#States|CFG#ApplicativeStates|PRM#Synchronized|ATB#value";
        protected const string _SynchronizedAttributeEnumYesId = "YES";
        private const string _stopAskedPath = "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#AutotuneStates|PRM#StopAsked|ATB#value";
        /// <summary>
        /// Each step that sees INPROGRESS writes "1" to StopConfirm, and Nano3AutotuneManager
        /// writes "2" once the loop has finished.
        /// </summary>
        private const string _stopConfirmPath = "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#AutotuneStates|PRM#StopConfirm|ATB#value";
        #endregion

        #region private enum
        /// <summary>
        /// Values run from 1 to 13 in declaration order: OK = 1, INPROGRESS = 2, SVCUNAVAILABLE =
        /// 4, DONE = 6, PENDING = 7, FAILED = 8, REJECTED = 9, Timer_OUT = 12 and Cancelled = 13.
        /// Reply bytes from the drive are compared directly with these values, so reordering them
        /// changes how replies are read.
        /// </summary>
        private enum autotuneStates
        {
            SVC_AUTOTUNE_OK = 1,
            SVC_AUTOTUNE_INPROGRESS,
            SVC_AUTOTUNE_NOTOK,
            SVC_AUTOTUNE_SVCUNAVAILABLE,
            SVC_AUTOTUNE_SIZEEXCEED,
            SVC_AUTOTUNE_DONE,
            SVC_AUTOTUNE_PENDING,
            SVC_AUTOTUNE_FAILED,
            SVC_AUTOTUNE_REJECTED,
            SVC_AUTOTUNE_SVCDATASIZERESP,
            SVC_AUTOTUNE_NOTPERFORMED,
            SVC_AUTOTUNE_Timer_OUT,
            SVC_AUTOTUNE_Cancelled
        }
        #endregion

        #region delegates
        private delegate object[] IOCMessagingOpenSysUp(byte currentAddress);
        private delegate object[] IOCConnectDel();
        private delegate object[] IOCDisconnectDel();
        private delegate object[] ExecSyncService(String serviceId, params object[] arguments);
        #endregion

        #region private fields
        private readonly DeviceBrick deviceBrick;
        private readonly DeviceBrick systemDevice;

        /// <summary>
        /// Only DoOneStep changes this counter, incrementing it once per step.
        /// </summary>
        private ushort timer;

        /// <summary>
        /// Holds either a byte taken from the drive's reply or an enum value set locally, and
        /// becomes the second element of AfterRun's result.
        /// </summary>
        private byte status;

        private byte currentAdd = 0x01;
        /// <summary>
        /// This node address is passed with all three requests.
        /// </summary>
        private byte currentAddress = 0x01;

        private readonly DD.ProtMgr.Architecture.IProtocolsManagerPort protocolsManager;
        /// <summary>
        /// The Linker registration appends the StopAsked parameter path to this prefix.
        /// </summary>
        private string systemBrickPath = "ATV12#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
        private string connectionId = null;

        private bool disconnectRes;

        #endregion

        #region private fields
        /// <summary>
        /// Each request method overwrites this just before sending, so it reflects only the most
        /// recent request.
        /// </summary>
        private byte DeviceServiceCode;
        #endregion

        /// <summary>
        /// Created in BeforeRun, and only when the system reports synchronized.
        /// </summary>
        private Linker.ILinker PMLinker = null;

        /// <summary>
        /// Held by the end of each step and by a stop that the user asks for, which comes on
        /// another thread, so that a poll cannot overwrite the Cancelled code.
        /// </summary>
        private readonly object stepLock = new object();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="serviceOwner"></param>
        public Nano3AutotuneLoop(IDeviceBrick serviceOwner)
            : base(SERVICE_ID, serviceOwner)
        {

            deviceBrick = (DeviceBrick)serviceOwner;
            systemDevice = (DeviceBrick)GetRootDevice(deviceBrick);
        }

        protected IDeviceBrick GetRootDevice(DeviceBrick deviceBrick)
        {

            IDeviceBrick root = deviceBrick;
            while (root.ParentDevice != null && root.ParentDevice != root)
                root = root.ParentDevice;
            return root;
        }


        #region Redefinition of service methods

        ///<summary>
        /// Executes the service.
        ///</summary>
        ///<param name="arguments">arguments of the service</param>
        ///<returns>true if the device is connected</returns>
        public override bool BeforeRun(params object[] arguments)
        {
            bool success = false;
            if (IsConnected())
            {
                // The protocol lock taken here is released in AfterRun.
                systemDevice.ProtocolsManager.LockProtocol();
                // The start reply sets the initial status, which the first DoOneStep checks before
                // any poll. A reply byte of 2 keeps the loop polling, while REJECTED (9) or a null
                // reply (4) ends it on the first step.
                startAutotune();

                PMLinker = new Linker.Linker(this, kernel);

                // The link is registered after the start request, so StopAsked changes reach
                // NotificationLinkedDataHasChanged only from this point on.
                PMLinker.RegisterLink(this, systemBrickPath + "|MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#AutotuneStates|PRM#StopAsked|ATB#value");

                ChangeWaitTime(1000);
                success = true;
            }
            else
            {
                // When not synchronized, Stop is called and BeforeRun returns false, with no
                // protocol lock, no start request and no link.
                Stop();
            }

            ParametersManager.Valorizations.Attributes.BooleanAttribute stopAsk = (ParametersManager.Valorizations.Attributes.BooleanAttribute)systemDevice.ExtraDataParametersManager.GetAttribute(_stopAskedPath);
            // StopAsked is cleared on both branches. The notification handler acts only on true,
            // so this reset cannot cancel the run.
            stopAsk.Value = false;

            return success;
        }

        /// <summary>
        /// Executes after.
        /// </summary>
        /// <param name="interupted">Indicates if the service has been interupted.</param>
        public override object[] AfterRun(bool interupted, params object[] arguments)
        {
            bool force = true;
            systemDevice.ProtocolsManager.ReleaseProtocolLock();
            // Element 1 is the status byte, for example 6 after a completed run or 12 after a
            // timeout.
            return new object[] { force, status };
        }

        /// <summary>
        /// Executes the loop.
        /// </summary>
        protected override void DoOneStep()
        {
            // manage time out
            if (++timer > time_out_delay)
            {
                // stopAutotune can still alter the outcome. An OK reply stops the loop, and a
                // REJECTED reply resets status to INPROGRESS so polling continues. Any other reply
                // leaves Timer_OUT for the check below to end the loop.
                status = (byte)autotuneStates.SVC_AUTOTUNE_Timer_OUT;
                stopAutotune();
            }

            // DONE is also outside INPROGRESS and PENDING, so the block below stops again and
            // returns without polling.
            if (status == (byte)autotuneStates.SVC_AUTOTUNE_DONE)
                Stop();

            lock (stepLock)
            {
                // Any code other than INPROGRESS or PENDING ends the loop, including timeout, cancel,
                // rejected and unavailable, with no further request, so that code is the one returned.
                if (status != (byte)autotuneStates.SVC_AUTOTUNE_INPROGRESS && status != (byte)autotuneStates.SVC_AUTOTUNE_PENDING)
                {
                    Stop();
                    return;
                }

                if (status == (byte)autotuneStates.SVC_AUTOTUNE_INPROGRESS)
                {
                    // Each INPROGRESS step writes "1" to StopConfirm before it polls.
                    ParametersManager.Valorizations.Attributes.UInt16Attribute stopConfirm = (ParametersManager.Valorizations.Attributes.UInt16Attribute)systemDevice.extraDataParametersManager.GetAttribute(_stopConfirmPath);
                    stopConfirm.ChangeFromString(this, "1");
                }

                // Only a step that has not stopped the loop polls the drive.
                getAutotuneStatus();
            }
        }

        #endregion

        #region protected Function
        /// <summary>
        /// String.Equals here is an ordinal, case-sensitive comparison, so any text other than
        /// exactly "YES" counts as not connected.
        /// </summary>
        public bool IsConnected()
        {
            ParametersManager.Valorizations.Attributes.Enum.EnumAttribute<UInt32> synchronizedAttr = (ParametersManager.Valorizations.Attributes.Enum.EnumAttribute<UInt32>)systemDevice.ExtraDataParametersManager.GetAttribute(_SynchronizedAttributeParametersManagerPath);
            string valSynckronized = synchronizedAttr.AsString();
            bool result = valSynckronized.Equals(_SynchronizedAttributeEnumYesId);
            return result;

        }

        public bool IOCConnect()
        {
            bool res;
            // A null or empty reply counts as failure, and otherwise the first element is read as
            // a bool.
            object[] result = systemDevice.ProtocolsManager.Connect();
            if (result != null && result.Length > 0)
                res = (bool)result[0];

            else
                res = false;
            return res;
        }

        #region Deconnection
        private bool IOCDisconnection()
        {
            object[] result = systemDevice.protocolsManager.Disconnect();
            return (bool)result[0];
        }
        #endregion
        #endregion

        #region commands to manage remote
        private void startAutotune()
        {
            DeviceServiceCode = 0xAA;
            // All three requests send the same arguments except for DeviceServiceCode.
            object[] command_result = systemDevice.protocolsManager.ExecuteCommunicationService("IocMessaging", DeviceServiceId, DeviceServiceCode, currentAddress, (byte)0x00, ACTION_ID, true, true, null);

            if (command_result == null)
            {
                // A null reply becomes SVCUNAVAILABLE (4), which ends the loop on the first step.
                status = (byte)autotuneStates.SVC_AUTOTUNE_SVCUNAVAILABLE;
                //Error communication
            }
            else
            {

                // A false first element becomes REJECTED (9), and a true one means element 1 holds
                // the reply payload.
                if (!(bool)command_result[0])
                {
                    //capture error in status
                    status = (byte)autotuneStates.SVC_AUTOTUNE_REJECTED;
                }
                else
                {
                    // analyse result
                    byte[] result = (byte[])command_result[1];
                    // The second payload byte becomes the status. For example, a payload of {x, 2}
                    // yields INPROGRESS.
                    status = result[1];
                }
            }
        }

        private void stopAutotune()
        {
            // Zero matches no enum value, so a null or non-bool reply falls through both checks
            // below and leaves status unchanged.
            byte autotune_result = 0x00;
            DeviceServiceCode = 0xAB;
            object[] command_result = systemDevice.protocolsManager.ExecuteCommunicationService("IocMessaging", DeviceServiceId, DeviceServiceCode, currentAddress, (byte)0x00, ACTION_ID, true, true, null);

            if (command_result != null && command_result[0] != null && command_result[0] is bool)
            {

                if (!(bool)command_result[0])
                {
                    //capture error in status
                    autotune_result = (byte)autotuneStates.SVC_AUTOTUNE_REJECTED;

                }
                else
                {
                    // analyse result
                    byte[] result = (byte[])command_result[1];
                    autotune_result = result[1];
                }
            }

            // On OK the loop stops without touching status, so AfterRun returns the code set
            // before the call, such as Timer_OUT or Cancelled.
            if (autotune_result == (byte)autotuneStates.SVC_AUTOTUNE_OK)
            {
                this.Stop();
                return;
            }
            if (autotune_result == (byte)autotuneStates.SVC_AUTOTUNE_REJECTED)
            {
                // A rejected stop puts status back to INPROGRESS, so the loop keeps polling
                // instead of ending with Timer_OUT or Cancelled.
                status = (byte)autotuneStates.SVC_AUTOTUNE_INPROGRESS;
            }

        }

        private void getAutotuneStatus()
        {
            DeviceServiceCode = 0xAC;
            // This is reached only from DoOneStep, and only while status is INPROGRESS or PENDING.
            object[] command_result = systemDevice.protocolsManager.ExecuteCommunicationService("IocMessaging", DeviceServiceId, DeviceServiceCode, currentAddress, (byte)0x00, ACTION_ID, true, true, null);

            if (command_result == null)
            {
                status = (byte)autotuneStates.SVC_AUTOTUNE_SVCUNAVAILABLE;
                //Error communication
            }
            else
            {

                // A false first element here becomes FAILED (8), whereas the same case in
                // startAutotune gives REJECTED (9).
                if (!(bool)command_result[0])
                {
                    //capture error in status
                    status = (byte)autotuneStates.SVC_AUTOTUNE_FAILED;
                }
                else
                {
                    // analyse result
                    byte[] result = (byte[])command_result[1];
                    // The second payload byte replaces status. If it is still 2 or 7 the loop
                    // polls again, and any other value ends the loop on the next step.
                    status = result[1];
                }
            }
        }
        #endregion

        #region Implementation of ILinkerOwner
        public void NotificationLinkedDataHasChanged(object objectId, object newValue)
        {

            // The cast assumes the linked value is a boxed bool, and only true triggers a cancel.
            if ((bool)newValue)
            {
                lock (stepLock)
                {
                    // Status is set before stopAutotune runs. If the stop reply is neither OK nor
                    // REJECTED, the next step ends the loop with Cancelled (13).
                    status = (byte)autotuneStates.SVC_AUTOTUNE_Cancelled;
                    stopAutotune();
                }
            }
        }
        #endregion
    }
}
