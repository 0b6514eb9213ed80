/*
 * Drives the main window's two-row header through reflection and asserts layout rules after each
 * step. The top tool strip and the wrapping map toolbar are read from private fields, then the
 * form is resized, switched between languages and moved in and out of fullscreen by method calls
 * and simulated keys. Language reuses one form for an English-then-German switch, while Run builds
 * a fresh form for each language. Both set UiText.Language globally and restore it in finally, and
 * they stop the form's workers before the form is disposed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace BelreTo {
 internal static class MainToolbarSelfTests {
  static void Assert(bool condition,string message){if(!condition)throw new InvalidOperationException(message);}
  /// <summary>
  /// Calls the private ProcessCmdKey with an empty Message and returns its bool, so true means the
  /// form handled the key.
  /// </summary>
  static bool Key(MainForm form,Keys key){return (bool)LayerSelfTests.Invoke(form,"ProcessCmdKey",new Message(),key);}
  /// <summary>
  /// Checks the windowed state: the top row is shown, the map toolbar sits right under it, the top
  /// strip is at least 42 pixels tall and the header is exactly as tall as both rows. Every
  /// ToolStripButton must match the first one's height, and the sizable border must be back with
  /// the fullscreen button unchecked.
  /// </summary>
  static void AssertNormal(MainForm form,ToolbarHeader header,ToolStrip top,WrappingMapToolbar map,string state){
   Assert(!header.TopHidden && map.Top==top.Height && top.Height>=42 && header.Height==top.Height+map.Height,"Obere Zeile und Kartenleiste überlagern sich ("+state+")");
   int height=-1;
   foreach(ToolStripItem item in top.Items)if(item is ToolStripButton){
    Assert(height<0 || item.Height==height,"Hauptleistenbuttons haben unterschiedliche Höhen ("+state+"): "+item.Text);
    height=item.Height;
   }
   Assert(form.FormBorderStyle==FormBorderStyle.Sizable && !((ToolStripButton)LayerSelfTests.Field(form,"_fullscreenButton")).Checked,"Fensterrahmen nach Vollbild nicht wiederhergestellt ("+state+")");
  }
  /// <summary>
  /// Each child must lie inside the client width minus the horizontal padding, no two children may
  /// intersect, and each CheckBox must be at least its preferred width so its label is not cut.
  /// </summary>
  static void AssertRows(WrappingMapToolbar map,string language){
   Assert(map.Controls.Count>=10,"Kartenleiste verliert Zoom-, Folgen-, Layer- oder Anzeigeschalter");
   Rectangle inner=new Rectangle(map.Padding.Left,0,map.ClientSize.Width-map.Padding.Horizontal,map.Height);
   foreach(Control child in map.Controls){
    Assert(inner.Contains(child.Bounds),"Kartenleiste schneidet ab ("+language+"): "+child.Text+" "+child.Bounds);
    foreach(Control other in map.Controls)Assert(other==child || !other.Bounds.IntersectsWith(child.Bounds),"Kartenleiste überlagert Steuerelemente ("+language+"): "+child.Text+" / "+other.Text);
    if(child is CheckBox)Assert(child.Width>=child.GetPreferredSize(Size.Empty).Width,"Kartenschalter zu schmal für seinen Text ("+language+"): "+child.Text);
   }
  }
  internal static void Language(){
   string oldLanguage=UiText.Language;
   UiText.Language="de";
   // TelemetryPath gets a new GUID-named path under the temp directory that the test never
   // creates.
   var config=new AppConfig{Language="de",HubEnabled=false,LanViewerEnabled=false,HideWelcome=true,TelemetryPath=Path.Combine(Path.GetTempPath(),"SELVILOR-missing-"+Guid.NewGuid().ToString("N"))};
   try{
    using(var form=new MainForm(config,false)){
     try{
      var top=(ToolStrip)LayerSelfTests.Field(form,"_toolbar");
      var fullscreen=(ToolStripButton)LayerSelfTests.Field(form,"_fullscreenButton");
      var layers=(ComboBox)LayerSelfTests.Field(form,"_layerCombo");
      form.ClientSize=new Size(1280,800);
      // English is applied before German, so each text check also shows that the switch replaced
      // the previous language's text on the same controls.
      foreach(string language in new[]{"en","de"}){
       LayerSelfTests.Invoke(form,"ApplyLanguage",language);
       // The label is measured with the top strip's font, so a button still sized for the other
       // language's text fails.
       Assert(fullscreen.Text==(language=="en"?"Fullscreen":"Vollbild") && fullscreen.Width>=TextRenderer.MeasureText(fullscreen.Text,top.Font).Width,"Vollbild-Button nach Sprachwechsel nicht übersetzt oder abgeschnitten ("+language+"): "+fullscreen.Text+" "+fullscreen.Width);
       Assert(layers.Text==(language=="en"?"None":"Keine"),"Ebenenauswahl zeigt nach Sprachwechsel die alte Sprache ("+language+"): "+layers.Text);
       AssertRows((WrappingMapToolbar)LayerSelfTests.Field(form,"_mapToolbar"),language);
      }
     }finally{GameConnectionSelfTests.DisposeWorkers(form);}
    }
   }finally{UiText.Language=oldLanguage;}
  }
  internal static void Run(){
   string oldLanguage=UiText.Language;
   try{
    foreach(string language in new[]{"de","en"}){
     UiText.Language=language;
     var config=new AppConfig{
      Language=language,HubEnabled=false,LanViewerEnabled=false,HideWelcome=true,Fullscreen=false,AlwaysOnTop=false,
      TelemetryPath=Path.Combine(Path.GetTempPath(),"SELVILOR-missing-"+Guid.NewGuid().ToString("N"))
     };
     using(var form=new MainForm(config,false)){
      try{
       var top=(ToolStrip)LayerSelfTests.Field(form,"_toolbar");
       var map=(WrappingMapToolbar)LayerSelfTests.Field(form,"_mapToolbar");
       var fullscreen=(ToolStripButton)LayerSelfTests.Field(form,"_fullscreenButton");
       var onTop=(ToolStripButton)LayerSelfTests.Field(form,"_alwaysOnTopButton");
       // The as-cast with a null check turns a parent of the wrong type into a failed assertion
       // rather than a cast exception.
       var header=top.Parent as ToolbarHeader;
       Assert(header!=null && map.Parent==header,"App-Toolbar steht nicht im gemeinsamen Kopfbereich");
       Assert(top.Items.IndexOf(onTop)>=0 && top.Items.IndexOf(onTop)+1==top.Items.IndexOf(fullscreen) && onTop.CheckOnClick && fullscreen.CheckOnClick,"Vollbild steht nicht direkt neben Vordergrund");
       for(int i=0;i<top.Items.Count;i++)if(top.Items[i] is ToolStripSeparator)
        Assert(i>0 && i<top.Items.Count-1 && !(top.Items[i-1] is ToolStripSeparator),"Doppelter oder randständiger Trenner in der App-Toolbar an Position "+i);
       form.ClientSize=new Size(1280,800);
       // Layout is forced after every resize or mode change, so the heights and bounds read next
       // reflect the new state.
       header.PerformLayout();
       AssertNormal(form,header,top,map,language);
       Assert(onTop.Placement==ToolStripItemPlacement.Main && fullscreen.Placement==ToolStripItemPlacement.Main && fullscreen.Bounds.Top==onTop.Bounds.Top && fullscreen.Bounds.Left>=onTop.Bounds.Right,"Vollbild steht nicht sichtbar neben Vordergrund ("+language+")");
       AssertRows(map,language);
       // The map toolbar height at 1280 pixels is the baseline. At 640 pixels it must grow because
       // items wrap into more rows, and back at 1280 it must equal this value again.
       int normalMapHeight=map.Height;
       form.ClientSize=new Size(640,800);
       header.PerformLayout();
       Assert(map.Height>normalMapHeight && header.Height==top.Height+map.Height,"Kartenleiste bricht bei schmalem Fenster nicht um ("+language+")");
       AssertRows(map,language);
       form.ClientSize=new Size(1280,800);
       header.PerformLayout();
       Assert(map.Height==normalMapHeight,"Kartenleiste kehrt nicht zur ursprünglichen Höhe zurück ("+language+")");
       // The windowed bounds are saved before fullscreen, so the restores after Escape and after
       // F11 can be compared with them and with the private _normalBounds.
       Rectangle normalBounds=form.Bounds;
       LayerSelfTests.Invoke(form,"SetFullscreen",true);
       header.PerformLayout();
       // In fullscreen the top row is hidden, so the map toolbar moves to y 0 and its height alone
       // sets the header height.
       Assert(header.TopHidden && map.Top==0 && header.Height==map.Height,"Obere Zeile im Vollbild nicht ausgeblendet ("+language+")");
       Assert(fullscreen.Checked && config.Fullscreen && form.FormBorderStyle==FormBorderStyle.None,"Vollbild wird nicht vollständig aktiviert ("+language+")");
       AssertRows(map,language);
       Assert(Key(form,Keys.Escape),"Escape beendet den Vollbildmodus nicht");
       header.PerformLayout();
       Assert(form.Bounds==normalBounds && form.Bounds==(Rectangle)LayerSelfTests.Field(form,"_normalBounds") && !config.Fullscreen,"Fenstergröße nach Escape nicht wiederhergestellt ("+language+")");
       AssertNormal(form,header,top,map,language+", Escape");
       // The return value of Escape pressed while windowed goes unchecked. Only its effect is
       // tested: border, bounds and top row stay the same.
       Key(form,Keys.Escape);
       Assert(!header.TopHidden && form.FormBorderStyle==FormBorderStyle.Sizable && form.Bounds==normalBounds,"Escape ohne Vollbild verändert das Fenster");
       // F11 is pressed twice: the first press must enter fullscreen and the second must bring
       // back the saved bounds.
       Assert(Key(form,Keys.F11),"F11 wird nicht verarbeitet");
       header.PerformLayout();
       Assert(header.TopHidden && map.Top==0 && fullscreen.Checked && form.FormBorderStyle==FormBorderStyle.None,"F11 schaltet Vollbild nicht ein ("+language+")");
       Assert(Key(form,Keys.F11),"F11 wird nicht verarbeitet");
       header.PerformLayout();
       Assert(form.Bounds==normalBounds,"Fenstergröße nach F11 nicht wiederhergestellt ("+language+")");
       AssertNormal(form,header,top,map,language+", F11");
      }finally{GameConnectionSelfTests.DisposeWorkers(form);}
     }
    }
   }finally{UiText.Language=oldLanguage;}
  }
 }
}
