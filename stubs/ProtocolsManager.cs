// Stand-in for the host's protocols manager and for the drive behind it: the simulated drive
// answers the autotune service 0xC0 the way the loop expects, with no real device.
using System;
using System.Collections.Generic;
using System.Threading;

namespace DD.ProtMgr.Architecture
{
    /// <summary>The port of the protocols manager that services use.</summary>
    public interface IProtocolsManagerPort
    {
        void LockProtocol();
        void ReleaseProtocolLock();
        object[] Connect();
        object[] Disconnect();
        object[] ExecuteCommunicationService(string serviceName, params object[] arguments);
    }

    /// <summary>The host's protocols manager, connected to one drive.</summary>
    public class ProtocolsManager : IProtocolsManagerPort
    {
        private readonly SemaphoreSlim protocolLock = new SemaphoreSlim(1, 1);
        private readonly SimulatedDrive drive;

        public ProtocolsManager(SimulatedDrive drive)
        {
            this.drive = drive;
        }

        /// <summary>Waits while another run holds the lock.</summary>
        public void LockProtocol()
        {
            protocolLock.Wait();
        }

        public void ReleaseProtocolLock()
        {
            protocolLock.Release();
        }

        public object[] Connect()
        {
            return new object[] { true };
        }

        public object[] Disconnect()
        {
            return new object[] { true };
        }

        /// <summary>Sends an IocMessaging request to the drive; other services get no reply.</summary>
        public object[] ExecuteCommunicationService(string serviceName, params object[] arguments)
        {
            return serviceName == "IocMessaging" ? drive.Request((byte)arguments[0], (byte)arguments[1]) : null;
        }
    }

    /// <summary>
    /// The drive's autotune: 0xAA starts it, 0xAC polls it, 0xAB stops it. A reply is
    /// { accepted, byte[] { code echo, autotune code } }.
    /// </summary>
    public class SimulatedDrive
    {
        private const byte OK = 1, INPROGRESS = 2, NOTOK = 3, DONE = 6, NOTPERFORMED = 11;
        private bool tuning;
        private bool done;
        private int polls;

        /// <summary>How many status polls a tuning takes before it is done.</summary>
        public int PollsPerTuning { get; set; } = 3;

        /// <summary>Request codes the drive refuses (accepted false).</summary>
        public HashSet<byte> Refused { get; } = new HashSet<byte>();

        /// <summary>Request codes the drive gives no reply to.</summary>
        public HashSet<byte> Unanswered { get; } = new HashSet<byte>();

        /// <summary>Told of each request code with the reply.</summary>
        public event Action<byte, object[]> Answered;

        public object[] Request(byte serviceId, byte code)
        {
            object[] reply;
            lock (this)
            {
                if (serviceId != 0xC0 || Unanswered.Contains(code))
                    reply = null;
                else if (Refused.Contains(code))
                    reply = new object[] { false, null };
                else
                    reply = new object[] { true, new byte[] { code, Autotune(code) } };
            }
            Answered?.Invoke(code, reply);
            return reply;
        }

        private byte Autotune(byte code)
        {
            switch (code)
            {
                case 0xAA:
                    tuning = true;
                    done = false;
                    polls = 0;
                    return INPROGRESS;
                case 0xAC:
                    if (tuning && ++polls >= PollsPerTuning)
                    {
                        tuning = false;
                        done = true;
                    }
                    return tuning ? INPROGRESS : done ? DONE : NOTPERFORMED;
                case 0xAB:
                    tuning = false;
                    done = false;
                    return OK;
                default:
                    return NOTOK;
            }
        }
    }
}
