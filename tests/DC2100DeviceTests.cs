using System;
using System.Collections.Generic;
using System.Linq;
using DC2100Sim;
using JalviRel.DeviceInterface;
using JalviRel.DsscDevices;
using Xunit;

// TestFunction's test reads the console, which the other tests' devices also write to.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalviRel.DeviceInterface.ThorLabs.Tests
{
    /// <summary>
    /// DC2100Device as the measurement program uses it, against the controller stand-in on COM21.
    /// </summary>
    public class DC2100DeviceTests : IDisposable
    {
        private Controller m_Sim = new Controller(21, null);
        private DC2100Device m_Device = new DC2100Device();

        public void Dispose()
        {
            m_Device.Disconnect();
            m_Sim.Dispose();
        }

        private ILedDriverSettings LedSettings
        {
            get { return ((ILedDriver)m_Device).Settings; }
        }

        private Parameter LedCurrent
        {
            // This relies on the device listing the LED current as its first parameter.
            get { return m_Device.Parameters[0]; }
        }

        private void Connect()
        {
            // This passes the key "COM21" itself, where the search test passes the whole friendly
            // name.
            m_Device.SetAddress("COM21");
            m_Device.Connect();
        }

        /// <summary>
        /// The lines that the stand-in received since the given count of lines.
        /// </summary>
        private String[] ReceivedSince(int count)
        {
            return m_Sim.Received.Skip(count).ToArray();
        }

        #region Searching, connecting and driving the LED

        [Fact]
        public void SearchListsThePortAndSetAddressTakesIt()
        {
            IDictionary<String, String> ports = m_Device.Search();

            Assert.Equal("DC2100 LED Driver (COM21)", ports["COM21"]);
            m_Device.SetAddress(ports["COM21"]);
            // The friendly name "DC2100 LED Driver (COM21)" gives CommPort 21.
            Assert.Equal(21, ((DC2100Settings)m_Device.Settings).CommPort);
        }

        [Fact]
        public void ConnectFillsTheSettingsFromTheController()
        {
            Connect();

            DC2100Settings settings = (DC2100Settings)m_Device.Settings;
            Assert.True(m_Device.IsConnected);
            Assert.Equal("DC2100", settings.Model);
            Assert.Equal("M00000001", settings.SerialNumber);
            Assert.Equal(new DateTime(2026, 1, 15), settings.CalibrationDate);
            Assert.Equal("LED-530", settings.LedModel);
            Assert.Equal("530", settings.LedWavelength);
            Assert.Equal("L00000042", settings.LedSerialNumber);
            Assert.Equal(1.0, settings.MaxCurrent);
            Assert.Equal(0.8, settings.UserCurrentLimit);
            Assert.Equal(ELedMode.Off, settings.LedMode);
            Assert.Equal(0.1, LedCurrent.SetPoint);
        }

        [Fact]
        public void ConstantModeAndSetPointReachTheController()
        {
            Connect();

            LedSettings.LedMode = ELedMode.Constant;
            LedCurrent.SetPoint = 0.25;

            // Constant mode shows as output O 1 with mode M 0. IsAtSetPoint is already true when
            // the setter returns.
            Assert.Equal(1, m_Sim.Value("O"));
            Assert.Equal(0, m_Sim.Value("M"));
            Assert.Equal(250, m_Sim.Value("CC"));
            Assert.True(LedCurrent.IsAtSetPoint);
        }

        [Fact]
        public void ExternalThenOffReachTheController()
        {
            Connect();

            LedSettings.LedMode = ELedMode.External;
            Assert.Equal(2, m_Sim.Value("M"));
            Assert.Equal(1, m_Sim.Value("O"));

            LedSettings.LedMode = ELedMode.Off;
            // Switching off only sends O 0 to the controller.
            Assert.Equal(0, m_Sim.Value("O"));
        }

        [Fact]
        public void UserCurrentLimitReachesTheController()
        {
            Connect();

            LedSettings.UserCurrentLimit = 0.5;

            Assert.Equal(500, m_Sim.Value("L"));
        }

        [Fact]
        public void SerialisedSettingsLoadIntoAnotherDevice()
        {
            // There is no Connect here: the settings are changed offline and still serialise, and
            // "COM5" gives CommPort 5.
            m_Device.SetAddress("COM5");
            LedSettings.LedMode = ELedMode.External;
            LedSettings.UserCurrentLimit = 0.4;

            DC2100Device other = new DC2100Device();
            other.SerialisedSettings = m_Device.SerialisedSettings;

            DC2100Settings settings = (DC2100Settings)other.Settings;
            Assert.Equal(5, settings.CommPort);
            Assert.Equal(ELedMode.External, settings.LedMode);
            Assert.Equal(0.4, settings.UserCurrentLimit);
        }

        [Fact]
        public void DisconnectSwitchesOffAndAnotherConnectWorks()
        {
            Connect();
            LedSettings.LedMode = ELedMode.Constant;

            m_Device.Disconnect();

            Assert.False(m_Device.IsConnected);
            // Disconnect leaves the controller's output off, and the same device object can
            // connect again.
            Assert.Equal(0, m_Sim.Value("O"));
            m_Device.Connect();
            Assert.True(m_Device.IsConnected);
        }

        #endregion
        #region Rules and error paths

        [Fact]
        public void ConnectWithoutControllerFailsAndAddressWithoutPortIsIgnored()
        {
            m_Device.SetAddress("COM22");
            // This text holds no COMn, so CommPort stays 22. Nothing serves COM22, so the Connect
            // below fails.
            m_Device.SetAddress("no port here");
            Assert.Equal(22, ((DC2100Settings)m_Device.Settings).CommPort);

            DeviceUserMsgException ex = Assert.Throws<DeviceUserMsgException>(() => m_Device.Connect());
            Assert.StartsWith("Error opening COM port: ", ex.Message);
            Assert.False(m_Device.IsConnected);
        }

        [Fact]
        public void SetPointAboveLimitOrBelowZeroIsRefusedAndNotSent()
        {
            Connect();
            LedSettings.LedMode = ELedMode.Constant;
            // The snapshot is taken after the mode change, so only lines caused by the refused set
            // points would show.
            int count = m_Sim.Received.Length;

            // The limits are 0 and the user limit of 0.8 A, so Parameter rejects both values
            // before anything is sent, and the set point stays 0.1.
            Assert.Throws<ArgumentException>(() => LedCurrent.SetPoint = 0.9);
            Assert.Throws<ArgumentException>(() => LedCurrent.SetPoint = -0.1);

            Assert.Equal(0.1, LedCurrent.SetPoint);
            Assert.Empty(ReceivedSince(count));
        }

        [Fact]
        public void ConstantSendsCurrentAloneUntilOffThenKeptSetPointGoesWithWholeSequence()
        {
            Connect();
            LedSettings.LedMode = ELedMode.Constant;
            int count = m_Sim.Received.Length;

            LedCurrent.SetPoint = 0.2;
            // In Constant mode a new set point goes alone, followed by an "E?" query for the
            // controller's error.
            Assert.Equal(new String[] { "CC 200", "E?" }, ReceivedSince(count));

            LedSettings.LedMode = ELedMode.Off;
            count = m_Sim.Received.Length;
            LedCurrent.SetPoint = 0.3;
            // While the mode is Off, the set point is only kept.
            Assert.Empty(ReceivedSince(count));

            LedSettings.LedMode = ELedMode.Constant;
            // The "E?" lines are filtered out because only the command order is checked here. The
            // kept 0.3 A arrives as "CC 300" before the output is switched on.
            Assert.Equal(new String[] { "O 0", "M 0", "M 0", "CC 300", "O 1" },
                         ReceivedSince(count).Where(line => line != "E?").ToArray());
        }

        [Fact]
        public void LimitAboveLedMaximumIsOutOfRangeAndSettingsAreReadBack()
        {
            Connect();

            DeviceUserMsgException ex = Assert.Throws<DeviceUserMsgException>(() => LedSettings.UserCurrentLimit = 1.5);

            Assert.Equal("Failed to set User Current Limit: Parameter out of range. Command: 'L 1500'", ex.Message);
            Assert.Equal(0.8, LedSettings.UserCurrentLimit);
            Assert.Equal(800, m_Sim.Value("L"));
        }

        [Fact]
        public void CurrentAboveControllerLimitIsClippedAndReadBack()
        {
            Connect();
            LedSettings.LedMode = ELedMode.External;
            // In External mode 0.7 A is accepted, being under the 0.8 A limit, and the limit is
            // lowered to 0.5 A afterwards.
            LedCurrent.SetPoint = 0.7;
            LedSettings.UserCurrentLimit = 0.5;

            DeviceUserMsgException ex = Assert.Throws<DeviceUserMsgException>(() => LedSettings.LedMode = ELedMode.Constant);

            Assert.Equal("Failed to set constant current: The current has been clipped to present limits 'CC 700'", ex.Message);
            Assert.Equal(500, m_Sim.Value("CC"));
            Assert.Equal(0.5, LedCurrent.SetPoint);
        }

        #endregion
    }
}
