/*
 * Runs as a console tool when given arguments and as the launcher window otherwise. Main picks
 * update, verify or play by the first argument and the exact argument count. Any failure is
 * printed to stderr and gives exit code 1.
 */
using System; using System.IO; using System.Windows.Forms;
namespace WelveTro { public static class Program { [STAThread] public static int Main(string[] args){System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;if(args.Length>0){try{if(args[0]=="verify"&&args.Length==3)return Verify(args);if(args[0]=="update"&&args.Length==3)Engine(args[2],(s,p)=>Console.WriteLine(p+"% "+s)).Update(args[1]);else if(args[0]=="play"&&args.Length==2)Engine(args[1],null).Play();else throw new InvalidOperationException("Uso: update <manifesto HTTPS> <pasta> | verify <manifesto local> <pasta> | play <pasta>");return 0;}catch(Exception exception){Console.Error.WriteLine(exception.Message);return 1;}}Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new Window(Build.ManifestUrl));return 0;}
 /// <summary>
 /// Reads the manifest from a local file instead of downloading it, and prints the identifier that
 /// Engine.Verify returns through its out parameter.
 /// </summary>
 static int Verify(string[] args){var engine=new Engine(args[2],Build.PublicKey,null);string id;engine.Verify(File.ReadAllBytes(args[1]),out id);Console.WriteLine("Assinatura e contrato válidos: "+id);return 0;}
 /// <summary>
 /// Keeps every console mode on the same embedded public key; play passes a null reporter.
 /// </summary>
 static Engine Engine(string directory,Action<string,int> report){return new Engine(directory,Build.PublicKey,report);}
}}
