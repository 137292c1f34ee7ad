/*
 * Replaces text in a Word document up to a cap, and picks a PowerPoint slide layout by number or
 * name, through late-bound Office calls.
 */
using System.Text.Json.Nodes;
namespace CybeLio.OfficeBridge;

internal sealed partial class OfficeTools
{
    private JsonNode WordReplace(JsonObject a){dynamic doc=Document(a);string find=S(a,"find");string replace=a["replace"]?.GetValue<string>()??""
        ;int max=I(a,"maxReplacements")??100;int n=0;dynamic range=doc.Content;var finder=range.Find;finder.ClearFormatting();
        // Collapsing to the end restarts the search after the inserted text, so replacement text
        // is not matched again; limitReached is also true when exactly max matches existed.
        while(n<max&&finder.Execute(FindText:find,MatchCase:B(a,"matchCase"),Forward:true,Wrap:0)){range.Text=replace;n++;range.Collapse(0);finder=range.Find;}return new JsonObject{["document"]=(string)doc.Name,["replaced"]=n,["limitReached"]=n>=max};}
    private static dynamic Layout(dynamic pres,string? layout)
    {dynamic layouts=pres.SlideMaster.CustomLayouts;
        // A numeric string is a 1-based index, so "3" picks the third layout.
        if(layout is not null&&int.TryParse(layout,out int n)){if (n >= 1 && n <= layouts.Count) return layouts[n];throw new InvalidOperationException($"The slide master has {layouts.Count} layouts.");}
        string requested=layout??"Title and Content";var names=new List<string>();
        for(int i=1;i<=layouts.Count;i++){dynamic l=layouts[i];string v=l.Name;if(string.Equals(v,requested,StringComparison.OrdinalIgnoreCase))return l;names.Add(v);}
        // If no layout was requested and none is named "Title and Content", the second layout is
        // used.
        if(layout is null&&layouts.Count>=2)return layouts[2];throw new InvalidOperationException($"No layout named '{requested}'. Layouts: {string.Join(", ",names)}.");}
}
