/*
 * This is the COM-visible class Excel creates. It implements the add-in connection interface, the
 * ribbon extensibility interface and the ribbon callback interface. The public constructor wires
 * the runtime factory, a WPF dispatcher factory, the file bootstrap logger and a message-box
 * notifier into one AddInLifecycle, and the RibbonController shares that lifecycle. Every callback
 * forwards to the lifecycle or the controller inside a try/catch that passes any exception to
 * BoundaryFailure, so no managed exception returns into Excel.
 */
using System;
using System.Runtime.InteropServices;
using Extensibility;
using Microsoft.Office.Core;
using TalveVia.Application.AddIns;
using TalveVia.Application.ExcelTools;
using TalveVia.Application.Settings;
using TalveVia.Application.Updates;
using TalveVia.Abstractions;
using TalveVia.Domain.Common;
using TalveVia.Infrastructure.Config;
using TalveVia.Infrastructure.Logging;
using TalveVia.Infrastructure.Paths;
using TalveVia.Infrastructure.Registry;
using TalveVia.Infrastructure.UI;
using TalveVia.Infrastructure.UI.Wpf;
using TalveVia.ComAddIn.Ribbon;
using TalveVia.ComAddIn.Updates;
using TalveVia.ExcelInterop.Composition;
using Microsoft.Win32;
using System.IO;

namespace TalveVia.ComAddIn
{
    /// <summary>
    /// The GUID and ProgId match the Clsid and ProgId values written into every log context, and
    /// the ProgId matches the name given to ComAddInManagementService.
    /// </summary>
    [ComVisible(true)]
    [Guid("67035DCF-3A3C-486D-BE81-2EDA5A8FC7CB")]
    [ProgId("TalveVia.ExcelAddIn")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(TalveVia.ComAddIn.Ribbon.ITalveViaRibbonCallbacks))]
    public sealed class ComEntryPoint : IDTExtensibility2, IRibbonExtensibility, TalveVia.ComAddIn.Ribbon.ITalveViaRibbonCallbacks
    {
        private readonly AddInLifecycle _lifecycle;
        private readonly RibbonController _ribbon;

        public ComEntryPoint()
            : this(new AddInLifecycle(
                RuntimeCompositionRoot.Create,
                delegate { return new TalveVia.Infrastructure.UI.Wpf.WpfUiDispatcher(System.Windows.Threading.Dispatcher.CurrentDispatcher); },
                new BootstrapLogger(),
                delegate(string message)
                {
                    // Shows an error-icon box with only an OK button, titled with the add-in name.
                    System.Windows.Forms.MessageBox.Show(
                        message,
                        "TalveVia Add-in",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);
                }))
        {
        }

        internal ComEntryPoint(AddInLifecycle lifecycle)
        {
            // The controller is built on this same lifecycle, so its commands share one state and
            // one command gate.
            _lifecycle = lifecycle ?? throw new ArgumentNullException("lifecycle");
            _ribbon = new RibbonController(lifecycle);
        }

        internal AddInState State
        {
            get { return _lifecycle.State; }
        }

        /// <summary>
        /// Returns the ribbon XML. On any failure it logs and returns null instead of throwing.
        /// </summary>
        public string GetCustomUI(string ribbonId)
        {
            try
            {
                string customUi = RibbonResource.Read();
                // The registry is read on each call, and the label is marked only when the
                // registered path is this assembly file.
                if (DevelopmentInstance.IsCurrent())
                {
                    // Only the exact text label="TalveVia" is changed. If the resource differs, the
                    // label stays as it is.
                    customUi = customUi.Replace(
                        "label=\"TalveVia\"",
                        "label=\"TalveVia (Dev)\"");
                }
                return customUi;
            }
            catch (Exception exception)
            {
                _lifecycle.BoundaryFailure("GetCustomUI", exception);
                return null;
            }
        }

        public void Ribbon_Load(IRibbonUI ribbonUi)
        {
            try
            {
                // Storing the ribbon here lets CompleteStartup invalidate it once the runtime
                // starts.
                _lifecycle.AttachRibbon(ribbonUi);
            }
            catch (Exception exception)
            {
                _lifecycle.BoundaryFailure("Ribbon_Load", exception);
            }
        }

        public void OnBtnOpenConfClick(IRibbonControl control)
        {
            try
            {
                _ribbon.OpenConfigFile();
            }
            catch (Exception exception)
            {
                _lifecycle.BoundaryFailure("OnBtnOpenConfClick", exception);
            }
        }

        public void OnBtnOpenLogFileClick(IRibbonControl control)
        {
            try
            {
                _ribbon.OpenLogFile();
            }
            catch (Exception exception)
            {
                _lifecycle.BoundaryFailure("OnBtnOpenLogFileClick", exception);
            }
        }

        public void OnExcelToolClick(IRibbonControl control)
        {
            try
            {
                // A null control passes a null id on to the controller.
                _ribbon.ExecuteExcelTool(control == null ? null : control.Id);
            }
            catch (Exception exception)
            {
                _lifecycle.BoundaryFailure("OnExcelToolClick", exception);
            }
        }

        public void OnBtnManageComAddInsClick(IRibbonControl control)
        {
            try
            {
                _ribbon.ManageComAddIns();
            }
            catch (Exception exception)
            {
                _lifecycle.BoundaryFailure("OnBtnManageComAddInsClick", exception);
            }
        }

        public void OnCheckForUpdatesClick(IRibbonControl control)
        {
            try
            {
                _ribbon.CheckForUpdates();
            }
            catch (Exception exception)
            {
                _lifecycle.BoundaryFailure("OnCheckForUpdatesClick", exception);
            }
        }

        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInstance, ref Array custom)
        {
            try
            {
                // Any mode other than ext_cm_Startup counts as startup already complete, because
                // the host raises OnStartupComplete only for a load at Excel startup.
                _lifecycle.Connect(application, connectMode != ext_ConnectMode.ext_cm_Startup, connectMode.ToString());
            }
            catch (Exception exception)
            {
                _lifecycle.BoundaryFailure("OnConnection", exception);
            }
        }

        public void OnStartupComplete(ref Array custom)
        {
            try
            {
                _lifecycle.CompleteStartup();
            }
            catch (Exception exception)
            {
                _lifecycle.BoundaryFailure("OnStartupComplete", exception);
            }
        }

        public void OnAddInsUpdate(ref Array custom)
        {
            try
            {
                _lifecycle.AddInsUpdated();
            }
            catch (Exception exception)
            {
                _lifecycle.BoundaryFailure("OnAddInsUpdate", exception);
            }
        }

        public void OnBeginShutdown(ref Array custom)
        {
            try
            {
                // Stops new commands early. The BeginShutdown that Disconnect runs later then has
                // no effect.
                _lifecycle.BeginShutdown();
            }
            catch (Exception exception)
            {
                _lifecycle.BoundaryFailure("OnBeginShutdown", exception);
            }
        }

        public void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom)
        {
            try
            {
                // The disconnect mode name is used only in the log context.
                _lifecycle.Disconnect(removeMode.ToString());
            }
            catch (Exception exception)
            {
                _lifecycle.BoundaryFailure("OnDisconnection", exception);
            }
        }
    }
}
