// Stand-in for the host's functions manager: it hands each dialog to the UI that the host gives it
// and keeps the names of the functions enabled.
using System;
using System.Collections.Generic;

namespace DD.FM.Architecture
{
    /// <summary>Shows the dialogs and enables the functions.</summary>
    public class FunctionsManagerBrick
    {
        private readonly Func<string, object[], object[]> dialogs;

        /// <param name="dialogs">the host's UI: shows a dialog by its id and arguments, and returns the user's answer</param>
        public FunctionsManagerBrick(Func<string, object[], object[]> dialogs)
        {
            this.dialogs = dialogs;
        }

        public List<string> EnabledFunctions { get; } = new List<string>();

        public object[] DisplayComplexDialogBoxNoBorder(string dialogId, params object[] arguments)
        {
            return dialogs(dialogId, arguments);
        }

        public object[] DisplayComplexDialogBox(string dialogId, params object[] arguments)
        {
            return dialogs(dialogId, arguments);
        }

        public void EnableFunctions(string name)
        {
            lock (EnabledFunctions)
                EnabledFunctions.Add(name);
        }
    }
}
