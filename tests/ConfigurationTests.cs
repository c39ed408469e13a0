using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using DallaLia;
using Xunit;

namespace Tests
{
	// Configuration and LocalDatabase keep process-wide state (the loaded settings, the core, the db check),
	// so the tests that set it run alone.
	[CollectionDefinition("Service statics", DisableParallelization = true)]
	public class ServiceStaticsCollection { }

	// Configuration's defaults and fallbacks, read from a settings file the test writes in place of the
	// running service's own.
	[Collection("Service statics")]
	public class ConfigurationTests : IDisposable
	{
		/// <summary>
		/// The tests swap this private static field for settings of their own. If the field is
		/// renamed, GetField returns null and every test fails while its instance is being built.
		/// </summary>
		internal static readonly FieldInfo ConfigurationField = typeof(Configuration).GetField("_Configuration", BindingFlags.NonPublic | BindingFlags.Static);

		// The settings of a file, in the form Configuration holds the service's own.
		internal static object OpenSettings(string file) =>
			System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(new System.Configuration.ExeConfigurationFileMap { ExeConfigFilename = file }, System.Configuration.ConfigurationUserLevel.None);
		/// <summary>
		/// This is read once per instance, and xUnit makes one instance per test, so Dispose
		/// restores whatever was loaded before this test.
		/// </summary>
		readonly object savedConfiguration = ConfigurationField.GetValue(null);
		readonly string file = Path.GetTempFileName();

		void Load(params string[] keysAndValues)
		{
			var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings>");
			// Arguments come as key, value pairs, so an odd count throws. Keys and values go into
			// the XML as written, so they must not contain a quote, < or &.
			for (int i = 0; i < keysAndValues.Length; i += 2)
				xml.AppendFormat("<add key=\"{0}\" value=\"{1}\" />", keysAndValues[i], keysAndValues[i + 1]);
			File.WriteAllText(file, xml + "</appSettings></configuration>");
			// Each Load replaces all settings, so a key that a later call leaves out reads its
			// default again.
			ConfigurationField.SetValue(null, OpenSettings(file));
		}

		public void Dispose()
		{
			ConfigurationField.SetValue(null, savedConfiguration);
			File.Delete(file);
		}

		[Fact]
		public void IntervalsFallBackToTheirDefaultWhenMissingNotANumberOrNotPositive()
		{
			// 15 and 5 are kept, while 0 and "soon" both give the default of 60.
			Load("FhPingIntervalSecs", "15", "FhTriggerPollSecs", "0", "FhConnectionRetrySecs", "soon", "FhTriggerResponseTimeoutSecs", "5");
			Assert.Equal(15, Configuration.FhPingIntervalSecs);
			Assert.Equal(60, Configuration.FhTriggerPollSecs);
			Assert.Equal(60, Configuration.FhConnectionRetrySecs);
			Assert.Equal(5, Configuration.FhTriggerResponseTimeoutSecs);
			Load("FhPingIntervalSecs", "-5", "FhTriggerPollSecs", "20");
			Assert.Equal(60, Configuration.FhPingIntervalSecs);
			Assert.Equal(20, Configuration.FhTriggerPollSecs);
			Assert.Equal(60, Configuration.FhConnectionRetrySecs);
		}

		[Theory]
		[InlineData("debug", 'D')]
		[InlineData(" e", 'E')]
		[InlineData("Verbose", 'I')]
		[InlineData("", 'I')]
		public void LogLevelIsTheFirstLetterWhenItIsIDOrE(string value, char expected)
		{
			Load("LogLevel", value);
			Assert.Equal(expected, Configuration.LogLevel);
		}

		[Fact]
		public void RestartConnectTimeoutFallsBackToTheLegacyKeyThenTheDefault()
		{
			// Zero is accepted here. The legacy key is read only when the new key is unreadable,
			// and a negative legacy value gives 60.
			Load("RestartConnectTimeoutSecs", "0", "RestartConnectTimeout", "90");
			Assert.Equal(0, Configuration.RestartConnectTimeoutSecs);
			Load("RestartConnectTimeoutSecs", "x", "RestartConnectTimeout", "90");
			Assert.Equal(90, Configuration.RestartConnectTimeoutSecs);
			Load("RestartConnectTimeout", "-1");
			Assert.Equal(60, Configuration.RestartConnectTimeoutSecs);
		}

		[Fact]
		public void EndpointListsHoldTheKeySuffixesWithValuesInFileOrder()
		{
			// The prefix matches in any case, the suffix after the dot is kept as written, and a
			// blank value drops its entry. With no entries the list is null, not empty.
			Load("DralerexPlusEndpoint.Main", "https://a", "dralerexplusendpoint.Backup", "https://b", "DralerexPlusEndpoint.Blank", " ",
				"DralanoEndpoint.One", "https://c", "Other", "https://d");
			Assert.Equal(new[] { new KeyValuePair<string, string>("Main", "https://a"), new KeyValuePair<string, string>("Backup", "https://b") },
				Configuration.DralerexPlusEndpoints);
			Assert.Equal(new[] { new KeyValuePair<string, string>("One", "https://c") }, Configuration.DralanoEndpoints);
			Load("Other", "https://d");
			Assert.Null(Configuration.DralerexPlusEndpoints);
			Assert.Null(Configuration.DralanoEndpoints);
		}

		[Fact]
		public void GetConfigPropReadsThePropertyByNameWithItsDefault()
		{
			Load("FhPingIntervalSecs", "5", "HL7SendMessages", "FALSE");
			Assert.Equal(5, Configuration.GetConfigProp("FhPingIntervalSecs"));
			Assert.Equal("wss://connect.example/calveza", Configuration.GetConfigProp("FhCloudUrl"));
			Assert.Equal(false, Configuration.GetConfigProp("HL7SendMessages"));
			// FALSE is read in any case, but "no" is unreadable and gives the default true.
			Load("HL7SendMessages", "no");
			Assert.Equal(true, Configuration.GetConfigProp("HL7SendMessages"));
			Assert.Contains("'NoSuchSetting' not found", Assert.Throws<Exception>(() => Configuration.GetConfigProp("NoSuchSetting")).Message);
			// With no settings loaded at all, every property returns its default.
			ConfigurationField.SetValue(null, null);
			Assert.True(Configuration.HL7SendMessages);
			Assert.Equal(60, Configuration.FhPingIntervalSecs);
		}
	}
}
