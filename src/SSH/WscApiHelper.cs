using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ReSI.Models;

namespace ReSI.SSH
{
    /// <summary>
    /// The Windows Security Center (wscapi.dll) health of this machine, which a server may demand
    /// (HEALTHCHECK). Where the Security Center is not available, each provider reports
    /// WscSecurityProviderHealthNotMonitored, so the health check fails and ErrorString says why.
    /// </summary>
    public static class WscApiHelper
    {
        /// <summary>The callback handles of the registrations not yet ended.</summary>
        private static readonly HashSet<IntPtr> Registered = new HashSet<IntPtr>();

        public delegate void WscChangedHandler(IntPtr param);

        private delegate uint ThreadStartRoutine(IntPtr param);

        /// <summary>
        /// WSC_SECURITY_PROVIDER
        /// </summary>
        [Flags]
        public enum WscSecurityProvider
        {
            Firewall = 0x1,
            AutoUpdateSettings = 0x2,
            Antivirus = 0x4,
            Antispyware = 0x8,
            InternetSettings = 0x10,
            UserAccountControl = 0x20,
            Service = 0x40
        }

        /// <summary>
        /// WSC_SECURITY_PROVIDER_HEALTH
        /// </summary>
        public enum WscSecurityProviderHealth
        {
            WscSecurityProviderHealthGood = 0,
            WscSecurityProviderHealthNotMonitored = 1,
            WscSecurityProviderHealthPoor = 2,
            WscSecurityProviderHealthSnooze = 3
        }

        /// <summary>
        /// The providers the health check asks: firewall, automatic updates and virus protection.
        /// </summary>
        public static readonly WscSecurityProvider[] WscProviders =
            {
                WscSecurityProvider.Firewall, WscSecurityProvider.AutoUpdateSettings, WscSecurityProvider.Antivirus
            };

        private const string NotAvailable = "Windows Security Center (wscapi.dll) is not available";

        [DllImport("wscapi.dll")]
        private static extern int WscGetSecurityProviderHealth(WscSecurityProvider providers, out WscSecurityProviderHealth health);

        [DllImport("wscapi.dll")]
        private static extern int WscRegisterForChanges(IntPtr reserved, out IntPtr registrationHandle, ThreadStartRoutine callback,
            IntPtr context);

        [DllImport("wscapi.dll")]
        private static extern int WscUnRegisterChanges(IntPtr registrationHandle);

        public static IEnumerable<KeyValuePair<WscSecurityProvider, WscSecurityProviderHealth>> GetSecurityProviderHealths(
            IEnumerable<WscSecurityProvider> providers)
        {
            var healths = new Dictionary<WscSecurityProvider, WscSecurityProviderHealth>();
            foreach (WscSecurityProvider provider in providers)
            {
                WscSecurityProviderHealth health;
                if (!IsAvailable() || WscGetSecurityProviderHealth(provider, out health) != 0)
                    health = WscSecurityProviderHealth.WscSecurityProviderHealthNotMonitored;
                healths[provider] = health;
            }
            return healths;
        }

        /// <summary>
        /// Names the providers that are not healthy, e.g. "Antivirus: Poor".
        /// </summary>
        public static string ErrorString()
        {
            if (!IsAvailable())
                return NotAvailable;
            return String.Join(", ", GetSecurityProviderHealths(WscProviders)
                .Where(h => h.Value != WscSecurityProviderHealth.WscSecurityProviderHealthGood)
                .Select(h => String.Format("{0}: {1}", h.Key, h.Value.ToString().Replace("WscSecurityProviderHealth", ""))));
        }

        /// <summary>
        /// Calls callback whenever the Security Center's state changes. gHandle keeps the callback
        /// alive until UnRegisterForWscChange; without the Security Center nothing is registered.
        /// </summary>
        public static void RegisterForWscChange(WscChangedHandler callback, out GCHandle gHandle, out IntPtr regHandle)
        {
            gHandle = default(GCHandle);
            regHandle = IntPtr.Zero;
            if (!IsAvailable())
            {
                Logging.Error(NotAvailable);
                return;
            }
            ThreadStartRoutine routine = param =>
                {
                    callback(param);
                    return 0;
                };
            gHandle = GCHandle.Alloc(routine);
            lock (Registered)
                Registered.Add(GCHandle.ToIntPtr(gHandle));
            if (WscRegisterForChanges(IntPtr.Zero, out regHandle, routine, IntPtr.Zero) != 0)
                regHandle = IntPtr.Zero;
        }

        /// <summary>
        /// Also takes the handles of a registration that never happened, or that was already
        /// ended: the caller keeps its copies of the handles after a stop.
        /// </summary>
        public static void UnRegisterForWscChange(GCHandle gHandle, IntPtr regHandle)
        {
            lock (Registered)
            {
                if (!gHandle.IsAllocated || !Registered.Remove(GCHandle.ToIntPtr(gHandle)))
                    return;
            }
            if (regHandle != IntPtr.Zero)
                WscUnRegisterChanges(regHandle);
            gHandle.Free();
        }

        private static bool IsAvailable()
        {
            try
            {
                WscSecurityProviderHealth health;
                WscGetSecurityProviderHealth(WscSecurityProvider.Firewall, out health);
                return true;
            }
            catch (DllNotFoundException)
            {
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
        }
    }
}
