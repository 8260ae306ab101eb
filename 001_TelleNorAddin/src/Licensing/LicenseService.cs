using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security;
using System.Threading;
using TelleNor.Licensing;
using TelleNor.Licensing.Activation;
using TelleNor.Licensing.Device;
using TelleNor.Licensing.Policy;
using TelleNor.Licensing.Storage;
using TelleNor.Licensing.Tokens;
using Microsoft.Win32;

namespace TelleNor.Addin.Licensing;

/// <summary>
/// Composition root for the licensing stack: DPAPI-protected cache, the product signing key ring,
/// the licence endpoints and the device binding.
/// </summary>
public static class LicenseService
{
    /// <summary>
    /// One client per process for the licence API; creating a client per call would leave sockets
    /// behind, so every Manager() shares this instance.
    /// </summary>
    private static readonly Lazy<HttpClient> Http = new(() => new HttpClient
    {
        BaseAddress = new Uri("https://license.creviatools.com/"),
        Timeout = TimeSpan.FromSeconds(20),
    });

    /// <summary>
    /// Entitlement checks get their own client without a base address, so the checker can call
    /// absolute URLs with a shorter timeout.
    /// </summary>
    private static readonly Lazy<HttpClient> Entitlement = new(() => new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(15),
    });

    /// <summary>
    /// Ticks of the last renewal attempt, zero until the first one; read and written only through
    /// Interlocked because background and command threads both touch it.
    /// </summary>
    private static long _lastRenewTicks;
    private static readonly TimeSpan RenewThrottle = TimeSpan.FromHours(1);

    /// <summary>The installed product version — the assembly's informational version, i.e. exactly
    /// what the update descriptor is compared against.</summary>
    public static string ProductVersion =>
        typeof(LicenseService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? "0.0.0";

    /// <summary>The installed version's build date. Missing or unparsable metadata means
    /// "can never be extended".</summary>
    public static DateTimeOffset ReleaseDate()
    {
        // The key must match the assembly metadata written at build time; a renamed key silently
        // yields MaxValue below.
        var value = typeof(LicenseService).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "TelleNor.ReleaseDate")?.Value;
        // MaxValue rather than MinValue, so missing metadata can never count as an old release
        // that falls inside an update window.
        return DateTimeOffset.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date)
            ? date : DateTimeOffset.MaxValue;
    }

    /// <summary>
    /// Builds a fresh manager every call, so each caller sees the current cache contents and
    /// nothing stateful is shared except the HTTP clients.
    /// </summary>
    public static LicenseManager Manager()
    {
        var cache = new LicenseCache(LicenseCache.DefaultPath(), new DpapiProtector());
        var verifier = new TokenVerifier(SigningKeyRing.Product());
        var api = new HttpLicenseApi(Http.Value, ProductVersion);
        return new LicenseManager(
            cache,
            verifier,
            api,
            DeviceHash(),
            ReleaseDate(),
            entitlement: new HttpEntitlementChecker(Entitlement.Value, "YOUR_APP_STORE_PRODUCT_ID"),
            pending: new PendingAutodeskStore(PendingAutodeskStore.DefaultPath(), new DpapiProtector()));
    }

    /// <summary>Startup-scoped: resolve a deferred Autodesk capture without a user command.</summary>
    public static void CompletePendingInBackground()
    {
        try
        {
            // Not awaited on purpose; the startup path returns at once, and the outer catch covers
            // only a failure to schedule the task.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Manager().CompletePendingAsync().ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // Deferred capture stays pending; the next startup retries.
                }
            });
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Background completion is optional.
        }
    }

    /// <summary>Startup-scoped, off the UI thread: renew the token when a check is due.
    /// Current() serves the cached state while this runs — startup stays instant. Throttled
    /// to one attempt per hour, so an unreachable server never gets hammered on restart.</summary>
    public static void RenewInBackgroundIfDue()
    {
        try
        {
            // The slot is taken before the task runs, so a failed or slow renewal still uses up
            // the hour.
            if (!TakeRenewSlot())
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    var manager = Manager();
                    // The throttle limits attempts per process, while ShouldCheckNow decides
                    // whether the cached token actually needs a server check.
                    if (manager.ShouldCheckNow())
                    {
                        await manager.RenewAsync().ConfigureAwait(false);
                    }
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // The cached state already governs access; a failed renewal keeps it.
                }
            });
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Renewal is strictly optional — Current() keeps serving anyway.
        }
    }

    /// <summary>A lapsed user's command click renews synchronously first:
    /// a bounded wait for a quick renewal. On success, Current() reflects it; on
    /// timeout or any error, the lapsed status is returned and the caller's block stands.</summary>
    public static LicenseStatus RenewNowIfLapsed(LicenseStatus status)
    {
        try
        {
            // Only a blocked status that renewal could lift is worth the wait; any other status
            // comes back unchanged.
            if (status.AllowsCreateLegend || !LicenseManager.ShouldRenew(status))
            {
                return status;
            }

            var manager = Manager();
            // Task.Run keeps the async work off the Revit UI thread's context, so the blocking
            // Wait below cannot deadlock on a continuation.
            var renewal = Task.Run(() => manager.RenewAsync());
            // The result of Wait is ignored; on timeout the renewal keeps running and may still
            // update the cache for later calls.
            renewal.Wait(TimeSpan.FromSeconds(15));
            // Counts as an attempt, so the background renewal skips the next hour after a
            // user-triggered one.
            Interlocked.Exchange(ref _lastRenewTicks, DateTime.UtcNow.Ticks);
            // Read back from the cache rather than from the renewal result, which covers both
            // success and timeout.
            return manager.Current();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return status;
        }
    }

    /// <summary>At most one attempt per <see cref="RenewThrottle"/>, process-wide.</summary>
    private static bool TakeRenewSlot()
    {
        var now = DateTime.UtcNow.Ticks;
        var last = Interlocked.Read(ref _lastRenewTicks);
        // A zero value means no attempt yet, so the first call always passes; e.g. an attempt 40
        // minutes ago blocks, one 61 minutes ago passes.
        if (last != 0 && now - last < RenewThrottle.Ticks)
        {
            return false;
        }
        // Only one racing caller wins the swap from the same last value, so two threads cannot
        // both take the slot.
        return Interlocked.CompareExchange(ref _lastRenewTicks, now, last) == last;
    }

    /// <summary>Never throws: a storage/verifier failure must not block the command ribbon.</summary>
    public static LicenseStatus Current()
    {
        try
        {
            return Manager().Current();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Malformed state or a storage failure: treat as no token — the user can re-sync.
            return new LicenseStatus(LicenseState.Blocked, LimitReason.NetworkRequired);
        }
    }

    /// <summary>Device binding over the machine name and the Windows MachineGuid.</summary>
    public static string DeviceHash()
    {
        var guid = "";
        try
        {
            // The 64-bit view is forced so a 32-bit host still reads the real MachineGuid instead
            // of the redirected node.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = key?.GetValue("MachineGuid") as string ?? "";
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException or PlatformNotSupportedException)
        {
            // Missing MachineGuid (or no registry on this platform): the combination still stays stable
            // across starts.
        }

        // An empty guid still hashes, so the binding then rests on the machine name alone.
        return DeviceFingerprint.Hash(Environment.MachineName, guid);
    }
}
