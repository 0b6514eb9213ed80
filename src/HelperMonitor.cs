/*
 * Reads per-helper vehicle data from XML and writes it into the snapshot JSON. Parse checks that
 * the root matches the snapshot's session and map, caps helpers and fills at 64 each, rejects
 * duplicates, negative numbers and count mismatches with InvalidDataException, and keeps only
 * vehicles that Own accepts. AppendJson filters again with Own and marks data stale when its
 * timestamp is far from the snapshot's.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace BelreTo {
 /// <summary>
 /// Lower-case public fields are what JavaScriptSerializer writes as the JSON property names.
 /// </summary>
 internal sealed class HelperFill {
  public string objectId,objectName,name,unit,direction;
  public int index;public double? level,capacity,tonnesPerLiter;
 }
 internal sealed class HelperVehicle {
  public string id,name,fuelName,fuelUnit,status,message;
  public bool active=true,dataAvailable;
  public int farmId;public double? fuel,fuelCapacity,fuelTonnesPerLiter,adBlue,adBlueCapacity;
  public List<HelperFill> fills=new List<HelperFill>();
 }
 internal sealed class HelperMonitorData {
  public bool enabled;public long timestamp;public List<HelperVehicle> vehicles=new List<HelperVehicle>();
  /// <summary>
  /// In dedicated mode every helper counts; otherwise the helper's farmId must equal the local
  /// player's FarmId, so no local player or a FarmId of 0 excludes every helper.
  /// </summary>
  internal static bool Own(TelemetrySnapshot s,HelperVehicle h){ return s.SourceMode=="dedicated" || (s.LocalPlayer!=null && s.LocalPlayer.FarmId>0 && h.farmId==s.LocalPlayer.FarmId); }
  internal static void AppendJson(StringBuilder json,TelemetrySnapshot snapshot) {
   var monitor=snapshot.Helpers;
   // Stale when the timestamps differ by more than 5000 in either direction, e.g. snapshot 20000
   // and monitor 14000 differ by 6000; with no monitor the output is stale, revision 0 and an
   // empty helper list.
   json.Append(",\"helperMonitor\":").Append(new JavaScriptSerializer().Serialize(new {
    supported=snapshot.HelperMonitorSupported,enabled=monitor!=null && monitor.enabled,stale=monitor==null || Math.Abs(snapshot.Timestamp-monitor.timestamp)>5000,revision=monitor==null?0:monitor.timestamp,
    helpers=monitor==null?new HelperVehicle[0]:monitor.vehicles.Where(h=>Own(snapshot,h)).ToArray()}));
  }
  internal static HelperMonitorData Parse(XElement root,TelemetrySnapshot snapshot) {
   // The whole document is rejected unless it is a complete schemaVersion 1 helpers root for the
   // same session and map as the snapshot.
   if(root==null||root.Name!="helpers"||(string)root.Attribute("schemaVersion")!="1"||(string)root.Attribute("complete")!="true"||(string)root.Attribute("sessionId")!=snapshot.SessionId||(string)root.Attribute("mapId")!=snapshot.Map.Id) throw new InvalidDataException("Helper session mismatch");
   var monitor=new HelperMonitorData{enabled=(string)root.Attribute("enabled")=="true",timestamp=Long(root,"timestamp")};
   var ids=new HashSet<string>();
   if(root.Elements("helper").Count()>64)throw new InvalidDataException("Too many helpers");
   foreach(var helper in root.Elements("helper")){
    if(monitor.vehicles.Count>=64)throw new InvalidDataException("Too many helpers");
    // The (int) casts throw for a missing or non-integer attribute; active counts as true unless
    // it is exactly "false", and fuelUnit defaults to "L".
    var vehicle=new HelperVehicle{id=(string)helper.Attribute("id"),name=(string)helper.Attribute("name"),farmId=(int)helper.Attribute("farmId"),active=(string)helper.Attribute("active")!="false",
      status=(string)helper.Attribute("status"),message=(string)helper.Attribute("message"),adBlue=Number(helper,"adBlue"),adBlueCapacity=Number(helper,"adBlueCapacity"),fuelTonnesPerLiter=Number(helper,"fuelTonnesPerLiter"),
      fuel=Number(helper,"fuel"),fuelCapacity=Number(helper,"fuelCapacity"),fuelName=(string)helper.Attribute("fuelName"),fuelUnit=(string)helper.Attribute("fuelUnit")??"L",dataAvailable=(string)helper.Attribute("dataAvailable")=="true"};
    // Ids must be unique across all helpers, including those that Own later drops.
    if(string.IsNullOrWhiteSpace(vehicle.id)||!ids.Add(vehicle.id)||vehicle.farmId<0)throw new InvalidDataException("Invalid helper");
    // Fill elements are read only when dataAvailable is true and are otherwise ignored.
    if(vehicle.dataAvailable){
     var fillKeys=new HashSet<string>();
     foreach(var fill in helper.Elements("fill")){var item=new HelperFill{objectId=(string)fill.Attribute("objectId"),objectName=(string)fill.Attribute("objectName"),name=(string)fill.Attribute("name"),index=(int)fill.Attribute("index"),
       unit=(string)fill.Attribute("unit")??"L",direction=(string)fill.Attribute("direction")=="low"?"low":"high",level=Number(fill,"level"),capacity=Number(fill,"capacity"),tonnesPerLiter=Number(fill,"tonnesPerLiter")};
      // Fills are keyed by objectId and index, e.g. "7|1" and "7|2" are both allowed but a second
      // "7|1" is rejected; index must be at least 1.
      if(vehicle.fills.Count>=64||item.index<=0||string.IsNullOrWhiteSpace(item.objectId)||!fillKeys.Add(item.objectId+"|"+item.index))throw new InvalidDataException("Invalid helper tank");
      vehicle.fills.Add(item);
     }
     if(vehicle.fills.Count!=(int)helper.Attribute("fillCount"))throw new InvalidDataException("Incomplete helper tanks");
    }
    // Vehicles of other farms are still validated but are not kept.
    if(Own(snapshot,vehicle))monitor.vehicles.Add(vehicle);
   }
   if(root.Elements("helper").Count()!=(int)root.Attribute("count"))throw new InvalidDataException("Incomplete helpers");
   return monitor;
  }
  static long Long(XElement e,string key){ long v; if(!long.TryParse((string)e.Attribute(key),out v) || v<0)throw new InvalidDataException("Invalid helper time"); return v; }
  /// <summary>
  /// A missing attribute gives null; the invariant culture parses "1.5" as 1.5 whatever the system
  /// locale, and NaN, infinity and negative values throw.
  /// </summary>
  static double? Number(XElement e,string key){ string raw=(string)e.Attribute(key); if(raw==null)return null; double v; if(!double.TryParse(raw,NumberStyles.Float,CultureInfo.InvariantCulture,out v)||double.IsNaN(v)||double.IsInfinity(v)||v<0)throw new InvalidDataException("Invalid helper value"); return v; }
 }
}
