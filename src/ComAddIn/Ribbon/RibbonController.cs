/*
 * Routes each ribbon action through AddInLifecycle.ExecuteSafe under an operation name. Each call
 * passes a lambda that receives the runtime and calls the runtime method of the same name, so the
 * controller keeps no runtime reference of its own.
 */
using Extensibility;
using Microsoft.Office.Core;

namespace TalveVia.ComAddIn.Ribbon
{
    /// <summary>
    /// 接收 Ribbon COM 回调并转发到当前 Excel 应用程序域的运行时。
    /// </summary>
    internal sealed class RibbonController
    {
        /// <summary>
        /// Every command goes through this object, which decides when and how the runtime is
        /// reached.
        /// </summary>
        private readonly AddInLifecycle _lifecycle;

        public RibbonController(AddInLifecycle lifecycle)
        {
            _lifecycle = lifecycle;
        }

        public void OpenConfigFile()
        {
            _lifecycle.ExecuteSafe("btnOpenConf", runtime => runtime.OpenConfigFile());
        }

        public void OpenLogFile()
        {
            _lifecycle.ExecuteSafe("btnOpenLogFile", runtime => runtime.OpenLogFile());
        }

        public void ManageComAddIns()
        {
            _lifecycle.ExecuteSafe("btnManageComAddIns", runtime => runtime.ManageComAddIns());
        }

        public void CheckForUpdates()
        {
            _lifecycle.ExecuteSafe("btnCheckForUpdates", runtime => runtime.CheckForUpdates());
        }

        public void ExecuteExcelTool(string commandId)
        {
            // The fixed buttons pass constant operation names, but here the command id itself is
            // the name, so the label differs for each tool.
            _lifecycle.ExecuteSafe(commandId, runtime => runtime.ExecuteExcelTool(commandId));
        }
    }
}
