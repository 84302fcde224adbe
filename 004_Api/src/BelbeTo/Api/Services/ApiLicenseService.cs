/*
 * Keeps the current license tier as an immutable snapshot that RefreshAsync replaces, and answers
 * per-request questions from it: whether the caller is paid, which entitlements apply and how many
 * files a free session may still add. An Enterprise binding file wins outright; otherwise the
 * saved license is loaded and mapped to Pro, Enterprise or Free. One instance lock guards both the
 * snapshot and the count of files used under a limit. Until the first refresh the snapshot is
 * Free.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BelbeTo.Core.Services.Licensing;

namespace BelbeTo.Api.Services;

/// <summary>
/// Host-side license cache. MCP clients never send license fields; the API/MCP host reads the same
/// <c>license.json</c> or Enterprise binding file as the GUI and enforces tier on every request.
/// </summary>
public sealed class ApiLicenseService
{
    private readonly object _gate = new();
    /// <summary>
    /// Grows only through TryReserveFiles and is reset to zero when a refresh yields a non-free
    /// tier.
    /// </summary>
    private int _freeFilesConsumed;
    private LicenseSnapshot _snapshot = LicenseSnapshot.Free();

    public LicenseSnapshot Current
    {
        get
        {
            lock (_gate)
            {
                return _snapshot;
            }
        }
    }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // A new manager on each refresh, so the license files are read again on every call.
        var manager = new LicenseManager();
        LicenseSnapshot snapshot;

        if (manager.HasEnterpriseLicenseFile)
        {
            snapshot = new LicenseSnapshot(
                IsPaid: true,
                Tier: LicenseType.Enterprise,
                TierName: "Enterprise",
                Entitlements: Entitlements.Enterprise());
        }
        else
        {
            var license = await manager.LoadLicenseAsync().ConfigureAwait(false);
            // Cancellation is checked only after the load completes; the load itself is not given
            // the token.
            cancellationToken.ThrowIfCancellationRequested();

            var utcNow = DateTime.UtcNow;
            var isPro = LicenseManager.IsActiveProLicense(license, utcNow);
            if (isPro)
            {
                // An active license marked Enterprise keeps that tier; every other active license
                // maps to Pro.
                var tier = license?.LicenseType == LicenseType.Enterprise ? LicenseType.Enterprise : LicenseType.Pro;
                var entitlements = tier == LicenseType.Enterprise ? Entitlements.Enterprise() : Entitlements.Pro();
                snapshot = new LicenseSnapshot(IsPaid: true, Tier: tier, TierName: tier.ToString(), Entitlements: entitlements);
            }
            else
            {
                snapshot = LicenseSnapshot.Free();
            }
        }

        // The counter is reset only for non-free tiers, so a refresh that stays on Free keeps the
        // files already used.
        lock (_gate)
        {
            _snapshot = snapshot;
            if (snapshot.Tier != LicenseType.Free)
            {
                _freeFilesConsumed = 0;
            }
        }
    }

    public bool IsEnterprise => Current.Tier == LicenseType.Enterprise;

    public bool IsPaid => Current.IsPaid;

    public Entitlements Entitlements => Current.Entitlements;

    public bool TryEnsurePaid(out ProblemDetailsLike problem)
    {
        if (Current.IsPaid)
        {
            // A default problem has null code and message and is only meaningful when the method
            // returns false.
            problem = default;
            return true;
        }

        problem = new ProblemDetailsLike(
            Code: "license_required",
            Message: "This operation requires a Pro or Enterprise license. Activate a license in BelbeToMD, then restart the local API.");
        return false;
    }

    /// <summary>
    /// Free tier may create at most <see cref="Entitlements.MaxFilesPerSession"/> diagram contexts per API process.
    /// Returns how many file bindings may be added for this request (0 or more).
    /// </summary>
    public bool TryReserveFiles(int requestedCount, out int allowedCount, out ProblemDetailsLike problem)
    {
        // Zero or negative counts are rejected before any limit or counter is consulted.
        if (requestedCount <= 0)
        {
            allowedCount = 0;
            problem = new ProblemDetailsLike(
                Code: "invalid_request",
                Message: "File count must be positive.");
            return false;
        }

        var snapshot = Current;
        var limit = snapshot.Entitlements.MaxFilesPerSession;
        // A null limit means unlimited: the whole request is allowed and nothing is counted.
        if (limit is null)
        {
            allowedCount = requestedCount;
            problem = default;
            return true;
        }

        lock (_gate)
        {
            // Example: limit 3, consumed 2, request 5 gives remaining 1, allowed 1 and consumed 3;
            // the next request finds remaining 0 and gets free_tier_limit. Max keeps remaining at
            // zero if consumption ever exceeds the limit.
            var remaining = Math.Max(0, limit.Value - _freeFilesConsumed);
            if (remaining <= 0)
            {
                allowedCount = 0;
                problem = new ProblemDetailsLike(
                    Code: "free_tier_limit",
                    Message: $"Free tier allows {limit.Value} files per API session. Limit reached. Upgrade to Pro or Enterprise for unlimited files.");
                return false;
            }

            allowedCount = Math.Min(requestedCount, remaining);
            _freeFilesConsumed += allowedCount;
            problem = default;
            return true;
        }
    }

    public int FreeFilesRemaining
    {
        get
        {
            var snapshot = Current;
            var limit = snapshot.Entitlements.MaxFilesPerSession;
            if (limit is null)
            {
                // int.MaxValue stands for no limit when the entitlements set none.
                return int.MaxValue;
            }

            lock (_gate)
            {
                return Math.Max(0, limit.Value - _freeFilesConsumed);
            }
        }
    }
}

public readonly record struct LicenseSnapshot(
    bool IsPaid,
    LicenseType Tier,
    string TierName,
    Entitlements Entitlements)
{
    /// <summary>
    /// Alias of IsPaid.
    /// </summary>
    public bool IsLicensed => IsPaid;

    public static LicenseSnapshot Free() => new(
        IsPaid: false,
        Tier: LicenseType.Free,
        TierName: "Free",
        Entitlements: Entitlements.Free());
}

public readonly record struct ProblemDetailsLike(string Code, string Message);
