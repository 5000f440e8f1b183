using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Siemens.MELBOURNE_Lib;
using Xunit;
using Mode = Siemens.MELBOURNE_Lib.NS2_BrowseModeConstants;
using Move = Siemens.MELBOURNE_Lib.tagNS2_MoveDirection;

namespace Rt2XmlCmnSvr.Tests
{
    // the namespace, through INSInfo2
    public class NamespaceTests
    {
        [Fact]
        public void Connect_PrefixThenUrlWithCredentials_RuntimeNamesCarryThePrefix()
        {
            CRtServer server = new CRtServer();
            INSInfo2 nsInfo = server;
            Assert.Equal(0, nsInfo.ChangePosition("PREFIX=xyz", null, Move.NS2_M_POSITION));
            Assert.Equal(0, nsInfo.ChangePosition("http://operator:secret@localhost/test-connect", null, Move.NS2_M_POSITION));

            object rtName, errors;
            Assert.Equal(0, nsInfo.GetRuntimeName("Plant/Mode", null, 1, out rtName, out errors));
            Assert.Equal("xyz:<@>Plant/Mode", rtName);
            Assert.NotEqual(0, Host.Lookup(server, "xyz:<@>Plant/Mode")[0]);
        }

        [Fact]
        public void Connect_WithoutAWorkingUrl_CallsFailWithoutACrash()
        {
            Move position = Move.NS2_M_POSITION;
            Assert.True(((INSInfo2)new CRtServer()).ChangePosition("", null, position) < 0);
            Assert.True(((INSInfo2)new CRtServer()).ChangePosition("http://otherhost/OPC/DA", null, position) < 0);
            Assert.True(((INSInfo2)new CRtServer()).ChangePosition("localhost", null, position) < 0);

            object values, errors, qualities, infos, timestamps;
            Assert.True(((IVar2)new CRtServer()).ReadVar(new string[] { "<@>Plant/Mode" }, Missing.Value, 0,
                out values, out errors, out qualities, out infos, out timestamps) < 0);
        }

        [Fact]
        public void Navigate_ByPathDownAndUp_GetPositionFollows()
        {
            INSInfo2 nsInfo = Host.Connect("navigate");
            string path;
            Assert.Equal(0, nsInfo.ChangePosition("Plant/Tank1", null, Move.NS2_M_POSITION));
            Assert.Equal(0, nsInfo.GetPosition("", null, out path));
            Assert.Equal("Plant/Tank1", path);
            Assert.Equal(3, nsInfo.GetNSEntries("*", Mode.OPC_NS_BRANCHS_AND_LEAFS, null, 0).Count);
            Assert.Equal(0, nsInfo.GetPosition("Level", null, out path));
            Assert.Equal("<@>Plant/Tank1/Level", path);

            Assert.Equal(0, nsInfo.ChangePosition("", null, Move.NS2_M_UP));
            Assert.Equal(0, nsInfo.ChangePosition("Pump1", null, Move.NS2_M_DOWN));
            nsInfo.GetPosition("", null, out path);
            Assert.Equal("Plant/Pump1", path);
            Assert.Equal(0, nsInfo.ChangePosition("", null, Move.NS2_M_UP));
            Assert.Equal(0, nsInfo.ChangePosition("", null, Move.NS2_M_UP));
            nsInfo.GetPosition("", null, out path);
            Assert.Equal("", path);

            Assert.Equal(Host.NS2_E_NAME_NOT_FOUND, nsInfo.ChangePosition("", null, Move.NS2_M_UP));
            Assert.Equal(Host.NS2_E_NAME_NOT_FOUND, nsInfo.ChangePosition("Plant/Nowhere", null, Move.NS2_M_POSITION));
            Assert.Equal(Host.NS2_E_NAME_NOT_FOUND, nsInfo.GetPosition("Nowhere", null, out path));
            Assert.True(nsInfo.ChangePosition("Nowhere", null, Move.NS2_M_DOWN) < 0);
        }

        [Theory]
        [InlineData(Mode.OPC_NS_LEAFS, new string[] { "Mode" })]
        [InlineData(Mode.OPC_NS_BRANCHS, new string[] { "Tank1", "Pump1" })]
        [InlineData(Mode.OPC_NS_BRANCHS_AND_LEAFS, new string[] { "Mode", "Tank1", "Pump1" })]
        public void ListEntries_EachElementType_GivesExactlyThoseElements(Mode mode, string[] expected)
        {
            INSInfo2 nsInfo = Host.Connect("entries-" + mode);
            Assert.Equal(0, nsInfo.ChangePosition("Plant", null, Move.NS2_M_POSITION));
            INSEntries2 entries = nsInfo.GetNSEntries("*", mode | Mode.OPC_NS_RELATIVE, null, 0);
            entries.AttributeIDs = new int[] { 1, 2 };

            List<object[]> enumerated = new List<object[]>();
            foreach (object[] entry in entries)
            {
                enumerated.Add(entry);
                Assert.Equal(mode == Mode.OPC_NS_BRANCHS || (string)entry[0] != "Mode", (bool)entry[2]);
            }
            Assert.Equal(expected, enumerated.ConvertAll(entry => (string)entry[0]));
            Assert.Equal(expected.Length, entries.Count);
            for (int i = 0; i < expected.Length; i++)
                Assert.Equivalent(enumerated[i], entries[i], strict: true);
        }

        [Fact]
        public void ListEntries_FilterAbsoluteNamesAndAttributes()
        {
            INSInfo2 nsInfo = Host.Connect("entries-attributes");
            Assert.Equal(0, nsInfo.ChangePosition("Plant/Tank1", null, Move.NS2_M_POSITION));
            INSEntries2 entries = nsInfo.GetNSEntries("^[LS]", Mode.OPC_NS_LEAFS, null, 0);
            entries.AttributeIDs = new int[] { 1, 2 };

            List<object[]> listed = new List<object[]>();
            foreach (object[] entry in entries)
                listed.Add(entry);
            Assert.Equal(2, listed.Count);
            Assert.Equal("<@>Plant/Tank1/Level", listed[0][0]);
            Assert.Equal(new object[] { (short)VarEnum.VT_R8, 12.5 }, (object[])listed[0][5]);
            Assert.Equal("<@>Plant/Tank1/Setpoint", listed[1][0]);
            Assert.Equal(1, nsInfo.GetNSEntries("*evel", Mode.OPC_NS_LEAFS, null, 0).Count);
        }

        [Fact]
        public void TranslateNames_OneOrMany_UnknownGivesErrorEntryAndHr1()
        {
            INSInfo2 nsInfo = Host.Connect("names");
            Assert.Equal(0, nsInfo.ChangePosition("Plant", null, Move.NS2_M_POSITION));
            Assert.Equal(3, nsInfo.GetNSEntries("*", Mode.OPC_NS_BRANCHS_AND_LEAFS, null, 0).Count);
            object names, ids, errors, addresses;

            Assert.Equal(0, nsInfo.GetRuntimeName("Mode", null, 0, out names, out errors));
            Assert.Equal("<@>Plant/Mode", names);
            Assert.Equal(1, nsInfo.GetRuntimeName(new string[] { "Plant/Tank1/Level", "Plant/Nowhere" }, null, 1,
                out names, out errors));
            Assert.Equal("<@>Plant/Tank1/Level", ((string[])names)[0]);
            Assert.Equal(new int[] { 0, Host.IVAR2_E_INVALIDITEM }, errors);

            Assert.Equal(0, nsInfo.GetElementName("<@>Plant/Mode", out names, out ids, out errors));
            Assert.Equal("Plant/Mode", names);
            Assert.Equal(1, nsInfo.GetElementName(new string[] { "<@>Plant/Tank1/Level", "<@>Plant/Nowhere" },
                out names, out ids, out errors));
            Assert.Equal(new string[] { "Plant/Tank1/Level", "" }, names);
            Assert.Equal(new int[] { 0, Host.IVAR2_E_INVALIDITEM }, errors);

            Assert.Equal(1, nsInfo.LookupVar(new string[] { "Mode", "Nowhere" }, null, 0, out names, out addresses, out errors));
            Assert.Equal("<@>Plant/Mode", ((string[])addresses)[0]);
            Assert.Equal(new int[] { 0, Host.NS2_E_NAME_NOT_FOUND }, errors);
        }

        [Fact]
        public void Attributes_IDsAndValues_UnknownPropertyGivesErrorEntry()
        {
            INSInfo2 nsInfo = Host.Connect("attributes");
            Assert.Equal(0, nsInfo.ChangePosition("Plant/Tank1", null, Move.NS2_M_POSITION));
            Assert.Equal(3, nsInfo.GetNSEntries("*", Mode.OPC_NS_BRANCHS_AND_LEAFS, null, 0).Count);
            object ids, types, descriptions, values, errors;

            Assert.Equal(0, nsInfo.QueryAttributeIDs("Level", null, 0, out ids, out types, out descriptions));
            Assert.Equal(new int[] { 1, 2, 3, 4, 5, 6 }, ids);
            Assert.Equal(new short[] { 2, 0, 2, 7, 3, 4 }, types);
            Assert.Equal("Item Access Rights", ((string[])descriptions)[4]);
            Assert.Equal(0, nsInfo.QueryAttributeIDs("Plant/Tank1/Level", null, 1, out ids, out types, out descriptions));
            Assert.Equal(6, ((int[])ids).Length);
            Assert.Equal(Host.NS2_E_NAME_NOT_FOUND, nsInfo.QueryAttributeIDs("Nowhere", null, 0, out ids, out types, out descriptions));

            Assert.Equal(1, nsInfo.GetDescription("Level", null, 0, new int[] { 1, 2, 5, 101, 9999 }, out values, out errors));
            Assert.Equal(new object[] { (short)VarEnum.VT_R8, 12.5,
                __MIDL___MIDL_itf_MelbReg_0216_0002.INS_ACCESSRIGHTS_READWRITEABLE, null, null }, values);
            int invalidPid = unchecked((int)0xC0048103);
            Assert.Equal(new int[] { 0, 0, 0, invalidPid, invalidPid }, errors);
        }
    }
}
