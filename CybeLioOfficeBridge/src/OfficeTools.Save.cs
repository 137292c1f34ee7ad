/*
 * Saves the targeted Office document in place or to a new path, choosing each application's format
 * code from the path's extension. Saves to a new path are then registered under a name through
 * Track, except Excel PDF exports.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;

namespace CybeLio.OfficeBridge {
  sealed partial class OfficeTools {
    JsonNode Save(JsonObject a){dynamic doc=Target(a,out var progId);
      string path=S(a,"path");
      // With no path, saves in place and returns the full name, skipping the overwrite check and
      // tracking.
      if(path is null){doc.Save();return new JsonObject{["saved"]=(string)doc.FullName};}
      path=Path.GetFullPath(path);
      if(File.Exists(path)&&!B(a,"overwrite"))throw new InvalidOperationException(path+" already exists; pass overwrite true to replace it.");
      string saveExt=Path.GetExtension(path).ToLowerInvariant(), documentName=doc.Name;
      if(progId==Excel){int format=saveExt switch{
        ".xlsx"=>51,
        ".xlsm"=>52,
        ".csv"=>6,
        ".pdf"=>-1,
        _=>throw new InvalidOperationException("Excel saves .xlsx, .xlsm, .csv or .pdf.")};
        // Alerts are suppressed so Excel doesn't prompt during the save; finally restores the
        // previous setting even if saving throws.
        dynamic app=doc.Application; var alerts=(bool)app.DisplayAlerts;app.DisplayAlerts=false;
        try{if(format==-1)doc.ExportAsFixedFormat(0,path);else doc.SaveAs(path,format);}finally{app.DisplayAlerts=alerts;}}
      else if(progId==Word){int format=saveExt switch{
        ".docx"=>16,
        ".pdf"=>17,
        ".rtf"=>6,
        ".txt"=>2,
        _=>throw new InvalidOperationException("Word saves .docx, .pdf, .rtf or .txt.")};
        doc.SaveAs2(path,format);}
      else{int format=saveExt switch{
        ".pptx"=>24,
        ".pdf"=>32,
        _=>throw new InvalidOperationException("PowerPoint saves .pptx or .pdf.")};
        doc.SaveAs(path,format);}
      // Excel's PDF export doesn't change the workbook's file, so only other saves are tracked;
      // the default name is the one read before saving.
      if(progId!=Excel||saveExt!=".pdf")Track(S(a,"name")??documentName,doc);
      return new JsonObject{["saved"]=path,["name"]=(string)doc.Name,["openAs"]=(string)doc.FullName};
    }
  }
}
