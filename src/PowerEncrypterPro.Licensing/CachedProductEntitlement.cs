using Bralavo.Licensing.Contracts;

namespace PowerEncrypterPro.Licensing;

/// <summary>Cache envelope holding a raw signed licensing document and its last refresh time.</summary>
public sealed record CachedProductEntitlement(
    SignedEntitlement Document,
    DateTimeOffset LastSuccessfulRefreshAtUtc);
