/*
 * Writes two JSON snapshots to the Unity log before the first scene loads. One covers the device
 * and runtime: OS, CPU, memory, GPU, engine and launch version. The other covers the network
 * adapters plus the per-user Windows proxy settings. Each snapshot is serialized with Json.NET and
 * passed through PrivacyRedactor before it is returned. The network path catches errors at every
 * level, so a failure becomes part of the text rather than an exception.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using Newtonsoft.Json;
using UnityEngine;

namespace RalroNor.Diagnostics
{
    internal static class LauncherEnvironment
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void LogStartup()
        {
            Debug.Log("[LauncherEnvironment] " + DeviceSnapshot());
            Debug.Log("[LauncherNetwork] " + NetworkSnapshot());
        }

        internal static string DeviceSnapshot()
        {
            // Serializes first and then redacts the whole JSON string, so user names, machine
            // names or profile paths inside any field, such as the OS string, are masked. The
            // timestamp uses the round-trip "o" format in UTC.
            return PrivacyRedactor.Redact(JsonConvert.SerializeObject(new
            {
                at = DateTime.UtcNow.ToString("o"),
                os = SystemInfo.operatingSystem,
                x64 = Environment.Is64BitProcess,
                cpuName = SystemInfo.processorType,
                cpuCores = SystemInfo.processorCount,
                ramMB = SystemInfo.systemMemorySize,
                gpuName = SystemInfo.graphicsDeviceName,
                gpuDriver = SystemInfo.graphicsDeviceVersion,
                gpuMB = SystemInfo.graphicsMemorySize,
                unity = Application.unityVersion,
                launch = Global.ReadDiagnosticLaunchVersion()
            }));
        }

        internal static string NetworkSnapshot()
        {
            try
            {
                // Each adapter is read inside its own try. An adapter whose properties throw
                // contributes an error entry while the others are still listed.
                var adapters = NetworkInterface.GetAllNetworkInterfaces()
                    .Select(adapter =>
                    {
                        try
                        {
                            IPInterfaceProperties properties =
                                adapter.GetIPProperties();
                            // The cast to object lets the success and error anonymous types share
                            // one array element type. The ipv4 field lists every unicast address
                            // the adapter reports, not only IPv4 ones.
                            return (object)new
                            {
                                type = adapter.NetworkInterfaceType.ToString(),
                                status = adapter.OperationalStatus.ToString(),
                                ipv4 = properties.UnicastAddresses
                                    .Select(a => a.Address.ToString())
                                    .ToArray(),
                                gateway = properties.GatewayAddresses
                                    .Select(a => a.Address.ToString())
                                    .ToArray(),
                                dns = properties.DnsAddresses
                                    .Select(a => a.ToString())
                                    .ToArray()
                            };
                        }
                        catch (Exception e)
                        {
                            return (object)new { error = e.Message };
                        }
                    }).ToArray();
                return PrivacyRedactor.Redact(JsonConvert.SerializeObject(new
                {
                    at = DateTime.UtcNow.ToString("o"),
                    adapters,
                    proxy = ReadProxy()
                }));
            }
            catch (Exception e)
            {
                // The failure text goes through the same redaction as a normal snapshot.
                return PrivacyRedactor.Redact(
                    "Network snapshot failed: " + e.Message);
            }
        }

        private static object ReadProxy()
        {
            try
            {
                // A missing key is not an error: enabled and proxy then serialize as null and pac
                // as false. pac records only whether an auto-config URL is set, not the URL
                // itself. All values are read before the using block disposes the key.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                    "Software\\Microsoft\\Windows\\CurrentVersion" +
                    "\\Internet Settings", false))
                    return new
                    {
                        source = "Windows user Internet Settings " +
                            "(not proof of Unity effective proxy)",
                        enabled = key == null ? null :
                            key.GetValue("ProxyEnable"),
                        proxy = key == null ? null :
                            key.GetValue("ProxyServer"),
                        pac = key != null &&
                            key.GetValue("AutoConfigURL") != null
                    };
            }
            catch (Exception e)
            {
                return new { error = e.Message };
            }
        }
    }
}
