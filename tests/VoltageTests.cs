/*
 * Each test plugs into the server a simulated receiver fed with prepared readings, then opens a
 * client, sets the API version to 0, 1 and checks the voltage fields of the device it reads.
 */
using System.Collections.Generic;
using EVVETIA.Stubs;
using Xunit;

namespace EVVETIA.Tests
{
    [Collection("receiver")]
    public class VoltageTests
    {
        /// <summary>
        /// Builds a 15-value reading with only slot 13 set, the slot these tests use for voltage.
        /// </summary>
        static float[] Reading(float voltage)
        {
            float[] reading = new float[15];
            reading[13] = voltage;
            return reading;
        }

        [Theory]
        [InlineData(0.5f, 0)]
        [InlineData(1.0f, 28)]
        [InlineData(1.9f, 100)]
        public void BatteryPercentIsTheVoltageClampedTo08To15AndMappedTo0To100(float voltage, int percent)
        {
            Server.Plug(SimulatedReceiver.V1_10(true, new List<float[]> { Reading(voltage) }));

            using (Client client = new Client())
            {
                client.SetApiVersion(0, 1);
                var device = client.ReadDevice();
                Assert.Equal(voltage, (float)device["voltage"], 3);
                // (1.0 - 0.8) / 0.7 * 100 is about 28.6, yet 28 is expected; 0.5 and 1.9 clamp to
                // give 0 and 100.
                Assert.Equal(percent, (int)device["battery_percent"]);
            }
        }

        [Fact]
        public void VoltageIsSmoothed()
        {
            Server.Plug(SimulatedReceiver.V1_8(true, new List<float[]> { Reading(0.9f), Reading(1.5f) }));

            using (Client client = new Client())
            {
                client.SetApiVersion(0, 1);
                for (int i = 0; i < 100; i++)
                {
                    // Neither raw value, 0.9 or 1.5, lies in this range, so every read must be
                    // blended from both, whose mean is 1.2.
                    Assert.InRange((float)client.ReadDevice()["voltage"], 1.1f, 1.3f);
                }
            }
        }
    }
}
