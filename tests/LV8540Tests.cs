using System.Threading.Tasks;
using Stubs;
using Xunit;

// ReadCommPort gives up after a short busy loop, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LV8540Tests
{
    public class LV8540Tests
    {
        // Each test has a stand-in drive on a port number of its own.
        private static LV8540.LV8540 Connect(int nPort, out Drive drive)
        {
            drive = new Drive(nPort);
            LV8540.LV8540 lv8540 = new LV8540.LV8540();
            Assert.True(lv8540.Initialize(nPort));
            return lv8540;
        }

        [Fact]
        public void Initialize_Close_Initialize()
        {
            Assert.False(new LV8540.LV8540().Initialize(99));

            LV8540.LV8540 lv8540 = Connect(11, out Drive drive);
            drive.Monitors["70"] = 0x04D2;
            // 0x04D2 is 1234, read back in hundredths as 12.34.
            Assert.Equal(12.34, lv8540.Get_OutputCurrent(), 6);
            lv8540.Close();
            // The same port must open again after Close, with the drive still answering.
            Assert.True(lv8540.Initialize(11));
            Assert.Equal(12.34, lv8540.Get_OutputCurrent(), 6);
        }

        [Fact]
        public void Get_IsControlAvailable()
        {
            LV8540.LV8540 lv8540 = Connect(12, out Drive drive);
            Assert.True(lv8540.Get_IsControlAvailable());
            drive.Monitors["7B"] = 1;
            Assert.False(lv8540.Get_IsControlAvailable());
        }

        [Fact]
        public void DirectMonitors()
        {
            LV8540.LV8540 lv8540 = Connect(13, out Drive drive);
            drive.Settings["FA"] = "04";
            drive.Settings["ED"] = "0064";
            drive.Monitors["70"] = 0x04D2;
            drive.Monitors["71"] = 0x0898;

            Assert.Equal(5, lv8540.Get_InverterStatus());
            Assert.Equal(100, lv8540.Get_Speed());
            Assert.Equal(12.34, lv8540.Get_OutputCurrent(), 6);
            Assert.Equal(220.0, lv8540.Get_OutputVoltage(), 6);
        }

        [Fact]
        public void SelectedMonitors()
        {
            LV8540.LV8540 lv8540 = Connect(14, out Drive drive);
            drive.Settings["FA"] = "02";
            drive.Settings["ED"] = "05DC";
            drive.Monitors["0D"] = 45;
            drive.Monitors["0E"] = 46;
            drive.Monitors["0A"] = 123;
            drive.Monitors["18"] = 124;
            drive.Monitors["0B"] = 1234;
            drive.Monitors["0C"] = 2200;
            drive.Monitors["07"] = 500;

            // Each item is scaled: 45 and 46 give 450 and 460, 123 and 124 give 12.3 and 12.4,
            // 1234 gives 12.34, and 2200 gives 220.0.
            Assert.Equal(450.0, lv8540.Get_InputPower(), 6);
            Assert.Equal(460.0, lv8540.Get_OutputPower(), 6);
            Assert.Equal(12.3, lv8540.Get_OLThermalRelayLoadFactor(), 6);
            Assert.Equal(12.4, lv8540.Get_MotorLoadFactor(), 6);
            Assert.Equal(12.34, lv8540.Get_OutputPeakCurrent(), 6);
            Assert.Equal(220.0, lv8540.Get_OutputPeakVoltage(), 6);
            // Torque item 07 = 500 maps to 6.09 N·m and 4.492 in imperial units.
            Assert.Equal(6.09, lv8540.Get_TorqueMetricActual(), 6);
            Assert.Equal(4.492, lv8540.Get_TorqueImperialActual(), 6);
            Assert.Equal(1500.0, lv8540.Get_RunningSpeed(), 6);
            // Both torque reads share item 07, so F3 goes out 8 times for 9 reads.
            Assert.Equal(8, drive.Received["F3"]);
        }

        [Fact]
        public void SpeedMode()
        {
            LV8540.LV8540 lv8540 = Connect(15, out Drive drive);
            Assert.Equal(0, lv8540.Set_SpeedMode());
            Assert.Equal("00", drive.Settings["FA"]);
            Assert.Equal("0FA0", drive.Settings["96"]);
            Assert.Equal("0000", drive.Settings["83"]);

            // 1500.7 is written as 05DC = 1500, so the fraction is dropped, not rounded.
            Assert.Equal(0, lv8540.Set_Speed(1500.7));
            Assert.Equal("05DC", drive.Settings["ED"]);
            Assert.Equal(0, lv8540.Start_Speed_Forward());
            Assert.Equal(1500, lv8540.Get_Speed());
            // A forward start leaves FA at 02, giving 2 | 1 = 3. Reverse leaves 04, giving 5.
            // After the stop, FA is neither, so the status is 0.
            Assert.Equal(3, lv8540.Get_InverterStatus());
            lv8540.Start_Speed_Reverse();
            Assert.Equal(5, lv8540.Get_InverterStatus());
            Assert.Equal(0, lv8540.Stop_SpeedMode());
            Assert.Equal(0, lv8540.Get_InverterStatus());
        }

        [Fact]
        public void TorqueMode()
        {
            LV8540.LV8540 lv8540 = Connect(16, out Drive drive);
            // ED is preset so that Set_TorqueMode is seen clearing it to 0000.
            drive.Settings["ED"] = "05DC";
            Assert.Equal(0, lv8540.Set_TorqueMode());
            Assert.Equal("80", drive.Settings["FA"]);
            Assert.Equal("0001", drive.Settings["83"]);
            Assert.Equal("0000", drive.Settings["82"]);
            Assert.Equal("0000", drive.Settings["ED"]);
            Assert.Equal("0000", drive.Settings["96"]);

            Assert.Equal(0, lv8540.Set_TorqueMetric(6.09));
            // 6.09 N·m is written as 01F4 = 500, and 8.984 imperial as 03E8 = 1000.
            Assert.Equal("01F4", drive.Settings["96"]);
            Assert.Equal(0, lv8540.Set_TorqueImperial(8.984));
            Assert.Equal("03E8", drive.Settings["96"]);
            Assert.Equal(0, lv8540.Start_Torque());
            Assert.Equal("02", drive.Settings["FA"]);
            Assert.Equal(0, lv8540.Stop_TorqueMode());
            Assert.Equal("80", drive.Settings["FA"]);
        }

        [Fact]
        public void Read_ErrorPaths()
        {
            LV8540.LV8540 lv8540 = Connect(17, out Drive drive);
            drive.Monitors["70"] = 0x04D2;

            // 20 NAKs: the 21st request is answered.
            drive.NakCount = 20;
            // Received counts every frame, refused ones too: 20 NAKed plus 1 answered makes 21.
            Assert.Equal(12.34, lv8540.Get_OutputCurrent(), 6);
            Assert.Equal(21, drive.Received["70"]);
            // 21 NAKs use up the retries.
            drive.NakCount = 21;
            // Get_IsControlAvailable fails after 21 refused frames. These are not counted under
            // 70, and the count of 23 below relies on that.
            Assert.False(lv8540.Get_IsControlAvailable());

            // A reply with a wrong checksum is asked for again.
            drive.BadChecksumCount = 1;
            Assert.Equal(12.34, lv8540.Get_OutputCurrent(), 6);
            // One spoiled reply plus its retry take the count for 70 from 21 to 23.
            Assert.Equal(23, drive.Received["70"]);

            // A reply that never ends in CR counts as no reply.
            drive.NoCarriageReturn = true;
            Task<int> task = Task.Run(() => lv8540.Get_Speed());
            // The timeout keeps a hang from stalling the run; -9999 is the failure result.
            Assert.True(task.Wait(10000));
            Assert.Equal(-9999, task.Result);

            drive.NoCarriageReturn = false;
            drive.Silent = true;
            Assert.Equal(-9999, lv8540.Get_Speed());
        }

        [Fact]
        public void Write_ErrorPaths()
        {
            LV8540.LV8540 lv8540 = Connect(18, out Drive drive);

            // One NAK: the frame is resent.
            drive.NakCount = 1;
            Assert.Equal(0, lv8540.Start_Speed_Forward());
            // The NAKed frame and its resend both count, making 2 for FA.
            Assert.Equal(2, drive.Received["FA"]);
            Assert.Equal("02", drive.Settings["FA"]);

            drive.NakCount = 2;
            // Two NAKs in a row are enough to make Stop_SpeedMode fail.
            Assert.Equal(-9999, lv8540.Stop_SpeedMode());

            drive.Silent = true;
            // A write that gets no answer at all also returns -9999.
            Assert.Equal(-9999, lv8540.Set_Speed(100));
        }
    }
}
