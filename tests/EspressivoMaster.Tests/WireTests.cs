/*
 * Plays the device's end of a telnet link and checks the exact ASCII text that MainViewModel
 * sends. The Wire helper listens on loopback, has a fresh view model connect to it, and swallows
 * the option bytes that arrive first. Each test then runs commands and reads back byte for byte.
 * The tests cover a dropped and a refused link, each command's lines for one manual, the order of
 * the settings, date, wizard and disconnect lines, the console, and the line ending chosen by
 * firmware.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Input;
using EspressivoMaster.Model;
using EspressivoMaster.Model.Resources;
using Xunit;

// The tests share port 23 and the saved address file, so none run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EspressivoMaster.Tests
{
    /// <summary>
    /// The device's end of the wire: listens on 127.0.0.1, port 23, connects a MainViewModel to
    /// itself as the connect dialog does, and reads what arrives.
    /// </summary>
    internal sealed class Wire : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 23);
        private readonly TcpClient _device;

        public Wire()
        {
            // Listening starts before Connect, so the attempt finds the port open and
            // AcceptTcpClient can pick it up.
            _listener.Start();
            ViewModel = Connect();
            _device = _listener.AcceptTcpClient();
            // With this timeout, a read for bytes that never come throws and fails the test
            // instead of hanging.
            _device.ReceiveTimeout = 5000;
            WaitFor(() => ViewModel.IsConnected);
            // The client's first 21 bytes are its telnet option sequences; reading them here
            // leaves each test's stream at its own commands.
            OptionBytes = Read(21);
        }

        public MainViewModel ViewModel { get; }

        public byte[] OptionBytes { get; }

        public static MainViewModel Connect()
        {
            var viewModel = new MainViewModel();
            viewModel.IpDataList.CurrentIp = "127.0.0.1";
            viewModel.CmdConnectTelnet.Execute(null);
            return viewModel;
        }

        /// <summary>
        /// Tries up to 100 times with 50 ms pauses, about 5 s, and returns without failing, so each
        /// test asserts the state itself.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
        }

        public byte[] Read(int count)
        {
            byte[] data = new byte[count];
            // ReadExactly waits for exactly count bytes, or throws once the timeout passes or the
            // link closes.
            _device.GetStream().ReadExactly(data, 0, count);
            return data;
        }

        /// <summary>
        /// Reads as many bytes as the expected text has, and compares.
        /// </summary>
        public void Expect(string expected)
        {
            // Because the read has a fixed length, any extra bytes sent after the text stay in the
            // stream and are not flagged here.
            Assert.Equal(expected, Encoding.ASCII.GetString(Read(expected.Length)));
        }

        /// <summary>
        /// Closes the device's end of the link, as a unit that restarts or loses power does.
        /// </summary>
        public void Drop()
        {
            // Only the device side closes, so the view model has to notice the loss through its
            // own reads.
            _device.Dispose();
        }

        public void Dispose()
        {
            ViewModel.Disconnect(true);
            _device.Dispose();
            // Stopping the listener frees port 23 for the next test's Wire.
            _listener.Stop();
        }
    }

    public class WireTests
    {
        [Fact]
        public void Connect_SendsTelnetOptions_EndsWhenTheLinkDrops_AndARefusedConnectionStaysDisconnected()
        {
            using (var wire = new Wire())
            {
                Assert.True(wire.ViewModel.IsConnected);
                // Seven three-byte sequences, each 255 followed by 251 or 253 and an option
                // number.
                Assert.Equal(new byte[] { 255, 251, 31, 255, 251, 32, 255, 251, 24, 255, 251, 39, 255, 253, 1, 255, 251, 3, 255, 253, 3 }, wire.OptionBytes);

                wire.Drop();
                // Nothing is sent here, so the view model can only learn of the drop by reading.
                Wire.WaitFor(() => !wire.ViewModel.IsConnected);
                Assert.False(wire.ViewModel.IsConnected);
            }

            // The listener has stopped by now, so the same connect is refused, and the view model
            // has to end its attempt and stay disconnected.
            MainViewModel refused = Wire.Connect();
            Wire.WaitFor(() => !refused.IsConnecting);
            Assert.False(refused.IsConnecting);
            Assert.False(refused.IsConnected);
            refused.Disconnect(false);
        }

        /// <summary>
        /// With ManualListSelected at 1, the manual shows up as 2 on the wire, as in gv2 and tu2.
        /// </summary>
        [Theory]
        [InlineData("CmdShowValue", "gv2\n")]
        [InlineData("CmdTripShorter", "tu2\n")]
        [InlineData("CmdTripLonger", "td2\n")]
        [InlineData("CmdTripFineStart", "smna\ntab\n")]
        [InlineData("CmdTripFineStop", "tas\n")]
        [InlineData("CmdConfigSave", "fw2\nsc2\n")]
        [InlineData("CmdSystemWriteFlashConfig", "fw2\n")]
        [InlineData("CmdSystemWriteFlashDelete", "fc2\n")]
        [InlineData("CmdSystemClearFlashConfigAll", "cfa\n")]
        [InlineData("CmdSystemWriteMidiNote", "sn236\n")]
        [InlineData("CmdSystemWriteHwMaster", "sh2.0.0.0\n")]
        [InlineData("CmdSystemReadShowAllValue", "gva\n")]
        [InlineData("CmdSystemReadSwMaster", "gsm\n")]
        [InlineData("CmdSystemReadSwSlave", "gss11\n")]
        [InlineData("CmdSystemReadHwMaster", "gh\n")]
        [InlineData("CmdSystemReadMasterDate", "gd\n")]
        [InlineData("CmdDynKopSaveOrgelCnf", "sco\n")]
        [InlineData("CmdWizardCalibStart", "smc2\ncm2\n")]
        public void ManualAndSystemCommands_SendTheirLines(string command, string expected)
        {
            using (var wire = new Wire())
            {
                wire.ViewModel.ManualListSelected = 1;
                // Commands are looked up by property name, so a renamed property ends in a null
                // reference here.
                var cmd = (ICommand)typeof(MainViewModel).GetProperty(command).GetValue(wire.ViewModel);
                cmd.Execute(null);
                wire.Expect(expected);
            }
        }

        [Fact]
        public void Settings_SendManualThenSpreadThenDebounce()
        {
            using (var wire = new Wire())
            {
                wire.ViewModel.ManualListSelected = 1;
                wire.ViewModel.ShiftSpreadText = "5";
                wire.ViewModel.DebounceText = "50";
                wire.ViewModel.CmdSettingsSpreadData.Execute(null);
                // Manual 2 is selected first, then the spread goes out as two digits after the
                // manual (ss205), then the debounce (sx250).
                wire.Expect("smn2\nss205\nsx250\n");
            }
        }

        [Fact]
        public void MasterDate_SendsDateThenTime()
        {
            using (var wire = new Wire())
            {
                DateTime before = DateTime.Now;
                wire.ViewModel.CmdSystemWriteMasterDate.Execute(null);
                // The template only fixes the byte count; the clock may tick between the two
                // DateTime reads, so either formatted value is accepted.
                string sent = Encoding.ASCII.GetString(wire.Read("sdDD.MM.YY\nszHH:MM\n".Length));
                DateTime after = DateTime.Now;

                // Invariant culture keeps the ':' time separator a colon on any machine.
                string format = "'sd'dd.MM.yy'\nsz'HH:mm'\n'";
                Assert.Contains(sent, new[] { before.ToString(format, CultureInfo.InvariantCulture), after.ToString(format, CultureInfo.InvariantCulture) });
            }
        }

        [Fact]
        public void NewManualStart_ForPedal2_SetsBothFlagsFirst()
        {
            using (var wire = new Wire())
            {
                // Index 7 goes out as 8, and the flag lines for 8 and 9 must come before the start
                // lines.
                wire.ViewModel.ManualListSelected = 7;
                wire.ViewModel.CmdWizardStart.Execute(null);
                wire.Expect("sf8l\nsf9s\nsmca\ntb81\n");
            }
        }

        [Fact]
        public void CalibrationFinish_ShowsTripPage_AndCalibStopStopsTheSameWay()
        {
            using (var wire = new Wire())
            {
                MainViewModel viewModel = wire.ViewModel;
                viewModel.ManualListSelected = 1;
                // Setting the page directly skips the start command, so only the finish lines
                // reach the wire.
                viewModel.IsWizardVisible = EWIZARD.E_CALIB_STARTED;
                viewModel.CmdWizardFinish.Execute(null);
                Assert.Equal(EWIZARD.E_CALIB_TRIPPAGE, viewModel.IsWizardVisible);
                wire.Expect("gv2\nstd2\nsmn2\ngv2\n");

                viewModel.IsModeCalib = true;
                viewModel.CmdCalibStop.Execute(null);
                Assert.False(viewModel.IsModeCalib);
                wire.Expect("gv2\nstd2\nsmn2\ngv2\n");
            }
        }

        [Fact]
        public void Console_SendsTypedCommand_AndQDisconnects()
        {
            using (var wire = new Wire())
            {
                wire.ViewModel.TelnetCmdText = "gh";
                wire.ViewModel.CmdTelnetSend.Execute(null);
                wire.Expect("gh\n");
                // Sending clears the input box.
                Assert.Equal("", wire.ViewModel.TelnetCmdText);

                wire.ViewModel.TelnetCmdText = "q";
                // The Enter-key command sends the typed text the same way, and q also ends the
                // connection on the program's side.
                wire.ViewModel.CmdSendByCr.Execute(null);
                wire.Expect("q\n");
                Assert.False(wire.ViewModel.IsConnected);
            }
        }

        [Theory]
        [InlineData(false, "q\n")]
        [InlineData(true, "tas\nq\n")]
        public void Disconnect_SendsQ_AfterEndingTripFine(bool tripFine, string expected)
        {
            using (var wire = new Wire())
            {
                // With trip fine on, tas ends it before q; in both cases the flag ends up cleared.
                wire.ViewModel.IsTripFine = tripFine;
                wire.ViewModel.CmdDisconnect.Execute(null);
                wire.Expect(expected);
                Assert.False(wire.ViewModel.IsConnected);
                Assert.False(wire.ViewModel.IsTripFine);
            }
        }

        /// <summary>
        /// Below 5.0 commands end in "\n" alone, as every other test here sends them.
        /// </summary>
        [Fact]
        public void Firmware_From5_EndsCommandsWithCrLf()
        {
            using (var wire = new Wire())
            {
                // Set directly, since this Wire never sends a prompt the firmware could be read
                // from.
                wire.ViewModel.Firmware = 5.0;
                wire.ViewModel.CmdSystemReadMasterDate.Execute(null);
                wire.Expect("gd\r\n");
            }
        }
    }
}
