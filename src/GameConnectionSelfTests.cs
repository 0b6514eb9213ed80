/*
 * Checks the game-connection parts of the UI by building real MainForm, HubSettingsDialog,
 * WelcomeForm and HelpForm instances and reaching their private fields and methods through
 * reflection. Each test sets UiText.Language and restores the previous value in a finally block,
 * and the tests that create temporary folders delete them there too. Valid telemetry comes from
 * the private SelfTests.SnapshotXml method, and the toolbar test saves PNG renders into
 * SelfTests._artifactDirectory. A failed check throws InvalidOperationException with a German
 * message, so only the first broken expectation of a test is reported. Every MainForm a test
 * creates has its LAN server and hub client disposed through DisposeWorkers before the form itself
 * is disposed.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;

namespace BelreTo {
 internal static class GameConnectionSelfTests {
  /// <summary>
  /// Only non-public instance fields declared on the runtime type are searched, so a renamed field
  /// makes GetField return null and the call fails with a NullReferenceException instead of an
  /// assertion message.
  /// </summary>
  static object Field(object target,string name){return target.GetType().GetField(name,BindingFlags.Instance|BindingFlags.NonPublic).GetValue(target);}
  static object Invoke(object target,string name,params object[] args){return target.GetType().GetMethod(name,BindingFlags.Instance|BindingFlags.NonPublic).Invoke(target,args);}
  /// <summary>
  /// Throwing instead of returning ends the test at the first failed check, while the finally
  /// blocks still restore the language and remove temporary folders.
  /// </summary>
  static void Assert(bool condition,string message){if(!condition)throw new InvalidOperationException(message);}
  /// <summary>
  /// Returns a complete telemetry document, which the tests write as telemetry_*.xml so a folder
  /// counts as valid.
  /// </summary>
  static string Fixture(){return (string)typeof(SelfTests).GetMethod("SnapshotXml",BindingFlags.Static|BindingFlags.NonPublic).Invoke(null,new object[]{1L,200L,0d});}
  static string ArtifactDirectory{get{return (string)typeof(SelfTests).GetField("_artifactDirectory",BindingFlags.Static|BindingFlags.NonPublic).GetValue(null);}}
  /// <summary>
  /// Called in a finally block inside each form's using block, so the LAN viewer server and hub
  /// client are disposed even when a check fails and before the form is disposed.
  /// </summary>
  internal static void DisposeWorkers(MainForm form){
   ((LanViewerServer)Field(form,"_lanServer")).Dispose();
   ((HubSourceClient)Field(form,"_hubClient")).Dispose();
  }
  /// <summary>
  /// Moves the telemetry folder through missing, empty, truncated file, valid file and deleted
  /// file, calling RefreshGameConnectionStatus(true) after each change, and checks the game status
  /// button at every step.
  /// </summary>
  internal static void Directories(){
   // The "N" GUID format keeps the folder name unique; the folder is not created yet, so the first
   // check sees a missing directory.
   string folder=Path.Combine(Path.GetTempPath(),"SELVILOR-game-connection-"+Guid.NewGuid().ToString("N"));
   string oldLanguage=UiText.Language;UiText.Language="de";
   try{
    var config=new AppConfig{HubEnabled=false,LanViewerEnabled=false};
    // The default TelemetryPath must stay the fixed modSettings folder under the Personal special
    // folder; only afterwards is the config pointed at the temporary folder.
    Assert(config.TelemetryPath==Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),"My Games","FarmingSimulator2025","modSettings","BelreTo"),"Standardpfad wurde geändert");
    config.TelemetryPath=folder;
    using(var form=new MainForm(config,false)){
     try{
      var status=(ToolStripButton)Field(form,"_gameButton");
      Assert(!status.Checked && status.Text==UiText.Get("gameMissingToolbar"),"Nicht vorhandener Ordner wird als bereit angezeigt");
      Directory.CreateDirectory(folder);
      Invoke(form,"RefreshGameConnectionStatus",true);
      Assert(!status.Checked,"Leerer Ordner wird als bereit angezeigt");
      // An unterminated start tag cannot be a complete document, so a folder holding only this
      // file must not count as ready.
      File.WriteAllText(Path.Combine(folder,"telemetry_A.xml"),"<telemetry");
      Invoke(form,"RefreshGameConnectionStatus",true);
      Assert(!status.Checked,"Unvollständige Datei wird als bereit angezeigt");
      File.WriteAllText(Path.Combine(folder,"telemetry_A.xml"),Fixture());
      Invoke(form,"RefreshGameConnectionStatus",true);
      // Ready needs all three together: the button checked, the ready text, and the tooltip equal
      // to the folder path.
      Assert(status.Checked && status.Text==UiText.Get("gameReadyToolbar") && status.ToolTipText==folder,"Gültiger Ordner wird nicht als bereit angezeigt");
      // Deleting the only file has to bring back the missing state, which shows the status is
      // recomputed on every refresh and does not stay ready once set.
      File.Delete(Path.Combine(folder,"telemetry_A.xml"));
      Invoke(form,"RefreshGameConnectionStatus",true);
      Assert(!status.Checked && status.Text==UiText.Get("gameMissingToolbar"),"Status reagiert nicht auf fehlende Daten");
     }finally{DisposeWorkers(form);}
    }
   }finally{UiText.Language=oldLanguage;if(Directory.Exists(folder))Directory.Delete(folder,true);}
  }
  /// <summary>
  /// Runs once in German and once in English, checking toolbar order, inert status buttons, the
  /// connections dialog, LAN and hub status updates, and then saving a screenshot of the toolbar.
  /// </summary>
  internal static void Toolbar(){
   string oldLanguage=UiText.Language;
   try{
    foreach(string language in new[]{"de","en"}){
     UiText.Language=language;
     // The telemetry path points at a folder that is never created, so the game status starts as
     // missing, and hub and LAN start disabled.
     var config=new AppConfig{
      Language=language,HubEnabled=false,LanViewerEnabled=false,HubExternalPlayerName="",
      TelemetryPath=Path.Combine(Path.GetTempPath(),"SELVILOR-missing-"+Guid.NewGuid().ToString("N"))
     };
     config.SetHubSourceCredential("fixture-not-a-real-credential");
     using(var form=new MainForm(config,false)){
      try{
       bool opened=false;
       var toolbar=(ToolStrip)Field(form,"_toolbar");
       // Expected order: layers, monitor combo, always-on-top, fullscreen, language combo, the
       // connections button (_lanButton), game status, LAN status (_lanAddress), hub status and
       // the help button, ten items in all.
       Assert(toolbar.Items.Count==10,"Unerwartete Anzahl an Hauptleistenelementen");
       Assert(toolbar.Items[0].Text==UiText.Get("layers"),"Ebenen steht nicht zuerst");
       // Combo boxes sit in ToolStripControlHost items, so the hosted Control is compared instead
       // of the item.
       Assert(((ToolStripControlHost)toolbar.Items[1]).Control==Field(form,"_monitorCombo"),"Monitor steht nicht an zweiter Stelle");
       Assert(toolbar.Items[2]==Field(form,"_alwaysOnTopButton") && toolbar.Items[3]==Field(form,"_fullscreenButton"),"Vordergrund/Vollbild falsch angeordnet");
       Assert(((ToolStripControlHost)toolbar.Items[4]).Control==Field(form,"_languageCombo"),"Sprache falsch angeordnet");
       Assert(toolbar.Items[5]==Field(form,"_lanButton") && toolbar.Items[6]==Field(form,"_gameButton") && toolbar.Items[7]==Field(form,"_lanAddress") && toolbar.Items[8]==Field(form,"_hubButton") && toolbar.Items[9].Name=="HelpButton","Verbindungen/Spiel/LAN/Hub/Hilfe falsch angeordnet");
       // No item may show the telemetry-folder label; the folder is chosen in the connections
       // dialog instead.
       foreach(ToolStripItem item in toolbar.Items)Assert(item.Text!=UiText.Get("telemetryFolder"),"Telemetrieordner-Button vorhanden");
       foreach(string fieldName in new[]{"_gameButton","_lanAddress","_hubButton"}){
        var status=(ToolStripButton)Field(form,fieldName);
        // Component.Events is protected, so the status button's handler list is read through
        // reflection.
        var events=(EventHandlerList)typeof(Component).GetProperty("Events",BindingFlags.Instance|BindingFlags.NonPublic).GetValue(status,null);
        // The static key for the Click event is looked up under the name EventClick first and then
        // under ClickEvent.
        var click=(typeof(ToolStripItem).GetField("EventClick",BindingFlags.Static|BindingFlags.NonPublic)??typeof(ToolStripItem).GetField("ClickEvent",BindingFlags.Static|BindingFlags.NonPublic)).GetValue(null);
        // Status items must have no Click handler and no CheckOnClick, yet stay Enabled so they
        // are not drawn greyed out.
        Assert(events[click]==null && !status.CheckOnClick && status.Enabled,"Status hat weiterhin eine Klickaktion oder abweichende deaktivierte Optik: "+fieldName);
        bool checkedBefore=status.Checked;string textBefore=status.Text;int formCount=Application.OpenForms.Count;
        // After the click, the checked state, the text and the number of open forms must all be
        // unchanged.
        status.PerformClick();
        Assert(status.Checked==checkedBefore && status.Text==textBefore && Application.OpenForms.Count==formCount,"Statusklick verändert Zustand oder öffnet Fenster");
       }
       // Moving the form far off-screen and reading Handle creates its native window without it
       // showing on a monitor, so a dialog opened from it has a real owner.
       form.StartPosition=FormStartPosition.Manual;form.Location=new Point(-10000,-10000);
       form.Handle.ToString();
       int ticks=0;
       // Timer ticks run on the UI message loop, including any modal loop the click enters, so
       // they can find and close the dialog; after more than 500 ticks of 10 ms, about five
       // seconds, the tick throws.
       using(var timer=new Timer{Interval=10}){
        timer.Tick+=delegate{
         foreach(Form openForm in Application.OpenForms)if(openForm is HubSettingsDialog){
          // Records whether the dialog has the connections title and an enabled ChooseGameFolder
          // button before closing it.
          opened=openForm.Text==UiText.Get("connectionsTitle") && openForm.Controls.Find("ChooseGameFolder",true)[0].Enabled;
          openForm.Hide();openForm.Close();break;
         }
         if(++ticks>500)throw new InvalidOperationException("Verbindungen öffnet keinen Dialog");
        };
        // The timer is stopped only after PerformClick returns, once the dialog is closed.
        timer.Start();((ToolStripButton)Field(form,"_lanButton")).PerformClick();timer.Stop();
       }
       Assert(opened,"Verbindungen öffnet nicht den bestehenden Dialog mit Ordnerwahl");
       var lanButton=(ToolStripButton)Field(form,"_lanAddress");
       var hubButton=(ToolStripButton)Field(form,"_hubButton");
       Invoke(form,"ApplyLanSettings",false);
       Assert(!lanButton.Checked && lanButton.Text==UiText.Get("lanOff"),"LAN-Aus nicht aktualisiert");
       // Port 0 makes the system pick a free loopback port; the listener is stopped again so the
       // LAN server can bind that port.
       var listener=new TcpListener(IPAddress.Loopback,0);
       try{listener.Start();config.LanViewerPort=((IPEndPoint)listener.LocalEndpoint).Port;}finally{listener.Stop();}
       config.LanBindAddress="127.0.0.1";config.LanViewerEnabled=true;
       Invoke(form,"ApplyLanSettings",false);
       Assert(lanButton.Checked && lanButton.Text==UiText.Get("lanOn"),"LAN-Aktiv nicht aktualisiert");
       config.LanViewerEnabled=false;Invoke(form,"ApplyLanSettings",false);
       Assert(!lanButton.Checked,"LAN-Aus nach Aktiv nicht aktualisiert");
       config.HubServerId="fixture-server";config.HubSourceId="fixture-source";
       var hub=(HubSourceClient)Field(form,"_hubClient");
       // SetStatus is private on HubSourceClient; DoEvents runs any UI update posted by it before
       // the check. "Online" shows the literal text "Hub: Online", while "Gekoppelt" maps to the
       // localized hubPairedToolbar text.
       Invoke(hub,"SetStatus","Online");Application.DoEvents();
       Assert(hubButton.Checked && hubButton.Text=="Hub: Online","Hub-Online nicht aktualisiert");
       Invoke(hub,"SetStatus","Gekoppelt");Application.DoEvents();
       Assert(hubButton.Checked && hubButton.Text==UiText.Get("hubPairedToolbar"),"Hub-Gekoppelt nicht aktualisiert");
       // Layout is forced so the toolbar and hosted controls have their final sizes and positions
       // before rendering.
       form.PerformLayout();toolbar.PerformLayout();
       using(var image=new Bitmap(toolbar.Width,toolbar.Height)){
        toolbar.DrawToBitmap(image,new Rectangle(Point.Empty,image.Size));
        // Each hosted control is drawn into its own bitmap and pasted at its screen position
        // converted to toolbar client coordinates.
        foreach(ToolStripItem item in toolbar.Items){
         var host=item as ToolStripControlHost;
         if(host!=null){
          using(var control=new Bitmap(host.Control.Width,host.Control.Height)){
           host.Control.DrawToBitmap(control,new Rectangle(Point.Empty,control.Size));
           using(var graphics=Graphics.FromImage(image))graphics.DrawImageUnscaled(control,toolbar.PointToClient(host.Control.PointToScreen(Point.Empty)));
          }
         }
        }
        // Produces one file per language, game-connection-toolbar-de.png and
        // game-connection-toolbar-en.png.
        image.Save(Path.Combine(ArtifactDirectory,"game-connection-toolbar-"+language+".png"),System.Drawing.Imaging.ImageFormat.Png);
       }
      }finally{DisposeWorkers(form);}
     }
    }
   }finally{UiText.Language=oldLanguage;}
  }
  /// <summary>
  /// Builds HubSettingsDialog directly, with the telemetry path pointing at a missing subfolder of
  /// a root folder that does hold a valid telemetry_B.xml.
  /// </summary>
  internal static void Cards(){
   var root=Path.Combine(Path.GetTempPath(),"SELVILOR-game-choice-"+Guid.NewGuid().ToString("N"));
   string oldLanguage=UiText.Language;
   try{
    Directory.CreateDirectory(root);File.WriteAllText(Path.Combine(root,"telemetry_B.xml"),Fixture());
    foreach(string language in new[]{"de","en"}){
     UiText.Language=language;
     var config=new AppConfig{Language=language,HubEnabled=false,LanViewerEnabled=false,TelemetryPath=Path.Combine(root,"missing")};
     int choices=0,lanChanges=0;Form owner=null;
     // The LAN callback counts calls and returns an address only when enabled; the folder-choice
     // callback counts calls, keeps the owner and sets TelemetryPath to the valid root, so no
     // folder picker is needed.
     using(var client=new HubSourceClient(config))
     using(var dialog=new HubSettingsDialog(config,client,false,"",null,false,"",enabled=>{lanChanges++;return enabled?"http://192.168.50.20:8755/?token=fixture":"";},true,selectedOwner=>{choices++;owner=selectedOwner;config.TelemetryPath=root;})){
      var content=(System.Windows.Forms.TableLayoutPanel)dialog.Controls.Find("ConnectionsContent",true)[0];
      // Column 0 of ConnectionsContent must hold the game card in row 2, the local-network card in
      // row 3 and the hub card in row 4.
      Assert(content.GetControlFromPosition(0,2).Name=="GameConnectionCard" && TextContains(content.GetControlFromPosition(0,3),UiText.Get("localNetwork")) && TextContains(content.GetControlFromPosition(0,4),"WelriNex Hub"),"Kartenfolge falsch");
      var chip=(WfStatusChip)dialog.Controls.Find("GameStatusChip",true)[0];Assert(!chip.Active && chip.Text==UiText.Get("gameFolderMissing"),"Ungültiger Ordner ist bereit");
      var choose=(Button)dialog.Controls.Find("ChooseGameFolder",true)[0];
      // OnClick is protected, so it is called through reflection to raise Click without showing
      // the dialog.
      Invoke(choose,"OnClick",EventArgs.Empty);
      // One click must call the folder callback once with the dialog as owner, turn the chip ready
      // and show the root path.
      Assert(choices==1 && owner==dialog && chip.Active && chip.Text==UiText.Get("gameReady") && dialog.Controls.Find("GameTelemetryDirectory",true)[0].Text==root,"Manueller Fallback gibt Owner/Pfad nicht korrekt weiter");
      // Setting Checked must call the LAN callback exactly once, and its non-empty address makes
      // the LAN chip active.
      var lan=(WfCheckBox)dialog.Controls.Find("LanEnabled",true)[0];lan.Checked=true;
      Assert(lanChanges==1 && ((WfStatusChip)dialog.Controls.Find("LanStatusChip",true)[0]).Active,"Vorhandener LAN-Schalter ohne Wirkung");
     }
    }
   }finally{UiText.Language=oldLanguage;Directory.Delete(root,true);}
  }
  /// <summary>
  /// Searches depth-first through the whole control tree and stops at the first control whose text
  /// contains the case-sensitive substring.
  /// </summary>
  static bool TextContains(Control parent,string text){
   if(parent.Text.Contains(text))return true;
   foreach(Control child in parent.Controls)if(TextContains(child,text))return true;
   return false;
  }
  internal static void Texts(){
   string oldLanguage=UiText.Language;
   try{
    foreach(string language in new[]{"de","en"}){
     UiText.Language=language;
     // A result equal to the key itself is counted as missing text, the same as an empty or blank
     // result.
     foreach(var key in new[]{"gameConnection","gameReadyToolbar","gameMissingToolbar","gameReady","gameFolderMissing","gameTelemetryFolder","chooseGameFolder","gameConnectionHint","welcomeInstall","welcomeInstallText","welcomeGame","welcomeGameText","welcomeApp","welcomeAppText","helpGettingStartedText"})
      Assert(!string.IsNullOrWhiteSpace(UiText.Get(key)) && UiText.Get(key)!=key,"Sprachschlüssel fehlt: "+language+"/"+key);
     using(var welcome=new WelcomeForm(new AppConfig())) {
      var expected=new[]{"welcomeTitle","welcomeInstall","welcomeInstallText","welcomeGame","welcomeGameText","welcomeApp","welcomeAppText","welcomeLocal","welcomeLocalText","welcomeHub","welcomeHubText"};
      // HelpBlock0 to HelpBlock10 must show these eleven texts in this order.
      for(int i=0;i<expected.Length;i++)Assert(welcome.Controls.Find("HelpBlock"+i,true)[0].Text==UiText.Get(expected[i]),"Erststart-Reihenfolge falsch");
     }
     string help=UiText.Get("helpGettingStartedText");
     // The four phrases must appear in rising order; for example positions 10, 40, 90 and 150
     // pass, while a missing phrase gives -1 and breaks the chain.
     int install=help.IndexOf(language=="de"?"Mod in":"mod in",StringComparison.Ordinal);
     int save=help.IndexOf(language=="de"?"Spielstand":"savegame",StringComparison.Ordinal);
     int start=help.IndexOf(language=="de"?"Starte danach":"Then start",StringComparison.Ordinal);
     int choose=help.IndexOf(UiText.Get("chooseGameFolder"),StringComparison.Ordinal);
     Assert(install>=0 && save>install && start>save && choose>start,"Hilfe beschreibt Einrichtung nicht in richtiger Reihenfolge");
     using(var helpDialog=new HelpForm())Assert(TextContains(helpDialog,help),"Erste Schritte zeigt Einrichtungstext nicht");
     Assert(UiText.Get("welcomeAppText").Contains(UiText.Get("chooseGameFolder")) && UiText.Get("welcomeAppText").Contains(UiText.Get("connectionsTitle")),"Manueller Fallback fehlt im Erststart");
    }
   }finally{UiText.Language=oldLanguage;}
  }
 }
}
