/*
 * Builds one process-wide settings object that reads the Configuration section of XmlWrapper.INI
 * into the public fields of CConfiguration. If that file is missing, CSettingsBase falls back to
 * another INI name. Callers reach the values through CSettings.Settings.Configuration.
 */
namespace Rt2XmlCmnSvr.Utilities
{
	/// <summary>
	/// Settings singleton
	/// </summary>
	internal class CSettings : CSettingsBase
	{
		/// <summary>
		/// The static initializer creates this instance, so the INI file is read once, when the
		/// type is first touched.
		/// </summary>
		private static CSettings m_Settings = new CSettings();

		public class CConfiguration
		{
			public string	Suffix					= "";
			public bool		NoProxy					= false;
			public uint		Xml_MaxItemsPerRequest	= 0x7FFFFFFF;
			public bool		ExtendedInitialUpdate	= false;
			public char		ElemNameDelimiter		= '/';
			public string	RtNameDelimiter			= "<@>";
	
			private uint	m_SOAPTimeout			= 30;
	
			/// <summary>
			/// Each field's current initializer value is passed as the default, so a missing or
			/// unreadable key leaves that value unchanged.
			/// </summary>
			public CConfiguration(CSettingsBase cfg)
			{
				cfg.GetParameter("Configuration", "Suffix", Suffix, out Suffix);
				cfg.GetParameter("Configuration", "NoProxy", NoProxy, out NoProxy);
				cfg.GetParameter("Configuration", "SOAPTimeout", m_SOAPTimeout, out m_SOAPTimeout);
				cfg.GetParameter("Configuration", "Xml_MaxItemsPerRequest", Xml_MaxItemsPerRequest, out Xml_MaxItemsPerRequest);
				cfg.GetParameter("Configuration", "ExtendedInitialUpdate", ExtendedInitialUpdate, out ExtendedInitialUpdate);
				cfg.GetParameter("Configuration", "ElemNameDelimiter", ElemNameDelimiter, out ElemNameDelimiter);
				cfg.GetParameter("Configuration", "RtNameDelimiter", RtNameDelimiter, out RtNameDelimiter);
			}
	
			public uint SOAPTimeout
			{
				// For example, SOAPTimeout=30 in the file gives 30000.
				get {return m_SOAPTimeout * 1000; }		// value is in seconds - internally milli-seconds are used
			}
		}

		// Configuration structures
		public CConfiguration Configuration = null;

        public CSettings()
			: base("XmlWrapper.INI")
		{
			// This runs after the base constructor has opened the configuration manager, which
			// every GetParameter call reads from.
			Configuration = new CConfiguration(this);
		}

		// Singleton merhod
		public static CSettings Settings
		{
			get {return m_Settings;}
		}
	}
}
