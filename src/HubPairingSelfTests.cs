/*
 * Runs self-tests of hub pairing and the hub source client against FakeHub, a loopback HTTP and
 * WebSocket server that lives inside the process. FakeHub serves each accepted connection on its
 * own long-running task. It parses one request head and body, records the request in a shared
 * list, and answers through the test's swappable Handler delegate. A WebSocket upgrade instead
 * feeds complete text messages into a blocking queue that Receive reads. Tests set Handler before
 * calling HubSourceClient, then inspect Requests, received messages, thrown exceptions, client
 * status and log text written since a recorded offset. FakeHub must be disposed so the default web
 * proxy and UI language it replaced are restored.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BelreTo {
 // Ersetzt den WelriNex-Hub in den Selbsttests: HTTP/WebSocket-Gegenstelle nur auf Loopback, die jede Anfrage aufzeichnet
 // und über den Handler des Tests antwortet. Solange sie läuft, ist der Umgebungsproxy aus und die Oberfläche deutsch.
 internal sealed class FakeHub:IDisposable{
  /// <summary>
  /// Recorded request. Expected holds the parsed Content-Length and Received counts body bytes
  /// actually read. Dropped is set when the stream ended or failed before Expected bytes arrived,
  /// and Complete is its opposite once reading has finished. Header returns null for absent names
  /// and matches them case-insensitively.
  /// </summary>
  internal sealed class Request{
   public string Method,Path;
   public readonly Dictionary<string,string> Headers=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
   public byte[] Body=new byte[0];
   public long Expected,Received;
   public bool Complete,Dropped;
   public string Text{get{return Encoding.UTF8.GetString(Body);}}
   public string Header(string name){string value;return Headers.TryGetValue(name,out value)?value:null;}
  }
  /// <summary>
  /// Answer from Handler. A null body becomes empty. Close makes Serve end the connection without
  /// writing any status line, which simulates a hub that hangs up.
  /// </summary>
  internal sealed class Reply{
   public int Status;public string Body;public bool Close;
   public Reply(int status,string body){Status=status;Body=body??"";}
  }
  /// <summary>
  /// Port 0 lets the system choose a free loopback port, which the constructor reads back after
  /// Start.
  /// </summary>
  readonly TcpListener _listener=new TcpListener(IPAddress.Loopback,0);
  readonly List<Request> _requests=new List<Request>();
  readonly List<TcpClient> _clients=new List<TcpClient>();
  /// <summary>
  /// Complete client WebSocket text messages, in arrival order, taken by Receive.
  /// </summary>
  readonly BlockingCollection<string> _messages=new BlockingCollection<string>();
  /// <summary>
  /// Guards _socket and serializes all stream writes, so Send from the test thread and pong or
  /// close frames from the reader task cannot interleave bytes.
  /// </summary>
  readonly object _sendSync=new object();
  /// <summary>
  /// The process-wide proxy and language are captured here at construction and put back by Dispose.
  /// </summary>
  readonly IWebProxy _proxy=WebRequest.DefaultWebProxy;
  readonly string _language=UiText.Language;
  /// <summary>
  /// Most recently upgraded WebSocket stream. While it is null, Frame writes nothing.
  /// </summary>
  Stream _socket;
  /// <summary>
  /// Tests may replace this at any time. Serve reads it only after a request body is complete, so a
  /// change affects requests that finish later.
  /// </summary>
  public Func<Request,Reply> Handler=request=>new Reply(404,"{}");
  public readonly int Port;
  public string BaseUrl{get{return "http://127.0.0.1:"+Port;}}
  public FakeHub(){
   WebRequest.DefaultWebProxy=null;UiText.Language="de";
   // LocalEndpoint reports the assigned port only after Start.
   _listener.Start();Port=((IPEndPoint)_listener.LocalEndpoint).Port;
   Task.Factory.StartNew(Accept,TaskCreationOptions.LongRunning);
  }
  /// <summary>
  /// Returns a copy so callers can enumerate it while serving tasks keep adding requests.
  /// </summary>
  public List<Request> Requests{get{lock(_requests)return new List<Request>(_requests);}}
  /// <summary>
  /// Ordinal prefix match, so a path with a query or extra segments still counts; for example
  /// "/ws/telemetry/source?x=1" matches "/ws/telemetry/source".
  /// </summary>
  public List<Request> RequestsTo(string path){return Requests.FindAll(request=>request.Path.StartsWith(path,StringComparison.Ordinal));}
  /// <summary>
  /// Waits up to the given milliseconds and returns null if no complete message arrived in time.
  /// </summary>
  public string Receive(int milliseconds){string message;return _messages.TryTake(out message,milliseconds)?message:null;}
  /// <summary>
  /// 0x81 is the FIN bit plus the text opcode.
  /// </summary>
  public void Send(string json){Frame(0x81,Encoding.UTF8.GetBytes(json));}
  /// <summary>
  /// Stopping the listener makes AcceptTcpClient throw, which ends the Accept loop. Closing the
  /// recorded clients ends their open connections.
  /// </summary>
  public void Dispose(){
   _listener.Stop();
   lock(_clients)foreach(TcpClient client in _clients)client.Close();
   WebRequest.DefaultWebProxy=_proxy;UiText.Language=_language;
  }
  void Accept(){
   while(true){
    TcpClient client;
    try{client=_listener.AcceptTcpClient();}catch(Exception){return;}
    lock(_clients)_clients.Add(client);
    Task.Factory.StartNew(()=>Serve(client),TaskCreationOptions.LongRunning);
   }
  }
  /// <summary>
  /// Handles exactly one request per connection. Upgrades go to RunWebSocket and never reach
  /// Handler. Other requests get an optional 100 Continue, a body read up to Content-Length, then
  /// Handler's reply with Connection: close.
  /// </summary>
  void Serve(TcpClient client){
   try{
    using(client){
     NetworkStream stream=client.GetStream();
     Request request=ReadHead(stream);
     // Recorded before the upgrade check, so WebSocket handshakes also appear in Requests.
     lock(_requests)_requests.Add(request);
     if(String.Equals(request.Header("Upgrade"),"websocket",StringComparison.OrdinalIgnoreCase)){RunWebSocket(stream,request);return;}
     // HttpWebRequest may send Expect: 100-continue and wait for this interim response before
     // sending the body.
     if(String.Equals(request.Header("Expect"),"100-continue",StringComparison.OrdinalIgnoreCase))Write(stream,Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
     // A missing or unparsable Content-Length leaves Expected at 0, so no body is read.
     long.TryParse(request.Header("Content-Length")??"0",out request.Expected);
     var body=new MemoryStream();var buffer=new byte[8192];
     while(request.Received<request.Expected){
      int read;
      // Reads at most the remaining expected bytes so nothing past the body is consumed. An
      // IOException is treated like end of stream.
      try{read=stream.Read(buffer,0,(int)Math.Min(buffer.Length,request.Expected-request.Received));}catch(IOException){read=0;}
      // The client closed before sending the full body. The request stays recorded, but Handler is
      // not called.
      if(read<=0){request.Dropped=true;break;}
      body.Write(buffer,0,read);request.Received+=read;
     }
     // Body keeps whatever bytes did arrive, even when the request was dropped.
     request.Body=body.ToArray();request.Complete=!request.Dropped;
     if(request.Dropped)return;
     Reply reply=Handler(request);
     // The connection is disposed without a response, which the client sees as a network failure.
     if(reply.Close)return;
     byte[] content=Encoding.UTF8.GetBytes(reply.Body);
     // Content-Length is the UTF-8 byte count, not the string length; for example "ä" counts as 2.
     Write(stream,Encoding.ASCII.GetBytes("HTTP/1.1 "+reply.Status+" Fake\r\nContent-Type: application/json\r\nContent-Length: "+content.Length+"\r\nConnection: close\r\n\r\n"));
     Write(stream,content);
    }
   }catch(IOException){}catch(ObjectDisposedException){}
  }
  /// <summary>
  /// Reads one byte at a time until the blank line so no body bytes are consumed, casting each byte
  /// to char. The request line is split on spaces into method and path, and the path keeps any
  /// query. Header lines whose colon is missing or at position 0 are skipped, and a repeated header
  /// keeps its last value.
  /// </summary>
  static Request ReadHead(Stream stream){
   var head=new StringBuilder();
   while(!head.ToString().EndsWith("\r\n\r\n",StringComparison.Ordinal)){
    int value=stream.ReadByte();
    if(value<0)throw new IOException("Verbindung vor dem Anfragekopf geschlossen");
    head.Append((char)value);
   }
   // RemoveEmptyEntries drops the empty pieces left by the trailing blank line.
   string[] lines=head.ToString().Split(new[]{"\r\n"},StringSplitOptions.RemoveEmptyEntries);
   string[] start=lines[0].Split(' ');
   var request=new Request{Method=start[0],Path=start[1]};
   for(int i=1;i<lines.Length;i++){int colon=lines[i].IndexOf(':');if(colon>0)request.Headers[lines[i].Substring(0,colon).Trim()]=lines[i].Substring(colon+1).Trim();}
   return request;
  }
  // Beantwortet das Upgrade und setzt danach die maskierten (auch fragmentierten) Textframes des Clients zu Nachrichten zusammen.
  void RunWebSocket(Stream stream,Request request){
   // Sec-WebSocket-Accept is the Base64 SHA-1 of the client key joined with the fixed GUID from
   // the WebSocket standard. Only the first offered subprotocol is echoed: "wf-telemetry-v1, x"
   // answers "wf-telemetry-v1".
   string accept,protocol=request.Header("Sec-WebSocket-Protocol");
   using(SHA1 sha=SHA1.Create())accept=Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(request.Header("Sec-WebSocket-Key")+"258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
   Write(stream,Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: "+accept+"\r\n"+(protocol==null?"":"Sec-WebSocket-Protocol: "+protocol.Split(',')[0].Trim()+"\r\n")+"\r\n"));
   // The stream is published only after the 101 response is written, so Send cannot put a frame
   // ahead of the handshake.
   lock(_sendSync)_socket=stream;
   var message=new MemoryStream();
   while(true){
    // Byte 0 holds FIN in bit 7 and the opcode in the low four bits. Byte 1 holds the mask bit and
    // a 7-bit length.
    byte[] head=ReadExactly(stream,2);
    long length=head[1]&127;
    // Length 126 announces a 16-bit and 127 a 64-bit big-endian length. For example, the bytes
    // 0x01 0x2C give 256 + 44 = 300.
    if(length>=126){byte[] extended=ReadExactly(stream,length==126?2:8);length=0;foreach(byte part in extended)length=(length<<8)|part;}
    // When the mask bit is set, a 4-byte key follows and the payload is XORed with it, cycling by
    // index modulo 4.
    byte[] mask=(head[1]&128)!=0?ReadExactly(stream,4):null;
    byte[] payload=ReadExactly(stream,(int)length);
    if(mask!=null)for(int i=0;i<payload.Length;i++)payload[i]^=mask[i%4];
    int opcode=head[0]&15;
    // A close frame is answered with a close frame carrying the same payload, and the reader ends;
    // Serve's using then closes the connection.
    if(opcode==8){Frame(0x88,payload);return;}
    // A ping is answered with a pong that carries the same payload.
    if(opcode==9){Frame(0x8A,payload);continue;}
    // Opcodes 0 (continuation) and 1 (text) fall through to the buffer; binary and other opcodes
    // are skipped.
    if(opcode>1)continue;
    message.Write(payload,0,payload.Length);
    // Without FIN, more fragments follow. On FIN, the collected bytes are decoded as UTF-8,
    // queued, and the buffer is emptied for the next message.
    if((head[0]&128)==0)continue;
    _messages.Add(Encoding.UTF8.GetString(message.ToArray()));message.SetLength(0);
   }
  }
  /// <summary>
  /// Loops because Read may return fewer bytes than requested. End of stream throws an IOException,
  /// which Serve swallows, ending the connection's task.
  /// </summary>
  static byte[] ReadExactly(Stream stream,int count){
   var data=new byte[count];
   for(int offset=0;offset<count;){int read=stream.Read(data,offset,count-offset);if(read<=0)throw new IOException("WebSocket geschlossen");offset+=read;}
   return data;
  }
  /// <summary>
  /// Server frames are sent unmasked. Payloads under 126 bytes use the 7-bit length and longer ones
  /// the 16-bit extended length; 300 bytes are written as 126, 0x01, 0x2C.
  /// </summary>
  void Frame(int first,byte[] payload){
   var frame=new MemoryStream();
   frame.WriteByte((byte)first);
   if(payload.Length<126)frame.WriteByte((byte)payload.Length);else{frame.WriteByte(126);frame.WriteByte((byte)(payload.Length>>8));frame.WriteByte((byte)payload.Length);}
   frame.Write(payload,0,payload.Length);
   // The whole frame is built first and then written in a single call under the lock.
   lock(_sendSync)if(_socket!=null)Write(_socket,frame.ToArray());
  }
  /// <summary>
  /// Monitor locks are reentrant, so calling Write while Frame already holds _sendSync does not
  /// block.
  /// </summary>
  void Write(Stream stream,byte[] data){lock(_sendSync)stream.Write(data,0,data.Length);}
 }

 internal static class HubPairingSelfTests {
  const string PairPath="/api/v1/telemetry/source/pair",LivePath="/api/v1/telemetry/source/live-link";
  const string Valid="\"ok\":true,\"serverId\":\"tsrv_x\",\"sourceId\":\"tsrc_x\",\"sourceCredential\":\"synthetic\",\"wsUrl\":\"wss://hub.example/ws\"";
  /// <summary>
  /// Failures surface as InvalidOperationException carrying the German message.
  /// </summary>
  static void Assert(bool condition,string message){if(!condition)throw new InvalidOperationException(message);}
  /// <summary>
  /// Invokes the client's Capture method and reads the named public field from the object it
  /// returns; the result is null when Capture returns null.
  /// </summary>
  internal static object Captured(HubSourceClient client,string member){object data=LayerSelfTests.Invoke(client,"Capture");return data==null?null:data.GetType().GetField(member).GetValue(data);}
  /// <summary>
  /// Builds a paired config aimed at the fake hub. serverId needs at least five characters, and
  /// what follows the first five forms the source id: tsrv_w gives tsrc_w.
  /// </summary>
  internal static AppConfig PairedConfig(FakeHub hub,string serverId,string credential){
   var config=new AppConfig{HubEnabled=true,HubServerId=serverId,HubSourceId="tsrc_"+serverId.Substring(5),HubServerName="Testhof",HubSourceKind="app",HubBaseUrl=hub.BaseUrl};
   config.SetHubSourceCredential(credential);
   return config;
  }
  /// <summary>
  /// Live-link reply for the given server. The active URL has surrounding spaces and a mixed-case
  /// host, so LiveLinkLifecycle can check that the client trims and normalizes it.
  /// </summary>
  internal static FakeHub.Reply Live(string serverId,bool active=false){return new FakeHub.Reply(200,"{\"ok\":true,\"active\":"+(active?"true,\"url\":\" https://Hub.Example/telemetrie/live/abc \"":"false")+",\"serverId\":\""+serverId+"\"}");}
  /// <summary>
  /// One square field in the given map, session and revision. Its Id is parsed from number, which
  /// therefore must be numeric.
  /// </summary>
  internal static FieldSnapshot Fields(string mapId,string sessionId,int revision,string number){
   var fields=new FieldSnapshot{MapId=mapId,SessionId=sessionId,Revision=revision};
   fields.Fields.Add(new FieldShape{Id=Int32.Parse(number),Number=number,FarmlandId=7,OwnerFarmId=1,Color=Color.Green,Label=new PointF(.5f,.5f),Center=new PointF(.5f,.5f),
    Points=new[]{new PointF(.4f,.4f),new PointF(.6f,.4f),new PointF(.6f,.6f),new PointF(.4f,.6f)}});
   return fields;
  }
  internal static PoiSnapshot Pois(){
   var pois=new PoiSnapshot{MapId="testMap",SessionId="test-session",Revision=1};
   pois.Points.Add(new PoiData{Id="poi-1",Category="SELLING",Name="Verkauf Nord",HotspotType="SELLING",IconSlice="mapHotspots.tipStation",Position=new PointF(.3f,.2f)});
   return pois;
  }
  internal static LayerCatalog Catalog(string title){
   var layer=new LayerDefinition{Id="VANILLA_GROWTH",Title=title,Group="Vanilla"};
   layer.Classes[1]=new LayerClass{Value=1,FilterValue=1,Title="Wächst",Normal=Color.Green,Blind=Color.Blue,Show=true};
   var catalog=new LayerCatalog{MapId="testMap",SessionId="test-session",Status="ready"};
   catalog.Layers.Add(layer);
   return catalog;
  }
  /// <summary>
  /// Encodes a 16 by 16 single-colour bitmap as PNG bytes.
  /// </summary>
  internal static byte[] Png(){
   using(var bitmap=new Bitmap(16,16))using(var stream=new MemoryStream()){
    using(Graphics graphics=Graphics.FromImage(bitmap))graphics.Clear(Color.OliveDrab);
    bitmap.Save(stream,ImageFormat.Png);return stream.ToArray();
   }
  }
  /// <summary>
  /// Writes a marker line before measuring, then returns the log length as the start offset for
  /// LogSince.
  /// </summary>
  static long LogLength(){AppLog.Write("Selbsttest Hub-Pairing");return new FileInfo(AppLog.LogPath).Length;}
  /// <summary>
  /// FileShare.ReadWrite and FileShare.Delete let the logger keep the file open. The offset is
  /// clamped in case the log is now shorter than when it was measured.
  /// </summary>
  static string LogSince(long offset){
   using(var stream=new FileStream(AppLog.LogPath,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)){
    stream.Seek(Math.Min(offset,stream.Length),SeekOrigin.Begin);
    using(var reader=new StreamReader(stream,Encoding.UTF8))return reader.ReadToEnd();
   }
  }
  /// <summary>
  /// Installs a fixed reply and expects Pair to throw HubPairException. If pairing succeeds
  /// instead, the test fails with the status and body in its message.
  /// </summary>
  static HubPairException PairFails(FakeHub hub,FakeHub.Reply reply){
   hub.Handler=request=>reply;
   try{HubSourceClient.Pair(hub.BaseUrl,"ABCD2345","Testhof","app");}catch(HubPairException exception){return exception;}
   throw new InvalidOperationException("HTTP "+reply.Status+" mit "+reply.Body+" wurde als gültige Kopplung angenommen");
  }
  static HubPairException PairFails(FakeHub hub,int status,string body){return PairFails(hub,new FakeHub.Reply(status,body));}

  internal static void AcceptsCreated(){Accepts(201,"app");}
  internal static void AcceptsOk(){Accepts(200,"dedi");}
  /// <summary>
  /// Checks one successful pairing for the given status and source kind. It verifies the returned
  /// fields (serverId is padded with spaces to test trimming), exactly one JSON POST without
  /// Authorization, the request body fields, and log text that names the status but contains
  /// neither the credential nor the code.
  /// </summary>
  static void Accepts(int status,string kind){
   using(var hub=new FakeHub()){
    hub.Handler=request=>new FakeHub.Reply(status,"{\"ok\":true,\"serverId\":\" tsrv_created \",\"sourceId\":\"tsrc_created\",\"sourceCredential\":\"synthetic-created-credential\",\"wsUrl\":\"wss://hub.example/ws/telemetry/source\",\"protocolVersion\":1}");
    long log=LogLength();
    // The trailing slash on the base URL tests that the request path still comes out exactly as
    // PairPath.
    HubPairResult result=HubSourceClient.Pair(hub.BaseUrl+"/","ABCD2345","Testhof",kind);
    Assert(result.ServerId=="tsrv_created"&&result.SourceId=="tsrc_created"&&result.SourceCredential=="synthetic-created-credential","Kopplungsdaten aus HTTP "+status+" falsch übernommen oder nicht getrimmt");
    Assert(result.ServerName=="Testhof"&&result.ProtocolVersion==1&&result.WsUrl=="wss://hub.example/ws/telemetry/source","Verbindungsname, WebSocket-Adresse oder Protokollversion falsch");
    List<FakeHub.Request> requests=hub.Requests;
    Assert(requests.Count==1&&requests[0].Method=="POST"&&requests[0].Path==PairPath,"Pairing geht nicht genau einmal per POST an "+PairPath);
    Assert((requests[0].Header("Content-Type")??"").StartsWith("application/json",StringComparison.Ordinal)&&requests[0].Header("Authorization")==null,"Pairing sendet kein JSON oder schon einen Authorization-Header");
    var body=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(requests[0].Text);
    // JavaScriptSerializer returns an int for 1, so Equals(…,1) requires a numeric
    // protocolVersion, not the string "1".
    Assert((string)body["pairingCode"]=="ABCD2345"&&(string)body["displayName"]=="Testhof"&&(string)body["sourceKind"]==kind&&(string)body["clientVersion"]==HubSourceClient.ClientVersion&&Equals(body["protocolVersion"],1),
     "Pairing-Anfrage enthält Code, Name, Quellart, Version oder Protokoll nicht korrekt");
    string written=LogSince(log);
    Assert(written.Contains("HTTP-Status: "+status)&&written.Contains("erfolgreich"),"Pairing-Erfolg mit HTTP-Status fehlt im Log");
    Assert(!written.Contains("synthetic-created-credential")&&!written.Contains("ABCD2345"),"Log enthält Credential oder Pairing-Code");
   }
  }

  internal static void RejectsClientAndServerErrors(){
   using(var hub=new FakeHub()){
    // Expected mapping: 400 and 403 are rejected codes and 500 or 503 are server errors. The hub
    // message is filtered: text containing the code (case-insensitively) or the word Credential is
    // blanked, longer text is cut to 240 characters, and control characters are removed.
    HubPairException expired=PairFails(hub,400,"{\"error\":\"Code abgelaufen\"}");
    Assert(expired.Kind==HubPairFailureKind.Rejected&&expired.HttpStatus==400&&expired.ServerMessage=="Code abgelaufen"&&expired.Message=="Pairing-Code wurde vom WelriNex-Hub abgewiesen.","HTTP 400 ist keine Code-Abweisung mit Hubmeldung");
    Assert(PairFails(hub,403,"{\"message\":\"Code abcd2345 ungültig\"}").ServerMessage=="","Hubmeldung mit dem Pairing-Code wird angezeigt");
    Assert(PairFails(hub,403,"{\"error\":\"falsches Credential\"}").ServerMessage=="","Hubmeldung mit 'Credential' wird angezeigt");
    Assert(PairFails(hub,400,"{\"error\":\""+new string('x',300)+"\"}").ServerMessage.Length==240,"Lange Hubmeldung wird nicht auf 240 Zeichen gekürzt");
    Assert(PairFails(hub,400,"{\"error\":\"Zeile\\u0007eins\\ttab\"}").ServerMessage=="Zeileeinstab","Steuerzeichen bleiben in der Hubmeldung");
    HubPairException server=PairFails(hub,500,"{\"error\":\"Wartung\"}");Assert(server.Kind==HubPairFailureKind.Server&&server.HttpStatus==500&&server.Message=="WelriNex-Hub hat einen Serverfehler gemeldet.","HTTP 500 ist kein Serverfehler");
    // The dialog text must start with the matching UI string and name the HTTP status, so 403 and
    // 503 produce different messages.
    string rejectedText=HubSettingsDialog.PairErrorMessage(PairFails(hub,403,"{}")),serverText=HubSettingsDialog.PairErrorMessage(PairFails(hub,503,"{}"));
    Assert(rejectedText.StartsWith(UiText.Get("hubCodeRejected"),StringComparison.Ordinal)&&serverText.StartsWith(UiText.Get("hubServerError"),StringComparison.Ordinal)&&rejectedText!=serverText,"Dialog unterscheidet Code-Abweisung und Serverfehler nicht");
    Assert(rejectedText.Contains(UiText.Get("httpStatus")+"403")&&serverText.Contains(UiText.Get("httpStatus")+"503"),"Dialogtext nennt den HTTP-Status nicht");
   }
  }

  internal static void RejectsInvalidSuccessResponses(){
   // Non-JSON is expected to count as unreadable; everything else here counts as incomplete. That
   // covers an empty body, a missing protocolVersion, ok set to false or to the string "true", a
   // blank serverId, a missing required field, and a version of 2 or the string "1".
   const string unreadable="JSON konnte nicht gelesen werden.",incomplete="Pflichtfelder fehlen oder die Protokollversion ist nicht kompatibel.";
   var cases=new Dictionary<string,string>{{"<html>",unreadable},{"",incomplete},{"{}",incomplete},{"{"+Valid+"}",incomplete},
    {"{"+Valid.Replace("\"ok\":true","\"ok\":false")+",\"protocolVersion\":1}",incomplete},{"{"+Valid.Replace("\"ok\":true","\"ok\":\"true\"")+",\"protocolVersion\":1}",incomplete},
    {"{"+Valid.Replace("\"tsrv_x\"","\"   \"")+",\"protocolVersion\":1}",incomplete}};
   // Renaming a key to "other" removes that required field: for sourceId, "sourceId":"tsrc_x"
   // becomes "other":"tsrc_x".
   foreach(string field in new[]{"sourceId","sourceCredential","wsUrl"})cases.Add("{"+Valid.Replace("\""+field+"\"","\"other\"")+",\"protocolVersion\":1}",incomplete);
   foreach(string protocol in new[]{"2","\"1\""})cases.Add("{"+Valid+",\"protocolVersion\":"+protocol+"}",incomplete);
   using(var hub=new FakeHub()){
    int index=0;
    foreach(KeyValuePair<string,string> entry in cases){
     // The empty body is sent with 204. The other cases alternate between 200 and 201 in
     // enumeration order, so both success codes meet invalid bodies.
     int status=entry.Key.Length==0?204:(index++%2==0?200:201);
     long log=LogLength();
     HubPairException error=PairFails(hub,status,entry.Key);
     Assert(error.Kind==HubPairFailureKind.InvalidResponse&&error.HttpStatus==status&&error.TechnicalDetail==entry.Value,"Ungültige 2xx-Antwort nicht erkannt: "+entry.Key);
     string written=LogSince(log);
     Assert(written.Contains(entry.Value==unreadable?"ungültige 2xx-Antwort":"unvollständige 2xx-Antwort")&&!written.Contains("erfolgreich"),"Log nennt die ungültige Antwort nicht: "+entry.Key);
    }
    // A final valid reply shows the earlier failures left no state that blocks a later pairing.
    hub.Handler=request=>new FakeHub.Reply(200,"{"+Valid+",\"protocolVersion\":1}");
    Assert(HubSourceClient.Pair(hub.BaseUrl,"ABCD2345","Testhof","app").SourceId=="tsrc_x","Vollständige Antwort wird nach den Fehlerfällen abgelehnt");
   }
  }

  internal static void SeparatesNetworkFailureAndBuildsWssEndpoint(){
   using(var hub=new FakeHub()){
    // Binding and immediately stopping a listener yields a loopback port with nothing listening,
    // so the connection attempt is refused.
    var closed=new TcpListener(IPAddress.Loopback,0);
    closed.Start();int port=((IPEndPoint)closed.LocalEndpoint).Port;closed.Stop();
    HubPairException refused=null;
    try{HubSourceClient.Pair("http://127.0.0.1:"+port,"ABCD2345","Testhof","app");}catch(HubPairException exception){refused=exception;}
    Assert(refused!=null&&refused.Kind==HubPairFailureKind.Network&&refused.HttpStatus==0&&refused.Message=="WelriNex-Hub nicht erreichbar."&&refused.TechnicalDetail=="Verbindungsaufbau fehlgeschlagen."&&refused.InnerException is WebException,
     "Geschlossener Port ist kein Netzwerkfehler");
    // With Close set, the fake hub reads the full body and then hangs up without a status line.
    // Complete on the first recorded request confirms the body arrived before the drop.
    HubPairException dropped=PairFails(hub,new FakeHub.Reply(0,""){Close=true});
    Assert(dropped.Kind==HubPairFailureKind.Network&&dropped.HttpStatus==0&&dropped.InnerException is WebException&&hub.Requests[0].Complete,"Vom Hub ohne Antwort geschlossene Verbindung ist kein Netzwerkfehler");
   }
   // NetworkDetail is non-public and is reached by reflection. The tested statuses map to separate
   // DNS, TLS and timeout texts, and both TLS statuses share one text.
   MethodInfo detail=typeof(HubSourceClient).GetMethod("NetworkDetail",BindingFlags.Static|BindingFlags.NonPublic);
   Func<WebExceptionStatus,string> text=status=>(string)detail.Invoke(null,new object[]{status});
   Assert(text(WebExceptionStatus.NameResolutionFailure)=="DNS-Auflösung fehlgeschlagen."&&text(WebExceptionStatus.TrustFailure)=="TLS-Verbindung fehlgeschlagen."&&
    text(WebExceptionStatus.SecureChannelFailure)=="TLS-Verbindung fehlgeschlagen."&&text(WebExceptionStatus.Timeout)=="Zeitüberschreitung.","Netzwerkfehler werden nicht nach DNS, TLS und Zeit getrennt");
   // The WebSocket endpoint maps https to wss and http to ws, keeps host and port, and replaces
   // any path and query of the hub address with /ws/telemetry/source.
   Assert(HubSourceClient.SourceWebSocketUri("https://hub.example").AbsoluteUri=="wss://hub.example/ws/telemetry/source"&&HubSourceClient.SourceWebSocketUri("https://hub.example/base/?q=1").AbsoluteUri=="wss://hub.example/ws/telemetry/source"&&
    HubSourceClient.SourceWebSocketUri("http://127.0.0.1:8080").AbsoluteUri=="ws://127.0.0.1:8080/ws/telemetry/source","WebSocket-Adresse wird nicht aus der Hub-Adresse abgeleitet");
   // Normalize is expected to replace a stored foreign hub address with ReleaseHubBaseUrl.
   var config=new AppConfig{HubBaseUrl="https://www.farmhub.example"};LayerSelfTests.Invoke(config,"Normalize");
   Assert(config.HubBaseUrl==HubSourceClient.ReleaseHubBaseUrl,"Gespeicherte Konfiguration lenkt den Hub auf eine andere Adresse");
  }

  /// <summary>
  /// Publishes the same telemetry snapshot repeatedly while watching _featuresJson and
  /// _changeSequence. Map data that arrives later must raise the sequence, while identical data
  /// must not. Fields from another session or map must stay out, and bales or a new layer catalog
  /// must rebuild the features.
  /// </summary>
  internal static void RefreshesFeaturesLoadedAfterFirstTelemetry(){
   TelemetrySnapshot snapshot=LayerSelfTests.Snapshot(10);
   Func<HubSourceClient,string> features=client=>(string)LayerSelfTests.Field(client,"_featuresJson");
   Func<HubSourceClient,long> change=client=>(long)LayerSelfTests.Field(client,"_changeSequence");
   using(var client=new HubSourceClient(new AppConfig())){
    client.Publish(snapshot,null,null);
    Assert(!features(client).Contains("\"number\":\"82\""),"Features enthalten Felder, bevor fields.xml geladen ist");
    long before=change(client);
    // Captured Features from before the map data, compared later to prove the hub payload changed
    // too.
    string captured=(string)Captured(client,"Features");
    FieldSnapshot fields=Fields("testMap","test-session",1,"82");
    PoiSnapshot pois=Pois();
    client.Publish(snapshot,fields,pois);
    Assert(features(client).Contains("\"number\":\"82\"")&&features(client).Contains("Verkauf Nord"),"Später geladene Felder und POIs fehlen bei gleicher Telemetrie-Sequence");
    Assert(change(client)>before&&(string)Captured(client,"Features")!=captured,"Später geladene Kartendaten lösen keine Hub-Aktualisierung aus");
    before=change(client);
    client.Publish(snapshot,fields,pois);
    Assert(change(client)==before,"Unveränderte Daten erzeugen eine Hub-Aktualisierung");
    // The session id differs in the first call and the map id in the second. Each call also uses a
    // higher revision, so only the mismatch can explain why the fields are ignored.
    client.Publish(snapshot,Fields("testMap","alte-sitzung",2,"99"),pois);
    client.Publish(snapshot,Fields("andereMap","test-session",3,"98"),pois);
    Assert(!features(client).Contains("\"number\":\"99\"")&&!features(client).Contains("\"number\":\"98\""),"Felder einer fremden Sitzung oder Karte gelangen zum Hub");
    var bales=new BaleSnapshot{MapId="testMap",SessionId="test-session",Revision=1};
    bales.Bales.Add(new BaleData{Id="bale-1",IconSlice="mapHotspots.other",FillType="Strohballen",OwnerFarmId=1,Position=new PointF(.7f,.7f)});
    // Republishing without bales sets the baseline, so the following bale publish alone must cause
    // the change.
    client.Publish(snapshot,fields,pois);
    before=change(client);
    client.Publish(snapshot,fields,pois,bales);
    Assert(features(client).Contains("Strohballen")&&change(client)>before,"Später geladene Ballen fehlen");
    client.SetLayerCatalog(Catalog("Wachstum"));
    // A null _featureKey after SetLayerCatalog is what makes the next Publish rebuild the features
    // even though its inputs are unchanged.
    Assert(LayerSelfTests.Field(client,"_featureKey")==null,"Neuer Layerkatalog setzt den Feature-Stand nicht zurück");
    before=change(client);
    client.Publish(snapshot,fields,pois,bales);
    Assert(LayerSelfTests.Field(client,"_featureKey")!=null&&change(client)>before&&((string)Captured(client,"LayerCatalog")).Contains("\"title\":\"Wachstum\""),"Nach neuem Layerkatalog werden die Features nicht neu aufgebaut");
   }
  }

  /// <summary>
  /// Without game telemetry, the client must query the live link once and then open the WebSocket
  /// with the bearer credential and subprotocol. It must send only source.idle and stay waiting. A
  /// snapshot without an overview map must still send nothing, and EndSession must clear the
  /// captured data.
  /// </summary>
  internal static void WaitsForTelemetryBeforeWebSocket(){
   using(var hub=new FakeHub()){
    hub.Handler=request=>request.Path==LivePath?Live("tsrv_w"):new FakeHub.Reply(204,"");
    using(var client=new HubSourceClient(PairedConfig(hub,"tsrv_w","wait-credential"))){
     Assert(LayerSelfTests.Invoke(client,"Capture")==null,"Neuer Client hat schon Snapshot-Nutzdaten");
     // Toggling the stale flag must not create a payload while no snapshot exists.
     client.SetTelemetryStale(true);client.SetTelemetryStale(false);
     Assert(LayerSelfTests.Invoke(client,"Capture")==null,"Veraltet-Markierung erzeugt ohne Spiel Nutzdaten");
     client.Start();
     // Allows up to 8 seconds for the live-link request and the handshake before the first
     // message.
     string first=hub.Receive(8000);
     Assert(first!=null&&first.StartsWith("{\"type\":\"source.idle\",\"protocol\":1,\"runtimeId\":\"trun_",StringComparison.Ordinal),"Erste Nachricht ohne Spiel ist nicht source.idle: "+first);
     Assert(hub.RequestsTo(LivePath).Count==1,"Live-Link wird vor der Leerlaufverbindung nicht abgefragt");
     // The handshake's headers show that authentication and the subprotocol travel with the
     // upgrade request.
     FakeHub.Request upgrade=hub.RequestsTo("/ws/telemetry/source")[0];
     Assert(upgrade.Header("Authorization")=="Bearer wait-credential"&&(upgrade.Header("Sec-WebSocket-Protocol")??"").Contains("wf-telemetry-v1"),"WebSocket meldet sich nicht mit Credential und Unterprotokoll an");
     hub.Send("{\"type\":\"hub.ready\"}");
     Assert(LayerSelfTests.Pump(()=>client.Status=="Gekoppelt · warte auf Telemetrie",3),"Status nach hub.ready ohne Spiel falsch: "+client.Status);
     // A second of silence confirms the idle connection sends nothing further.
     Assert(hub.Receive(1000)==null,"Ohne Spiel werden weitere Nachrichten gesendet");
     client.Publish(LayerSelfTests.Snapshot(10),null,null);
     Assert(LayerSelfTests.Invoke(client,"Capture")!=null&&Captured(client,"Overview")==null,"Telemetrie ohne Übersichtskarte falsch erfasst");
     Assert(hub.Receive(1500)==null&&client.Status=="Gekoppelt · warte auf Telemetrie","Ohne Übersichtskarte wird ein Snapshot gesendet");
     client.EndSession();
     Assert(LayerSelfTests.Invoke(client,"Capture")==null&&LayerSelfTests.Field(client,"_stateJson")==null,"Sitzungsende lässt Snapshot-Nutzdaten zurück");
     client.Stop();
     // A single upgrade in total shows no reconnect happened during the test.
     Assert(hub.RequestsTo("/ws/telemetry/source").Count==1&&hub.RequestsTo("/api/v1/telemetry/source/overview/").Count==0,"Ohne Spiel wurde neu verbunden oder eine Karte übertragen");
    }
   }
  }

  internal static void LiveLinkLifecycle(){
   using(var hub=new FakeHub()){
    // Queued replies answer GET, POST, GET and DELETE in that order. The lock is needed because
    // Serve calls Handler from separate tasks.
    var replies=new Queue<FakeHub.Reply>(new[]{Live("tsrv_l"),Live("tsrv_l",true),Live("tsrv_l",true),Live("tsrv_l")});
    hub.Handler=request=>{lock(replies)return replies.Dequeue();};
    AppConfig config=PairedConfig(hub,"tsrv_l","live-credential");
    using(var client=new HubSourceClient(config))
    using(var dialog=new HubSettingsDialog(config,client,false,"",null,false,"",enabled=>"",true)){
     HubLiveLinkState before=client.GetLiveLink(),created=client.CreateLiveLink(),again=client.GetLiveLink(),revoked=client.RevokeLiveLink();
     List<FakeHub.Request> requests=hub.Requests;
     Assert(String.Join(",",requests.ConvertAll(request=>request.Method))=="GET,POST,GET,DELETE","Live-Link-Anfragen in falscher Reihenfolge oder Methode");
     foreach(FakeHub.Request request in requests)
      Assert(request.Path==LivePath&&request.Header("Authorization")=="Bearer live-credential"&&request.Header("Accept")=="application/json"&&(request.Method=="GET"||request.Header("Content-Length")=="0"),"Live-Link-Anfrage ohne Pfad, Credential, Accept oder leeren Körper");
     const string url="https://hub.example/telemetrie/live/abc";
     Assert(!before.Active&&before.Url==""&&before.ServerId=="tsrv_l","Inaktiver Live-Link falsch gelesen");
     Assert(created.Active&&created.Url==url&&again.Active&&again.Url==created.Url,"Erstellter Live-Link fehlt oder ändert sich beim erneuten Abruf");
     Assert(!revoked.Active&&revoked.Url=="","Widerrufener Live-Link bleibt aktiv");
     var address=(TextBox)dialog.Controls.Find("LiveLinkAddress",true)[0];
     var status=(WfStatusChip)dialog.Controls.Find("LiveLinkStatus",true)[0];
     Control create=dialog.Controls.Find("LiveLinkCreate",true)[0],copy=dialog.Controls.Find("LiveLinkCopy",true)[0],open=dialog.Controls.Find("LiveLinkOpen",true)[0],revoke=dialog.Controls.Find("LiveLinkRevoke",true)[0];
     // UpdateLiveState is invoked directly, so the control enabling can be checked without a
     // network call.
     LayerSelfTests.Invoke(dialog,"UpdateLiveState",created);
     Assert(address.Text==url&&copy.Enabled&&open.Enabled&&revoke.Enabled&&!create.Enabled&&status.Active,"Aktiver Live-Link wird im Dialog nicht zum Kopieren und Widerrufen angeboten");
     LayerSelfTests.Invoke(dialog,"UpdateLiveState",revoked);
     Assert(address.Text==UiText.Get("noLiveLink")&&create.Enabled&&!copy.Enabled&&!revoke.Enabled&&!status.Active,"Widerrufener Live-Link wird im Dialog weiter angeboten");
     // Each invalid body must make GetLiveLink throw InvalidDataException: a foreign serverId,
     // active without a URL, an ftp URL, and non-JSON.
     foreach(var invalid in new Dictionary<string,string>{{Live("tsrv_fremd").Body,"einer fremden Verbindung"},{"{\"ok\":true,\"active\":true,\"serverId\":\"tsrv_l\"}","ohne URL"},
      {Live("tsrv_l",true).Body.Replace(" https://Hub.Example","ftp://hub.example"),"mit ftp-URL"},{"kein JSON","ohne JSON"}}){
      hub.Handler=request=>new FakeHub.Reply(200,invalid.Key);
      bool refused=false;
      try{client.GetLiveLink();}catch(InvalidDataException){refused=true;}
      Assert(refused,"Live-Link "+invalid.Value+" wird angenommen");
     }
     // A 409 on create must explain that the link has to be created first, without marking the
     // credential as rejected.
     hub.Handler=request=>new FakeHub.Reply(409,"{}");
     string offline=null;
     try{client.CreateLiveLink();}catch(InvalidOperationException exception){offline=exception.Message;}
     Assert(offline!=null&&offline.Contains("erst erstellt werden")&&!client.CredentialRejected,"HTTP 409 nennt nicht, dass der Live-Link erst online erstellt werden kann");
    }
    // An unpaired client must refuse before sending anything, so the request count stays the same.
    int count=hub.Requests.Count;
    bool unpaired=false;
    using(var client=new HubSourceClient(new AppConfig())){try{client.GetLiveLink();}catch(InvalidOperationException){unpaired=true;}}
    Assert(unpaired&&hub.Requests.Count==count,"Live-Link wird ohne Kopplung angefragt");
   }
  }

  internal static void RejectedCredentialKeepsStorageAndAllowsPairing(){
   string path=AppConfig.ConfigPath;
   // The original config.xml bytes, or their absence, are kept so finally can restore them
   // exactly.
   byte[] stored=File.Exists(path)?File.ReadAllBytes(path):null;
   try{
    using(var hub=new FakeHub()){
     // 401 must mark the pairing as rejected and show it, yet keep the stored credential and leave
     // config.xml untouched. 403 reports the rejection without setting the mark.
     hub.Handler=request=>new FakeHub.Reply(401,"{\"error\":\"unbekannt\"}");
     AppConfig config=PairedConfig(hub,"tsrv_r","rejected-credential");
     string protectedCredential=config.HubSourceCredentialProtected;
     using(var client=new HubSourceClient(config))
     using(var dialog=new HubSettingsDialog(config,client,false,"",null,false,"",enabled=>"",true)){
      var statuses=new List<string>();
      // StatusChanged may fire from the client's worker thread, so the list is locked.
      client.StatusChanged+=value=>{lock(statuses)statuses.Add(value);};
      Func<HubSourceClient,string> liveLinkError=source=>{try{source.GetLiveLink();}catch(InvalidOperationException exception){return exception.Message;}return null;};
      Assert(liveLinkError(client)=="Die gespeicherte Hub-Kopplung wurde abgewiesen.","HTTP 401 meldet keine abgewiesene Kopplung");
      Assert(client.CredentialRejected&&client.Status=="Kopplung abgewiesen"&&statuses.Contains("Kopplung abgewiesen"),"HTTP 401 markiert die Kopplung nicht als abgewiesen");
      Assert(config.HasHubCredential&&config.HubSourceCredentialProtected==protectedCredential&&config.GetHubSourceCredential()=="rejected-credential","Abgewiesene Kopplung wurde aus der Konfiguration entfernt");
      Assert(File.Exists(path)==(stored!=null)&&(stored==null||Convert.ToBase64String(File.ReadAllBytes(path))==Convert.ToBase64String(stored)),"Abgewiesene Kopplung hat config.xml verändert");
      hub.Handler=request=>new FakeHub.Reply(403,"{}");
      using(var forbidden=new HubSourceClient(PairedConfig(hub,"tsrv_f","forbidden-credential")))
       Assert(liveLinkError(forbidden)=="Die gespeicherte Hub-Kopplung wurde abgewiesen."&&!forbidden.CredentialRejected,"HTTP 403 markiert die Kopplung als abgewiesen");

      hub.Handler=request=>new FakeHub.Reply(401,"{}");
      int before=hub.Requests.Count;
      client.Start();
      Assert(LayerSelfTests.Pump(()=>hub.Requests.Count>before,3)&&LayerSelfTests.Pump(()=>client.Status=="Kopplung abgewiesen",1),"Arbeitsschleife zeigt die Abweisung nicht");
      // The extra wait gives the work loop time to reveal any further request, such as a WebSocket
      // upgrade, before the requests are counted.
      Thread.Sleep(1500);
      List<FakeHub.Request> started=hub.Requests.GetRange(before,hub.Requests.Count-before);
      Assert(started.Count==1&&started[0].Path==LivePath&&started[0].Method=="GET","Abgewiesene Kopplung verbindet weiter oder öffnet den WebSocket");
      client.Stop();
      Assert(client.Status=="Kopplung abgewiesen","Stop überschreibt den Abweisungsstatus");

      // UpdateState is called directly with the client status to check how the dialog reacts to a
      // rejection.
      LayerSelfTests.Invoke(dialog,"UpdateState",client.Status);
      var chip=(WfStatusChip)dialog.Controls.Find("HubStatusChip",true)[0];
      var connect=(Button)LayerSelfTests.Field(dialog,"_connect");
      var disconnect=(Button)LayerSelfTests.Field(dialog,"_disconnect");
      Control code=dialog.Controls.Find("PairingCode",true)[0],name=dialog.Controls.Find("PairingName",true)[0],create=dialog.Controls.Find("LiveLinkCreate",true)[0];
      Assert(chip.Text==UiText.Get("pairingRejected")&&!chip.Active,"Dialog zeigt die abgewiesene Kopplung nicht an");
      Assert(code.Enabled&&name.Enabled&&connect.Enabled&&connect.Text==UiText.Get("pairAgain")&&disconnect.Enabled&&!create.Enabled,"Dialog bietet nach Abweisung kein erneutes Pairing an");

      // Pair and live-link requests are told apart by path. The pairing reply carries a new
      // credential for the same server.
      hub.Handler=request=>request.Path==PairPath?new FakeHub.Reply(201,"{"+Valid.Replace("tsrv_x","tsrv_r").Replace("\"synthetic\"","\"new-credential\"")+",\"protocolVersion\":1}"):Live("tsrv_r");
      HubPairResult result=HubSourceClient.Pair(hub.BaseUrl,"ABCD2345","Testhof","app");
      // Storing the new credential in the shared config is expected to clear the client's rejected
      // mark, which is checked through the non-public PairedStatus.
      config.HubSourceId=result.SourceId;config.SetHubSourceCredential(result.SourceCredential);
      Assert(result.SourceCredential=="new-credential"&&!client.CredentialRejected&&(string)typeof(HubSourceClient).GetProperty("PairedStatus",BindingFlags.Instance|BindingFlags.NonPublic).GetValue(client)=="Gekoppelt",
       "Neue Kopplung bleibt als abgewiesen markiert");
      client.GetLiveLink();
      Assert(hub.Requests[hub.Requests.Count-1].Header("Authorization")=="Bearer new-credential"&&!client.CredentialRejected,"Live-Link verwendet nicht die neue Kopplung");
      LayerSelfTests.Invoke(dialog,"UpdateState","Gekoppelt");
      Assert(chip.Text==UiText.Get("paired")&&chip.Active&&connect.Text==UiText.Get("reconnect")&&!code.Enabled&&create.Enabled,"Dialog zeigt die erneuerte Kopplung nicht an");
     }
    }
   }finally{
    // Puts back the exact original bytes, or deletes a file that did not exist before the test.
    if(stored!=null)File.WriteAllBytes(path,stored);else if(File.Exists(path))File.Delete(path);
   }
  }
 }
}
