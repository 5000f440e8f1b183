/*
 * Opens a configuration manager on an INI file in the application's base directory and offers
 * typed GetParameter overloads that read a section/key pair from it. Each overload starts from the
 * caller's default and replaces it only when the key yields a non-null string that converts to the
 * requested type. It returns whether that happened. Any exception is swallowed and traced at info
 * level, so reading settings never throws to the caller.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Siemens.SOPCCONFIGSRV_Lib;

namespace Rt2XmlCmnSvr.Utilities
{
	/// <summary>
	/// Generic settings class
	/// </summary>
	internal class CSettingsBase
	{
		/// <summary>
		/// Helper to be shared betwenn all application components
		/// </summary>
		private ConfigServerClass	m_ConfigManager = null;

		/// <summary>
		/// path to configuration file
		/// </summary>
		private string				m_Path		= "";

		/// <summary>
		/// Opens the Config Manager and determines its settings
		/// </summary>
		protected CSettingsBase(string fileName)
		{
			string szFileName = AppDomain.CurrentDomain.BaseDirectory + fileName;
			// Path reports whichever of the two names is chosen here, even if neither file exists.
			if (!File.Exists(szFileName))
			{
				szFileName = AppDomain.CurrentDomain.BaseDirectory + "SOPCSRVR.INI";
			}
			m_Path = szFileName;
			if (m_ConfigManager == null)
			{
				try
				{
					// If creation throws, m_ConfigManager stays null. Every later ReadParam call
					// then throws NullReferenceException, which GetParameter catches, returning
					// the default with false.
					m_ConfigManager = new ConfigServerClass();
					m_ConfigManager.SetServer(m_Path);
					int bEnable = 0;
					uint dwTraceLevel = 0;
					// The trace enable flag and level are read only to report them to an attached
					// debugger through Debugger.Log.
					m_ConfigManager.GetState(out bEnable, out dwTraceLevel);
					System.Diagnostics.Debugger.Log(10, System.Diagnostics.Debugger.DefaultCategory, "[Rt2XmlCmnSvr.dll] trace settings: enabled= " + bEnable + ", level = " + dwTraceLevel);
				}
				catch (Exception Ex)
				{
					Tracer.TraceError("Load Configurationmanager throws Exception 0x{0:x8} '{1}'", Marshal.GetExceptionCode(), Ex.Message);
				}
			}
		}

		/// <summary>
		/// The stored text must be an unsigned integer: "1" or "5" give true and "0" gives false.
		/// Text such as "true" throws FormatException, which keeps defValue and returns false.
		/// </summary>
		public bool GetParameter(string section, string parameter, bool defValue, out bool value)
		{
			bool bValue = false;
			value = defValue;
			try
			{
				// The cast throws InvalidCastException if ReadParam returns a non-string object;
				// the catch then keeps the default.
				string parameterValue = (string)m_ConfigManager.ReadParam(section, parameter);
				if (parameterValue != null)
				{
					uint val = Convert.ToUInt32(parameterValue);
					value = val != 0;
					bValue = true;
				}
			}
			catch (Exception)
			{
				value = defValue;
				Tracer.TraceInfo("GetParameter failed: \"{0}\" \"{1}\" 0x{2:x8}", section, parameter, Marshal.GetExceptionCode());
			}
			return bValue;
		}

		/// <summary>
		/// Convert.ToChar accepts only a one-character string, so "/" yields '/' while "::" throws
		/// FormatException and the default is kept.
		/// </summary>
		public bool GetParameter(string section, string parameter, char defValue, out char value)
		{
			bool bValue = false;
			value = defValue;
			try
			{
				string parameterValue = (string)m_ConfigManager.ReadParam(section, parameter);
				if (parameterValue != null)
				{
					value = Convert.ToChar(parameterValue);
					bValue = true;
				}
			}
			catch (Exception)
			{
				value = defValue;
				Tracer.TraceInfo("GetParameter failed: \"{0}\" \"{1}\" 0x{2:x8}", section, parameter, Marshal.GetExceptionCode());
			}
			return bValue;
		}

		/// <summary>
		/// Negative text such as "-1", or a number above uint.MaxValue, throws OverflowException,
		/// so the default is kept and false is returned.
		/// </summary>
		public bool GetParameter(string section, string parameter, uint defValue, out uint value)
		{
			bool bValue = false;
			value = defValue;
			try
			{
				string parameterValue = (string)m_ConfigManager.ReadParam(section, parameter);
				if (parameterValue != null)
				{
					value = Convert.ToUInt32(parameterValue);
					bValue = true;
				}
			}
			catch (Exception)
			{
				value = defValue;
				Tracer.TraceInfo("GetParameter failed: \"{0}\" \"{1}\" 0x{2:x8}", section, parameter, Marshal.GetExceptionCode());
			}
			return bValue;
		}

		/// <summary>
		/// Same pattern as the uint overload, using the 64-bit unsigned range.
		/// </summary>
		public bool GetParameter(string section, string parameter, ulong defValue, out ulong value)
		{
			bool bValue = false;
			value = defValue;
			try
			{
				string parameterValue = (string)m_ConfigManager.ReadParam(section, parameter);
				if (parameterValue != null)
				{
					value = Convert.ToUInt64(parameterValue);
					bValue = true;
				}
			}
			catch (Exception)
			{
				value = defValue;
				Tracer.TraceInfo("GetParameter failed: \"{0}\" \"{1}\" 0x{2:x8}", section, parameter, Marshal.GetExceptionCode());
			}
			return bValue;
		}

		/// <summary>
		/// Signed 64-bit variant; text outside long's range throws OverflowException and keeps the
		/// default.
		/// </summary>
		public bool GetParameter(string section, string parameter, long defValue, out long value)
		{
			bool bValue = false;
			value = defValue;
			try
			{
				string parameterValue = (string)m_ConfigManager.ReadParam(section, parameter);
				if (parameterValue != null)
				{
					value = Convert.ToInt64(parameterValue);
					bValue = true;
				}
			}
			catch (Exception)
			{
				value = defValue;
				Tracer.TraceInfo("GetParameter failed: \"{0}\" \"{1}\" 0x{2:x8}", section, parameter, Marshal.GetExceptionCode());
			}
			return bValue;
		}

		/// <summary>
		/// Returns the stored text as read, with no trimming or conversion.
		/// </summary>
		public bool GetParameter(string section, string parameter, string defValue, out string value)
		{
			bool bValue = false;
			value = defValue;
			try
			{
				string parameterValue = (string)m_ConfigManager.ReadParam(section, parameter);
				if (parameterValue != null)
				{
					value = parameterValue;
					bValue = true;
				}
			}
			catch (Exception)
			{
				value = defValue;
				Tracer.TraceInfo("GetParameter failed: \"{0}\" \"{1}\" 0x{2:x8}", section, parameter, Marshal.GetExceptionCode());
			}
			return bValue;
		}

		/// <summary>
		/// Full path of the INI file given to the configuration manager, including when the
		/// fallback name was taken.
		/// </summary>
		public string Path
		{
			get
			{
				return m_Path;
			}
		}
	}
}
