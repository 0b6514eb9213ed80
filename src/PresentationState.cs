/*
 * Holds map presentation settings as public fields that JavaScriptSerializer maps one-to-one to
 * JSON keys, and checks incoming JSON before it is used. Parse deserializes and rejects any
 * malformed or out-of-range value with an ArgumentException instead of correcting it. Json writes
 * the state back out, and With places a state under the "presentation" key of a larger JSON
 * object.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace BelreTo
{
    sealed class PresentationState
    {
        public long revision;
        public bool farmlands;
        public bool ownFarmlands;
        public bool helpers;
        public bool contracts;
        public bool bales;
        public bool balesOwn;
        public bool nonEnterable;
        public bool colourBlind;
        /// <summary>
        /// The initializers are the values kept when a key is absent from the parsed JSON.
        /// </summary>
        public string layerId="NONE";
        public string followKey="";
        public string changeId="";
        public double zoom=1d;
        public double centerU=0.5;
        public double centerV=0.5;
        public double opacity=0.7;
        public bool borders=true;
        public bool numbers=true;
        public bool pois=true;
        public int helperFarmId=-1;
        public bool husbandries=true;
        public bool selling=true;
        public bool productions=true;
        public bool purchase=true;
        public bool otherPois=true;
        public string poiMode="OWN_RELEVANT";
        public int resolution=1024;
        public Dictionary<string,int[]> layerClasses=new Dictionary<string,int[]>();
        public bool localPlayer=true;
        public bool otherPlayers=true;
        public bool vehicles=true;
        public bool enterable=true;
        /// <summary>
        /// Farm id lists; Parse rejects null and allows at most 64 entries in each.
        /// </summary>
        public int[] hiddenVehicleFarms=new int[0];
        public int[] hiddenPlayerFarms=new int[0];
        public int[] hiddenPoiFarms=new int[0];
        public int[] hiddenPropertyFarms=new int[0];
        public int[] hiddenBaleFarms=new int[0];

        public static PresentationState Parse(string json)
        {
            PresentationState state=new JavaScriptSerializer().Deserialize<PresentationState>(json);
            // A null layerId becomes "" and fails the pattern, so the Length check after it never
            // sees null. followKey may be empty; otherwise it needs a local, player or vehicle
            // prefix and 1 to 128 characters without line breaks.
            if(state==null
                ||!Regex.IsMatch(state.layerId??"","^(NONE|FOLLOW|VANILLA_[A-Z_]+|PF_[A-Z_]+)$")
                ||state.layerId.Length>64
                ||!Regex.IsMatch(state.followKey??"","^$|^(local|player|vehicle):[^\r\n]{1,128}$")
                ||!Valid(state.zoom,1d,16d)
                ||!Valid(state.centerU,0d,1d)
                ||!Valid(state.centerV,0d,1d)
                ||!Valid(state.opacity,0d,1d)
                ||state.hiddenBaleFarms==null||state.hiddenBaleFarms.Length>64
                ||state.hiddenPoiFarms==null||state.hiddenPoiFarms.Length>64
                ||state.hiddenPropertyFarms==null||state.hiddenPropertyFarms.Length>64
                ||state.hiddenVehicleFarms==null||state.hiddenPlayerFarms==null
                ||state.hiddenVehicleFarms.Length>64||state.hiddenPlayerFarms.Length>64)
                throw new ArgumentException("Invalid presentation state");
            // Resolution must be exactly 512, 1024 or 2048; other values are rejected, not
            // rounded.
            if(state.resolution!=512&&state.resolution!=1024&&state.resolution!=2048
                ||!Regex.IsMatch(state.poiMode??"","^(ALL|OWN|OWN_RELEVANT)$")
                ||state.layerClasses==null||state.layerClasses.Count>32)
                throw new ArgumentException("Invalid presentation filters");
            foreach(KeyValuePair<string,int[]> entry in state.layerClasses)
            {
                // Keys here allow only the VANILLA_ and PF_ forms, unlike layerId, and each list
                // holds at most 256 numbers whose values are not checked.
                if(!Regex.IsMatch(entry.Key,"^(VANILLA_|PF_)[A-Z_]+$")||entry.Value==null||entry.Value.Length>256)
                    throw new ArgumentException("Invalid layer filters");
            }
            // -1 is accepted as well as 0 through 65535.
            if(state.helperFarmId<-1||state.helperFarmId>65535)throw new ArgumentException("Invalid helper farm");
            if(state.changeId==null||state.changeId.Length>80)throw new ArgumentException("Invalid presentation change");
            return state;
        }

        static bool Valid(double value,double min,double max)
        {
            // Accepts only finite values inside the inclusive bounds.
            return !double.IsNaN(value)&&!double.IsInfinity(value)&&value>=min&&value<=max;
        }

        public string Json()
        {
            return new JavaScriptSerializer().Serialize(this);
        }

        public static string With(string json,PresentationState value)
        {
            JavaScriptSerializer serializer=new JavaScriptSerializer();
            // The outer JSON must be an object; its other keys are kept, and a missing
            // presentation key is added.
            Dictionary<string,object> root=serializer.Deserialize<Dictionary<string,object>>(json);
            root["presentation"]=value;
            return serializer.Serialize(root);
        }
    }
}
