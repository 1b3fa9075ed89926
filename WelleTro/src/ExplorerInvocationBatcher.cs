/*
 * Merges file paths from several near-simultaneous launches into one batch. The first launch that
 * creates a per-user, per-purpose named mutex becomes the collector. It listens on a named pipe
 * until a short deadline and gathers JSON path arrays from later launches. Each later launch sends
 * its paths to the collector and gets an empty list back, so only the collector acts on the
 * combined batch.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace WelleTro;
/// <summary>
/// The listening window is clamped to 150–2000 ms, so a request for 5000 ms listens for 2000 ms.
/// Each pass opens a fresh single-instance server. A connection IOException retries, while the
/// deadline cancelling the wait ends collection. Payloads that are unreadable or not valid JSON are
/// ignored. If relaying fails, the caller keeps its own paths and handles them itself.
/// </summary>
internal static class ExplorerInvocationBatcher{public static IReadOnlyList<string> Collect(string purpose,IEnumerable<string> initialPaths,int collectMilliseconds=650){var seed=Normalize(initialPaths);if(seed.Count==0)return Array.Empty<string>();var identity=BuildIdentity(purpose);bool created;using var mutex=new Mutex(true,@"Local\WelleTro.Explorer."+identity,out created);if(!created){return TryRelay(identity,seed)?Array.Empty<string>():seed;}try{var collected=new HashSet<string>(seed,StringComparer.OrdinalIgnoreCase);var deadline=DateTime.UtcNow.AddMilliseconds(Math.Clamp(collectMilliseconds,150,2000));while(DateTime.UtcNow<deadline){var remaining=deadline-DateTime.UtcNow;if(remaining<=TimeSpan.Zero)break;using var pipe=new NamedPipeServerStream(PipeName(identity),PipeDirection.In,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous);using var cts=new CancellationTokenSource(remaining);try{pipe.WaitForConnectionAsync(cts.Token).GetAwaiter().GetResult();}catch(OperationCanceledException){break;}catch(IOException){continue;}try{using var reader=new StreamReader(pipe,Encoding.UTF8,false,1024,false);var payload=reader.ReadToEnd();foreach(var path in Normalize(JsonSerializer.Deserialize<string[]>(payload)??Array.Empty<string>()))collected.Add(path);}catch{}}return collected.ToList();}finally{try{mutex.ReleaseMutex();}catch{}}}
/// <summary>
/// Returns false on any failure, including no server accepting a connection within 1200 ms.
/// </summary>
static bool TryRelay(string identity,IReadOnlyList<string> paths){try{using var pipe=new NamedPipeClientStream(".",PipeName(identity),PipeDirection.Out,PipeOptions.None);pipe.Connect(1200);using var writer=new StreamWriter(pipe,new UTF8Encoding(false),1024,false){AutoFlush=true};writer.Write(JsonSerializer.Serialize(paths));return true;}catch{return false;}}
/// <summary>
/// Trims quotes and resolves each path to a full path. It keeps only existing files that pass the
/// supported-video check, drops case-insensitive duplicates, and skips any path that throws.
/// </summary>
static List<string> Normalize(IEnumerable<string> paths){var results=new List<string>();var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var path in paths){if(string.IsNullOrWhiteSpace(path))continue;try{var full=Path.GetFullPath(path.Trim('"'));if(!File.Exists(full)||!AiVideoUpscaleService.IsSupportedVideo(full)||!seen.Add(full))continue;results.Add(full);}catch{}}return results;}
/// <summary>
/// The hex of the first 8 hash bytes gives a 16-character identity, so different users or purposes
/// never share a mutex or pipe.
/// </summary>
static string BuildIdentity(string purpose){var raw=$"{Environment.UserDomainName}|{Environment.UserName}|{purpose}";return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)).AsSpan(0,8));}
/// <summary>
/// Must match between the collector's server and the relaying client.
/// </summary>
static string PipeName(string identity)=>"WelleTro.Explorer."+identity;}
