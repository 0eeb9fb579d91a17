/*
 * Immutable value carrying a request id, timestamp and signature, all as strings.
 */
using LELTAR.NAV;

public readonly record struct RequestAuth( string RequestId, string Timestamp, string RequestSignature );
