using System; using System.Diagnostics; using System.Drawing; using System.IO; using System.Net; using System.Net.Http; using System.Runtime.InteropServices; using System.Text; using System.Threading; using System.Threading.Tasks; using System.Web.Script.Serialization; using System.Windows.Automation; using System.Windows.Forms; using System.Collections.Generic;
namespace LightTranslate
{
 public static class Program
 {
  public const string Example = "Tangential component of the magnetic field intensity vector H is continuous, but the tangential component of magnetic flux density vector B is not continuous across a surface of discontinuity separating two conducting media";
  static Action live, self;
  [DllImport("user32.dll", EntryPoint="SetProcessDPIAware")]
  static extern bool SetProcessDPIAware();
  [DllImport("user32.dll", EntryPoint="PrintWindow")]
  static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);
  [STAThread]
  public static void Main(string[] args)
  {
   if(args.Length>0 && args[0]=="--precision-test"){try{PrecisionTest();}catch(Exception e){File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"precision-error.txt"),e.ToString());Environment.ExitCode=1;}finally{LocalRuntime.Stop();}return;}
   if(args.Length>0 && args[0]=="--self-test"){try{SelfTest();}catch(Exception e){File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"self-test.txt"),e.ToString());Environment.ExitCode=1;}return;}
   if(args.Length>0 && args[0]=="--integration-test"){try{IntegrationTest();}catch(Exception e){File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"integration-error.txt"),e.ToString());Environment.ExitCode=1;}return;}
   bool own; using(new Mutex(true,"Local\\LightTranslate-202609",out own))
   {
    if(!own){MessageBox.Show("轻译已在运行，请在右下角托盘中打开。");return;}
    SetProcessDPIAware(); ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12; Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);Application.Run(new App(args.Length>0 && args[0]=="--demo",args.Length>0 && args[0]=="--live-example"));
   }
  }
  static void IntegrationTest()
  {
   var cfg=new Config();
   var cases=new[]{new Selection{Text=Example,Context=Example},new Selection{Text="Tangential",Context=Example},new Selection{Text="bank",Context="They sat on the bank of the river and watched the water flow."}};
   var rows=new List<object>();
   foreach(var s in cases)
   {
    var sw=Stopwatch.StartNew();
    var res=Engine.Translate(cfg,s,CancellationToken.None,null).GetAwaiter().GetResult();
    var spans=Engine.Align(s.Text,res);
    if(spans.Count==0) throw new Exception("No valid alignments: "+s.Text);
    string refine="";
    if(s.Text==Example)
    {
     refine=Engine.Match(cfg,s.Text,res.translation,"切向",CancellationToken.None).GetAwaiter().GetResult();
     if(String.Equals(refine,"Tangential",StringComparison.OrdinalIgnoreCase)==false) throw new Exception("Tangential refinement failed: "+refine);
    }
    else if(res.translation.Length>12) throw new Exception("Word translation too long");
    rows.Add(new {elapsed=sw.Elapsed.TotalSeconds,source=s.Text,context=s.Context,result=res,spanCount=spans.Count,refinement=refine});
    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"真实翻译测试.json"),new JavaScriptSerializer().Serialize(rows),Encoding.UTF8);
   }
  }
  static void PrecisionTest()
  {
   var serializer=new JavaScriptSerializer();
   var rows=(object[])serializer.DeserializeObject(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"真实翻译测试.json")));
   var first=(Dictionary<string,object>)rows[0];
   var result=serializer.Deserialize<Answer>(serializer.Serialize(first["result"]));
   string src=(string)first["source"];
   var samples=new List<object>();
   var spans=new List<Span>();
   foreach(var word in new[]{"Tangential","tangential","component","continuous"})
   {
    int index=src.IndexOf(word,StringComparison.Ordinal);
    var span=Engine.MatchEnglish(new Config(),src,result.translation,index,word.Length,CancellationToken.None).GetAwaiter().GetResult();
    if(span==null) throw new Exception("No match: "+word);
    var selected=result.translation.Substring(span.T,span.TL);
    if(span.TL>8) throw new Exception("Overly broad match: "+word+" -> "+selected);
    if(word.Equals("tangential",StringComparison.OrdinalIgnoreCase)&&selected!="切向") throw new Exception("Incorrect Tangential match");
    if(word=="component"&&selected!="分量") throw new Exception("Incorrect component match");
    if(word=="continuous"&&span.T!=result.translation.IndexOf("连续")) throw new Exception("Wrong continuous occurrence");
    spans.Add(span);
    samples.Add(new {word,selected,span.S,span.T});
   }
   if(spans[0].T==spans[1].T) throw new Exception("Repeated word collapsed");
   Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
   using(var popup=new Popup(()=>{}))
   {
    popup.Reset(src); popup.Render(result); popup.Show(); Application.DoEvents(); popup.Source.Select(0,10);
    if(popup.Target.SelectionBackColor==Color.FromArgb(184,231,220)) throw new Exception("Broad match still highlighted");
    popup.Exact(spans[0]);
    if(popup.Target.SelectedText!="切向") throw new Exception("UI selection mismatch");
    using(var bmp=new Bitmap(popup.Width,popup.Height)){using(var g=Graphics.FromImage(bmp)){var hdc=g.GetHdc();try{PrintWindow(popup.Handle,hdc,2);}finally{g.ReleaseHdc(hdc);}}bmp.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"精确选词效果.png"));}
    popup.Hide();
   }
   File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"精确选词测试.json"),serializer.Serialize(samples),Encoding.UTF8);
  }
  static void SelfTest()
  {
   var res=new Answer{translation="切向分量，切向磁场",alignments=new List<Pair>{new Pair{source="tangential",target="切向"},new Pair{source="tangential",target="切向",sourceOccurrence=1,targetOccurrence=1},new Pair{source="missing",target="切向"}}};
   var spans=Engine.Align("tangential component, tangential field",res);
   if(spans.Count!=2||spans[1].S!=22||spans[1].T!=5) throw new Exception("alignment failed");
   if(Engine.Occurrence("abc","",0)!=-1||Engine.Occurrence("abc","a",-1)!=-1) throw new Exception("invalid span accepted");
   var cfg=new Config();
   if(cfg.Endpoint!="http://127.0.0.1:11435/api/chat") throw new Exception("Nonlocal endpoint");
   Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
   using(var p=new Popup(()=>{}))
   {
    p.Reset("Tangential component of the magnetic field intensity vector H is continuous.");
    p.Render(new Answer{translation="磁场强度矢量 H 的切向分量是连续的。",alignments=new List<Pair>{new Pair{source="Tangential",target="切向"},new Pair{source="component",target="分量"},new Pair{source="magnetic field intensity",target="磁场强度"},new Pair{source="vector",target="矢量"},new Pair{source="H",target="H"},new Pair{source="is continuous",target="是连续的"}},note="离线演示：选中“切向”查看 Tangential。"});
    string realRows=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"真实翻译测试.json");
    if(File.Exists(realRows))
    {
     var ser=new JavaScriptSerializer();
     var rows=(object[])ser.DeserializeObject(File.ReadAllText(realRows));
     var first=(Dictionary<string,object>)rows[0];
     p.Reset((string)first["source"]);
     p.Render(ser.Deserialize<Answer>(ser.Serialize(first["result"])));
    }
    p.Show();
    Application.DoEvents();
    p.Target.Select(p.Target.Text.IndexOf("切向"),2);
    Application.DoEvents();
    p.Refine("Tangential",p.Target.Text.IndexOf("切向"),2);
    if(p.Target.SelectionBackColor!=Color.FromArgb(184,231,220)) throw new Exception("Chinese selection highlight failed");
    using(var bmp=new Bitmap(p.Width,p.Height))
    {
     using(var g=Graphics.FromImage(bmp))
     {
      IntPtr hdc=g.GetHdc();
      try{PrintWindow(p.Handle,hdc,2);}finally{g.ReleaseHdc(hdc);}
     }
     bmp.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"preview.png"));
    }
    p.Hide();
   }
   File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"self-test.txt"),"PASS: repeated-word alignment, invalid-span rejection, local endpoint, Chinese selection highlight, popup rendering.\r\nLocal model integration tested separately.\r\nCross-application selection compatibility requires on-device user trial.\r\n");
  }
 }
}
