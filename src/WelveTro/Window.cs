/*
 * Shows a fixed-size launcher form where the user picks an install folder and then either updates,
 * or updates and plays. Both buttons go through Run, which moves the work to a background task and
 * keeps the buttons and folder box disabled until it ends. Report passes Engine progress back to
 * the UI thread. The chosen folder is remembered in a per-user settings file that is read at
 * startup.
 */
using System; using System.Drawing; using System.IO; using System.Threading.Tasks; using System.Windows.Forms;

namespace WelveTro { public sealed class Window : Form {
 static readonly string Settings=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"WELVEREN TMP Launcher","install-path.txt");
 readonly string manifest; readonly TextBox directory=new TextBox(); readonly Label status=new Label(); readonly ProgressBar progress=new ProgressBar(); readonly Button update=new Button(); readonly Button play=new Button();
 public Window(string manifestUrl){manifest=manifestUrl;Text="WELVEREN TMP — Launcher";ClientSize=new Size(670,285);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;BackColor=Color.FromArgb(22,26,34);ForeColor=Color.White;Font=new Font("Segoe UI",10F);
 Controls.Add(new Label{Text="WELVEREN TMP",Font=new Font("Segoe UI",24F,FontStyle.Bold),Location=new Point(24,18),AutoSize=true});
 Controls.Add(new Label{Text="Pasta de instalação",Location=new Point(26,82),AutoSize=true});
 // A saved path is used only if it is rooted; a missing or unreadable file silently leaves the
 // default folder under local app data.
 directory.SetBounds(26,108,520,28);directory.Text=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"WELVEREN TMP");try{if(File.Exists(Settings)){var installation=File.ReadAllText(Settings);if(Path.IsPathRooted(installation))directory.Text=Path.GetFullPath(installation);}}catch{}Controls.Add(directory);
 var choose=new Button{Text="Escolher",Location=new Point(552,106),Size=new Size(92,31)};choose.Click+=delegate{using(var dialog=new FolderBrowserDialog()){dialog.SelectedPath=directory.Text;if(dialog.ShowDialog()==DialogResult.OK)directory.Text=dialog.SelectedPath;}};Controls.Add(choose);
 status.SetBounds(26,150,615,40);status.Text="Instale, atualize ou repare os arquivos para começar.";Controls.Add(status);
 progress.SetBounds(26,191,618,18);Controls.Add(progress);
 update.SetBounds(26,230,228,34);update.Text="Instalar / Atualizar / Reparar";update.Click+=async delegate{await Run(false);};Controls.Add(update);
 play.SetBounds(416,230,228,34);play.Text="Jogar";play.Click+=async delegate{await Run(true);};Controls.Add(play);
 }
 /// <summary>
 /// The full path is taken on the UI thread before the task starts, and it is saved only after
 /// Update returns, so a failed update keeps the previous choice. Play runs only after a successful
 /// update.
 /// </summary>
 async Task Run(bool launch){update.Enabled=play.Enabled=directory.Enabled=false;try{var engine=new Engine(directory.Text,Build.PublicKey,Report);var selected=Path.GetFullPath(directory.Text);await Task.Run(delegate{engine.Update(manifest);Directory.CreateDirectory(Path.GetDirectoryName(Settings));File.WriteAllText(Settings,selected);if(launch)engine.Play();});}catch(Exception exception){status.Text="Não foi possível concluir. Tente novamente para retomar.";MessageBox.Show(this,exception.Message,"WELVEREN TMP",MessageBoxButtons.OK,MessageBoxIcon.Warning);}finally{update.Enabled=play.Enabled=directory.Enabled=true;}}
 /// <summary>
 /// Clamps to the bar's 0–100 range, so a report of 130 shows 100 and a report of -5 shows 0.
 /// </summary>
 void Report(string text,int value){BeginInvoke(new Action(delegate{status.Text=text;progress.Value=Math.Max(0,Math.Min(100,value));}));}
}}
