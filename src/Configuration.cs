/*
 * Reads the virtual smart card policy values from HKLM under one policy key and turns them into
 * typed settings with defaults. Boolean and string values go through ResilientRead, which polls
 * the key until the value appears or about ten seconds pass, then throws; each caller catches that
 * and falls back to its default. The sync intervals use ReadInt, a single attempt that yields null
 * when absent, and are then clamped and ordered by ProcessRawSyncIntervalMinutes. Each public
 * reader traces the value it settled on.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading;
using Obrotro.Authentication.UserCredentialServices.Tracing;
using Microsoft.Win32;

namespace Obrotro.Authentication.VirtualSmartcard.Agent
{
    public static class Configuration
    {
        public const string VirtualSmartcardHive = @"Software\Policies\Obrotro\Authentication\VirtualSmartcard";
        public const string VirtualSmartcardEnabled = "Enabled";
        public const string VirtualSmartcardConsentScope = "ConsentScope";
        public const string VirtualSmartcardConsentTimeout = "ConsentTimeout";
        public const string VirtualSmartcardDisconnectOnLock = "DisconnectOnLock";
        public const string VirtualSmartcardRemoteKsp = "RemoteKsp";

        public const string VirtualSmartcardMinSyncIntervalMinutes = "MinimumSyncIntervalMinutes";
        public const string VirtualSmartcardMaxSyncIntervalMinutes = "MaximumSyncIntervalMinutes";

        public const int DefaultMinSyncIntervalMinutes = 5;
        public const int DefaultMaxSyncIntervalMinutes = 10;
        /// <summary>
        /// Upper bound applied to both sync intervals; any configured value of 50 or more becomes
        /// 50.
        /// </summary>
        public const int AbsoluteMaxSyncIntervalMinutes = 50;

        /// <summary>
        /// With a 500 ms interval, a missing value costs about twenty attempts and roughly ten
        /// seconds before the read gives up.
        /// </summary>
        private static readonly TimeSpan RegistryRetryTimeout = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan RegistryRetryInterval = TimeSpan.FromMilliseconds(500);

        public static void GetSyncIntervalMinutes(out int min, out int max)
        {
            // A missing or non-integer value yields null here, which selects the default below.
            var rawMin = ReadInt(VirtualSmartcardHive, VirtualSmartcardMinSyncIntervalMinutes);
            var rawMax = ReadInt(VirtualSmartcardHive, VirtualSmartcardMaxSyncIntervalMinutes);

            ProcessRawSyncIntervalMinutes(rawMin, rawMax, out min, out max);

            SecurityLoggingBase<CdfModule>.TraceInformation("Configuration::GetSyncIntervalMinutes [min:{0}] [max:{1}]", min, max);
        }

        /// <summary>
        /// When the sanitized minimum exceeds the maximum, an explicitly set minimum wins. For
        /// example rawMin 20 and rawMax null give min 20 and default max 10, so max becomes 20.
        /// Rawmin null and rawMax 3 give min 5 and max 3, so min becomes 3. With both set, rawMin
        /// 30 and rawMax 15 give 30 for both.
        /// </summary>
        public static void ProcessRawSyncIntervalMinutes(int? rawMin, int? rawMax, out int min, out int max)
        {
            min = SanitizeSyncInterval(rawMin, DefaultMinSyncIntervalMinutes);
            max = SanitizeSyncInterval(rawMax, DefaultMaxSyncIntervalMinutes);

            if (min > max)
            {
                if (rawMin != null)
                {
                    max = min;
                }
                else
                {
                    min = max;
                }
            }
        }

        private static int SanitizeSyncInterval(int? value, int defaultValue)
        {
            // Null and non-positive values fall back to the default, and the result is capped at
            // the absolute maximum; for example 0 gives the default and 75 gives 50.
            var result = value ?? defaultValue;
            result = result > 0 ? result : defaultValue;
            result = result < AbsoluteMaxSyncIntervalMinutes ? result : AbsoluteMaxSyncIntervalMinutes;

            return result;
        }

        public static bool IsVirtualSmartcardEnabled()
        {
            var result = ReadBool(VirtualSmartcardHive, VirtualSmartcardEnabled, false);

            SecurityLoggingBase<CdfModule>.TraceInformation("Configuration::IsVirtualSmartcardEnabled [{0}]", result);

            return result;
        }

        public static int ReadConsentTimeoutSeconds()
        {
            var rawConsentTimeoutSeconds = "-1";

            try
            {
                // The value must be a registry string; a numeric value makes the cast throw, and
                // the catch below keeps "-1", which means consent never expires.
                rawConsentTimeoutSeconds = (string)ResilientRead(VirtualSmartcardHive, VirtualSmartcardConsentTimeout);
            }
            catch (Exception exception)
            {
                SecurityLoggingBase<CdfModule>.TraceError("Error reading VirtualSmartcardConsentTimeout [{0}]", exception.Message);
            }

            var consentTimeoutSeconds = -1;

            // TryParse sets its out value to 0 on failure, so an unparsable string such as "abc"
            // returns 0 rather than -1.
            if (!int.TryParse(rawConsentTimeoutSeconds, out consentTimeoutSeconds))
            {
                SecurityLoggingBase<CdfModule>.TraceError("Error parsing Obrotro.Authentication.VirtualSmartcard.ConsentTimeout time: [{0}]", rawConsentTimeoutSeconds);
            }
            SecurityLoggingBase<CdfModule>.TraceInformation("Configuration::ReadConsentTimeout [{0}]", consentTimeoutSeconds);

            return consentTimeoutSeconds;
        }

        /// <summary>
        /// Numbering is implicit, so 0, 1 and 2 in the order declared.
        /// </summary>
        public enum ConsentScope
        {
            NoConsentRequired,
            PerProcess,
            PerSession
        }

        public static ConsentScope ReadConsentScope()
        {
            // PerProcess is used when the value is missing, not a string, or not parsable.
            var consentScopeValue = ConsentScope.PerProcess;
            string rawConsentScopeValue = null;

            try
            {
                rawConsentScopeValue = (string)ResilientRead(VirtualSmartcardHive, VirtualSmartcardConsentScope);
            }
            catch (Exception exception)
            {
                SecurityLoggingBase<CdfModule>.TraceError("Error reading VirtualSmartcardConsentScope [{0}]", exception.Message);
            }

            if (rawConsentScopeValue != null)
            {
                try
                {
                    // Parsing ignores case, so "persession" matches; Enum.Parse also accepts
                    // numeric strings such as "2".
                    consentScopeValue = (ConsentScope)Enum.Parse(typeof(ConsentScope), rawConsentScopeValue, true);
                }
                catch (Exception)
                {
                    SecurityLoggingBase<CdfModule>.TraceError("Error parsing Obrotro.Authentication.VirtualSmartcard.PromptUserForConsent value: [{0}]", rawConsentScopeValue);
                }
            }
            SecurityLoggingBase<CdfModule>.TraceInformation("Configuration::ReadConsentScope [{0}]", consentScopeValue);

            return consentScopeValue;
        }

        public static bool IsVirtualSmartcardDisconnectOnLock()
        {
            var result = ReadBool(VirtualSmartcardHive, VirtualSmartcardDisconnectOnLock, false);

            SecurityLoggingBase<CdfModule>.TraceInformation("Configuration::IsVirtualSmartcardDisconnectOnLock [{0}]", result);

            return result;
        }

        /// <summary>
        /// True when certificates are bound to the remote KSP rather than the CSP. The credential
        /// services read the same value to allow the JSON-based operations.
        /// </summary>
        public static bool IsRemoteKspFeatureToggledOn
        {
            get
            {
                var result = ReadBool(VirtualSmartcardHive, VirtualSmartcardRemoteKsp, false);

                SecurityLoggingBase<CdfModule>.TraceInformation("Configuration::IsRemoteKspFeatureToggledOn [{0}]", result);

                return result;
            }
        }

        private static bool ReadBool(string hive, string valueName, bool defaultValue)
        {
            var result = defaultValue;

            try
            {
                // The cast requires a registry DWORD; a string value throws and the default is
                // kept, while any nonzero number means true.
                result = (int)ResilientRead(hive, valueName) != 0;
            }
            catch (Exception exception)
            {
                SecurityLoggingBase<CdfModule>.TraceError("Error reading [{0}] error [{1}]", valueName, exception.Message);
            }

            return result;
        }

        /// <summary>
        /// Returns the first non-null value found, polling until the timeout expires. The subkey is
        /// reopened on each pass, so a key created during the wait is still found. At least one
        /// attempt is always made before the elapsed-time check.
        /// </summary>
        private static object ResilientRead(string keyName, string valueName)
        {
            using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            {
                var stopwatch = new Stopwatch();

                stopwatch.Start();

                while (true)
                {
                    using (var regKey = localMachine.OpenSubKey(keyName, false))
                    {
                        if (regKey != null)
                        {
                            var value = regKey.GetValue(valueName);

                            if (value != null)
                            {
                                return value;
                            }
                        }
                    }

                    if (stopwatch.Elapsed > RegistryRetryTimeout)
                    {
                        // There's no point in continuing for longer than the retry period as the policy update will expire.
                        throw new Exception(string.Format("ResilientRead: Registry read failed for {0}", RegistryRetryTimeout));
                    }

                    SecurityLoggingBase<CdfModule>.TraceWarning("ResilientRead: Couldn't read [{0}] - retrying in {1}", valueName, RegistryRetryInterval);

                    Thread.Sleep(RegistryRetryInterval);
                }
            }
        }
        /// <summary>
        /// Makes one attempt without retrying; a missing key or value yields null, and a value of
        /// another type makes the cast throw, which is traced and also yields null.
        /// </summary>
        private static int? ReadInt(string keyName, string valueName)
        {
            int? result = null;

            try
            {
                using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                using (var regKey = localMachine.OpenSubKey(keyName, false))
                {
                    result = (int?)regKey?.GetValue(valueName);
                }

                return result;
            }
            catch (Exception e)
            {
                SecurityLoggingBase<CdfModule>.TraceError("Error reading int from {0} {1}", keyName, e);
                return null;
            }
        }
    }
}
