using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;

namespace DallaLia
{
  // configuration COULD/SHOULD[??] be loaded once at DallaLia startup - however,
  // this creates problems because settings may need to be changed without restarting
  public static class Configuration
  {
    public static string ConfigPath { get { return _ConfigPath; } }
    public static string Load(bool bReload)
    {
      try
      {
        // Reopens the file whenever asked, so edits to the config take effect without restarting
        // the service. A null return means a fresh load succeeded. Any string returned is a
        // message, including when a configuration is already held and no reload was asked for.
        if (_Configuration == null | bReload)
        {
          // The file is found through the running DallaLia process rather than this assembly, so
          // callers in other processes read the service's own settings. Only the first matching
          // process is used.
          System.Diagnostics.Process[] aDallaLia = System.Diagnostics.Process.GetProcessesByName("DallaLia");
          if (aDallaLia == null || aDallaLia.Length < 1)
            return "DallaLia process not found";
          // Under Mono the main module is the runtime itself, so there it is this assembly's file.
          string exePath = Type.GetType("Mono.Runtime") == null ? aDallaLia[0].MainModule.FileName : typeof(Configuration).Assembly.Location;
          _Configuration = System.Configuration.ConfigurationManager.OpenExeConfiguration(exePath);
          // This follows the .NET rule of the executable path plus ".config", for example
          // C:\x\DallaLia.exe becomes C:\x\DallaLia.exe.config.
          _ConfigPath = exePath + ".config";
          return (_Configuration == null) ? "OpenExeConfiguration(" + exePath + ") failed" : null;
        }

        return "Already have configuration!";
      }
      catch (Exception e)
      {
        // Failures are returned as text and never thrown, for instance when the process's main
        // module cannot be read.
        return e.Message;
      }
    }

    public static bool IsLoaded()
    {
      return (_Configuration != null);
    }

    private static bool IsNotNullAndNotEmpty(object oToValidate)
    {
      if (oToValidate == null || oToValidate.ToString() == string.Empty)
        return false;

      return true;
    }

    /// <summary>
    /// True only when a configuration is loaded, the key exists, and its value is non-empty. A
    /// value of only spaces still counts as valid here.
    /// </summary>
    public static bool IsValidSetting(string setting)
    {
      if (_Configuration != null &&
          !string.IsNullOrEmpty(setting) &&
          IsNotNullAndNotEmpty(_Configuration.AppSettings.Settings[setting]))
      {
        KeyValueConfigurationElement element = _Configuration.AppSettings.Settings[setting];
        return IsNotNullAndNotEmpty(element.Value);
      }

      return false;
    }

    /// <summary>
    /// Never returns null, which lets callers chain Trim or TryParse directly. A missing or empty
    /// key, or no loaded configuration, gives an empty string.
    /// </summary>
    public static string RetrieveSetting(string setting)
    {
      if (IsValidSetting(setting))
      {
        KeyValueConfigurationElement element = _Configuration.AppSettings.Settings[setting];
        return (element.Value.ToString());
      }

      return (string.Empty);
    }

    // get properties that return a string OR a number such that we return a (string) hardcoded value if the config setting is missing OR is not a string/number
    public static object GetConfigProp(string name)
    {
      // The lookup is by exact public static property name on this class, so renaming a property
      // breaks any caller that passes the old name as a string.
      System.Reflection.PropertyInfo pi = typeof(Configuration).GetProperty(name);
      if (pi == null)
        throw new Exception(String.Format("Configuration.GetConfigProp - property '{0}' not found", name));

      // The property getter runs now, so the value reflects the configuration at the moment of the
      // call, with defaults applied.
      return pi.GetValue(null);
    }

    private const string DEFAULT_CHECK_VERSION_URL = "http://updates.example/mobile3/PUBLISH.htm";
    public static string CHECK_VERSION_URL { get { if (IsValidSetting("CHECK_VERSION_URL")) return RetrieveSetting("CHECK_VERSION_URL"); return DEFAULT_CHECK_VERSION_URL; } }

    private const string DEFAULT_DOWNLOAD_SETUP_URL = "http://updates.example/mobile3/Setup.exe";
    public static string DOWNLOAD_SETUP_URL { get { if (IsValidSetting("DOWNLOAD_SETUP_URL")) return RetrieveSetting("DOWNLOAD_SETUP_URL"); return DEFAULT_DOWNLOAD_SETUP_URL; } }

    private const string DEFAULT_DOWNLOAD_MINISETUP_URL = "http://updates.example/mobile3/SetupMini.exe";
    public static string DOWNLOAD_MINISETUP_URL { get { if (IsValidSetting("DOWNLOAD_MINISETUP_URL")) return RetrieveSetting("DOWNLOAD_MINISETUP_URL"); return DEFAULT_DOWNLOAD_MINISETUP_URL; } }

    private const string DEFAULT_ICD10_SELECTOR_URL = "https://icd10.codelookup.example";
    public static string ICD10SelectorUrl { get { if (IsValidSetting("ICD10SelectorUrl")) return RetrieveSetting("ICD10SelectorUrl"); return DEFAULT_ICD10_SELECTOR_URL; } }

    private const string DEFAULT_FH_CLOUD_URL = "wss://connect.example/calveza";
    private const int DEFAULT_FH_PING_INTERVAL_SECS = 60;
    private const int DEFAULT_FH_TRIGGER_POLL_SECS = 60;
    private const int DEFAULT_FH_TRIGGER_RESPONSE_TIMEOUT_SECS = 30;
    private const int DEFAULT_FH_CONNECTION_RETRY_SECS = 60;
    public static int FhPingIntervalSecs
    {
      get
      {
        int iPingIntervalSecs;
        // A missing, non-numeric, zero or negative value falls back to 60. The same rule applies
        // to the poll and retry intervals.
        if (Int32.TryParse(RetrieveSetting("FhPingIntervalSecs"), out iPingIntervalSecs) && iPingIntervalSecs > 0)
          return iPingIntervalSecs;

        return DEFAULT_FH_PING_INTERVAL_SECS;
      }
    }
    public static int FhTriggerPollSecs
    {
      get
      {
        int iTriggerPollSecs;
        if (Int32.TryParse(RetrieveSetting("FhTriggerPollSecs"), out iTriggerPollSecs) && iTriggerPollSecs > 0)
          return iTriggerPollSecs;

        return DEFAULT_FH_TRIGGER_POLL_SECS;
      }
    }
    public static int FhTriggerResponseTimeoutSecs
    {
      get
      {
        int iTriggerResponseTimeoutSecs;
        if (Int32.TryParse(RetrieveSetting("FhTriggerResponseTimeoutSecs"), out iTriggerResponseTimeoutSecs) && iTriggerResponseTimeoutSecs > 0)
          return iTriggerResponseTimeoutSecs;

        return DEFAULT_FH_TRIGGER_RESPONSE_TIMEOUT_SECS;
      }
    }
    public static int FhConnectionRetrySecs
    {
      get
      {
        int iConnectionRetrySecs;
        if (Int32.TryParse(RetrieveSetting("FhConnectionRetrySecs"), out iConnectionRetrySecs) && iConnectionRetrySecs > 0)
          return iConnectionRetrySecs;

        return DEFAULT_FH_CONNECTION_RETRY_SECS;
      }
    }
    public static string FhCloudUrl
    {
      get
      {
        string txt = RetrieveSetting("FhCloudUrl");
        // An empty or missing value gives the default URL. Whitespace is returned as it stands.
        if (txt != "")
          return txt;
        else
          return DEFAULT_FH_CLOUD_URL;
      }
    }
    /// <summary>
    /// The proxy settings have no default. Callers get an empty string when they are unset.
    /// </summary>
    public static string FhProxyUrl
    {
      get
      {
        return RetrieveSetting("FhProxyUrl");
      }
    }
    public static string FhProxyUser
    {
      get
      {
        return RetrieveSetting("FhProxyUser");
      }
    }
    public static string FhProxyPassword
    {
      get
      {
        return RetrieveSetting("FhProxyPassword");
      }
    }

    // NORMAL supported log detail level (characters) @ITG00006400
    //
    // 'I' = INFO - Normal good output PLUS errors
    // 'D' = DEBUG - Normal output PLUS other debug output (see code for levels)
    // 'E' = ERROR - error output ONLY (no normal level messages)
    private const char DEFAULT_LOG_LEVEL = 'I';
    public static char LogLevel
    {
      get
      {
        // Only the first character counts, with case ignored, so "debug" gives 'D'. Anything other
        // than I, D or E falls back to 'I'.
        string txt = RetrieveSetting("LogLevel").Trim().ToUpper();
        char c = (string.IsNullOrEmpty(txt)) ? DEFAULT_LOG_LEVEL : txt[0];
        if (c != 'I' && c != 'D' && c != 'E')
          c = DEFAULT_LOG_LEVEL;  // legal default
        return c;
      }
    }

    public static string HL7MessageDir
    {
      get
      {
        return RetrieveSetting("HL7MessageDir");
      }
    }

    public static int HL7TriggerKeepDays
    {
      get
      {
        int days;
        // Zero is returned for a missing, non-numeric or non-positive value. Callers must treat
        // zero as its own case, since there is no positive default.
        if (Int32.TryParse(RetrieveSetting("HL7TriggerKeepDays"), out days) && days > 0)
          return days;

        return 0;
      }
    }

    public static bool HL7SendMessages
    {
      get
      {
        bool b;
        // Only "true" or "false", in any case, is accepted. Anything else, or no value, means
        // messages are sent.
        if (Boolean.TryParse(RetrieveSetting("HL7SendMessages"), out b))
          return b;

        return true;
      }
    }

    public static string OnlineSchedAdminUrl
    {
      get
      {
        return RetrieveSetting("OnlineSchedAdminUrl");
      }
    }

    // ensure that the 32-bit scripts will restart us AND THAT we will complete the restart within enough time to NOT FAIL THE UPGRADE @ITG00005362
    //
    // NOTE: This setting bumps the default restart/connect timeout from 30 to 60 secs as a general practice of ensuring that we come back online as FAST as possible
    //       regardless of connection issues AND restart time.  This setting is MANDATORY when doing 32-bit upgrades (see the Upgrade_Run_CALVEZA_XP_FIX script)
    private const int DEFAULT_RESTART_CONNECT_TIMEOUT_SECS = 60;  
    public static int RestartConnectTimeoutSecs
    {
      get
      {
        int n;
        // Zero is accepted here, unlike the intervals above. The newer key wins whenever it parses
        // to zero or more.
        if (Int32.TryParse(RetrieveSetting("RestartConnectTimeoutSecs"), out n) && n >= 0)
          return n;

        // if the "named setting" match and invalid OR NOT PRESENT, use the LEGACY name
        if (Int32.TryParse(RetrieveSetting("RestartConnectTimeout"), out n) && n >= 0)
          return n;

        return DEFAULT_RESTART_CONNECT_TIMEOUT_SECS;
      }
    }

    private const int DEFAULT_LOG_SIZE_MB = 2;
    public static int LogSizeMB
    {
      get
      {
        string txt = RetrieveSetting("LogSizeMB").Trim();
        int n;
        // Any integer is accepted, including zero or negative. Only non-numeric or missing text
        // gives the default of 2.
        if (!Int32.TryParse(txt, out n))
          n = DEFAULT_LOG_SIZE_MB;

        return n;
      }
    }

    private const int DEFAULT_LOG_BACKUP_COUNT = 10;
    public static int LogBackupCount
    {
      get
      {
        string txt = RetrieveSetting("LogBackupCount").Trim();
        int n;
        // As with the log size, there is no range check on this value. Only unparsable text gives
        // 10.
        if (!Int32.TryParse(txt, out n))
          n = DEFAULT_LOG_BACKUP_COUNT;

        return n;
      }
    }


    private const string DEFAULT_CPT_URL = "https://api.example/terminology/billingcodes";
    public static string CptUrl
    {
      get
      {
        string txt = RetrieveSetting("CptUrl");
        // The URL and key both fall back to built-in values when unset. The default key is a
        // placeholder, so lookups need CptKey set in config.
        if (!String.IsNullOrEmpty(txt))
          return txt;
        else
          return DEFAULT_CPT_URL;
      }
    }

    private const string DEFAULT_CPT_KEY = "YOUR_CPT_API_KEY";
    public static string CptKey
    {
      get
      {
        string txt = RetrieveSetting("CptKey");
        if (!String.IsNullOrEmpty(txt))
          return txt;
        else
          return DEFAULT_CPT_KEY;
      }
    }

    public static bool ImportMobile2ApiKeys
    {
      get
      {
        string txt = RetrieveSetting("ImportMobile2ApiKeys");
        // A missing value means import. Once set, only "1" enables it, so "true" or "yes" disable
        // it.
        if (String.IsNullOrEmpty(txt))
          return true;
        else
          return (txt.Trim() == "1");
      }
    }

    // ITG00000335
    // We need to set both of these keys so we can limit the diagnosis and procedure queries by a sane value.
    // Otherwise, the "Show All" link in the Diagnosis and Procedure dialogs onload a HUGE amount of data when
    // the user has more than a few hundred entries.  Not having this setting cripples sync speed and can
    // cause our Sync Task to fail due to a network timeout error.

    public static int MobileDiagnosisQueryLimit
    {
      get
      {
        string txt = RetrieveSetting("MobileDiagnosisQueryLimit");
        int limit;
        // Non-numeric text falls back to 1000. A numeric value of any size or sign is passed
        // through unchanged.
        if (!Int32.TryParse(txt, out limit))
          limit = DEFAULT_MOBILE_DIAGNOSIS_QUERY_LIMIT;

        return limit;
      }
    }

    private const int DEFAULT_MOBILE_DIAGNOSIS_QUERY_LIMIT = 1000;

    public static int MobileProcedureQueryLimit
    {
      get
      {
        string txt = RetrieveSetting("MobileProcedureQueryLimit");
        int limit;
        if (!Int32.TryParse(txt, out limit))
          limit = DEFAULT_MOBILE_PROCEDURE_QUERY_LIMIT;

        return limit;

      }
    }

    private const int DEFAULT_MOBILE_PROCEDURE_QUERY_LIMIT = 1000;

    // PROD-678: Advanced Connection Management
    // BEGIN: SETTINGS REFERENCED (native code uses the actual default)

    /// <summary>
    /// Gets the collection of DRALEREXPlus Endpoint(s) that have been specified in Config settings.
    /// </summary>
    /// <returns>
    /// An IEnumerable which breaks down each setting defining an DRALEREXPlus Endpoint
    /// </returns>
    public static List<KeyValuePair<string, string>> DralerexPlusEndpoints
    {
      get
      {
        // Null means either no configuration is loaded or no matching keys exist. Callers never
        // get an empty list.
        if (_Configuration == null)
          return null;

        string sKeyPrefix = @"DralerexPlusEndpoint.";
        List<KeyValuePair<string, string>> lstEndpoints = null;

        foreach (string sKey in _Configuration.AppSettings.Settings.AllKeys)
        {
          // The prefix is matched without regard to case. The list key is the rest of the setting
          // name, for example "DralerexPlusEndpoint.Main" gives "Main". Entries with blank values
          // are dropped, and list order follows the key order in the file.
          if (sKey.StartsWith(sKeyPrefix, StringComparison.OrdinalIgnoreCase))
          {
            string sKeyValue = Configuration.RetrieveSetting(sKey);
            if (!String.IsNullOrWhiteSpace(sKeyValue))
            {
              if (lstEndpoints == null)
                lstEndpoints = new List<KeyValuePair<string, string>>();

              lstEndpoints.Add(new KeyValuePair<string, string>(sKey.Substring(sKeyPrefix.Length), sKeyValue));
            }
          }
        }

        return lstEndpoints;
      }
    }

    /// <summary>
    /// Gets the collection of Dralano Endpoint(s) that have been specified in Config settings.
    /// </summary>
    /// <returns>
    /// An IEnumerable which breaks down each setting defining an Dralano Endpoint
    /// </returns>
    public static List<KeyValuePair<string, string>> DralanoEndpoints
    {
      get
      {
        if (_Configuration == null)
          return null;

        string sKeyPrefix = @"DralanoEndpoint.";
        List<KeyValuePair<string, string>> lstEndpoints = null;

        foreach (string sKey in _Configuration.AppSettings.Settings.AllKeys)
        {
          // This follows the same rules as the DralerexPlus endpoints: case-insensitive prefix,
          // suffix as key, blank values skipped, and null when nothing matches.
          if (sKey.StartsWith(sKeyPrefix, StringComparison.OrdinalIgnoreCase))
          {
            string sKeyValue = Configuration.RetrieveSetting(sKey);
            if (!String.IsNullOrWhiteSpace(sKeyValue))
            {
              if (lstEndpoints == null)
                lstEndpoints = new List<KeyValuePair<string, string>>();

              lstEndpoints.Add(new KeyValuePair<string, string>(sKey.Substring(sKeyPrefix.Length), sKeyValue));
            }
          }
        }

        return lstEndpoints;
      }
    }

    // Embed the DEFAULT Enterprise Key and Url in obfuscated format so the Enterprise Registration tool can be distributed with a valid connection setting
    private static string DEFAULT_DRALEREX_ENTERPRISE_KEY = "z6rPps+dz6zPp8+Bz57Oqs+qzrzPhc+Mz6PPmM68z4zPh86rz5/Orc63z4rOvs+Az6XPqc+mz6DPj8+q";
    private static string DEFAULT_DRALEREX_ENTERPRISE_API_URL = "z57Pqs+qz6bPqc6wzqXOpc+bz6jPrs6kz5vPo8+az6nPmc+iz6XPq8+azqTPmc+lz6POpc+Xz6bPn86lz6zOpg==";

    public static string DralerexEnterpriseKey
    {
      get
      {
        string sEnterpriseKey = RetrieveSetting("DralerexEnterpriseKey");
        // A configured value passes through LocalDatabase.Fry before use, while the default is
        // returned as stored. Both must therefore be in the same form that callers expect.
        if (!String.IsNullOrEmpty(sEnterpriseKey))
          return LocalDatabase.Fry(sEnterpriseKey, true, true); // BOTH a read operation AND URL Safe
        else
          return DEFAULT_DRALEREX_ENTERPRISE_KEY;
      }
    }

    public static string DralerexEnterpriseApiUrl
    {
      get
      {
        string sEnterpriseApiUrl = RetrieveSetting("DralerexEnterpriseApiUrl");
        // The same handling as the enterprise key applies here: a configured value goes through
        // Fry with both flags true, and the default does not.
        if (!String.IsNullOrEmpty(sEnterpriseApiUrl))
          return LocalDatabase.Fry(sEnterpriseApiUrl, true, true); // BOTH a read operation AND URL Safe
        else
          return DEFAULT_DRALEREX_ENTERPRISE_API_URL;
      }
    }
    // END: SETTINGS REFERENCED (native code uses the actual default)

    // DEBUGGING: Enable API debugging by setting this to TRUE
    public static bool DebugWebServices
    {
      get
      {
        bool b;
        // API debugging stays off unless the value parses as true.
        if (Boolean.TryParse(RetrieveSetting("DebugWebServices"), out b))
          return b;

        return false;
      }
    }

    private const int DEFAULT_HL7_SYNC_BATCH_SIZE = 20;
    public static int HL7SyncBatchSize
    {
      get
      {
        string txt = RetrieveSetting("HL7SyncBatchSize");
        int n;
        // Non-numeric text gives a batch size of 20. Other values are not range checked.
        if (!Int32.TryParse(txt, out n))
          n = DEFAULT_HL7_SYNC_BATCH_SIZE;

        return n;
      }
    }

    private const int DEFAULT_HL7_SYNC_BATCH_TIMEOUT_SECS = 30;
    public static int HL7SyncBatchTimeoutSecs
    {
      get
      {
        // The config key is "HL7SyncBatchTimeout", without the "Secs" that appears in the property
        // name.
        string txt = RetrieveSetting("HL7SyncBatchTimeout");
        int n;
        if (!Int32.TryParse(txt, out n))
          n = DEFAULT_HL7_SYNC_BATCH_TIMEOUT_SECS;

        return n;
      }
    }

    public static bool ShowEnterpriseRegistrationErrors
    {
      get
      {
        string sValue = RetrieveSetting("ShowEnterpriseRegistrationErrors");
        bool bValue;
        // Errors are shown unless the value parses as false.
        if (!Boolean.TryParse(sValue, out bValue))
          bValue = true;

        return bValue;
      }
    }

    /// <summary>
    /// This is shared by every caller and is replaced on each reload. Readers between loads see the
    /// last file opened.
    /// </summary>
    private static System.Configuration.Configuration _Configuration = null;
    private static string _ConfigPath = null;
  }
}
