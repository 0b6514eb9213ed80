/*
 * Reads an XML file that may be rewritten at the same time and returns its bytes only if its
 * length and write time stay the same through the read and the text ends with the expected root
 * element; otherwise it returns null. Parse then loads the bytes with DTDs prohibited and at most
 * 1,048,576 characters.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace BelreTo {
 internal static class StableXml {
  internal static byte[] ReadBytes(string path,int limit,string root) {
   var info = new FileInfo(path);
   if(!info.Exists || info.Length <= 0 || info.Length > limit)return null;
   long timeBefore = info.LastWriteTimeUtc.Ticks,lengthBefore = info.Length;
   var bytes = new byte[(int)lengthBefore];
   // Sharing ReadWrite and Delete lets the writing process replace or delete the file while it is
   // being read.
   using(var stream = new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)) {
    int offset = 0;
    while(offset < bytes.Length) {
     int read = stream.Read(bytes,offset,bytes.Length-offset);
     if(read <= 0)break;
     offset += read;
    }
    if(offset != bytes.Length || stream.Length != lengthBefore)return null;
   }
   info.Refresh();
   // Refresh reloads the file metadata; any change in existence, length or write time means the
   // copy may be torn.
   if(!info.Exists || info.Length != lengthBefore || info.LastWriteTimeUtc.Ticks != timeBefore)return null;
   string ending = Encoding.UTF8.GetString(bytes,Math.Max(0,bytes.Length-128),Math.Min(128,bytes.Length)).TrimEnd();
   // A self-closing root also passes, but only if the first '>' after "<root" is the last
   // character, e.g. <helpers count="0"/>.
   if(!ending.EndsWith("</"+root+">",StringComparison.Ordinal)) {
    if(!ending.EndsWith("/>",StringComparison.Ordinal))return null;
    string text = Encoding.UTF8.GetString(bytes).TrimEnd();
    int start = text.IndexOf("<"+root,StringComparison.Ordinal);
    if(start < 0 || text.IndexOf('>',start) != text.Length-1)return null;
   }
   return bytes;
  }
  internal static XElement Parse(byte[] bytes) {
   using(var stream = new MemoryStream(bytes,false))
   using(XmlReader reader = XmlReader.Create(stream,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=1048576})) {
    return XDocument.Load(reader).Root;
   }
  }
 }
}
