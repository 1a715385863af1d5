/*
 * Checks whether the signed-in Supabase user holds an active tweaker entitlement, fetches an
 * optional promotion and posts analytics events. CheckAsync and SignOutAsync share a cached result
 * (_last, _checkedUser, _checkedAt) and take turns on a single-slot semaphore. Token-bearing calls
 * go through SendAsync, and every JSON body is read by ReadJson. Network and parse failures become
 * fallback results or are ignored.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ellerio.Lite.Account;
sealed class LiteAccount : IDisposable
{
 readonly HttpClient _http;readonly AuthService _auth;readonly ProtectedJsonFile<OfflineSession>_offline;
 readonly EntitlementTokenVerifier _verifier;
 readonly SemaphoreSlim _gate=new(1,1);DateTimeOffset _checkedAt;string _checkedUser;LiteAccess _last=new(false,false,null);
 public LiteAccount(HttpClient http,AuthService auth,string root){_http=http;_auth=auth;_offline=new(Path.Combine(root,"offline.session"),"Ellerio.Lite.Offline.v1");_verifier=new("-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE0jQrn0DHMoS23OJchGSgs5gEXygK\nUbCpoEXt3y0HrzCIaWtRf5dW286QTn6CbzjTnL1KDqtE4tlWACb1ZMSE7Q==\n-----END PUBLIC KEY-----");}
 public async Task<LiteAccess>CheckAsync(bool force=false){
  // Holding _gate for the whole check stops concurrent callers from racing on the cached fields. A
  // caught failure returns new(true,true,_last.OwnsFull) without updating the cache, so the next
  // call goes online again.
  await _gate.WaitAsync();try{
  AccountUser u=_auth.State.User;if(u==null)return _last=new(false,false,null);
  // Same user id and a check younger than OnlineRefresh returns _last with no request; force or a
  // different user always goes online.
  DateTimeOffset now=DateTimeOffset.UtcNow;if(!force&&_checkedUser==u.Id&&now-_checkedAt<LiteConfig.OnlineRefresh)return _last;
  using HttpResponseMessage? session=await SendAsync(HttpMethod.Get,"auth/v1/user");
  // No token or a non-success user lookup falls back to CheckExistingAccount, whose result is not
  // remembered.
  if(session?.IsSuccessStatusCode!=true)return await CheckExistingAccount(u.Id);
  using JsonDocument user=await ReadJson(session);
  using HttpResponseMessage? response=await SendAsync(HttpMethod.Get,"rest/v1/entitlements?product=eq.tweaker&select=status");
  if(response?.IsSuccessStatusCode!=true)return Remember(u.Id,new(true,false,null));
  using JsonDocument d=await ReadJson(response);
  // True when any row has status "active"; an empty array gives false. A row without status throws
  // KeyNotFoundException, which the filter below catches.
  LiteAccess access=new(true,false,d.RootElement.EnumerateArray().Any(item=>item.GetProperty("status").GetString()=="active"));
  return Remember(u.Id,access);
  }catch(Exception ex)when(ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or KeyNotFoundException){return new(true,true,_last.OwnsFull);}finally{_gate.Release();}
 }
 /// <summary>
 /// Repeats the user lookup and also requires that the server's id and the current AuthService user
 /// both equal userId; a mismatch or failure yields new(false,false,null).
 /// </summary>
 async Task<LiteAccess>CheckExistingAccount(string userId){
  using HttpResponseMessage? session=await SendAsync(HttpMethod.Get,"auth/v1/user");
  if(session?.IsSuccessStatusCode!=true)return new(false,false,null);
  using JsonDocument user=await ReadJson(session);
  if(user.RootElement.GetProperty("id").GetString()!=userId||_auth.State.User?.Id!=userId)return new(false,false,null);
  using HttpResponseMessage? response=await SendAsync(HttpMethod.Get,"rest/v1/entitlements?product=eq.tweaker&select=status");
  if(response?.IsSuccessStatusCode!=true)return new(true,false,null);
  using JsonDocument d=await ReadJson(response);
  return new(true,false,d.RootElement.EnumerateArray().Any(item=>item.GetProperty("status").GetString()=="active"));
 }
 /// <summary>
 /// Requests the promotion without a bearer token. The result is null unless enabled is JSON true,
 /// expires_at is null or a parseable future time, header, body and button are 1–72, 1–180 and 1–40
 /// characters, and the url passes ApprovedUrl.
 /// </summary>
 public async Task<Promotion?>GetPromotionAsync(string language){
  try{
  using HttpResponseMessage response=await _http.GetAsync("functions/v1/lite-promotion?language="+Uri.EscapeDataString(language),HttpCompletionOption.ResponseHeadersRead);
  if(!response.IsSuccessStatusCode)return null;
  using JsonDocument document=await ReadJson(response);JsonElement p=document.RootElement;
  if(p.GetProperty("enabled").ValueKind!=JsonValueKind.True)return null;
  JsonElement expires=p.GetProperty("expires_at");if(expires.ValueKind!=JsonValueKind.Null&&(!expires.TryGetDateTimeOffset(out var moment)||moment<=DateTimeOffset.UtcNow))return null;
  string?header=p.GetProperty("header").GetString(),body=p.GetProperty("body").GetString(),button=p.GetProperty("button").GetString();
  return header is {Length:>0 and <=72}&&body is {Length:>0 and <=180}&&button is {Length:>0 and <=40}&&ApprovedUrl(p.GetProperty("url").GetString(),out Uri? url)?new(header,body,button,url!):null;
  }catch(Exception ex)when(ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or KeyNotFoundException){return null;}}
 /// <summary>
 /// Accepts only an absolute https URL on the default port, with no user info, whose host is one of
 /// the two listed names; an explicit :8443 or a user@ prefix is rejected.
 /// </summary>
 public static bool ApprovedUrl(string? address,out Uri? uri)=>Uri.TryCreate(address,UriKind.Absolute,out uri)&&uri.Scheme=="https"&&uri.IsDefaultPort&&uri.UserInfo.Length==0&&uri.IdnHost is "vendor.example" or "www.vendor.example";
 public async Task SendAnalyticsAsync(string eventName){try{using HttpResponseMessage _=await SendAsync(HttpMethod.Post,"functions/v1/lite-analytics",JsonContent.Create(new{@event=eventName}));}catch(Exception ex)when(ex is HttpRequestException or TaskCanceledException){}}
 /// <summary>
 /// Clears the protected offline file and the cached result before delegating to AuthService, so a
 /// later CheckAsync cannot reuse the previous user's access.
 /// </summary>
 public async Task SignOutAsync(){await _gate.WaitAsync();try{_offline.Clear();_last=new(false,false,null);_checkedUser=null;await _auth.SignOutAsync();}finally{_gate.Release();}}
 LiteAccess Remember(string user,LiteAccess access){_checkedUser=user;_checkedAt=DateTimeOffset.UtcNow;return _last=access;}
 /// <summary>
 /// Returns null without sending when AuthService has no access token; callers treat null like a
 /// failed status.
 /// </summary>
 async Task<HttpResponseMessage?>SendAsync(HttpMethod method,string path,HttpContent content=null){
  using HttpRequestMessage request=new(method,path){Content=content};
  string?token=await _auth.GetAccessTokenAsync();if(token==null)return null;request.Headers.Authorization=new("Bearer",token);
  return await _http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead);
 }
 static async Task<JsonDocument>ReadJson(HttpResponseMessage response){
  using CancellationTokenSource timeout=new(TimeSpan.FromSeconds(10));await response.Content.LoadIntoBufferAsync(32768,timeout.Token);
  byte[]bytes=await response.Content.ReadAsByteArrayAsync(timeout.Token);return JsonDocument.Parse(bytes);
 }
 public void Dispose(){_verifier.Dispose();_gate.Dispose();}
}
