/*
 * Builds ffmpeg H.264 encoder arguments for either NVENC or libx264. It also checks once per
 * ffmpeg executable whether NVENC actually works.
 */
using System.Collections.Concurrent;
using System.Globalization;
namespace WelleTro;
public static class FfmpegH264Encoder{
 /// <summary>
 /// Keyed by full ffmpeg path, so each binary's probe result is cached for the life of the process.
 /// </summary>
 static readonly ConcurrentDictionary<string,bool> NvencSupport=new(StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// Probes by encoding one 64x64 black frame to null output with NVENC. An exit code of 0 means
 /// supported. Cancellation is rethrown without caching a result, and any other exception caches
 /// false.
 /// </summary>
 public static async Task<bool> CanUseNvencAsync(string ffmpegPath,ProcessRunner runner,CancellationToken ct){if(string.IsNullOrWhiteSpace(ffmpegPath)||!File.Exists(ffmpegPath))return false;var key=Path.GetFullPath(ffmpegPath);if(NvencSupport.TryGetValue(key,out var known))return known;var args=new List<string>{"-hide_banner","-loglevel","error","-f","lavfi","-i","color=c=black:s=64x64:r=1:d=0.1","-frames:v","1"};AddEncodeArguments(args,true,18,"fast");args.AddRange(new[]{"-pix_fmt","yuv420p","-f","null","-"});bool result;try{result=await runner.RunAsync(ffmpegPath,args,ct)==0;}catch(OperationCanceledException){throw;}catch{result=false;}NvencSupport[key]=result;return result;}
 /// <summary>
 /// Quality is clamped to 0–51, so 60 becomes 51. NVENC uses constant-quality VBR with -cq and a
 /// zero bitrate target. The CPU path uses libx264 CRF with the preset, which defaults to "fast"
 /// when blank.
 /// </summary>
 public static void AddEncodeArguments(List<string> args,bool useNvenc,int quality,string cpuPreset){quality=Math.Clamp(quality,0,51);if(useNvenc){args.AddRange(new[]{"-c:v","h264_nvenc","-preset","p5","-tune","hq","-rc","vbr","-cq",quality.ToString(CultureInfo.InvariantCulture),"-b:v","0"});}else{args.AddRange(new[]{"-c:v","libx264","-preset",string.IsNullOrWhiteSpace(cpuPreset)?"fast":cpuPreset,"-crf",quality.ToString(CultureInfo.InvariantCulture)});}}
}
