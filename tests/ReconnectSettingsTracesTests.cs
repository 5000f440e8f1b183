using System;
using System.IO;
using Rt2XmlCmnSvr.Utilities;
using Siemens.MELBOURNE_Lib;
using Siemens.SOPCCMNTRACESRV_Lib;
using Xunit;

namespace Rt2XmlCmnSvr.Tests
{
    // server down and up, settings, traces (one class: the last two read standard error)
    public class ReconnectSettingsTracesTests
    {
        private static readonly object Missing = System.Reflection.Missing.Value;

        [Fact]
        public void ServerDownAndUp_ItemsGoOutOfServiceThenSubscriptionsAreMadeAgain()
        {
            string url = Host.Url("down-up");
            IVar2 var = Host.Connect("down-up");
            int[] handles = Host.Lookup(var, "<@>Plant/Mode");
            Callback callback = new Callback();
            int reqID = 0;
            try
            {
                object rates, errors;
                Assert.Equal(0, var.ReadVarCyclic(Missing, handles, new int[] { 1 }, callback, null, null,
                    new int[] { 200 }, out rates, ref reqID, out errors, null));
                Assert.True(callback.WaitFor(c => "Auto".Equals(c.Value)));

                OpcXml.Da10.Service.SetRunning(url, false);
                Assert.True(callback.WaitFor(c => c.Value == null && c.Quality == 0x1C));
                callback.Clear();
                OpcXml.Da10.Service.SetRunning(url, true);
                Assert.True(callback.WaitFor(c => "Auto".Equals(c.Value) && c.Quality == 0xC0, 15000));

                Host.Write(var, handles, "Manual");
                Assert.True(callback.WaitFor(c => "Manual".Equals(c.Value)));
            }
            finally
            {
                OpcXml.Da10.Service.SetRunning(url, true);
                var.Cancel(reqID);
            }
        }

        [Fact]
        public void Settings_NoConfigurationServer_DefaultsApply_XmlWrapperIniElseSopcsrvrIni()
        {
            string errors = CaptureErrors(delegate
            {
                CSettings settings = new CSettings();
                Assert.Equal(AppDomain.CurrentDomain.BaseDirectory + "SOPCSRVR.INI", settings.Path);
                Assert.Equal(30000u, settings.Configuration.SOAPTimeout);
                Assert.Equal('/', settings.Configuration.ElemNameDelimiter);
                Assert.Equal("<@>", settings.Configuration.RtNameDelimiter);
            });
            Assert.Contains("ERROR\t Load Configurationmanager throws Exception", errors);

            string ini = AppDomain.CurrentDomain.BaseDirectory + "XmlWrapper.INI";
            File.WriteAllText(ini, "");
            try
            {
                Assert.Equal(ini, new CSettings().Path);
            }
            finally
            {
                File.Delete(ini);
            }
        }

        [Fact]
        public void Traces_ErrorsAlways_InformationByTraceLevel()
        {
            IVar2 var = Host.Connect("traces");
            string errors = CaptureErrors(delegate
            {
                Host.Lookup(var, "<@>Line/Counter");
                object revised;
                var.CalculateRequestRates("no rate", out revised);
            });
            Assert.Contains("ERROR\t CRtServer.CalculateRequestRates Exception", errors);
            Assert.DoesNotContain("item '<@>Line/Counter'", errors);

            RegTraceValues values = new RegTraceValues();
            values.m_dwTraceLevel = 100;
            try
            {
                errors = CaptureErrors(delegate
                {
                    CmnTraceServerClass.ChangeSettings(values);
                    Host.Lookup(var, "<@>Line/Counter");
                });
            }
            finally
            {
                CmnTraceServerClass.ChangeSettings(new RegTraceValues());
            }
            Assert.Contains(">> CRtServer.LookupVariables", errors);
            Assert.Contains("item '<@>Line/Counter'", errors);
        }

        private static string CaptureErrors(Action action)
        {
            TextWriter standardError = Console.Error;
            StringWriter captured = new StringWriter();
            Console.SetError(TextWriter.Synchronized(captured));
            try
            {
                action();
            }
            finally
            {
                Console.SetError(standardError);
            }
            return captured.ToString();
        }
    }
}
