/*
 * Tests pin down the codes and values that Converter produces and the subscription behaviour seen
 * through INSInfo2 and IVar2 connections opened by Host. The conversion tests feed in OPC result
 * names or codes and compare the exact integers that come out, both in arrays and as single boxed
 * values. The runtime-name and cyclic-read tests each open a connection, subscribe with a Callback
 * and wait for specific values. They cancel their requests in a finally block, so a failed
 * assertion does not leave a subscription running.
 */
using System;
using System.Reflection;
using Opc;
using Rt2XmlCmnSvr.Utilities;
using Siemens.MELBOURNE_Lib;
using Xunit;

namespace Rt2XmlCmnSvr.Tests
{
    // the rules the INSInfo2 and IVar2 calls rest on
    public class RuleTests
    {
        /// <summary>
        /// Missing.Value is passed where an IVar2 call takes either names or handles, to mark the
        /// argument that is not used.
        /// </summary>
        private static readonly object Missing = System.Reflection.Missing.Value;

        /// <summary>
        /// Each row maps a result name to the code that Converter.HResult returns. The last two
        /// rows show that names outside the listed ones fall back by their prefix: an S_ name
        /// becomes 0 and an E_ name becomes 0x80004005.
        /// </summary>
        [Theory]
        [InlineData("S_OK", 0)]
        [InlineData("S_CLAMP", 0x0004000E)]
        [InlineData("E_UNKNOWNITEMPATH", unchecked((int)0xC0040007))]
        [InlineData("E_INVALIDITEMPATH", unchecked((int)0xC0040008))]
        [InlineData("E_READONLY", unchecked((int)0xC0040006))]
        [InlineData("E_NETWORK_ERROR", unchecked((int)0x80010105))]
        [InlineData("S_SOMETHING_ELSE", 0)]
        [InlineData("E_SOMETHING_ELSE", unchecked((int)0x80004005))]
        public void HResult_OpcResultNames_ToOpcCodes(string name, int code)
        {
            Assert.Equal(code, Converter.HResult(new ResultID(name)));
        }

        /// <summary>
        /// Each row gives an OPC code and what it becomes for IVar2 and for INSInfo2, and the two
        /// targets differ. For example, unknown item becomes 0xC0048002 for IVar2 but 0xC0048101
        /// for INSInfo2. Codes without a mapping, such as clamp, become 0x80004005, and 0x80004005
        /// itself passes through unchanged.
        /// </summary>
        [Theory]
        [InlineData(0xC0040004, 0xC0048001, 0x80004005)] // bad type
        [InlineData(0xC0040006, 0xC0048005, 0x80004005)] // bad access rights
        [InlineData(0xC0040007, 0xC0048002, 0xC0048101)] // unknown item
        [InlineData(0xC0040008, 0xC0048002, 0xC0048101)] // invalid item
        [InlineData(0xC004000B, 0xC0048008, 0x80004005)] // range
        [InlineData(0xC0040203, 0x80004005, 0xC0048103)] // invalid property ID
        [InlineData(0x0004000E, 0x80004005, 0x80004005)] // clamp
        [InlineData(0x80004005, 0x80004005, 0x80004005)] // others stay
        public void HResult_OpcCodes_ToIVar2AndINSInfo2Codes(uint opcCode, uint ivar2Code, uint insInfo2Code)
        {
            // The converters take the errors by ref as an object, so the same mapping is checked
            // on an int array, on a long array and then on a single boxed int. The casts back to
            // int[] and long[] only succeed if the conversion keeps the array's element type.
            object errors = new int[] { (int)opcCode };
            Converter.HResult_Opc2IVar2(ref errors);
            Assert.Equal((int)ivar2Code, ((int[])errors)[0]);
            // The int cast makes the long hold the code sign-extended, so a code such as
            // 0xC0040007 is stored as a negative long and compared against the same negative
            // value.
            errors = new long[] { (int)opcCode };
            Converter.HResult_Opc2INSInfo2(ref errors);
            Assert.Equal((int)insInfo2Code, ((long[])errors)[0]);

            // The result is compared as a boxed int, so the single-value form must leave an int in
            // the object, not a long or a uint.
            object error = (int)opcCode;
            Converter.HResult_Opc2IVar2(ref error);
            Assert.Equal((object)(int)ivar2Code, error);
            error = (int)opcCode;
            Converter.HResult_Opc2INSInfo2(ref error);
            Assert.Equal((object)(int)insInfo2Code, error);
        }

        /// <summary>
        /// Good quality keeps the value and reports 0xC0, while bad quality clears the value and
        /// reports 0. An error ResultID also clears the value and sets the quality to 0, even when
        /// the quality is good.
        /// </summary>
        [Fact]
        public void IVar2Data_BadQualityOrErrorDiscardsTheValue()
        {
            OpcXml.Da10.ItemValue itemValue = new OpcXml.Da10.ItemValue();
            itemValue.Value = 3;
            itemValue.Quality = new OpcXml.Da10.OPCQuality();
            object value;
            short quality;
            DateTime timestamp;
            int error;

            itemValue.Quality.QualityField = OpcXml.Da10.qualityBits.good;
            Converter.IVar2Data(itemValue, out value, out quality, out timestamp, out error);
            Assert.Equal(3, value);
            Assert.Equal(0xC0, quality);

            itemValue.Quality.QualityField = OpcXml.Da10.qualityBits.bad;
            Converter.IVar2Data(itemValue, out value, out quality, out timestamp, out error);
            Assert.Null(value);
            Assert.Equal(0, quality);

            itemValue.Quality.QualityField = OpcXml.Da10.qualityBits.good;
            // The quality stays good here, so the test shows that the error name alone is enough
            // to discard the value and produce ErrorCodes.E_UNKNOWN_ITEM_NAME.
            itemValue.ResultID = ResultID.Da.E_UNKNOWN_ITEM_NAME.Name;
            Converter.IVar2Data(itemValue, out value, out quality, out timestamp, out error);
            Assert.Null(value);
            Assert.Equal(0, quality);
            Assert.Equal(ErrorCodes.E_UNKNOWN_ITEM_NAME, error);
        }

        /// <summary>
        /// The &lt;@&gt; marker is stripped from the element name whether it leads the name or
        /// follows "prefix:". A name without the marker comes back unchanged.
        /// </summary>
        [Theory]
        [InlineData(null, "<@>Plant/Tank1/Level", "Plant/Tank1/Level")]
        [InlineData("xyz", "xyz:<@>Plant/Tank1/Level", "xyz:Plant/Tank1/Level")]
        [InlineData("xyz", "xyz:Plant/Pump1", "xyz:Plant/Pump1")]
        public void RuntimeNames_ResolveThroughBranchesNotYetBrowsed(string prefix, string rtName, string elementName)
        {
            // A new Guid in the connection name gives each row a connection whose branches have
            // not yet been browsed.
            INSInfo2 nsInfo = Host.Connect("rtnames-" + Guid.NewGuid(), prefix);
            object names, ids, errors;
            Assert.Equal(0, nsInfo.GetElementName(rtName, out names, out ids, out errors));
            // Names is compared with a plain string, so one runtime name in gives one element name
            // out, not an array.
            Assert.Equal(elementName, names);
        }

        /// <summary>
        /// Two requests on one item, at 1000 ms and 200 ms, both receive the initial value 50 and
        /// then a written 60. After the fast request is cancelled, the slow one still receives the
        /// next write.
        /// </summary>
        [Fact]
        public void ReadVarCyclic_SameItemInTwoRequests_MovesToTheFasterRateAndBack()
        {
            IVar2 var = Host.Connect("two-requests");
            int[] handles = Host.Lookup(var, "<@>Plant/Tank1/Setpoint");
            Callback slow = new Callback(), fast = new Callback();
            int slowID = 0, fastID = 0;
            try
            {
                object rates, errors;
                Assert.Equal(0, var.ReadVarCyclic(Missing, handles, new int[] { 1 }, slow, null, null,
                    new int[] { 1000 }, out rates, ref slowID, out errors, null));
                // Equals on 50.0f only matches a boxed float, so the value must arrive as a float
                // and not as an int or a double.
                Assert.True(slow.WaitFor(c => 50.0f.Equals(c.Value)));
                Assert.Equal(0, var.ReadVarCyclic(Missing, handles, new int[] { 1 }, fast, null, null,
                    new int[] { 200 }, out rates, ref fastID, out errors, null));
                Assert.True(fast.WaitFor(c => 50.0f.Equals(c.Value)));

                Host.Write(var, handles, 60.0f);
                Assert.True(fast.WaitFor(c => 60.0f.Equals(c.Value)) && slow.WaitFor(c => 60.0f.Equals(c.Value)));

                Assert.Equal(0, var.Cancel(fastID));
                Host.Write(var, handles, 70.0f);
                Assert.True(slow.WaitFor(c => 70.0f.Equals(c.Value)));
            }
            finally
            {
                // Both IDs are cancelled again here even if they were already cancelled or are
                // still 0, and the return values are ignored.
                var.Cancel(fastID);
                var.Cancel(slowID);
            }
        }

        /// <summary>
        /// One request holds the same handle twice, with client handles 1 and 2 at 1000 ms and 200
        /// ms. After it is cancelled, a new request on that item must receive "Pump A" as its
        /// initial value rather than waiting for a change.
        /// </summary>
        [Fact]
        public void ReadVarCyclic_SameItemAtTwoRatesInOneRequest_ALaterRequestGetsItsInitialValue()
        {
            IVar2 var = Host.Connect("one-request-two-rates");
            int[] handle = Host.Lookup(var, "<@>Plant/Pump1/Label");
            Callback callback = new Callback();
            int firstID = 0, laterID = 0;
            try
            {
                object rates, errors;
                Assert.Equal(0, var.ReadVarCyclic(Missing, new int[] { handle[0], handle[0] }, new int[] { 1, 2 },
                    callback, null, null, new int[] { 1000, 200 }, out rates, ref firstID, out errors, null));
                Assert.True(callback.WaitFor(c => "Pump A".Equals(c.Value)));
                Assert.Equal(0, var.Cancel(firstID));

                // Clear drops the callbacks from the first request, so only a value delivered to
                // client handle 3 can satisfy the wait below.
                callback.Clear();
                Assert.Equal(0, var.ReadVarCyclic(Missing, handle, new int[] { 3 }, callback, null, null,
                    new int[] { 1000 }, out rates, ref laterID, out errors, null));
                Assert.True(callback.WaitFor(c => c.ClientHandle == 3 && "Pump A".Equals(c.Value)));
            }
            finally
            {
                var.Cancel(firstID);
                var.Cancel(laterID);
            }
        }
    }
}
