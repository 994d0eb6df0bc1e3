/*
 * Names a signing algorithm and parameter set, and record equality makes profile comparisons
 * value-based.
 */
namespace Catalog.HybridCrypto;

public sealed record SigningProfile(string Algorithm, string ParameterSet);
