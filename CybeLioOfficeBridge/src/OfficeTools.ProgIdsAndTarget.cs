/*
 * Resolves a request's app and name arguments to an open Office workbook, document or
 * presentation, and reports the automation ProgID used.
 */
namespace CybeLio.OfficeBridge {
using System; using System.IO; using System.Linq; using System.Text.Json.Nodes;
internal sealed partial class OfficeTools{
 const string Excel="Excel.Application",Word="Word.Application",PowerPoint="PowerPoint.Application";
 /// <summary>
 /// Any app value other than excel or word falls through to PowerPoint; each lambda reads the
 /// active item only when Pick invokes it.
 /// </summary>
 dynamic Target(JsonObject a,out string progId){string appName=S(a,"app"),name=S(a,"name");switch(appName){case "excel":progId=Excel;{dynamic app=Need(Excel,"Excel");return Pick(app.Workbooks,Alias(name),new Func<object>(()=>app.ActiveWorkbook),"workbook");}case "word":progId=Word;{dynamic app=Need(Word,"Word");return Pick(app.Documents,Alias(name),new Func<object>(()=>app.ActiveDocument),"document");}default:progId=PowerPoint;{dynamic app=Need(PowerPoint,"PowerPoint");return Pick(app.Presentations,Alias(name),new Func<object>(()=>app.ActivePresentation),"presentation");}}}
}}
