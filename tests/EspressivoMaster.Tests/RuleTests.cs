/*
 * Tests MainViewModel's input rules and command guards without any device. Typed MIDI note, spread
 * and debounce text is clamped or falls back. Trip-fine mode and the connection decide which
 * commands may run. The saved address rows follow their add and remove limits and round-trip
 * through their file.
 */
using System.Windows.Input;
using EspressivoMaster.Model;
using Xunit;

namespace EspressivoMaster.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// A note above the range is clamped to 127 and one below it to 0, and text that is no
        /// number falls back to 36.
        /// </summary>
        [Theory]
        [InlineData("200", "127")]
        [InlineData("-3", "0")]
        [InlineData("x", "36")]
        public void MidiNote_IsClampedOrFallsBack(string typed, string kept)
        {
            var viewModel = new MainViewModel();
            viewModel.MidiNoteText = typed;
            Assert.Equal(kept, viewModel.MidiNoteText);
        }

        /// <summary>
        /// Spread steps by one and stays two digits: 09 plus gives 10, 99 plus stays 99, and 00
        /// minus stays 00.
        /// </summary>
        [Theory]
        [InlineData("09", true, "10")]
        [InlineData("99", true, "99")]
        [InlineData("00", false, "00")]
        public void ShiftSpread_StepsWithinTwoDigits(string start, bool plus, string result)
        {
            var viewModel = new MainViewModel();
            viewModel.ShiftSpreadText = start;
            (plus ? viewModel.CmdSettingsSpreadPlus : viewModel.CmdSettingsSpreadMinus).Execute(null);
            Assert.Equal(result, viewModel.ShiftSpreadText);
        }

        /// <summary>
        /// Unlike the note, debounce text that is no number is replaced with 50.
        /// </summary>
        [Fact]
        public void Debounce_FallsBackTo50()
        {
            var viewModel = new MainViewModel();
            viewModel.DebounceText = "fast";
            Assert.Equal("50", viewModel.DebounceText);
        }

        [Fact]
        public void TripFineMode_AndTheConnection_SwitchTheCommands()
        {
            var viewModel = new MainViewModel();
            ICommand[] blockedByTripFine = { viewModel.CmdShowValue, viewModel.CmdConfigSave, viewModel.CmdTelnetSend, viewModel.CmdReset };

            // Setting the flag directly lets the guards be checked with no device attached.
            viewModel.IsConnected = true;
            Assert.All(blockedByTripFine, command => Assert.True(command.CanExecute(null)));
            Assert.True(viewModel.CmdTripFineStart.CanExecute(null));
            Assert.False(viewModel.CmdTripFineStop.CanExecute(null));

            // Trip-fine mode blocks the four commands above and swaps which of start and stop may
            // run.
            viewModel.IsTripFine = true;
            Assert.All(blockedByTripFine, command => Assert.False(command.CanExecute(null)));
            Assert.False(viewModel.CmdTripFineStart.CanExecute(null));
            Assert.True(viewModel.CmdTripFineStop.CanExecute(null));

            // Losing the connection blocks stop even though IsTripFine is still true, and makes
            // connect possible again.
            viewModel.IsConnected = false;
            Assert.False(viewModel.CmdTripFineStop.CanExecute(null));
            Assert.True(viewModel.CmdConnect.CanExecute(null));
            Assert.False(viewModel.CmdDisconnect.CanExecute(null));
        }

        /// <summary>
        /// The guards go by the selected row: nothing below row 1 may be removed, and adding first
        /// becomes possible at row 5.
        /// </summary>
        [Fact]
        public void IpAdd_FromRow5_AndIpRemove_AboveRow0()
        {
            var viewModel = new MainViewModel();

            viewModel.IpDataList.IpListSelected = 0;
            Assert.False(viewModel.CmdIpRemove.CanExecute(null));
            viewModel.IpDataList.IpListSelected = 1;
            Assert.True(viewModel.CmdIpRemove.CanExecute(null));

            viewModel.IpDataList.IpListSelected = 4;
            Assert.False(viewModel.CmdIpAdd.CanExecute(null));
            viewModel.IpDataList.IpListSelected = 5;
            Assert.True(viewModel.CmdIpAdd.CanExecute(null));
        }

        /// <summary>
        /// The second case shows that parts of one, two and three zeros all end as a single 0.
        /// </summary>
        [Theory]
        [InlineData("192.168.001.010", "192.168.1.10")]
        [InlineData("000.0.00.1", "0.0.0.1")]
        public void IpAddress_LosesLeadingZeros(string typed, string cleaned)
        {
            Assert.Equal(cleaned, new IpData().IpAddressLeadingZeroRemoval(typed));
        }

        /// <summary>
        /// Uses the real address file in the user's application data folder, so it adds one row and
        /// removes it again to leave the file's row count as it was.
        /// </summary>
        [Fact]
        public void SavedAddress_IsReadBackFromItsFile_AndRemoved()
        {
            var viewModel = new MainViewModel();
            int rows = viewModel.IpDataList.IpList.Count;

            viewModel.IpDataList.CurrentIp = "010.000.000.007";
            viewModel.IpDataList.NewDatasetName = "Test";
            viewModel.CmdSaveNewDataset.Execute(null);
            // A fresh IpData reads the file again, so finding the row proves that it was written
            // to disk.
            IpData saved = new IpData();
            Assert.Equal("Test (10.0.0.7)", saved.IpList[rows]);
            // Rows are appended, so the new one sits at the old count.
            saved.IpListSelected = rows;
            Assert.Equal("10.0.0.7", saved.CurrentIp);

            // Relies on the view model's selection still being on the new row after saving, so
            // that this removes that row.
            viewModel.CmdIpRemove.Execute(null);
            Assert.Equal(rows, new IpData().IpList.Count);
        }
    }
}
