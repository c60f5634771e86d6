/*
 * Runs every autotune job end to end through Program.BuildTree and Program.Run against a
 * SimulatedDrive, then checks the drive requests, dialogs, result codes and attributes that the
 * run left behind. Each test gets a fresh instance, so its drive, logs and tree are its own. A
 * test may first script the drive (refused or unanswered codes, polls per tuning), the dialog
 * answer and a per-dialog hook, and then call Run, which returns only after all services have
 * finished.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DD.ProtMgr.Architecture;
using DD.SysDev.Architecture;
using Nano3AutotuneExample;
using ParametersManager.Valorizations.Attributes;
using Xunit;

namespace Nano3AutotuneServices.Tests
{
    /// <summary>Each job run from the launcher through the example's host, with scripted dialogs.</summary>
    public class AutotuneTests
    {
        /// <summary>
        /// These are the start, stop and poll codes that SimulatedDrive's autotune switch handles.
        /// </summary>
        private const byte Start = 0xAA, Stop = 0xAB, Poll = 0xAC;
        private readonly SimulatedDrive drive = new SimulatedDrive();
        /// <summary>
        /// Answered fires on the service threads, so every log is written under its own lock.
        /// </summary>
        private readonly List<byte> requests = new List<byte>();
        private readonly List<string> dialogs = new List<string>();
        private readonly List<object> results = new List<object>();
        private DeviceBrick root;
        /// <summary>
        /// Every dialog returns this as its single answer; null makes the dialog return null, as
        /// end of input does in the example.
        /// </summary>
        private string answer = "1";
        /// <summary>
        /// Runs on the dialog's thread before the answer is returned, so a test can read attributes
        /// or set StopAsked while a dialog is open.
        /// </summary>
        private Action<string> onDialog = id => { };

        public AutotuneTests()
        {
            drive.Answered += (code, reply) => { lock (requests) requests.Add(code); };
        }

        /// <summary>
        /// TimeScale multiplies each loop wait, so 0.001 turns a wait of 1000 ms into 1 ms.
        /// </summary>
        private void Run(bool synchronized = true, double timeScale = 0.001)
        {
            root = Program.BuildTree(drive, synchronized, (id, arguments) =>
            {
                lock (dialogs)
                {
                    dialogs.Add(id);
                    // Only the result dialog's first argument is kept as the run's result code.
                    if (id == Program.ResultDialogId)
                        results.Add(arguments[0]);
                }
                onDialog(id);
                return answer == null ? null : new object[] { answer };
            });
            root.Kernel.TimeScale = timeScale;
            Program.Run(root);
        }

        private T Attribute<T>(string path) where T : ParameterAttribute
        {
            return (T)root.ExtraDataParametersManager.GetAttribute(path);
        }

        [Fact]
        public void LaunchShowsTheLabelsWhileItRunsAndReachesTheConfirmationOnce()
        {
            // With no answer the confirmation closes unanswered, so the labels seen while it is
            // open are the only state the launch leaves.
            answer = null;
            string[] labels = null;
            onDialog = id => labels = new[] { Attribute<StringAttribute>(Program.WarningLabelPath).Value, Attribute<StringAttribute>(Program.CurrentOperationLabelPath).Value };
            Run();
            Assert.Equal(new[] { "Warning", "Autotune" }, labels);
            Assert.Equal("", Attribute<StringAttribute>(Program.WarningLabelPath).Value);
            Assert.Equal("", Attribute<StringAttribute>(Program.CurrentOperationLabelPath).Value);
            Assert.Equal(new[] { "AutotuneConfirmationID" }, dialogs);
        }

        [Fact]
        public void ConfirmRunsTheLoopToDoneAndEndsTheRun()
        {
            Run();
            // With the default PollsPerTuning of 3, start answers INPROGRESS, polls one and two
            // stay INPROGRESS, and the third poll reaches 3 and answers DONE, which is 6.
            Assert.Equal(new object[] { (byte)6 }, results);
            Assert.Equal(new byte[] { Start, Poll, Poll, Poll }, requests);
            Assert.Equal((ushort)2, Attribute<UInt16Attribute>(Program.StopConfirmPath).Value);
            Assert.Equal(new[] { "Nano3Autotune" }, root.functionManager.EnabledFunctions);
            // LockProtocol blocks while the lock is held, so a join within 5 s shows that the run
            // released it.
            Thread locker = new Thread(root.ProtocolsManager.LockProtocol);
            locker.Start();
            Assert.True(locker.Join(5000));
        }

        [Theory]
        [InlineData("0")]
        [InlineData(null)]
        public void DeclineSendsNothingToTheDrive(string declined)
        {
            // Both an answer of 0 and no answer at all must count as a decline.
            answer = declined;
            Run();
            Assert.Empty(requests);
            Assert.Equal(new[] { "AutotuneConfirmationID" }, dialogs);
        }

        [Fact]
        public void NotSynchronizedSendsNothingAndShowsCodeZero()
        {
            Run(synchronized: false);
            Assert.Empty(requests);
            Assert.Equal(new object[] { (byte)0 }, results);
        }

        [Theory]
        [InlineData(false, false, 13, new byte[] { Start, Poll, Stop })]
        [InlineData(true, false, 6, new byte[] { Start, Poll, Stop, Poll, Poll })]
        [InlineData(false, true, 13, new byte[] { Start, Poll, Stop })]
        public void StopAskedWhileTuningSendsAStop(bool refuseStop, bool duringPoll, byte expected, byte[] expectedRequests)
        {
            if (refuseStop)
                drive.Refused.Add(Stop);
            ManualResetEventSlim polled = new ManualResetEventSlim();
            ManualResetEventSlim stopSent = new ManualResetEventSlim();
            drive.Answered += (code, reply) =>
            {
                if (code == Stop)
                    stopSent.Set();
                // The user asks for the stop while the first poll's reply is on its way back.
                if (code == Poll && duringPoll && !polled.IsSet)
                {
                    // StopAsked is set from another thread, and the first poll's reply is held for
                    // up to 300 ms or until a stop is sent, so the request lands while that poll
                    // is in flight.
                    new Thread(() => Attribute<BooleanAttribute>(Program.StopAskedPath).Value = true).Start();
                    stopSent.Wait(300);
                }
                if (code == Poll)
                    polled.Set();
            };
            onDialog = id =>
            {
                // Otherwise the stop is asked from the wait dialog, 20 ms after the first poll has
                // been answered.
                if (id != "AutotuneWaitServiceId" || duringPoll)
                    return;
                Assert.True(polled.Wait(5000));
                Thread.Sleep(20);
                Attribute<BooleanAttribute>(Program.StopAskedPath).Value = true;
            };
            // A scale of 0.1 keeps the loop's waits long enough for the stop to arrive between
            // steps.
            Run(timeScale: 0.1);
            Assert.Equal(new object[] { expected }, results);
            Assert.Equal(expectedRequests, requests);
        }

        [Theory]
        [InlineData(false, Start, 3, 4, Start, 1)]
        [InlineData(true, Start, 3, 9, Start, 1)]
        [InlineData(true, Poll, 3, 8, Poll, 2)]
        [InlineData(false, 0, 1000, 12, Stop, 182)]
        public void TheCodeThatEndsTheRunReachesTheResult(bool refuse, byte code, int pollsPerTuning, byte expected, byte lastRequest, int requestCount)
        {
            (refuse ? drive.Refused : drive.Unanswered).Add(code);
            drive.PollsPerTuning = pollsPerTuning;
            Run();
            Assert.Equal(new object[] { expected }, results);
            Assert.Equal(lastRequest, requests[^1]);
            Assert.Equal(requestCount, requests.Count);
        }
    }
}
