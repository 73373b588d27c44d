using System;
using System.Threading.Tasks;
using GuiShared.Diagnostics;
using ToolControlSystem;

namespace ToolControlGUI.Diagnostics
{
    /// <summary>
    /// One diagnostics check: the check runs on a background task and its condition becomes the
    /// test's result.
    /// </summary>
    public class DiagnosticTest : AbstractDiagnosticTest
    {
        private readonly Func<ConditionInfo> mTest;

        public DiagnosticTest(string displayName, Func<ConditionInfo> test) : base(displayName)
        {
            mTest = test;
        }

        public async Task RunTest()
        {
            Start();
            Finish(await Task.Run(mTest));
        }
    }
}
