/*
 * Measures network speed against an HTTP test endpoint. Run first times three one-byte downloads
 * for latency, then a full-size download, then an upload POST of random bytes, all under a
 * 65-second linked cancellation. Download and Run both add to the shared total field, which the
 * progress callback reports as the bytes moved so far on this instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace Seltaro {
/// <summary>
/// Sizes outside 1 through the class constants throw before any field is set; total starts at zero
/// and nothing in the class resets it, so it grows across repeated Run calls.
/// </summary>
internal class SpeedProbe{public const int DownloadBytes=33554429,UploadBytes=8388608;readonly HttpClient client;readonly string endpoint;readonly int down,up;long total;public SpeedProbe(HttpClient client,string endpoint="https://speed.cloudflare.com",int down=DownloadBytes,int up=UploadBytes){if(down<1||down>DownloadBytes||up<1||up>UploadBytes)throw new ArgumentOutOfRangeException();this.client=client;this.endpoint=endpoint;this.down=down;this.up=up;}
/// <summary>
/// Mbps clamps seconds to one microsecond so a zero elapsed time cannot divide by zero; 8388608
/// bytes in 2 s gives 67108864/2/1e6 ≈ 33.55. Run sorts the three latency timings and reports the
/// middle one in milliseconds; the upload time covers sending the body and waiting for response
/// headers, capped at 25 s.
/// </summary>
public static double Mbps(long bytes,double seconds){return bytes*8.0/Math.Max(0.000001,seconds)/1000000.0;}public async Task<SpeedResult> Run(CancellationToken token,Action<string,long,double> progress){using(var cts=CancellationTokenSource.CreateLinkedTokenSource(token)){cts.CancelAfter(65000);var samples=new double[3];for(int i=0;i<3;i++){var sw=Stopwatch.StartNew();await Download(1,"HTTPS 响应",cts.Token,progress);samples[i]=sw.Elapsed.TotalMilliseconds;}Array.Sort(samples);double d=await Download(down,"下载",cts.Token,progress);var sw2=Stopwatch.StartNew();using(var cu=CancellationTokenSource.CreateLinkedTokenSource(cts.Token)){cu.CancelAfter(25000);var data=new byte[up];new Random().NextBytes(data);using(var req=new HttpRequestMessage(HttpMethod.Post,endpoint+"/__up")){req.Content=new ByteArrayContent(data);req.Content.Headers.ContentType=new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");using(var resp=await client.SendAsync(req,HttpCompletionOption.ResponseHeadersRead,cu.Token))resp.EnsureSuccessStatusCode();}total+=up;double u=Mbps(up,sw2.Elapsed.TotalSeconds);progress("上传",total,u);return new SpeedResult{Down=d,Up=u,Latency=samples[1],Bytes=total};}}}
/// <summary>
/// Rejects responses with a non-identity encoding, a declared length other than expected, or an
/// HTML or JSON type, then reads in 32 KB chunks, throwing if the stream ends early and reporting
/// progress at most once every 150 ms.
/// </summary>
private async Task<double> Download(int expected,string name,CancellationToken token,Action<string,long,double> progress){using(var cts=CancellationTokenSource.CreateLinkedTokenSource(token)){cts.CancelAfter(25000);var sw=Stopwatch.StartNew();using(var req=new HttpRequestMessage(HttpMethod.Get,endpoint+"/__down?bytes="+expected)){req.Headers.TryAddWithoutValidation("Cache-Control","no-store");req.Headers.TryAddWithoutValidation("Accept-Encoding","identity");using(var resp=await client.SendAsync(req,HttpCompletionOption.ResponseHeadersRead,cts.Token)){resp.EnsureSuccessStatusCode();if(resp.Content.Headers.ContentEncoding.Any(x=>x!="identity")||resp.Content.Headers.ContentLength.HasValue&&resp.Content.Headers.ContentLength.Value!=expected)throw new IOException("测速响应长度或编码异常");string ct=resp.Content.Headers.ContentType==null?"":resp.Content.Headers.ContentType.MediaType;if(ct.Contains("html")||ct.Contains("json"))throw new IOException("测速节点返回了非测试数据");using(var stm=await resp.Content.ReadAsStreamAsync()){var buf=new byte[32768];int got=0;long reportedAt=0;while(got<expected){int n=await stm.ReadAsync(buf,0,Math.Min(buf.Length,expected-got),cts.Token);if(n==0)throw new EndOfStreamException("测速下载不完整");got+=n;total+=n;if(sw.ElapsedMilliseconds-reportedAt>=150){progress(name,total,Mbps(got,sw.Elapsed.TotalSeconds));reportedAt=sw.ElapsedMilliseconds;}}return Mbps(got,sw.Elapsed.TotalSeconds);}}}}}
}
}
