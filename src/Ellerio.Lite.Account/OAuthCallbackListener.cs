/*
 * Receives the OAuth redirect on a loopback TCP port, handling just enough HTTP/1.x itself. Start
 * binds the port, WaitAsync accepts connections one after another until one carries a usable
 * callback, and Dispose stops the listener. Each connection is read up to its blank line, its
 * request target is parsed against the expected path, and a CallbackPage response is written
 * before the client is closed.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Ellerio.Lite.Account;

/// <summary>Authorization-code or error response returned by the identity provider.</summary>
public sealed record OAuthCallback(string? Code, string? Error, string? ErrorDescription);

public sealed class CallbackPortInUseException:InvalidOperationException
{
 public CallbackPortInUseException(int port,Exception inner):base($"Port {port} is in use by another program, so the sign-in cannot receive its answer.",inner){}
}

/// <summary>
/// A temporary 127.0.0.1 loopback receiver suitable for OAuth desktop flows.
/// </summary>
public sealed class OAuthCallbackListener:IDisposable
{
 const int MaxRequestBytes=16_384;
 readonly TcpListener _listener;
 readonly string _path;
 readonly int _port;

 OAuthCallbackListener(TcpListener listener,int port,string path)
 {
  _listener=listener;_port=port;_path=path;
 }

 public static OAuthCallbackListener Start(int port,string path)
 {
  // ExclusiveAddressUse keeps other sockets from sharing the port; a bind refused as in use or
  // access denied surfaces as CallbackPortInUseException.
  TcpListener listener=new(IPAddress.Loopback,port){ExclusiveAddressUse=true};
  try
  {
   listener.Start(backlog:4);
   return new(listener,port,path);
  }
  catch(SocketException ex) when(ex.SocketErrorCode is SocketError.AccessDenied or SocketError.AddressAlreadyInUse)
  {
   throw new CallbackPortInUseException(port,ex);
  }
 }

 public async Task<OAuthCallback> WaitAsync(TimeSpan timeout,CancellationToken ct)
 {
  using CancellationTokenSource deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);
  // Only expiry of this timeout becomes TimeoutException; cancellation of the caller's token
  // propagates as OperationCanceledException.
  deadline.CancelAfter(timeout);
  try
  {
   while(true)
   {
    using TcpClient client=await _listener.AcceptTcpClientAsync(deadline.Token);
    // A null result (wrong path, no code or error, malformed request, failed read) keeps the loop
    // accepting further connections.
    OAuthCallback? callback=await HandleAsync(client,deadline.Token);
    if(callback is not null)return callback;
   }
  }
  catch(OperationCanceledException) when(!ct.IsCancellationRequested)
  {
   throw new TimeoutException("The sign-in in the browser was not completed in time.");
  }
 }

 async Task<OAuthCallback?> HandleAsync(TcpClient client,CancellationToken ct)
 {
  try
  {
   await using NetworkStream stream=client.GetStream();
   using CancellationTokenSource requestTimeout=CancellationTokenSource.CreateLinkedTokenSource(ct);
   // Each connection gets its own ten seconds, so one stalled connection cannot use up the whole
   // wait.
   requestTimeout.CancelAfter(TimeSpan.FromSeconds(10));
   string? target=await ReadRequestTargetAsync(stream,requestTimeout.Token);
   OAuthCallback? callback=target is null?null:Parse(target,_path);
   await RespondAsync(stream,callback,requestTimeout.Token);
   return callback;
  }
  catch(Exception ex) when(ex is IOException or SocketException || ex is OperationCanceledException && !ct.IsCancellationRequested)
  {
   // A browser preconnect or an expired request must not end the
   // listener before the real browser callback arrives.
   return null;
  }
 }

 /// <summary>
 /// Reads until the blank line ending the headers, the end of the stream, or 16384 bytes, whichever
 /// comes first.
 /// </summary>
 static async Task<string?>ReadRequestTargetAsync(NetworkStream stream,CancellationToken ct)
 {
  byte[] buffer=new byte[MaxRequestBytes];
  int length=0;
  while(length<buffer.Length)
  {
   int read=await stream.ReadAsync(buffer.AsMemory(length),ct);
   if(read==0)break;
   length+=read;
   if(Encoding.ASCII.GetString(buffer,0,length).Contains("\r\n\r\n",StringComparison.Ordinal))break;
  }
  string[] parts=Encoding.ASCII.GetString(buffer,0,length).Split("\r\n",2)[0].Split(' ');
  // "GET /callback?code=abc HTTP/1.1" yields "/callback?code=abc"; a POST, HTTP/2, or a line
  // without exactly three space-separated parts yields null.
  return parts is [{ } method,{ } target,{ } version] && method=="GET" && version.StartsWith("HTTP/1.",StringComparison.Ordinal)?target:null;
 }

 internal static OAuthCallback? Parse(string target,string path)
 {
  int separator=target.IndexOf('?');
  // The part before '?' must equal the expected path exactly, case included.
  if(!string.Equals(separator<0?target:target[..separator],path,StringComparison.Ordinal))return null;
  NameValueCollection query=HttpUtility.ParseQueryString(separator<0?"":target[(separator+1)..]);
  string? code=query["code"],error=query["error"]??query["error_code"];
  if(string.IsNullOrEmpty(code)&&string.IsNullOrEmpty(error))return null;
  // A code over 512 characters or containing whitespace rejects the whole callback, even if an
  // error is also present.
  if(code is not null&&(code.Length>512||code.Any(char.IsWhiteSpace)))return null;
  return new(code,error,query["error_description"]);
 }

 static async Task RespondAsync(NetworkStream stream,OAuthCallback? callback,CancellationToken ct)
 {
  // Status line, page and Content-Security-Policy all follow the callback kind; Content-Length
  // counts bytes of the UTF-8 body.
  CallbackPageKind kind=CallbackPage.For(callback);
  byte[]body=Encoding.UTF8.GetBytes(CallbackPage.Html(kind));
  string header="HTTP/1.1 "+CallbackPage.Status(kind)+"\r\n"
   +"Content-Type: text/html; charset=utf-8\r\n"
   +$"Content-Length: {body.Length}\r\n"
   +"Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\n"
   +"Content-Security-Policy: "+CallbackPage.ContentSecurityPolicy(kind)+"\r\n"
   +"Referrer-Policy: no-referrer\r\nConnection: close\r\n\r\n";
  await stream.WriteAsync(Encoding.ASCII.GetBytes(header),ct);
  await stream.WriteAsync(body,ct);
 }

 public void Dispose()=>_listener.Stop();
 public override string ToString()=>$"OAuthCallbackListener(127.0.0.1:{_port}{_path})";
}
