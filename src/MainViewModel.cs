/*
 * View model that runs a device over a Telnet link and exposes the state and commands that the WPF
 * views bind to. UI commands become short text commands sent through TelnetSend. A background read
 * loop hands each reply to TelnetDataParser, which updates connection and firmware state and
 * appends the text to TelnetPrompt. A connection starts when the login dialog runs _Connect, which
 * goes through TryToConnect and TaskConnectAsync to TaskRead, and Disconnect ends it by cancelling
 * the shared CancellationTokenSource. Wizards are modal windows that share this object as their
 * DataContext: their page is held in IsWizardVisible, and the code after each ShowDialog acts on
 * the flags the wizard left set. TelnetSend needs a created TelnetConnection, which is why most
 * commands are enabled only while IsConnected.
 */
using System.Windows;
using System.Windows.Input;
using System.Collections.ObjectModel;
using EspressivoMaster.Model.Resources;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using System.Net;
using System.Globalization;

namespace EspressivoMaster.Model
{
    /// <summary>
    /// One instance is the DataContext of the main window and of every dialog opened here. Dialogs
    /// therefore read and write the same fields, and the opener inspects them once ShowDialog
    /// returns.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        #region Public / Private variables

        /// <summary>
        /// Backing field for IsConnected. It is set by the prompt parser, TryToConnect, the end of
        /// TaskRead, Disconnect and ResetManual.
        /// </summary>
        private bool _isConnected;
        /// <summary>
        /// Written on the read-loop thread when "file closed" arrives and polled in a tight loop by
        /// TaskWait4SdHandle on a pool thread. Volatile makes every poll read the current value.
        /// </summary>
        private volatile bool _isSdHandleFinished;
        private bool _isTripFineMode;
        private bool _isModeSetup;
        private bool _isModeCalib;
        private bool _isNewManualMode;
        private bool _isTelnetVisible = false;
        /// <summary>
        /// Current wizard page. Next, Preview, Finish and DeleteAll switch on it, and the parser
        /// checks it for the trip page.
        /// </summary>
        private EWIZARD _isWizardVisible = EWIZARD.E_CALIB_STARTPAGE;
        private ELANGUAGES _language;

        /// <summary>
        /// Backing field for IsRecentFirmware. The parser sets it to true when the reported
        /// firmware is 4.5 or higher.
        /// </summary>
        private bool IsRecentFw = false;
        /// <summary>
        /// Created by TaskConnectAsync on a pool thread and null until the first attempt. Disposed
        /// only when TaskRead exits.
        /// </summary>
        public PrimS.Telnet.Client TelnetConnection;
        /// <summary>
        /// Replaced on every connect attempt. Its token is passed to the client, and Disconnect
        /// cancels it to end TaskRead.
        /// </summary>
        private CancellationTokenSource CTS;

        /// <summary>
        /// Cleared after "gua" is sent on the first parsed prompt and never set again, so a
        /// reconnect in the same instance does not resend it.
        /// </summary>
        private bool bOneTimeSend = true;

        /// <summary>
        /// Stored flag behind IsCalibrationFinished. The getter overrides it while a new-manual or
        /// calibration mode is active.
        /// </summary>
        private bool _isCalibFinished;

        /// <summary>
        /// Kept so that ExeCmdWizardNext can retitle the calibration wizard. OpenCalibWizardWindow
        /// assigns it, so that path must open the wizard before Next runs on its start page.
        /// </summary>
        private Window _WindCalibration;

        /// <summary>
        /// Backing field for FunctionVisible, set from FunctionListSelected by casting the index.
        /// </summary>
        private EFUNCTION _funcVis = EFUNCTION.E_UC_SETUP;

        #endregion

        #region Commands

        /// <summary>
        /// Each command is built in InitCmd from an Exe method and a CanExe method of this class.
        /// </summary>
        public ICommand CmdConnect { get; set; }
        public ICommand CmdIpAdd { get; set; }
        public ICommand CmdIpRemove { get; set; }
        public ICommand CmdConnectTelnet { get; set; }
        public ICommand CmdSaveNewDataset { get; set; }
        public ICommand CmdDisconnect { get; set; }

        public ICommand CmdSetupManualNew { get; set; }
        public ICommand CmdSetupManualDelete { get; set; }
        public ICommand CmdCalibStart { get; set; }
        public ICommand CmdCalibStop { get; set; }
        public ICommand CmdTripShorter { get; set; }
        public ICommand CmdTripLonger { get; set; }
        public ICommand CmdTripFineStart { get; set; }
        public ICommand CmdTripFineStop { get; set; }
        public ICommand CmdDynKop { get; set; }

        public ICommand CmdReset { get; set; }

        public ICommand CmdSettingsSpreadPlus { get; set; }
        public ICommand CmdSettingsSpreadMinus { get; set; }
        public ICommand CmdSettingsSpreadData { get; set; }

        public ICommand CmdSystemWriteFlashConfig { get; set; }
        public ICommand CmdSystemWriteFlashDelete { get; set; }
        public ICommand CmdSystemClearFlashConfigAll { get; set; }
        public ICommand CmdSystemWriteMasterDate { get; set; }
        public ICommand CmdSystemWriteMidiNote { get; set; }
        public ICommand CmdSystemWriteHwMaster { get; set; }

        public ICommand CmdSystemReadShowAllValue { get; set; }
        public ICommand CmdSystemReadSwMaster { get; set; }
        public ICommand CmdSystemReadSwSlave { get; set; }
        public ICommand CmdSystemReadHwMaster { get; set; }
        public ICommand CmdSystemReadMasterDate { get; set; }
        public ICommand CmdShowValue { get; set; }
        public ICommand CmdConfigSave { get; set; }
        public ICommand CmdTelnetSend { get; set; }
        public ICommand CmdTelnetDelete { get; set; }

        public ICommand CmdLanguage { get; set; }

        public ICommand CmdDynKopSaveOrgelCnf { get; set; }

        public ICommand CmdWizardNext { get; set; }
        public ICommand CmdWizardPreview { get; set; }
        public ICommand CmdWizardStart { get; set; }
        public ICommand CmdWizardFinish { get; set; }
        public ICommand CmdWizardAbort { get; set; }
        public ICommand CmdWizardManualDeleteAll { get; set; }
        public ICommand CmdWizardManualDeleteSingle { get; set; }
        public ICommand CmdWizardManualResetAll { get; set; }
        public ICommand CmdWizardCalibSave { get; set; }
        public ICommand CmdWizardCalibStart { get; set; }

        public ICommand CmdFontSize { get; set; }

        public ICommand CmdSendByCr { get; set; }

        #endregion

        #region CTOR

        /// <summary>
        /// Sets the initial flags through their properties, so change notifications fire, though
        /// nothing listens yet. Firmware 0 means TelnetSend adds no "\r" until a prompt reports 5.0
        /// or higher.
        /// </summary>
        public MainViewModel()
        {
            IsConnected = false;
            IsConnecting = false;
            IsModeCalib = false;
            IsModeSetup = false;
            IsRecentFirmware = false;
            Language = ELANGUAGES.E_GERMAN;
            _isWizardVisible = EWIZARD.E_CALIB_STARTPAGE;
            _isTelnetVisible = false;
            _isTripFineMode = false;
            Firmware = 0;

            InitCmd();

            // The position in this list is the manual index. Commands send ManualListSelected + 1,
            // so "Manual 1" becomes 1 and "Piano" becomes 9.
            ManualList = new ObservableCollection<string>();
            ManualList.Add("Manual 1");
            ManualList.Add("Manual 2");
            ManualList.Add("Manual 3");
            ManualList.Add("Manual 4");
            ManualList.Add("Manual 5");
            ManualList.Add("Manual 6");
            ManualList.Add("Pedal 1");
            ManualList.Add("Pedal 2");
            ManualList.Add("Piano");
            ManualListSelected = 0;

            FunctionList = new ObservableCollection<string>();
            FunctionList.Add("Setup");
            FunctionList.Add("Settings");
            FunctionList.Add("Dynamic coupler");
            FunctionList.Add("System");
            // Going through the setter also sets FunctionVisible to EFUNCTION value 0.
            FunctionListSelected = 0;

            HwList = new ObservableCollection<string>();
            HwList.Add("1.3.0.0");
            HwList.Add("2.0.0.0");
            HwListSelected = 1;

            // Holds the saved address datasets and CurrentIp, which TaskConnectAsync connects to.
            IpDataList = new IpData();
            _telnetPrompt = "";
            Coupler = new SampleCollection<string>();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Pairs every public ICommand with its execute and can-execute methods. A command left out
        /// here stays null, and its binding does nothing.
        /// </summary>
        private void InitCmd()
        {
            CmdConnect = new Commands(ExeCmdConnect, CanExeConnected);
            CmdDisconnect = new Commands(ExeCmdDisconnect, CanExeDisconnected);
            CmdReset = new Commands(ExeCmdReset, CanExeReset);

            CmdSetupManualNew = new Commands(ExeCmdSetupManualNew, CanExeSetupManualNew);
            CmdSetupManualDelete = new Commands(ExeCmdSetupManualDelete, CanExeSetupManualDelete);
            CmdCalibStart = new Commands(ExeCmdCalibStart, CanExeCalibStart);
            CmdCalibStop = new Commands(ExeCmdCalibStop, CanExeCalibStop);
            CmdTripShorter = new Commands(ExeCmdTripShorter, CanExeTripShorter);
            CmdTripLonger = new Commands(ExeCmdTripLonger, CanExeTripLonger);
            CmdTripFineStart = new Commands(ExeCmdTripFineStart, CanExeTripFineStart);
            CmdTripFineStop = new Commands(ExeCmdTripFineStop, CanExeTripFineStop);
            CmdDynKop = new Commands(ExeCmdDynKop, CanExeDynKop);
            CmdDynKopSaveOrgelCnf = new Commands(ExeCmdDynKopSaveOrgelCnf, CanExeCmdDynKopSaveOrgelCnf);
            
            CmdSettingsSpreadPlus = new Commands(ExeCmdSettingsSpreadPlus, CanExeCmdSettingsSpreadPlus);
            CmdSettingsSpreadMinus = new Commands(ExeCmdSettingsSpreadMinus, CanExeCmdSettingsSpreadMinus);
            CmdSettingsSpreadData = new Commands(ExeCmdSettingsSpreadData, CanExeCmdSettingsSpreadData);
            
            CmdSystemWriteFlashConfig = new Commands(ExeCmdSystemWriteFlashConfig, CanExeCmdSystemWriteFlashConfig);
            CmdSystemWriteFlashDelete = new Commands(ExeCmdSystemWriteFlashDelete, CanExeCmdSystemWriteFlashDelete);
            CmdSystemClearFlashConfigAll = new Commands(ExeCmdSystemClearFlashConfigAll, CanExeCmdSystemClearFlashConfigAll);
            CmdSystemWriteMasterDate = new Commands(ExeCmdSystemWriteMasterDate, CanExeCmdSystemWriteMasterDate);
            CmdSystemWriteMidiNote = new Commands(ExeCmdSystemWriteMidiNote, CanExeCmdSystemWriteMidiNote);
            CmdSystemWriteHwMaster = new Commands(ExeCmdSystemWriteHwMaster, CanExeCmdSystemWriteHwMaster);
            
            CmdSystemReadShowAllValue = new Commands(ExeCmdSystemReadShowAllValue, CanExeCmdSystemReadShowAllValue);
            CmdSystemReadSwMaster = new Commands(ExeCmdSystemReadSwMaster, CanExeCmdSystemReadSwMaster);
            CmdSystemReadSwSlave = new Commands(ExeCmdSystemReadSwSlave, CanExeCmdSystemReadSwSlave);
            CmdSystemReadHwMaster = new Commands(ExeCmdSystemReadHwMaster, CanExeCmdSystemReadHwMaster);
            CmdSystemReadMasterDate = new Commands(ExeCmdSystemReadMasterDate, CanExeCmdSystemReadMasterDate);

            CmdShowValue = new Commands(ExeCmdShowValue, CanExeCmdShowValue);
            CmdConfigSave = new Commands(ExeCmdConfigSave, CanExeCmdConfigSave);
            CmdTelnetSend = new Commands(ExeCmdTelnetSend, CanExeCmdTelnetSend);
            CmdTelnetDelete = new Commands(ExeCmdTelnetDelete, CanExeCmdTelnetDelete);
            
            CmdLanguage = new Commands(ExeCmdLanguage, CanExeLanguage);
            CmdSendByCr = new Commands(ExeCmdSendByCR, CanExeSendByCR);

            CmdWizardNext = new Commands(ExeCmdWizardNext, CanExeCmdWizardNext);
            CmdWizardPreview = new Commands(ExeCmdWizardPreview, CanExeCmdWizardPreview);
            CmdWizardStart = new Commands(ExeCmdWizardStart, CanExeCmdWizardStart);
            CmdWizardFinish = new Commands(ExeCmdWizardFinish, CanExeCmdWizardFinish);
            CmdWizardAbort = new Commands(ExeCmdWizardAbort, CanExeCmdWizardAbort);
            CmdWizardManualDeleteAll = new Commands(ExeCmdWizardManualDeleteAll, CanExeCmdWizardManualDeleteAll);
            CmdWizardManualDeleteSingle = new Commands(ExeCmdWizardManualDeleteSingle, CanExeCmdWizardManualDeleteSingle);
            CmdWizardManualResetAll = new Commands(ExeCmdWizardManualResetAll, CanExeCmdWizardManualResetAll);
            CmdWizardCalibSave = new Commands(ExeCmdWizardCalibSave, CanExeCmdWizardCalibSave);
            CmdWizardCalibStart = new Commands(ExeCmdWizardCalibStart, CanExeCmdWizardCalibStart);

            CmdFontSize = new Commands(ExeCmdFontSize, CanExeCmdFontSize);

            CmdConnectTelnet = new Commands(ExeCmdConnectTelnet, CanExeCmdConnectTelnet);
            CmdIpAdd = new Commands(ExeCmdIpAdd, CanExeCmdIpAdd);
            CmdIpRemove = new Commands(ExeCmdIpRemove, CanExeCmdIpRemove);
            CmdSaveNewDataset = new Commands(ExeCmdSaveNewDataset, CanExeCmdSaveNewDataset);
        }

        /// <summary>
        /// Sends the typed command like CmdTelnetSend does, but its guard checks only IsConnected,
        /// so it also works in trip-fine mode.
        /// </summary>
        public void ExeCmdSendByCR(object parameter)
        {
            SendTelnetManually();
        }

        public bool CanExeSendByCR(object parameter)
        {
            return IsConnected;
        }

        /// <summary>
        /// Clears calibration mode first so that IsCalibrationFinished falls back to the stored
        /// flag. Then sends four commands for the selected manual. With index 2 they are gv3, std3,
        /// smn3, gv3.
        /// </summary>
        private void StopCalibration()
        {
            IsModeCalib = false;

            TelnetSend("gv" + (ManualListSelected + 1));
            TelnetSend("std" + (ManualListSelected + 1));
            TelnetSend("smn" + (ManualListSelected + 1));
            TelnetSend("gv" + (ManualListSelected + 1));
        }

        /// <summary>
        /// Sets calibration mode before sending smc and cm for the selected manual. A send that
        /// throws is swallowed, and the mode flag stays true.
        /// </summary>
        public void ExeCmdWizardCalibStart(object parameter)
        {
            try
            {
                IsModeCalib = true;
                TelnetSend("smc" + (ManualListSelected + 1));
                TelnetSend("cm" + (ManualListSelected + 1));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Blocks a second start while calibration mode is already active.
        /// </summary>
        public bool CanExeCmdWizardCalibStart(object parameter)
        {
            return (IsConnected && !IsModeCalib);
        }

        /// <summary>
        /// Enables saving only once a dataset name differs from the empty string.
        /// </summary>
        public bool CanExeCmdSaveNewDataset(object parameter)
        {
            if (IpDataList.NewDatasetName != "")
            {
                return true;
            }
            return false;
        }

        public bool CanExeCmdConnectTelnet(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Selected indexes 0 to 4 disable adding; only a selection of 5 or above enables it.
        /// </summary>
        public bool CanExeCmdIpAdd(object parameter)
        {
            if (IpDataList.IpListSelected <= 4)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Index 0 can never be removed through this command.
        /// </summary>
        public bool CanExeCmdIpRemove(object parameter)
        {
            if (IpDataList.IpListSelected > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Matches by substring of Title, so a wizard retitled with a manual name, such as "…
        /// Wizard Manual 2", still matches the plain wizard title.
        /// </summary>
        public void CloseWindowByName(string name)
        {
            for (int i = 0; i < Application.Current.Windows.Count; i++)
            {
                if (Application.Current.Windows[i].Title.Contains(name))
                {
                    Application.Current.Windows[i].Close();
                }
            }
        }

        /// <summary>
        /// CurrentIp is normalised by IpAddressLeadingZeroRemoval before IPAddress.Parse. If adding
        /// or parsing throws, the exception is swallowed before the close, so the name dialog stays
        /// open.
        /// </summary>
        public void ExeCmdSaveNewDataset(object parameter)
        {
            try
            {
                IpDataList.AddIpDataset(IpDataList.NewDatasetName, IPAddress.Parse(IpDataList.IpAddressLeadingZeroRemoval(IpDataList.CurrentIp)));
                CloseWindowByName("Name");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs on the read-loop thread for each non-empty chunk. The checks are independent ifs,
        /// so a single chunk can trigger several of them, in the order written.
        /// </summary>
        private void TelnetDataParser(PrimS.Telnet.Client client, string data)
        {
            bool firmwarePrompt = false;

            if (data.Contains("login:"))
            {
                // Login and password answers go straight to the client rather than through
                // TelnetSend. They are not echoed to TelnetPrompt and get no firmware-dependent
                // "\r".
                client.WriteLine("espressivo" + "\r", "\n");
            }

            if (data.Contains("password:"))
            {
                client.WriteLine("PASSWORD_PLACEHOLDER" + "\r", "\n");
            }

            // The version is the text between the first '_' in the chunk and the next '>'. For
            // "…_5.1>" this gives 5.1, which marks the firmware recent and makes TelnetSend append
            // "\r". With no '>' after it, Substring throws and TaskRead's catch drops the rest of
            // the chunk, including the log append.
            if (data.Contains("Espressivo_"))
            {
                // Connection is reported only once the device prompt appears, which comes after
                // the login exchange.
                IsConnected = true;
                string subStr = data.Substring(data.IndexOf('_') + 1);
                subStr = subStr.Substring(0, subStr.IndexOf('>'));
                Firmware = double.Parse(subStr, CultureInfo.InvariantCulture);

                // The 4.5 threshold gates CanExeCmdWizardManualDeleteAll.
                if (Firmware >= 4.5)
                {
                    IsRecentFirmware = true;
                }
                else
                {
                    IsRecentFirmware = false;
                }

                firmwarePrompt = true;
            }

            // Releases the wait in SaveConfig, which cleared this flag before sending its
            // commands.
            if (data.Contains("file closed"))
            {
                _isSdHandleFinished = true;
            }

            // Forced disconnect: no "q" is sent, only the token is cancelled.
            if (data.Contains("Login failed"))
            {
                Disconnect(true);
            }

            // Line breaks are added for display only, after all detection checks, so they cannot
            // change what was matched.
            if (data.Contains("Trigger:"))
            {
                data = data.Replace("Trigger:", "\n" + "Trigger:");
            }

            if (data.Contains("channel:"))
            {
                data = data.Replace("channel:", "\n" + "channel:");
            }
            // Any '>' is treated as a returned prompt. While the trip page is shown it marks
            // calibration as finished. The work is posted to the UI dispatcher so the command
            // refresh runs there, and BeginInvoke lets the read loop continue without waiting.
            if (data.IndexOf('>') != -1)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (IsWizardVisible == EWIZARD.E_CALIB_TRIPPAGE)
                    {
                        IsCalibrationFinished = true;
                        CommandManager.InvalidateRequerySuggested();
                    }
                }));
            }

            // Appends the possibly reformatted chunk under the log lock.
            TelnetAdd(data);

            // Sent after the prompt text is logged so that its echo follows the prompt in
            // TelnetPrompt.
            if(firmwarePrompt && bOneTimeSend)
            {
                TelnetSend("gua");
                bOneTimeSend = false;
            }
        }

        /// <summary>
        /// The outer loop restarts reading after any exception while the client still reports a
        /// connection, so a failed parse never ends the session. Cancellation through Disconnect
        /// ends it, and so does a dropped link, which also clears IsConnected. The connection is
        /// disposed here and nowhere else.
        /// </summary>
        private async void TaskRead()
        {
            while (!(CTS.IsCancellationRequested) && TelnetConnection.IsConnected)
            {
                try
                {
                    // The inner loop checks only cancellation. The client's connection state is
                    // checked again only after an exception leaves it.
                    while (!(CTS.IsCancellationRequested))
                    {
                        string ret = await TelnetConnection.ReadAsync();
                        // Empty reads are skipped, so only real data reaches the parser.
                        if (ret.Length > 0)
                        {
                            TelnetDataParser(TelnetConnection, ret);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            // Runs on a worker thread, so IsConnected and its change notification are raised off
            // the UI thread.
            IsConnected = false;
            TelnetConnection.Dispose();
        }

        /// <summary>
        /// Runs on the thread pool so that constructing the client, which connects, does not block
        /// the caller.
        /// </summary>
        private Task TaskConnectAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    CTS = new CancellationTokenSource();
                    // Port 23 is the standard Telnet port. The fresh token lets Disconnect stop
                    // this connection's read loop.
                    TelnetConnection = new PrimS.Telnet.Client(IpDataList.CurrentIp, 23, CTS.Token);

                    if (TelnetConnection.IsConnected)
                    {
                        // This fixed byte sequence is written once, before reading starts.
                        byte[] TelnetCommand = new byte[] { 255, 251, 31, 255, 251, 32, 255, 251, 24, 255, 251, 39, 255, 253, 1, 255, 251, 3, 255, 253, 3 };
                        TelnetConnection.Write(TelnetCommand);
                        // TaskRead is async void, so this Task completes at the loop's first
                        // await. The token only stops the start if it is already cancelled.
                        Task.Run(() => { TaskRead(); }, CTS.Token);
                    }
                }
                catch (Exception)
                {
                    // A failed construction ends the attempt quietly. TryToConnect then sees no
                    // connected client and reports false.
                    return;
                }
            });
        }

        /// <summary>
        /// Races the connect task against the timeout, and whichever finishes first sets the flags.
        /// A finished task counts as connected only when the client reports a connection, so a
        /// refused one leaves IsConnected false. On a timeout the connect task is not cancelled
        /// and keeps running. Being async void, this returns to the caller at the first await.
        /// </summary>
        private async void TryToConnect(int timeout)
        {
            Task _task = TaskConnectAsync();

            // With the 5000 ms used by _Connect, a connection that takes 7 s is reported as failed
            // at 5 s. The task still finishes later, TaskRead starts, and the parsed prompt can
            // then set IsConnected to true.
            if (await Task.WhenAny(_task, Task.Delay(timeout)) == _task)
            {
                IsConnected = TelnetConnection != null && TelnetConnection.IsConnected;
                IsConnecting = false;
                return;
            }

            IsConnected = false;
            IsConnecting = false;
            return;
        }

        /// <summary>
        /// TryToConnect returns at its first await, so the connection window closes as soon as the
        /// attempt starts. IsConnecting shows the attempt is running until TryToConnect clears it.
        /// </summary>
        private void _Connect()
        {
            try
            {
                IsConnecting = true;
                // Connect timeout in milliseconds.
                TryToConnect(5000);
                CloseWindowByName("Espressivo Connection");
            }
            catch (Exception)
            {
            }
        }

        public void ExeCmdConnectTelnet(object parameter)
        {
            _Connect();
        }

        /// <summary>
        /// Opens the modal name dialog. Its save command adds the dataset and then closes the
        /// dialog by its title.
        /// </summary>
        public void ExeCmdIpAdd(object parameter)
        {
            try
            {
                Window window = new Window
                {
                    DataContext = this,
                    Title = "Name",
                    Content = new View.NewIpDataset(),
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    FontSize = MainWindow.FontSize,
                    ResizeMode = ResizeMode.NoResize
                }; window.ShowDialog();
            }
            catch (Exception)
            {
            }
        }

        public void ExeCmdIpRemove(object parameter)
        {
            try
            {
                IpDataList.RemoveIpDataset();
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// The button's Tag holds a signed step such as "+2" or "-2", which int.Parse accepts. Any
        /// cast or parse failure is swallowed and leaves the size unchanged.
        /// </summary>
        public void ExeCmdFontSize(object parameter)
        {
            try
            {
                Button button = (Button)parameter;
                MainWindow.FontSize += int.Parse(button.Tag.ToString());
            }
            catch(Exception)
            {

            }
        }

        public bool CanExeCmdFontSize(object parameter)
        {
            return true;
        }

        public bool CanExeCmdWizardNext(object parameter)
        {
            return IsConnected; 
        }


        /// <summary>
        /// No going back from the two first pages, or once the new-manual wizard has requested the
        /// calibration wizard. Otherwise back is allowed only while connected and outside both
        /// active modes.
        /// </summary>
        public bool CanExeCmdWizardPreview(object parameter)
        {
            if (IsWizardVisible == EWIZARD.E_CALIB_STARTPAGE
                || IsWizardVisible == EWIZARD.E_DELETE_MAN_SELECTPAGE || OpenCalibrationWizard)
            {
                return false;
            }
            else
            {
                return (IsConnected && !IsModeNewManual && !IsModeCalib);
            }
        }

        /// <summary>
        /// Disabled while a new-manual run is active, so start cannot be sent twice.
        /// </summary>
        public bool CanExeCmdWizardStart(object parameter)
        {
            return IsConnected && !IsModeNewManual;
        }

        /// <summary>
        /// While connected, the getter reports true during either active mode, whatever is stored.
        /// Outside them it returns the flag that the parser sets on the trip page.
        /// </summary>
        public bool IsCalibrationFinished
        {
            get
            {
                if (IsConnected && IsModeNewManual)
                {
                    return true;
                }
                else if (IsConnected && IsModeCalib)
                {
                    return true;
                }
                else
                {
                    return _isCalibFinished;
                }
            }
            set
            {
                _isCalibFinished = value;
                OnPropertyChanged("IsCalibrationFinished");
            }
        }

        /// <summary>
        /// Raises the property change on every requery so that bindings to IsCalibrationFinished
        /// refresh with the command states. Its branches repeat the getter, so the result always
        /// equals IsCalibrationFinished.
        /// </summary>
        public bool CanExeCmdWizardFinish(object parameter)
        {
            OnPropertyChanged("IsCalibrationFinished");

            if (IsConnected && IsModeNewManual)
            {
                return true;
            }
            else if (IsConnected && IsModeCalib)
            {
                return true;
            }
            else
            {
                return IsCalibrationFinished;
            }
        }

        public bool CanExeCmdWizardAbort(object parameter)
        {
            return IsConnected;
        }
        /// <summary>
        /// Delete-all also needs firmware 4.5 or higher, as detected from the prompt.
        /// </summary>
        public bool CanExeCmdWizardManualDeleteAll(object parameter)
        {
            return (IsConnected && IsRecentFirmware);
        }
        public bool CanExeCmdWizardManualDeleteSingle(object parameter)
        {
            return IsConnected;
        }
        public bool CanExeCmdWizardManualResetAll(object parameter)
        {
            return IsConnected;
        }
        public bool CanExeCmdWizardCalibSave(object parameter)
        {
            return IsConnected;
        }
        public bool CanExeCmdDynKopSaveOrgelCnf(object parameter)
        {
            return IsConnected;
        }
        public bool CanExeLanguage(object parameter)
        {
            return true;
        }
        public bool CanExeCmdShowValue(object parameter)
        {
            return IsConnected && !IsTripFine;
        }
        public bool CanExeCmdSettingsSpreadPlus(object parameter)
        {
            return IsConnected;
        }
        public bool CanExeCmdConfigSave(object parameter)
        {
            return IsConnected && !IsTripFine;
        }
        public bool CanExeCmdTelnetSend(object parameter)
        {
            return IsConnected && !IsTripFine;
        }
        public bool CanExeCmdSystemWriteMidiNote(object parameter)
        {
            return IsConnected;
        }
        public bool CanExeCmdTelnetDelete(object parameter)
        {
            return IsConnected;
        }
        public bool CanExeCmdSystemWriteHwMaster(object parameter)
        {
            return IsConnected;
        }
        public bool CanExeCmdSystemReadShowAllValue(object parameter)
        {
            return IsConnected;
        }
        public bool CanExeCmdSystemReadSwMaster(object parameter)
        {
            return IsConnected;
        }
        public bool CanExeCmdSystemReadSwSlave(object parameter)
        {
            return IsConnected;
        }
        public bool CanExeCmdSystemReadHwMaster(object parameter)
        {
            return IsConnected;
        }
        public bool CanExeCmdSystemReadMasterDate(object parameter)
        {
            return IsConnected;
        }
        public bool CanExeCmdSettingsSpreadMinus(object parameter)
        {
            return IsConnected;
        }
        public bool CanExeCmdSettingsSpreadData(object parameter)
        {
            return IsConnected;
        }
        public bool CanExeCmdSystemWriteFlashConfig(object parameter)
        {
            return IsConnected;
        }
        public bool CanExeCmdSystemWriteFlashDelete(object parameter)
        {
            return IsConnected;
        }
        public bool CanExeCmdSystemClearFlashConfigAll(object parameter)
        {
            return IsConnected;
        }
        public bool CanExeCmdSystemWriteMasterDate(object parameter)
        {
            return IsConnected;
        }



        /// <summary>
        /// Must be assigned before any dialog opens, because every dialog reads its FontSize, and
        /// the wizards also read its ActualWidth and ActualHeight.
        /// </summary>
        MainWindow _mainWindow;
        public MainWindow MainWindow
        {
            get { return _mainWindow; }
            set { _mainWindow = value; }
        }


        /// <summary>
        /// Hides the Telnet output first; only the step into the new-manual page turns it back on.
        /// Pages without a case are left unchanged.
        /// </summary>
        public void ExeCmdWizardNext(object parameter)
        {
            IsTelnetOutputVisible = false;

            switch (IsWizardVisible)
            {
                case EWIZARD.E_CALIB_STARTPAGE:
                    {
                        IsWizardVisible = EWIZARD.E_CALIB_STARTED;
                        // Retitles the open calibration window with the selected manual, e.g. "…
                        // Wizard Manual 3" for index 2.
                        _WindCalibration.Title = "Espressivo Wizard " + ManualList.ElementAt(ManualListSelected);
                        break;
                    }

                case EWIZARD.E_DELETE_MAN_SELECTPAGE:
                    {
                        IsWizardVisible = EWIZARD.E_DELETE_MAN_SELECTED_DELETE_SINGLE;
                        break;
                    }

                case EWIZARD.E_NEW_MAN_SELECTPAGE:
                    {
                        IsWizardVisible = EWIZARD.E_NEW_MAN_SELECTED;
                        IsTelnetOutputVisible = true;
                        break;
                    }
            }
        }

        /// <summary>
        /// Reverses ExeCmdWizardNext for the calibration and new-manual pages only. Other pages
        /// stay where they are.
        /// </summary>
        public void ExeCmdWizardPreview(object parameter)
        {
            IsTelnetOutputVisible = false;

            switch (IsWizardVisible)
            {
                case EWIZARD.E_CALIB_STARTED:
                    {
                        IsWizardVisible = EWIZARD.E_CALIB_STARTPAGE;
                        break;
                    }

                case EWIZARD.E_NEW_MAN_SELECTED:
                    {
                        IsWizardVisible = EWIZARD.E_NEW_MAN_SELECTPAGE;
                        break;
                    }
            }
        }

        /// <summary>
        /// Marks new-manual mode before sending. Index 7 is "Pedal 2" and first sends sf8l and
        /// sf9s. Every index then sends smca and "tb" + (index + 1) + "1"; index 0 gives tb11.
        /// </summary>
        public void ExeCmdWizardStart(object parameter)
        {
            IsModeNewManual = true;

            if (ManualListSelected == 7)
            {
                TelnetSend("sf" + (ManualListSelected + 1).ToString() + "l");
                TelnetSend("sf" + (ManualListSelected + 2).ToString() + "s");
            }
            TelnetSend("smca");
            TelnetSend("tb" + (ManualListSelected + 1) + "1");
        }

        /// <summary>
        /// On the select page the first press goes to the confirm page, and the second press sets
        /// DeleteAllAndReset and closes. ExeCmdSetupManualDelete then sends mrs and resets. On the
        /// calibration page the press only shows the output.
        /// </summary>
        public void ExeCmdWizardManualDeleteAll(object parameter)
        {
            IsTelnetOutputVisible = false;

            switch (IsWizardVisible)
            {
                case EWIZARD.E_DELETE_MAN_SELECTPAGE:
                    {
                        IsWizardVisible = EWIZARD.E_DELETE_MAN_DELETE_ALL;
                        break;
                    }

                case EWIZARD.E_DELETE_MAN_DELETE_ALL:
                    {
                        DeleteAllAndReset = true;
                        CloseWindowByName("Espressivo Wizard");
                        break;
                    }

                case EWIZARD.E_CALIB_STARTED:
                    {
                        IsTelnetOutputVisible = true;
                        break;
                    }
            }
        }

        public void ExeCmdDynKopSaveOrgelCnf(object parameter)
        {
            TelnetSend("sco");
        }

        /// <summary>
        /// Only closes the window. The opener's code after ShowDialog still runs and stops
        /// whichever mode is active.
        /// </summary>
        public void ExeCmdWizardAbort(object parameter)
        {
            CloseWindowByName("Espressivo Wizard");
        }

        /// <summary>
        /// Clears the flag before sending ts and smna, so the opener's check after ShowDialog does
        /// not stop the run again.
        /// </summary>
        private void StopNewManualWizard()
        {
            IsModeNewManual = false;
            TelnetSend("ts");
            TelnetSend("smna");
        }

        /// <summary>
        /// Set on the last new-manual page so that ExeCmdSetupManualNew opens the calibration
        /// wizard once the window closes. Cleared at the start of every Finish.
        /// </summary>
        public bool OpenCalibrationWizard { get; set; }

        /// <summary>
        /// From the calibration page it moves to the trip page and stops calibration. From there,
        /// finishing is enabled only once the parser sees a returned prompt.
        /// </summary>
        public void ExeCmdWizardFinish(object parameter)
        {
            OpenCalibrationWizard = false;

            switch (IsWizardVisible)
            {
                case EWIZARD.E_CALIB_STARTED:
                    {
                        IsWizardVisible = EWIZARD.E_CALIB_TRIPPAGE;
                        IsTelnetOutputVisible = true;
                        StopCalibration();
                        break;
                    }

                case EWIZARD.E_CALIB_TRIPPAGE:
                    {
                        // The save is not awaited, so the window closes while the device may still
                        // be writing.
                        SaveConfig();
                        CloseWindowByName("Espressivo Wizard");
                        break;
                    }

                case EWIZARD.E_NEW_MAN_SELECTED:
                    {
                        IsWizardVisible = EWIZARD.E_NEW_MAN_CHECK;
                        IsTelnetOutputVisible = true;
                        break;
                    }

                case EWIZARD.E_NEW_MAN_CHECK:
                    {
                        StopNewManualWizard();
                        OpenCalibrationWizard = true;
                        CloseWindowByName("Espressivo Wizard");
                        // Pauses the UI thread briefly after closing the window, before control
                        // returns to the opener.
                        System.Threading.Thread.Sleep(50);
                        break;
                    }
            }
        }
        /// <summary>
        /// Cleared before the delete dialog opens. The dialog sets it to ask the opener for a full
        /// reset.
        /// </summary>
        public bool DeleteAllAndReset { get; set; }
        /// <summary>
        /// Requests the reset and closes; the opener sends mrs and resets the device.
        /// </summary>
        public void ExeCmdWizardManualResetAll(object parameter)
        {
            DeleteAllAndReset = true;
            CloseWindowByName("Espressivo Wizard");
        }

        /// <summary>
        /// Sends fc and df for the selected manual, then resets the device, which disconnects,
        /// counts down and reconnects. The wizard window closes only after all of that.
        /// </summary>
        public void ExeCmdWizardManualDeleteSingle(object parameter)
        {
            TelnetSend("fc" + (ManualListSelected + 1));
            TelnetSend("df" + (ManualListSelected + 1));
            ResetManual(null);
            CloseWindowByName("Espressivo Wizard");
        }

        public void ExeCmdWizardCalibSave(object parameter)
        {
            SaveConfig();
        }

        /// <summary>
        /// Shows the restart notice in the currently selected language and does not change Language
        /// itself. That value comes from the binding.
        /// </summary>
        public void ExeCmdLanguage(object parameter)
        {
            switch (Language)
            {
                case ELANGUAGES.E_GERMAN:
                    {
                        MessageBox.Show("Sprache geändert. Bitte starten Sie die Anwendung neu.", "Sprachauswahl", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.No);
                        break;
                    }
                case ELANGUAGES.E_ENGLISH:
                    {
                        MessageBox.Show("Language changed. Please restart the Application.", "Set language", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.No);
                        break;
                    }
            }
        }

        /// <summary>
        /// Steps the spread up and keeps it at or below 99, formatted with two digits: "09" becomes
        /// "10" and "99" stays "99".
        /// </summary>
        public void ExeCmdSettingsSpreadPlus(object parameter)
        {
            int timeSpread = int.Parse(ShiftSpreadText);
            timeSpread++;

            if (timeSpread > 99)
                timeSpread = 99;

            ShiftSpreadText = timeSpread.ToString("D2");
        }
        /// <summary>
        /// Steps the spread down and keeps it at or above 0: "01" becomes "00" and "-5" becomes
        /// "00".
        /// </summary>
        public void ExeCmdSettingsSpreadMinus(object parameter)
        {
            int timeSpread = int.Parse(ShiftSpreadText);
            timeSpread--;

            if (timeSpread < 0)
                timeSpread = 0;

            ShiftSpreadText = timeSpread.ToString("D2");
        }

        /// <summary>
        /// Sends smn at once, then the spread after 250 ms and the debounce after 500 ms on pool
        /// threads, which keeps the three in that order. The values are parsed now, but
        /// ManualListSelected is read when each delayed send runs. Index 1, spread "7" and debounce
        /// "50" give smn2, ss207, sx250.
        /// </summary>
        public void ExeCmdSettingsSpreadData(object parameter)
        {
            TelnetSend("smn" + (ManualListSelected + 1));
            int valSpread = int.Parse(ShiftSpreadText);
            int valDeb = int.Parse(DebounceText);
            Task.Run(() =>
            {
                Thread.Sleep(250);
                TelnetSend("ss" + (ManualListSelected + 1) + valSpread.ToString("D2"));
            });
            Task.Run(() =>
            {
                Thread.Sleep(500);
                TelnetSend("sx" + (ManualListSelected + 1) + valDeb.ToString("D2"));
            });
        }

        /// <summary>
        /// Same fw command that SaveConfig sends, without the sc command or the wait.
        /// </summary>
        public void ExeCmdSystemWriteFlashConfig(object parameter)
        {
            TelnetSend("fw" + (ManualListSelected + 1));
        }

        public void ExeCmdSystemWriteFlashDelete(object parameter)
        {
            TelnetSend("fc" + (ManualListSelected + 1));
        }

        /// <summary>
        /// Sends cfa, which names no manual.
        /// </summary>
        public void ExeCmdSystemClearFlashConfigAll(object parameter)
        {
            TelnetSend("cfa");
        }

        /// <summary>
        /// The date is day.month.two-digit year, with the year taken as Year - 2000. Day 5 of month
        /// 3 at 14:07 gives "sd05.03.yy", then "sz14:07" 500 ms later. The time is captured before
        /// the delay.
        /// </summary>
        public void ExeCmdSystemWriteMasterDate(object parameter)
        {
            DateTime dateTime = DateTime.Now;
            string time = dateTime.Hour.ToString("D2") + ":" + dateTime.Minute.ToString("D2");
            string datum = dateTime.Day.ToString("D2") + "." + dateTime.Month.ToString("D2") + "." + (dateTime.Year - 2000).ToString("D2");
            TelnetSend("sd" + datum);

            Task.Run(() =>
            {
                Thread.Sleep(500);
                TelnetSend("sz" + time);
            });
        }
        /// <summary>
        /// MidiNoteText is already limited to 0 through 127 and is not padded. Index 0 with "60"
        /// sends "sn160".
        /// </summary>
        public void ExeCmdSystemWriteMidiNote(object parameter)
        {
            TelnetSend("sn" + (ManualListSelected + 1) + MidiNoteText);
        }

        /// <summary>
        /// Sends the selected hardware string as shown in HwList.
        /// </summary>
        public void ExeCmdSystemWriteHwMaster(object parameter)
        {
            TelnetSend("sh" + HwList.ElementAt(HwListSelected));
        }

        public void ExeCmdSystemReadShowAllValue(object parameter)
        {
            TelnetSend("gva");
        }
        public void ExeCmdSystemReadSwMaster(object parameter)
        {
            TelnetSend("gsm");
        }
        public void ExeCmdSystemReadSwSlave(object parameter)
        {
            // Sends a fixed command with no manual index.
            TelnetSend("gss11");
        }

        public void ExeCmdSystemReadHwMaster(object parameter)
        {
            TelnetSend("gh");
        }
        public void ExeCmdSystemReadMasterDate(object parameter)
        {
            TelnetSend("gd");
        }

        public void ExeCmdShowValue(object parameter)
        {
            // Reads the values of the selected manual; index 4 sends gv5.
            TelnetSend("gv" + (ManualListSelected + 1));
        }

        /// <summary>
        /// Polls the volatile flag with no delay until the parser sees "file closed".
        /// </summary>
        private Task TaskWait4SdHandle()
        {
            return Task.Run(() =>
            {
                try
                {
                    do
                    {
                        /* wait for sd handle finish */
                    } while (_isSdHandleFinished != true);
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// _isSdHandleFinished is cleared before sending, so a "file closed" left over from an
        /// earlier save cannot count for this one. The wait is capped at 3 s. Only the new-manual
        /// wizard awaits it, so its reset waits for the save; other callers go on at once.
        /// </summary>
        private async Task SaveConfig()
        {
            _isSdHandleFinished = false;
            // Writes and saves the selected manual; index 3 sends fw4 then sc4.
            TelnetSend("fw" + (ManualListSelected + 1));
            TelnetSend("sc" + (ManualListSelected + 1));

            Task _task = TaskWait4SdHandle();

            // Both branches return, so a timeout and a finished save look the same to the caller.
            if (await Task.WhenAny(_task, Task.Delay(3000)) == _task)
            {
                return;
            }
            return;
        }

        public void ExeCmdConfigSave(object parameter)
        {
            // Not awaited, so the command returns before the save is confirmed.
            SaveConfig();
        }

        /// <summary>
        /// Typing "q" sends it and also runs a graceful Disconnect, which sends its own "q" if the
        /// client is still connected. The input box is cleared afterwards.
        /// </summary>
        private void SendTelnetManually()
        {
            TelnetSend(TelnetCmdText);

            if (TelnetCmdText == "q")
            {
                Disconnect(false);
            }

            TelnetCmdText = "";
        }

        public void ExeCmdTelnetSend(object parameter)
        {
            SendTelnetManually();
        }

        public void ExeCmdTelnetDelete(object parameter)
        {
            // Clears the whole log; TelnetAdd starts appending again from empty.
            TelnetPrompt = "";
        }

        /// <summary>
        /// Resets the wizard state and the log, then opens the wizard modally. Everything after
        /// ShowDialog runs once it closes.
        /// </summary>
        public async void ExeCmdSetupManualNew(object parameter)
        {
            IsWizardVisible = EWIZARD.E_NEW_MAN_SELECTPAGE;
            IsTelnetOutputVisible = false;
            TelnetPrompt = "";
            IsCalibrationFinished = false;

            Window window = new Window
            {
                DataContext = this,
                Title = "Espressivo Wizard",
                Content = new View.Manual_Wizard(),
                Width = MainWindow.ActualWidth * 0.7,
                Height = MainWindow.ActualHeight * 0.7,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                FontSize = MainWindow.FontSize,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None
            }; 
            window.ShowDialog();

            // Covers closing the window during a run: the device is told to stop.
            if (IsModeNewManual)
            {
                StopNewManualWizard();
            }
            // After the last page: waits up to 3 s for the save, resets and reconnects the device,
            // waits 1 s, and opens the calibration wizard for the same manual only if the
            // connection is back.
            if (OpenCalibrationWizard)
            {
                await SaveConfig();
                ExeCmdReset(null);
                System.Threading.Thread.Sleep(1000);
                if (IsConnected)
                {
                    OpenCalibWizardWindow(EWIZARD.E_CALIB_STARTPAGE, true);
                    OpenCalibrationWizard = false;
                }
            }
        }

        /// <summary>
        /// DeleteAllAndReset is cleared first so that only a choice made in this dialog triggers
        /// the reset.
        /// </summary>
        public void ExeCmdSetupManualDelete(object parameter)
        {
            IsWizardVisible = EWIZARD.E_DELETE_MAN_SELECTPAGE;
            IsTelnetOutputVisible = false;
            DeleteAllAndReset = false;
            IsCalibrationFinished = false;

            Window window = new Window
            {
                DataContext = this,
                Title = "Espressivo Wizard",
                Content = new View.Manual_Wizard(),
                Width = MainWindow.ActualWidth * 0.7,
                Height = MainWindow.ActualHeight * 0.7,
                FontSize = MainWindow.FontSize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None
            }; 
            window.ShowDialog();
            // Sends mrs, waits 500 ms, clears the flag and then resets and reconnects the device.
            if (DeleteAllAndReset)
            {
                TelnetSend("mrs");
                System.Threading.Thread.Sleep(500);
                DeleteAllAndReset = false;
                ResetManual(null);
            }
        }
        public string WizardWindowText { get; set; }
        /// <summary>
        /// Stores the window so ExeCmdWizardNext can retitle it. The title includes the manual name
        /// only when the new-manual wizard opened it. Calibration is stopped after closing if it is
        /// still active.
        /// </summary>
        private void OpenCalibWizardWindow(EWIZARD page, bool IsOpenedByWizard)
        {
            IsWizardVisible = page;
            IsTelnetOutputVisible = false;
            IsCalibrationFinished = false;
            TelnetPrompt = "";
            if (IsOpenedByWizard)
            {
                WizardWindowText = "Espressivo Wizard " + ManualList.ElementAt(ManualListSelected);
            }
            else
            {
                WizardWindowText = "Espressivo Wizard";
            }

            _WindCalibration = new Window
            {
                DataContext = this,
                Title = WizardWindowText,
                Content = new View.Calibration_Wizard(),
                Width = MainWindow.ActualWidth * 0.75,
                Height = MainWindow.ActualHeight * 0.75,
                FontSize = MainWindow.FontSize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None
            };
            _WindCalibration.ShowDialog();
            if (IsModeCalib)
            {
                StopCalibration();
            }
        }

        public void ExeCmdCalibStart(object parameter)
        {
            OpenCalibWizardWindow(EWIZARD.E_CALIB_STARTPAGE, false);
        }

        public void ExeCmdCalibStop(object parameter)
        {
            if (IsModeCalib) StopCalibration();
        }

        public void ExeCmdTripShorter(object parameter)
        {
            // Sends tu for the selected manual; index 0 gives tu1.
            TelnetSend("tu" + (ManualListSelected + 1));
        }

        public void ExeCmdTripLonger(object parameter)
        {
            // Sends td for the selected manual; index 0 gives td1.
            TelnetSend("td" + (ManualListSelected + 1));
        }


        /// <summary>
        /// While IsTripFine is set, value display, config save, manual send and reset are disabled,
        /// and a graceful Disconnect sends tas first.
        /// </summary>
        public void ExeCmdTripFineStart(object parameter)
        {
            IsTripFine = true;
            TelnetSend("smna");
            TelnetSend("tab");
        }
        public void ExeCmdTripFineStop(object parameter)
        {
            // Clears the mode before sending tas, so the guarded commands come back straight away.
            IsTripFine = false;
            TelnetSend("tas");
        }

        /// <summary>
        /// The button's Tag is a 1-based number that indexes Coupler from 0. Tag "3" with
        /// Coupler[2] = "45" sends "sv345".
        /// </summary>
        public void ExeCmdDynKop(object parameter)
        {
            int button = int.Parse((string)((Button)parameter).Tag);
            TelnetSend("sv" + button + Coupler[button - 1]);
        }

        /// <summary>
        /// Text of the manual command box. SendTelnetManually clears it after sending.
        /// </summary>
        public string TelnetCmdText
        {
            get => _telnetCmdText;
            set
            {
                _telnetCmdText = value;
                OnPropertyChanged("TelnetCmdText");
            }
        }

        private string _telnetCmdText;

        /// <summary>
        /// Defaults to "36" when unset or when the text is not a number. Otherwise the value is
        /// limited to 0 through 127 and stored without leading zeros: "200" becomes "127", "-3"
        /// becomes "0", "060" becomes "60".
        /// </summary>
        public string MidiNoteText
        {
            get
            {
                if(_MidiTxt == null)
                {
                    _MidiTxt = "36";
                }
                return _MidiTxt;
            }

            set
            {
                int temp = 0;
                if (int.TryParse(value, out temp))
                {
                    if (temp > 127)
                    {
                        temp = 127;
                    }
                    else if (temp < 0)
                    {
                        temp = 0;
                    }
                    _MidiTxt = temp.ToString();
                }
                else
                {
                    _MidiTxt = "36";
                }
                OnPropertyChanged("MidiNoteText");
            }
        }

        /// <summary>
        /// Raises a change so bindings update. Command states depend on it through the CanExe
        /// methods.
        /// </summary>
        public bool IsTripFine
        {
            get { return _isTripFineMode; }
            set { _isTripFineMode = value; OnPropertyChanged("IsTripFine"); }
        }
        /// <summary>
        /// Any integer text is kept as typed; anything else becomes "50". ExeCmdSettingsSpreadData
        /// pads it to two digits when sending.
        /// </summary>
        public string DebounceText
        {
            get
            {
                if(_debTxt == null)
                {
                    _debTxt = "50";
                }
                   
                    return _debTxt;
            }

            set
            {
                if (int.TryParse(value, out _))
                {
                    _debTxt = value;
                }
                else
                {
                    _debTxt = "50";
                }

                OnPropertyChanged("DebounceText");
            }
        }

        private string _MidiTxt; 
        private string _debTxt;

        /// <summary>
        /// Values indexed by ExeCmdDynKop with the button number minus one.
        /// </summary>
        public SampleCollection<string> Coupler { get; set; }
        /// <summary>
        /// Any integer text is kept as typed, so it can fall outside the 0 to 99 range that the
        /// plus and minus steps keep; anything else becomes "00".
        /// </summary>
        public string ShiftSpreadText
        {
            get
            {
                if(_shiftSpreadTxt == null)
                {
                    _shiftSpreadTxt = "00";
                }
                return _shiftSpreadTxt;
            }

            set
            {
                if (int.TryParse(value, out _))
                {
                    _shiftSpreadTxt = value;
                }
                else
                {
                    _shiftSpreadTxt = "00";
                }

                OnPropertyChanged("ShiftSpreadText");
            }
        }
        private string _shiftSpreadTxt;

        /// <summary>
        /// Opens the login dialog. Its connect command runs _Connect, which closes the dialog by
        /// its title.
        /// </summary>
        public void ExeCmdConnect(object parameter)
        {
            Window window = new Window
            {
                DataContext = this,
                Title = "Espressivo Connection",
                Content = new View.Login_View_UC(),
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                FontSize = MainWindow.FontSize,
                ResizeMode = ResizeMode.NoResize
            }; window.ShowDialog();

            System.Threading.Thread.Sleep(100);
        }

        /// <summary>
        /// Called from the UI, the read loop and the delayed sends, so the append is locked.
        /// </summary>
        private void TelnetAdd(string text)
        {
            lock (_telnetPromptLock)
            {
                TelnetPrompt += text + "\n";
            }
        }

        /// <summary>
        /// At firmware 5.0 or higher a "\r" is added before the write, and the logged copy includes
        /// it. It is called from the UI and from pool threads, and it needs TelnetConnection to
        /// exist.
        /// </summary>
        private void TelnetSend(string data)
        {
            if (Firmware >= 5.0)
                data += "\r";

            TelnetAdd(data);

            TelnetConnection.WriteLine(data, "\n");
        }

        /// <summary>
        /// A graceful call leaves trip-fine mode with tas and then sends q, each followed by 200
        /// ms. Both kinds then clear IsConnected and cancel the token so TaskRead exits and
        /// disposes the client. When the client is not connected, any existing token is still
        /// cancelled.
        /// </summary>
        public void Disconnect(bool IsForcedReset)
        {
            if (TelnetConnection != null && TelnetConnection.IsConnected)
            {
                if (IsForcedReset == false)
                {
                    if (IsTripFine)
                    {
                        TelnetSend("tas");
                        System.Threading.Thread.Sleep(200);
                        IsTripFine = false;
                    }

                    TelnetSend("q");
                    System.Threading.Thread.Sleep(200);
                }

                IsConnected = false;

                CTS.Cancel();
            }
            else
            {
                if (CTS != null) CTS.Cancel();
            }

            IsConnecting = false;
        }
        
        public void ExeCmdDisconnect(object parameter)
        {
            Disconnect(false);
        }

        /// <summary>
        /// Opens a modal countdown with this view model, the text and the number of seconds.
        /// ResetManual reads CountdownFinished after it closes.
        /// </summary>
        private void WindowCountdown(string strCountdownText, int iCountdown)
        {
            SolidColorBrush color = new SolidColorBrush(Color.FromRgb(200, 200, 200));
            Window window = new Window
            {
                DataContext = this,
                Title = "Countdown",
                Content = new View.Countdown_View(this, strCountdownText, iCountdown),
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                FontSize = MainWindow.FontSize,
                ResizeMode = ResizeMode.NoResize,
                Background = color,
                WindowStyle = WindowStyle.None
            }; 
            window.ShowDialog();
        }

        /// <summary>
        /// Sends rm and waits 300 ms, then force-disconnects. Disconnect checks the client's own
        /// state, so clearing IsConnected first does not skip the cancel. After an 8 s countdown it
        /// reconnects only if CountdownFinished is set.
        /// </summary>
        private void ResetManual(object parameter)
        {
            TelnetSend("rm");
            System.Threading.Thread.Sleep(300);
            IsConnected = false;
            Disconnect(true);

            WindowCountdown("Restart in...", 8);

            if (CountdownFinished)
            {
                _Connect();
            }
            System.Threading.Thread.Sleep(200);
        }
        public void ExeCmdReset(object parameter)
        {
            ResetManual(parameter);
        }

        public bool CanExeSetupManualNew(object parameter) { return IsConnected; }
        public bool CanExeSetupManualDelete(object parameter) { return IsConnected; }
        public bool CanExeCalibStart(object parameter) { return IsConnected; }
        public bool CanExeCalibStop(object parameter) { return IsConnected; }
        public bool CanExeDynKop(object parameter) { return IsConnected; }
        public bool CanExeTripShorter(object parameter) { return IsConnected; }
        public bool CanExeTripLonger(object parameter) { return IsConnected; }
        public bool CanExeTripFineStart(object parameter) { return IsConnected && !IsTripFine; }
        public bool CanExeTripFineStop(object parameter) { return IsConnected && IsTripFine; }
        public bool CanExeReset(object parameter) { return IsConnected && !IsTripFine; }
        public bool CanExeConnected(object parameter) { return !IsConnected; }
        public bool CanExeDisconnected(object parameter) { return IsConnected; }

        /// <summary>
        /// Full session log shown in the views. Appends go through TelnetAdd's lock, while this
        /// setter replaces the text directly.
        /// </summary>
        public string TelnetPrompt
        {
            get => _telnetPrompt;
            set
            {
                _telnetPrompt = value;
                OnPropertyChanged("TelnetPrompt");
            }
        }
        

        public IpData IpDataList { get; set; }

        private string _telnetPrompt;
        private readonly object _telnetPromptLock = new object();

        public string CountdownText { get; set; }
        public int CountdownMaxValue { get; set; }
        public bool CountdownFinished { get; set; }

        /// <summary>
        /// Mirrors the number into Countdown as text, so 5 becomes "5".
        /// </summary>
        public int CountdownValue
        {
            get
            {
                return iCountdownValue;
            }

            set
            {
                iCountdownValue = value;
                Countdown = iCountdownValue.ToString();
                OnPropertyChanged("CountdownValue");
            }
        }

        /// <summary>
        /// Shows "15" until a value is assigned.
        /// </summary>
        public string Countdown
        {
            get
            {
                if (_countdown == null)
                {
                    _countdown = "15";
                    return _countdown;
                }
                return _countdown;
            }

            set
            {
                _countdown = value;
                OnPropertyChanged("Countdown");
            }
        }

        private string _countdown;
        private int iCountdownValue;
        public ObservableCollection<string> ManualList { get; set; }
        public ObservableCollection<string> HwList { get; set; }

        public bool IsConnecting
        {
            get { return _isConnecting; }
            set { _isConnecting = value; OnPropertyChanged("IsConnecting");  }
        }

        /// <summary>
        /// The index is cast to EFUNCTION, so the order of FunctionList and EFUNCTION's numeric
        /// values have to line up.
        /// </summary>
        public int FunctionListSelected
        {
            get { return _funcListSelected; }
            set
            {
                _funcListSelected = value;
                SetFunctionVisible(_funcListSelected);
                OnPropertyChanged("FunctionListSelected");
            }
        }
        private void SetFunctionVisible(int no)
        {
            FunctionVisible = (EFUNCTION)no;
        }

        public EFUNCTION FunctionVisible
        {
            get { return _funcVis; }
            set { _funcVis = value; OnPropertyChanged("FunctionVisible"); }
        }

        public ObservableCollection<string> FunctionList { get; set; }

        /// <summary>
        /// Zero-based index into ManualList. Every per-manual command adds one to it.
        /// </summary>
        public int ManualListSelected
        {
            get { return _manListSelected; }
            set { _manListSelected = value; OnPropertyChanged("ManualListSelected");  }
        }

        /// <summary>
        /// Plain auto-property without a change notification, read only when sending the hardware
        /// string.
        /// </summary>
        public int HwListSelected { get; set; }

        private bool _isConnecting;

        private int _funcListSelected;

        private int _manListSelected;

        public ELANGUAGES Language
        {
            get { return _language; }
            set { _language = value; OnPropertyChanged("Language"); }
        }
        /// <summary>
        /// Feeds almost every CanExe method. It is set from both UI and worker threads.
        /// </summary>
        public bool IsConnected
        {
            get { return _isConnected;  }
            set {
                _isConnected = value;
                OnPropertyChanged("IsConnected"); }
        }

        public bool IsRecentFirmware
        {
            get { return IsRecentFw; }
            set { IsRecentFw = value; OnPropertyChanged("IsRecentFirmware"); }
        }
        public bool IsModeSetup
        {
            get { return _isModeSetup; }
            set { _isModeSetup = value; OnPropertyChanged("IsModeSetup"); }
        }
        public bool IsModeCalib
        {
            get { return _isModeCalib; }
            set { _isModeCalib = value; OnPropertyChanged("IsModeCalib"); }
        }
        public bool IsModeNewManual
        {
            get { return _isNewManualMode; }
            set { _isNewManualMode = value; OnPropertyChanged("IsModeNewManual"); }
        }
        public EWIZARD IsWizardVisible
        {
            get { return _isWizardVisible; }
            set { _isWizardVisible = value; OnPropertyChanged("IsWizardVisible"); }
        }
        public bool IsTelnetOutputVisible
        {
            get { return _isTelnetVisible; }
            set { _isTelnetVisible = value; OnPropertyChanged("IsTelnetOutputVisible"); }
        }

        /// <summary>
        /// Stays 0 until a prompt is parsed. The parser compares it with 4.5 and TelnetSend with
        /// 5.0.
        /// </summary>
        public double Firmware { get; set; }
        #endregion
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised on whichever thread set the property, including the read loop.
        /// </summary>
        private void OnPropertyChanged(string text)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(text));
        }
    }
}
