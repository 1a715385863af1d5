namespace Ellerio.Lite.Account;

/// <summary>
/// Public profile projection returned by Supabase Auth. This deliberately contains no service role,
/// OAuth provider tokens, license payload, HWID, or an entitlement decision derived from local state.
/// </summary>
public sealed record AccountUser(string Id,string? Email,string? DisplayName,string? AvatarUrl,string? Provider);

/// <summary>
/// In-memory Supabase Auth session. It is a bearer credential: the UI may use its account summary, but
/// persistence must encrypt it with DPAPI and callers must never write its tokens to logs.
/// </summary>
public sealed record AccountSession(string AccessToken,string RefreshToken,DateTimeOffset ExpiresAt,AccountUser User)
{
 /// <summary>
 /// True once the session is within margin of expiry, e.g. a 60 second margin is true from 60
 /// seconds before ExpiresAt.
 /// </summary>
 public bool ExpiresWithin(TimeSpan margin)=>DateTimeOffset.UtcNow+margin>=ExpiresAt;
 /// <summary>
 /// Prints only the user id and expiry so logging the session never exposes its tokens.
 /// </summary>
 public override string ToString()=>$"AccountSession({User.Id}, expires {ExpiresAt:u})";
}
