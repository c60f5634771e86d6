// The start: does the host's part for the autotune services with the stand-in host of stubs/,
// then runs the launcher on the root brick, as the host's menu does.
using System;
using System.Collections.Generic;
using DD.FM.Architecture;
using DD.ProtMgr.Architecture;
using DD.SysDev.Architecture;
using Nano3AutotuneServices;
using ParametersManager;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Attributes.Enum;

namespace Nano3AutotuneExample
{
    /// <summary>
    /// Usage: [--offline] [--polls N]. Dialogs read one line each: 1 confirms, stop at the wait
    /// dialog asks the loop to stop, end of input closes the dialog with no answer.
    /// </summary>
    public static class Program
    {
        #region Constant
        public const string WarningLabelPath = "MDL#Environment|CFG#DTMStatusBar|PRM#WarningMessage_Area|ATB#label.Text";
        public const string CurrentOperationLabelPath = "MDL#Environment|CFG#DTMStatusBar|PRM#CurrentOperation_Area|ATB#label.Text";
        public const string StopAskedPath = "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#AutotuneStates|PRM#StopAsked|ATB#value";
        public const string StopConfirmPath = "MDL#Environment|CFG#States|CFG#AdditionnalStates|CFG#AutotuneStates|PRM#StopConfirm|ATB#value";
        public const string SynchronizedPath = "MDL#Environment|CFG#States|CFG#ApplicativeStates|PRM#Synchronized|ATB#value";
        public const string ParameterModelId = "ATV12#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
        public const string FunctionsManagerId = "ATV12#FunctionModule#FunctionModule.DD.UserFunctions";
        public const string ResultDialogId = "AutotuneResultServiceId";
        #endregion

        public static int Main(string[] args)
        {
            SimulatedDrive drive = new SimulatedDrive();
            int polls = Array.IndexOf(args, "--polls");
            if (polls >= 0)
                drive.PollsPerTuning = int.Parse(args[polls + 1]);
            ParameterModel model = null;
            DeviceBrick root = BuildTree(drive, Array.IndexOf(args, "--offline") < 0, (id, arguments) => ShowDialog(model, id, arguments));
            model = root.ExtraDataParametersManager;

            drive.Answered += (code, reply) => Console.WriteLine("drive: request 0x{0:X2}, answer {1}", code, reply == null ? "none" : (bool)reply[0] ? ((byte[])reply[1])[1].ToString() : "refused");
            foreach (string path in new[] { WarningLabelPath, CurrentOperationLabelPath, StopConfirmPath, StopAskedPath })
            {
                string name = path.Split('|')[^2].Substring(4);
                model.GetAttribute(path).Changed += value => Console.WriteLine("{0} = \"{1}\"", name, value);
            }

            Run(root);
            Console.WriteLine("functions enabled: " + string.Join(", ", root.functionManager.EnabledFunctions));
            return 0;
        }

        /// <summary>
        /// The host's device tree: the root drive brick with the kernel's elements, a few
        /// sub-bricks, and the Autotune brick, the only one with the manager.
        /// </summary>
        public static DeviceBrick BuildTree(SimulatedDrive drive, bool synchronized, Func<string, object[], object[]> dialogs)
        {
            DeviceBrick root = new DeviceBrick("ATV12", null);
            root.Kernel.LoadServices(typeof(Nano3AutotuneLauncher).Assembly);
            new DeviceBrick("Parameters", root);
            DeviceBrick motorControl = new DeviceBrick("MotorControl", root);
            new DeviceBrick("Monitoring", motorControl);
            DeviceBrick autotune = new DeviceBrick("Autotune", motorControl);
            autotune.AddService(typeof(Nano3AutotuneLauncher).Assembly.GetType("Nano3AutotuneServices.Nano3AutotuneManager"));

            ParameterModel model = new ParameterModel();
            model.Add(WarningLabelPath, new StringAttribute());
            model.Add(CurrentOperationLabelPath, new StringAttribute());
            model.Add(StopAskedPath, new BooleanAttribute());
            model.Add(StopConfirmPath, new UInt16Attribute());
            model.Add(SynchronizedPath, new EnumAttribute<uint>(new Dictionary<uint, string> { { 0, "NO" }, { 1, "YES" } }) { Value = synchronized ? 1u : 0u });
            root.extraDataParametersManager = model;
            root.protocolsManager = new ProtocolsManager(drive);
            root.functionManager = new FunctionsManagerBrick(dialogs);
            root.Kernel.ElementsProvider.Add(ParameterModelId, model);
            root.Kernel.ElementsProvider.Add(FunctionsManagerId, root.functionManager);
            return root;
        }

        /// <summary>Runs the launcher on the root brick and waits for it and for the loop it may start.</summary>
        public static void Run(DeviceBrick root)
        {
            root.ExecuteAsynchronousDeviceService("Nano3AutotuneLauncher", null);
            root.Kernel.WaitServices();
        }

        /// <summary>The console as the host's dialogs: the result dialog only shows, the others read the user's answer.</summary>
        private static object[] ShowDialog(ParameterModel model, string id, object[] arguments)
        {
            Console.WriteLine("dialog {0} ({1})", id, string.Join(", ", arguments));
            string line = id == ResultDialogId ? null : Console.ReadLine()?.Trim();
            if (line == "stop")
                ((BooleanAttribute)model.GetAttribute(StopAskedPath)).Value = true;
            return line == null ? null : new object[] { line };
        }
    }
}
