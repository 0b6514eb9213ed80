/*
 * Self-checks that throw InvalidOperationException on the first failed assertion.
 * SharedBudgetAndCancellation measures HubUploadLimiter throughput with one and two waiters. It
 * then checks that a live scope starves image waiters, that cancellation frees a waiter at once,
 * and that idle time yields no burst. Next it drives a HubSourceClient against a FakeHub, checking
 * a layer PUT's address, credential and length, that Stop aborts the upload, that an aborted layer
 * is sent again, and that nothing more is sent after EndSession. FeaturesOnlyWhenNeeded walks the
 * hello, hub.ready, snapshot and update sequence, checking when features and the layer catalog are
 * included.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace BelreTo {
 internal static class HubUploadSelfTests {
  /// <summary>
  /// Prefix used both to pick layer uploads out of the recorded requests and to answer them with
  /// 204.
  /// </summary>
  const string LayerPath="/api/v1/telemetry/source/layers/";
  /// <summary>
  /// Equal to BurstBytes, so a single Wait can always be met from the capped credit.
  /// </summary>
  const int Chunk=2048;
  static void Assert(bool condition,string message){if(!condition)throw new InvalidOperationException(message);}
  // Ein Wartender holt 2048-Byte-Blöcke, bis sein Token endet, und zählt die gewährten Bytes in granted[slot].
  static Task Drain(HubUploadLimiter limiter,bool live,CancellationToken token,long[] granted,int slot){
   return Task.Factory.StartNew(()=>{
    // Cancellation arrives as OperationCanceledException from Wait and ends the loop. The count is
    // added atomically because Measure reads it from another thread.
    try{while(true){limiter.Wait(Chunk,token,live);Interlocked.Add(ref granted[slot],Chunk);}}catch(OperationCanceledException){}
   },TaskCreationOptions.LongRunning);
  }
  /// <summary>
  /// Starts one Drain per entry of live, all sharing one limiter and a timer-cancelled token.
  /// Measure returns the total bytes granted. Every participant must get some budget, which rules
  /// out starvation.
  /// </summary>
  static long Measure(HubUploadLimiter limiter,int milliseconds,out double seconds,params bool[] live){
   var granted=new long[live.Length];
   var waiters=new List<Task>();
   var elapsed=Stopwatch.StartNew();
   using(var window=new CancellationTokenSource(milliseconds)){
    for(int i=0;i<live.Length;i++)waiters.Add(Drain(limiter,live[i],window.Token,granted,i));
    Task.WaitAll(waiters.ToArray());
   }
   seconds=elapsed.Elapsed.TotalSeconds;
   long total=0;
   foreach(long bytes in granted){Assert(bytes>0,"Ein Upload-Teilnehmer erhält kein Budget");total+=bytes;}
   return total;
  }

  internal static void SharedBudgetAndCancellation(){
   const int rate=HubUploadLimiter.BytesPerSecond;
   var limiter=new HubUploadLimiter();
   double aloneSeconds,sharedSeconds;
   // The same limiter serves both runs. The shared run has one non-live and one live waiter, but
   // no scope is open, so they compete on credit alone.
   long alone=Measure(limiter,1000,out aloneSeconds,false),shared=Measure(limiter,1000,out sharedSeconds,false,true);
   // Upper bound: for example, 1.0 s allows at most 60000 + 4096 = 64096 bytes.
   Assert(alone<=rate*aloneSeconds+2*Chunk&&shared<=rate*sharedSeconds+2*Chunk,"Upload-Budget überschritten: allein "+alone+" B in "+aloneSeconds+" s, gemeinsam "+shared+" B in "+sharedSeconds+" s");
   // Lower bound: 30000 bytes, about 15 chunks, within the one-second window.
   Assert(alone>=rate/2&&shared>=rate/2,"Upload-Budget wird nicht ausgeschöpft: allein "+alone+" B, gemeinsam "+shared+" B in 1 s");

   var images=new long[2];
   using(var first=new CancellationTokenSource())using(var second=new CancellationTokenSource())try{
    Task waiting;
    // The scope stays open through the whole block, so both image drains must yield.
    using(limiter.PrioritizeLiveMessage()){
     Task blocked=Drain(limiter,false,first.Token,images,0);
     waiting=Drain(limiter,false,second.Token,images,1);
     // The live waiter must get at least 20000 bytes in 600 ms, and the images none.
     long live=Measure(limiter,600,out aloneSeconds,true);
     Assert(live>=rate/3&&Interlocked.Read(ref images[0])+Interlocked.Read(ref images[1])==0,"Bild-Upload erhält Budget, während eine Livenachricht Vorrang hat");
     first.Cancel();
     // The cancelled image waiter must exit within 300 ms without ever receiving a chunk.
     Assert(blocked.Wait(300)&&images[0]==0,"Abbruch löst einen wartenden Upload nicht sofort");
    }
    // Once the scope is disposed, the remaining image waiter must receive budget.
    Assert(LayerSelfTests.Pump(()=>Interlocked.Read(ref images[1])>0,1),"Bild-Upload läuft nach dem Livevorrang nicht weiter");
    second.Cancel();waiting.Wait(1000);
    var cancelled=Stopwatch.StartNew();
    bool thrown=false;
    // The first token is already cancelled, so Wait must throw at its entry check.
    try{limiter.Wait(Chunk,first.Token,true);}catch(OperationCanceledException){thrown=true;}
    Assert(thrown&&cancelled.ElapsedMilliseconds<100,"Abgebrochenes Warten wirft nicht sofort");
   }finally{first.Cancel();second.Cancel();}
   // Two seconds idle would fill an uncapped bucket with 120000 bytes.
   Thread.Sleep(2000);
   var idle=Stopwatch.StartNew();
   for(int i=0;i<10;i++)limiter.Wait(Chunk,CancellationToken.None,false);
   // Only the first chunk may come from saved credit. The other nine need at least 9 × 2048 × 1000
   // / 60000 = 307.2 ms, and with 10% tolerance 276.5 ms.
   Assert(idle.ElapsedMilliseconds>=9*Chunk*1000d/rate*.9,"Nach Leerlauf wird ein Burst erlaubt: "+idle.ElapsedMilliseconds+" ms für 20 KiB");

   using(var hub=new FakeHub()){
    hub.Handler=request=>request.Path.StartsWith(LayerPath,StringComparison.Ordinal)?new FakeHub.Reply(204,""):HubPairingSelfTests.Live("tsrv_u");
    // At 60000 B/s, 240000 bytes take about four seconds, so the upload is still running when Stop
    // and EndSession are checked. Seed 7 makes the bytes repeatable.
    var png=new byte[240000];
    new Random(7).NextBytes(png);
    using(var client=new HubSourceClient(HubPairingSelfTests.PairedConfig(hub,"tsrv_u","upload-credential"))){
     client.Publish(LayerSelfTests.Snapshot(10),null,null);
     client.Start();
     client.SetLayerImage("test-session","VANILLA_GROWTH",5,new RectangleF(0,0,1,1),png);
     Assert(LayerSelfTests.Pump(()=>hub.RequestsTo(LayerPath).Count==1&&hub.RequestsTo(LayerPath)[0].Received>0,5),"Layer-Upload beginnt nicht");
     FakeHub.Request upload=hub.RequestsTo(LayerPath)[0];
     // The bounds 0,0,1,1 appear URL-encoded, with %2C for each comma. The request must announce
     // the full image length.
     Assert(upload.Method=="PUT"&&upload.Path==LayerPath+"VANILLA_GROWTH?sessionId=test-session&revision=5&bounds=0%2C0%2C1%2C1"&&upload.Header("Authorization")=="Bearer upload-credential"&&
      upload.Header("Content-Type")=="image/png"&&upload.Expected==png.Length,"Layer-Upload mit falscher Adresse, Credential oder Länge");
     client.Stop();
     // Stop must drop the connection before all bytes have arrived.
     Assert(LayerSelfTests.Pump(()=>upload.Dropped,3)&&upload.Received<png.Length,"Stop bricht den laufenden Layer-Upload nicht ab");
     var uploaded=(Dictionary<string,long>)LayerSelfTests.Field(client,"_uploadedLayerRevisions");
     // The field is read under the client's _sync lock.
     Assert(LayerSelfTests.Pump(()=>{lock(LayerSelfTests.Field(client,"_sync"))return !uploaded.ContainsKey("VANILLA_GROWTH");},2),"Abgebrochener Layer gilt weiter als übertragen");
     client.Start();
     // The same layer and revision must be uploaded again, which shows the aborted attempt was not
     // recorded as done.
     client.SetLayerImage("test-session","VANILLA_GROWTH",5,new RectangleF(0,0,1,1),png);
     Assert(LayerSelfTests.Pump(()=>hub.RequestsTo(LayerPath).Count==2&&hub.RequestsTo(LayerPath)[1].Received>0,5),"Abgebrochener Layer wird nicht erneut übertragen");
     upload=hub.RequestsTo(LayerPath)[1];
     client.EndSession();
     Thread.Sleep(300);
     long received=upload.Received;
     Thread.Sleep(500);
     // After 300 ms to settle, the byte count must stay unchanged for another 500 ms, below the
     // full size and incomplete.
     Assert(upload.Received==received&&received<png.Length&&!upload.Complete,"Nach Sitzungsende werden weitere Layerdaten gesendet");
     client.Stop();
    }
   }
  }

  internal static void FeaturesOnlyWhenNeeded(){
   using(var hub=new FakeHub()){
    // Overview PUTs get 204, and every other request gets the live answer.
    hub.Handler=request=>request.Path.Contains("/overview/")?new FakeHub.Reply(204,""):HubPairingSelfTests.Live("tsrv_f");
    byte[] png=HubPairingSelfTests.Png();
    PoiSnapshot pois=HubPairingSelfTests.Pois();
    FieldSnapshot fields=HubPairingSelfTests.Fields("testMap","test-session",1,"82");
    string revision;
    // The expected revision is sha256: followed by the lowercase hex of the PNG hash.
    // BitConverter's dashes are removed.
    using(SHA256 sha=SHA256.Create())revision="sha256:"+BitConverter.ToString(sha.ComputeHash(png)).Replace("-","").ToLowerInvariant();
    using(var client=new HubSourceClient(HubPairingSelfTests.PairedConfig(hub,"tsrv_f","features-credential"))){
     // Everything is set before Start, so the very first hello can already carry the overview
     // revision, the app kind and the session.
     client.Publish(LayerSelfTests.Snapshot(10),fields,pois);
     client.SetOverview(png,"test-session");
     client.SetLayerCatalog(HubPairingSelfTests.Catalog("Wachstum"));
     client.Start();
     string hello=hub.Receive(8000);
     Assert(hello!=null&&hello.StartsWith("{\"type\":\"source.hello\"",StringComparison.Ordinal)&&hello.Contains("\"overviewRevision\":\""+revision+"\"")&&hello.Contains("\"kind\":\"app\"")&&hello.Contains("\"sessionId\":\"test-session\""),
      "Erste Livenachricht ist kein vollständiges source.hello: "+hello);
     // overviewNeeded asks for the overview. The snapshot is received before the request list is
     // checked, so the upload must have finished first.
     hub.Send("{\"type\":\"hub.ready\",\"overviewNeeded\":true}");
     string snapshot=hub.Receive(5000);
     List<FakeHub.Request> overview=hub.RequestsTo("/api/v1/telemetry/source/overview/");
     // The body of the uploaded overview must match the PNG byte for byte.
     Assert(overview.Count==1&&overview[0].Method=="PUT"&&overview[0].Path.EndsWith("/"+revision,StringComparison.Ordinal)&&overview[0].Complete&&Convert.ToBase64String(overview[0].Body)==Convert.ToBase64String(png),
      "Angeforderte Übersichtskarte wird nicht vor dem Anfangsstand übertragen");
     Assert(snapshot!=null&&snapshot.StartsWith("{\"type\":\"state.snapshot\"",StringComparison.Ordinal)&&snapshot.Contains("\"seq\":1,")&&snapshot.Contains("\"features\":")&&snapshot.Contains("\"layerCatalog\":[{")&&snapshot.Contains("\"state\":{"),
      "Anfangsstand ist unvollständig: "+snapshot);
     Assert(LayerSelfTests.Pump(()=>client.Status=="Online",2),"Client ist nach dem Anfangsstand nicht online");
     var burst=new List<TelemetrySnapshot>();
     // The burst is built here but published only after the single update has been checked.
     for(long sequence=12;sequence<=16;sequence++)burst.Add(LayerSelfTests.Snapshot(sequence));
     client.Publish(LayerSelfTests.Snapshot(11),fields,pois);
     string update=hub.Receive(3000);
     // Same fields and POIs as before, so the update must omit features and catalog, keep the
     // marker id, and carry no marker name or icon.
     Assert(update!=null&&update.StartsWith("{\"type\":\"state.update\"",StringComparison.Ordinal)&&update.Contains("\"seq\":2,")&&!update.Contains("\"features\":")&&!update.Contains("\"layerCatalog\":")&&update.Contains("\"id\":\"veh-1\"")&&!update.Contains("Traktor")&&!update.Contains("\"icon\":"),
      "Update ohne Kartenänderung ist nicht kompakt: "+update);
     foreach(TelemetrySnapshot next in burst)client.Publish(next,fields,pois);
     update=hub.Receive(3000);
     // Five publishes in quick succession must merge into one update, seq 3, that carries sequence
     // 16.
     Assert(update!=null&&update.Contains("\"seq\":3,")&&update.Contains("\"sequence\":16"),"Schnelle Telemetrie wird nicht zu einem Update zusammengefasst: "+update);
     Assert(hub.Receive(600)==null,"Ohne Änderung werden weitere Updates gesendet");
     // A fields revision of 2 instead of 1 must bring features back.
     client.Publish(LayerSelfTests.Snapshot(17),HubPairingSelfTests.Fields("testMap","test-session",2,"83"),pois);
     update=hub.Receive(3000);
     Assert(update!=null&&update.Contains("\"seq\":4,")&&update.Contains("\"features\":")&&update.Contains("\"layerCatalog\":"),"Geänderte Felder erreichen den Hub nicht: "+update);
     client.SetLayerCatalog(HubPairingSelfTests.Catalog("Wachstum neu"));
     update=hub.Receive(3000);
     Assert(update!=null&&update.Contains("\"seq\":5,")&&update.Contains("\"title\":\"Wachstum neu\"")&&update.Contains("\"features\":"),"Geänderter Layerkatalog erreicht den Hub nicht: "+update);
     // Ein Live-Link einer anderen Verbindung hält die Quelle nicht auf; ein Sitzungswechsel vor dem Anfangsstand meldet die neue Sitzung an.
     hub.Handler=request=>request.Path.Contains("/overview/")?new FakeHub.Reply(204,""):HubPairingSelfTests.Live("tsrv_andere");
     // A restart under the other live link must still produce a hello.
     client.Stop();client.Start();
     hello=hub.Receive(8000);
     Assert(hello!=null&&hello.StartsWith("{\"type\":\"source.hello\"",StringComparison.Ordinal),"Fremder Live-Link verhindert die Liveverbindung: "+hello);
     TelemetrySnapshot second=LayerSelfTests.Snapshot(18);second.SessionId="zweite-sitzung";
     client.Publish(second,null,null);client.SetOverview(png,"zweite-sitzung");
     // This hub.ready has no overviewNeeded. A new session published before the snapshot must lead
     // to a fresh hello, not to the connection closing.
     hub.Send("{\"type\":\"hub.ready\"}");
     hello=hub.Receive(8000);
     Assert(hello!=null&&hello.StartsWith("{\"type\":\"source.hello\"",StringComparison.Ordinal)&&hello.Contains("\"sessionId\":\"zweite-sitzung\""),"Sitzungswechsel beendet die Hub-Liveverbindung: "+hello);
     client.Stop();
    }
   }
  }
 }
}
