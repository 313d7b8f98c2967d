/*
 * Exposes the ribbon callbacks to Excel as an IDispatch-only COM interface whose GUID comes from
 * ComIdentity. Changing a DispId or that GUID changes the COM contract that Excel sees.
 */
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace TalveVia.ComAddIn.Ribbon
{
    /// <summary>
    /// Ribbon 定义中各个按钮回调的 COM 接口，供 Excel 通过 IDispatch 按 DispId 调用。
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid(ComIdentity.RibbonCallbacksInterfaceId)]
    public interface ITalveViaRibbonCallbacks
    {
        /// <summary>
        /// Receives the IRibbonUI that Excel hands over when the custom UI loads; Invalidate is the
        /// only member declared on it.
        /// </summary>
        [DispId(1)] void Ribbon_Load(IRibbonUI ribbonUi);
        [DispId(2)] void OnBtnOpenConfClick(IRibbonControl control);
        [DispId(3)] void OnBtnOpenLogFileClick(IRibbonControl control);
        /// <summary>
        /// One handler serves every tool button, so the control's Id is what can tell the buttons
        /// apart.
        /// </summary>
        [DispId(4)] void OnExcelToolClick(IRibbonControl control);
        [DispId(5)] void OnBtnManageComAddInsClick(IRibbonControl control);
        [DispId(6)] void OnCheckForUpdatesClick(IRibbonControl control);
    }
}
