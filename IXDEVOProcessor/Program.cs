using System;
using System.Windows.Forms;

namespace IXDEVOProcessor
{
    public static class Program
    {
        /// <summary>
        /// The command line (RunOnce, CatchUp ...) goes to CMDEvaluator; without a valid task the
        /// form waits for the main application's commands over IPC.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            CMDEvaluator.Instance.Evaluate(args);
            Application.EnableVisualStyles();
            Application.Run(new frmMain());
        }
    }
}
