using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace TpdHostInfo
{
    /// <summary>
    /// The agent's settings; each is a value of the same name under the agent's HKLM key.
    /// </summary>
    public enum TpdHostAgentSettingaParam
    {
        RefreshInterval,
        PushInterval,
        LogfileCount,
        TraceLevel,
        Version,
        BuildNumber
    }

    public class TpdHostAgentSettings
    {
        private const string KeyName = @"SOFTWARE\DRARORO\ZENTETRA Host Explorer";

        /// <summary>
        /// Every setting, read afresh. A value not yet written reads as its default, in the order
        /// of TpdHostAgentSettingaParam.
        /// </summary>
        public Dictionary<TpdHostAgentSettingaParam, object> Settings
        {
            get
            {
                Version version = typeof(TpdHostAgentSettings).Assembly.GetName().Version;
                object[] defaults = { 30, 0, 5, (int)TraceLevel.Verbose, version.ToString(), version.Build };
                var settings = new Dictionary<TpdHostAgentSettingaParam, object>();
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyName))
                {
                    foreach (TpdHostAgentSettingaParam param in Enum.GetValues(typeof(TpdHostAgentSettingaParam)))
                        settings[param] = key == null ? defaults[(int)param] : key.GetValue(param.ToString(), defaults[(int)param]);
                }
                return settings;
            }
        }

        public void SetConfigValue(TpdHostAgentSettingaParam param, object value, RegistryValueKind kind)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyName))
            {
                key.SetValue(param.ToString(), value, kind);
            }
        }
    }
}
