/*
 * Tests drive one IVar2 connection per test through lookup, removal, reads, writes, cyclic reads
 * and rate revision. The assertions rely on the items' starting values: Pump1 speed 1450, Plant
 * mode "Auto" and Line counter 0. Handles come from LookupVariables, called directly or through
 * Host.Lookup, and are passed to the later calls. The cyclic test cancels its request in a finally
 * block.
 */
using System;
using System.Reflection;
using Siemens.MELBOURNE_Lib;
using Xunit;
using Rights = Siemens.MELBOURNE_Lib.__MIDL___MIDL_itf_MelbReg_0216_0002;

namespace Rt2XmlCmnSvr.Tests
{
    // the variables, through IVar2
    public class VariableTests
    {
        private static readonly object Missing = System.Reflection.Missing.Value;

        [Fact]
        public void LookupAndRemove_HandlesTypesAndRights_UnknownNameOrHandleIsInvalid()
        {
            IVar2 var = Host.Connect("lookup");
            object handles = null, varTypes, accessRights, errors;
            object names = new string[] { "<@>Plant/Tank1/Level", "<@>Plant/Tank1/Alarm", "<@>Plant/Nowhere", "Plant/Mode" };
            // The call returns 1 here, where two of the four names fail. Each failed name gets
            // handle 0, type 0, AR_IREAD and IVAR2_E_INVALIDITEM. "Plant/Mode" without the <@>
            // marker fails, even though "<@>Plant/Mode" reads fine in ReadVar_ByHandlesAndByNames.
            Assert.Equal(1, var.LookupVariables(ref handles, ref names, out varTypes, out accessRights, out errors));
            int[] h = (int[])handles;
            Assert.True(h[0] != 0 && h[1] != 0 && h[0] != h[1] && h[2] == 0 && h[3] == 0);
            // 5 and 11 are the VARIANT type numbers for a double and a boolean.
            Assert.Equal(new short[] { 5, 11, 0, 0 }, varTypes);
            Assert.Equal(new Rights[] { Rights.INS_ACCESSRIGHTS_READWRITEABLE, Rights.INS_ACCESSRIGHTS_READABLE,
                Rights.AR_IREAD, Rights.AR_IREAD }, accessRights);
            Assert.Equal(new int[] { 0, 0, Host.IVAR2_E_INVALIDITEM, Host.IVAR2_E_INVALIDITEM }, errors);

            // Remove accepts either an array or a single handle and returns 0 even when an item
            // fails. A handle that was never issued fails, and so does h[0] removed a second time.
            Assert.Equal(0, var.Remove(new int[] { h[0], 12345 }, out errors));
            Assert.Equal(new int[] { 0, Host.IVAR2_E_INVALIDITEM }, errors);
            Assert.Equal(0, var.Remove(h[0], out errors));
            Assert.Equal(Host.IVAR2_E_INVALIDITEM, errors);
        }

        [Fact]
        public void ReadVar_ByHandlesAndByNames()
        {
            IVar2 var = Host.Connect("read");
            int[] handles = Host.Lookup(var, "<@>Plant/Pump1/Speed");
            object values, errors, qualities, infos, timestamps;

            // The first argument takes names and the second takes handles, and Missing marks
            // whichever one is unused. The timestamp only has to fall within five minutes of
            // DateTime.UtcNow.
            Assert.Equal(0, var.ReadVar(Missing, handles, 0, out values, out errors, out qualities, out infos, out timestamps));
            Assert.Equal(new object[] { 1450 }, values);
            Assert.Equal(new short[] { 0xC0 }, qualities);
            Assert.Equal(new int[] { 0 }, errors);
            Assert.True(((DateTime[])timestamps)[0] > DateTime.UtcNow.AddMinutes(-5));

            Assert.Equal(0, var.ReadVar(new string[] { "<@>Plant/Mode", "<@>Plant/Nowhere" }, Missing, 0,
                out values, out errors, out qualities, out infos, out timestamps));
            // An unknown name yields a null value, quality 0 and the error, while the call itself
            // still returns 0.
            Assert.Equal(new object[] { "Auto", null }, values);
            Assert.Equal(new short[] { 0xC0, 0 }, qualities);
            Assert.Equal(new int[] { 0, Host.IVAR2_E_INVALIDITEM }, errors);
        }

        [Fact]
        public void WriteVar_ByHandlesAndByNames_ReadOnlyAndWrongTypeGiveTheirCodes()
        {
            IVar2 var = Host.Connect("write");
            int[] handles = Host.Lookup(var, "<@>Plant/Pump1/Speed", "<@>Plant/Tank1/Alarm");
            // Writing to the read-only alarm gives 0xC0048005, the IVar2 code that RuleTests maps
            // from bad access rights.
            Assert.Equal(new int[] { 0, unchecked((int)0xC0048005) }, Host.Write(var, handles, 1200, true));

            object errors, values, qualities, infos, timestamps;
            // Writing "fast" to the numeric speed gives 0xC0048001, the IVar2 bad-type code. The
            // read below shows the failed writes left the speed at 1200 and the alarm at false.
            Assert.Equal(0, var.WriteVar(new string[] { "<@>Plant/Pump1/Speed", "<@>Plant/Nowhere" }, Missing,
                new object[] { "fast", 1 }, out errors));
            Assert.Equal(new int[] { unchecked((int)0xC0048001), Host.IVAR2_E_INVALIDITEM }, errors);

            var.ReadVar(Missing, handles, 0, out values, out errors, out qualities, out infos, out timestamps);
            Assert.Equal(new object[] { 1200, false }, values);
        }

        [Fact]
        public void ReadVarCyclic_ValuesThenChanges_RemoveOneKeepsTheOther_CancelStopsAll()
        {
            IVar2 var = Host.Connect("cyclic");
            int[] handles = Host.Lookup(var, "<@>Line/Counter", "<@>Plant/Pump1/Speed");
            Callback callback = new Callback();
            int reqID = 0;
            try
            {
                object rates, errors;
                Assert.Equal(0, var.ReadVarCyclic(Missing, handles, new int[] { 1, 2 }, callback, null, null,
                    new int[] { 100, 200 }, out rates, ref reqID, out errors, null));
                // The requested 100 ms is revised up to 200 ms, matching how CalculateRequestRates
                // treats rates below 200.
                Assert.Equal(new int[] { 200, 200 }, rates);
                Assert.True(callback.WaitFor(c => c.ClientHandle == 1 && 0.Equals(c.Value) && c.Quality == 0xC0));
                Assert.True(callback.WaitFor(c => c.ClientHandle == 2 && 1450.Equals(c.Value)));

                Host.Write(var, new int[] { handles[0] }, 7);
                Assert.True(callback.WaitFor(c => c.ClientHandle == 1 && 7.Equals(c.Value)));

                // The item is chosen by client handle 1, with both names and server handles passed
                // as Missing.
                Assert.Equal(0, var.RemoveCyclicVariables(reqID, Missing, Missing, new int[] { 1 }, out errors));
                Assert.Equal(new int[] { 0 }, errors);
                callback.Clear();
                Host.Write(var, handles, 8, 1500);
                Assert.True(callback.WaitFor(c => c.ClientHandle == 2 && 1500.Equals(c.Value)));
                // With a limit of 0, this checks the callbacks already received, which include
                // Speed's 1500, for any value for the removed counter.
                Assert.False(callback.WaitFor(c => c.ClientHandle == 1, 0));

                Assert.Equal(0, var.Cancel(reqID));
                callback.Clear();
                Host.Write(var, handles, 9, 1600);
                // After Cancel, a full second must pass with no callback of any kind.
                Assert.False(callback.WaitFor(c => true, 1000));
            }
            finally
            {
                var.Cancel(reqID);
            }
        }

        [Fact]
        public void CalculateRequestRates_RevisedToTheSupportedRatesUnderTheSoapTimeout()
        {
            IVar2 var = Host.Connect("rates");
            object revised;
            // 0 and 200 become 200, 700 rounds up to 1000, and 25000 and 60000 are capped at
            // 20000. A single rate of 4000 rounds up to 5000 and comes back as a single value.
            Assert.Equal(0, var.CalculateRequestRates(new int[] { 0, 200, 700, 25000, 60000 }, out revised));
            Assert.Equal(new int[] { 200, 200, 1000, 20000, 20000 }, revised);
            Assert.Equal(0, var.CalculateRequestRates(4000, out revised));
            Assert.Equal(5000, revised);
        }
    }
}
