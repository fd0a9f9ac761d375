/*
 * Brings an installation folder up to date with a remote manifest and returns the path of its
 * executable. Update takes a lock file, fetches a size-limited manifest, and has Validate check
 * it. It then hashes local files with Matches and Digest to find those that differ. Differing or
 * missing files are downloaded into a staging folder, either one object at a time or from one
 * verified archive, and each is rehashed there. Only then are they swapped in, with old copies
 * kept as backups for rollback. SafePath resolves every relative path, and Running blocks the
 * update while a process from the folder is open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
static class ClientUpdater {
internal const string Endpoint = "https://updates.example/api/client-updates/";
/// <summary>
/// Produces lowercase hex with no dashes, the only form HashValid accepts, so results compare
/// directly with manifest hashes.
/// </summary>
internal static string Digest(string path){using(var f=File.OpenRead(path))using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(f)).Replace("-","").ToLowerInvariant();}
/// <summary>
/// Takes only '/'-separated relative paths. It rejects backslashes, drive colons, empty or dot
/// segments, trailing dots or spaces, and reserved device names such as "nul.txt" before resolving
/// anything.
/// </summary>
internal static string SafePath(string root,string relative){
if(string.IsNullOrEmpty(relative)||relative.Length>180||relative.Contains("\\")||relative.Contains(":")||relative.StartsWith("/")||relative.EndsWith("/"))throw new InvalidDataException("Caminho de atualização inválido.");
foreach(var part in relative.Split('/'))if(part=="."||part==".."||part.Length==0||part.EndsWith(".")||part.EndsWith(" ")||part.IndexOfAny(Path.GetInvalidFileNameChars())>=0||Regex.IsMatch(part,"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)",RegexOptions.IgnoreCase))throw new InvalidDataException("Caminho de atualização inválido.");
// The trailing separator on the prefix stops a sibling folder from passing the StartsWith check,
// for example "C:\Game2\x" against the root "C:\Game".
var prefix=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; var candidate=Path.GetFullPath(Path.Combine(prefix,relative.Replace('/',Path.DirectorySeparatorChar)));
if(!candidate.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Caminho fora da instalação.");
// Walks upward from the file's folder and rejects any existing link, up to and including the root
// itself. For root C:\Game and "data/a.pak", it checks C:\Game\data and then C:\Game before
// stopping.
for(var parent=Path.GetDirectoryName(candidate);parent!=null;parent=Path.GetDirectoryName(parent)){if(Directory.Exists(parent) && (File.GetAttributes(parent)&FileAttributes.ReparsePoint)!=0)throw new IOException("A pasta de instalação contém um link. Escolha uma pasta normal.");if(string.Equals(parent,prefix.TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase))break;}
if(File.Exists(candidate)&&(File.GetAttributes(candidate)&FileAttributes.ReparsePoint)!=0)throw new IOException("Arquivo de instalação é um link.");
return candidate;
}
internal static void Validate(ClientManifest m,string root){
// The archive name must embed its own hash, so a checked download also proves that the right
// archive was fetched. The archive size is capped at 2 GiB.
if(m==null||m.schema!=1||m.executable!="WELVEREN.exe"||string.IsNullOrEmpty(m.version)||m.files==null||m.files.Count<1||m.files.Count>20000||m.archiveSize<1||m.archiveSize>2147483648L||!HashValid(m.archiveSha256)||m.archive!="packages/"+m.archiveSha256+".zip")throw new InvalidDataException("Lista de atualização inválida.");
var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;bool exe=false;
// Duplicates are found case-insensitively to match the file system. Each file is capped at 512
// MiB, and only Config.bin may be marked as preserved.
foreach(var f in m.files){SafePath(root,f.path);if(!seen.Add(f.path)||!HashValid(f.sha256)||f.size<0||f.size>536870912L||(f.preserve&&f.path!="Config.bin"))throw new InvalidDataException("Arquivo de atualização inválido.");total+=f.size;if(f.path==m.executable&&!f.preserve)exe=true;}
// The executable must appear unpreserved, and the declared sizes together may not exceed 4 GiB.
if(!exe||total>4294967296L)throw new InvalidDataException("Pacote de atualização inválido.");
}
static bool HashValid(string s){return s!=null&&Regex.IsMatch(s,"\\A[0-9a-f]{64}\\z");}
internal static bool Running(string directory)
{
    int current=Process.GetCurrentProcess().Id;
    foreach(var p in Process.GetProcesses())
    {
        using(p)
        {
            try
            {
                // Only processes whose image sits directly in the folder count. Processes that
                // cannot be inspected or have already exited are skipped.
                if(p.MainModule!=null && string.Equals(Path.GetDirectoryName(p.MainModule.FileName),Path.GetFullPath(directory).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase) && p.Id!=current) return true;
            }
            catch(System.ComponentModel.Win32Exception)
            {
            }
            catch(InvalidOperationException)
            {
            }
        }
    }
    return false;
}
/// <summary>
/// Checking the length first avoids hashing files that are clearly different.
/// </summary>
static bool Matches(string path,ClientFile f){return File.Exists(path)&&new FileInfo(path).Length==f.size&&Digest(path)==f.sha256;}
static async Task Download(HttpClient client,string suffix,string target,long expected,Action<string> progress,Action<int> percent=null){
using(var r=await client.GetAsync(Endpoint+suffix,HttpCompletionOption.ResponseHeadersRead)){r.EnsureSuccessStatusCode();
using(var input=await r.Content.ReadAsStreamAsync())using(var output=new FileStream(target,FileMode.Create,FileAccess.Write,FileShare.None)){
// Progress is reported at most about every half second. With an expected size of zero, any byte
// throws before a percentage is computed.
var buffer=new byte[131072];long total=0;var throttle=Stopwatch.StartNew();int n;
while((n=await input.ReadAsync(buffer,0,buffer.Length))>0){total+=n;if(total>expected)throw new InvalidDataException("Download maior que o previsto.");
await output.WriteAsync(buffer,0,n);
if(throttle.ElapsedMilliseconds>500){progress("Baixando o jogo: "+(total/1048576)+" / "+(expected/1048576)+" MB");if(percent!=null)percent((int)(total*100/expected));throttle.Restart();}}
// Catches short bodies, since the loop only guards against overruns.
if(total!=expected)throw new IOException("Download incompleto. Tente novamente.");
}}}
// Returns the executable path.
internal static async Task<string> Update(string directory,Action<string> progress,Action<int> percent=null){
// Lets later code report a percentage without null checks.
percent=percent??new Action<int>(delegate(int p){});
directory=Path.GetFullPath(directory);Directory.CreateDirectory(directory);
// Includes every ancestor of the folder, so a link anywhere above the installation is refused.
for(var parent=directory;parent!=null;parent=Path.GetDirectoryName(parent))if((File.GetAttributes(parent)&FileAttributes.ReparsePoint)!=0)throw new IOException("A pasta de instalação contém um link. Escolha uma pasta normal.");
var lockPath=SafePath(directory,".launcher-lock");
// Held with no sharing for the whole update, so a second concurrent run fails to open it.
using(var instance = new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
using(var handler=new HttpClientHandler{AllowAutoRedirect=false})
using(var client=new HttpClient(handler){Timeout=TimeSpan.FromMinutes(20)})
{
progress("Consultando atualização...");
string raw;using(var r=await client.GetAsync(Endpoint+"manifest.json"))
{
r.EnsureSuccessStatusCode();
// The header check rejects large lists before reading. The length check below also covers
// responses without a declared length.
if(r.Content.Headers.ContentLength>8388608)throw new InvalidDataException("Lista muito grande.");
raw=await r.Content.ReadAsStringAsync();
}
if(raw.Length>8388608)throw new InvalidDataException("Lista muito grande.");
var ser=new JavaScriptSerializer();ser.MaxJsonLength=8388608;var m=ser.Deserialize<ClientManifest>(raw);
progress("Conferindo o pacote de atualização...");await Task.Run(delegate{Validate(m,directory);});
progress("Verificando os arquivos do jogo...");percent(0);
var pending=await Task.Run(delegate{var list=new List<ClientFile>();int files=m.files.Count;var visualThrottle=Stopwatch.StartNew();
for(int i=0;i<files;i++){var f=m.files[i];
// An existing preserved file is kept whatever its content. Every other file is queued when it is
// missing or its size or hash differs.
if(!(f.preserve&&File.Exists(SafePath(directory,f.path)))&&!Matches(SafePath(directory,f.path),f))list.Add(f);
// Percent is reached after each file, so file 1 of 4 reports 25.
if(visualThrottle.ElapsedMilliseconds>250||i==files-1){progress("Verificando os arquivos do jogo: "+(i+1)+" de "+files);percent((i+1)*100/files);visualThrottle.Restart();}
}return list;});
// Nothing to change, so the check for a running game and staging are both skipped.
if(pending.Count==0){percent(100);progress("Cliente atualizado · "+m.version);return SafePath(directory,m.executable);}
if(Running(directory))throw new IOException("Há um jogo aberto nesta instalação. Feche-o para atualizar e tente novamente.");
var staging=SafePath(directory,".update-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(staging);
// Staging is deleted in the finally block only while this flag is true.
var cleanup=true;try{
// Small upgrades are fetched one hash-addressed object at a time. Large ones
// use the batch archive, where the fixed archive cost is justified.
if(pending.Count<=100)
{
for(int i=0;i<pending.Count;i++)
{
var f=pending[i];
progress("Atualizando "+(i+1)+"/"+pending.Count+": "+f.path);percent(i*100/pending.Count);
var target=SafePath(staging,"new/"+f.path);
Directory.CreateDirectory(Path.GetDirectoryName(target));
// Each object is rehashed after download because Download checks only the length.
await Download(client,"objects/"+f.sha256,target,f.size,delegate(string ignored){});if(!Matches(target,f))throw new InvalidDataException("Arquivo corrompido: "+f.path);
}
}
else
{
var zipPath=Path.Combine(staging,"package.zip");
percent(0);
await Download(client,m.archive,zipPath,m.archiveSize,progress,percent);
// The whole archive is verified before any entry is trusted.
if(await Task.Run(delegate{return Digest(zipPath);})!=m.archiveSha256)throw new InvalidDataException("Pacote corrompido. Tente novamente.");
progress("Preparando instalação...");percent(0);int prepared=0;
await Task.Run(delegate{
using(var zip=ZipFile.OpenRead(zipPath))
foreach(var f in pending)
{
if((++prepared)%50==0||prepared==pending.Count){progress("Preparando instalação: "+prepared+" de "+pending.Count);percent(prepared*100/pending.Count);}
var entry=zip.GetEntry(f.path);
// Entry sizes are compared before extraction so that a mismatch fails without writing.
if(entry==null||entry.Length!=f.size)throw new InvalidDataException("Arquivo ausente no pacote.");
var target=SafePath(staging,"new/"+f.path);
Directory.CreateDirectory(Path.GetDirectoryName(target));
entry.ExtractToFile(target);if(!Matches(target,f))throw new InvalidDataException("Arquivo corrompido: "+f.path);
}});
}
if(Running(directory))throw new IOException("O jogo foi aberto durante a atualização. Feche-o e tente novamente.");
// Cleared before installing. If rollback itself throws, the flag stays false and staging,
// including the old/ backups, is kept.
var applied=new List<ClientFile>();cleanup=false;
progress("Instalando arquivos. Aguarde...");
await Task.Run(delegate{
// On any failure, applied files are undone newest first. Backups are copied back, and files that
// did not exist before are deleted; then the error is rethrown.
try{foreach(var f in pending){
var target=SafePath(directory,f.path);var backup=SafePath(staging,"old/"+f.path);var updated=SafePath(staging,"new/"+f.path);
Directory.CreateDirectory(Path.GetDirectoryName(target));Directory.CreateDirectory(Path.GetDirectoryName(backup));
// File.Replace moves the previous file into old/ in the same step, which is what rollback restores
// from.
if(File.Exists(target))File.Replace(updated,target,backup);else File.Move(updated,target);
applied.Add(f);
}}catch{applied.Reverse();foreach(var f in applied){var target=SafePath(directory,f.path);var backup=SafePath(staging,"old/"+f.path);if(File.Exists(backup))File.Copy(backup,target,true);else if(File.Exists(target))File.Delete(target);}cleanup=true;throw;}});
// Failures while deleting staging are ignored, so they never hide the result.
cleanup=true;percent(100);progress("Cliente atualizado · "+m.version);return SafePath(directory,m.executable);
}finally{if(cleanup){try{Directory.Delete(staging,true);}catch(IOException){}catch(UnauthorizedAccessException){}}}
}
}
}
