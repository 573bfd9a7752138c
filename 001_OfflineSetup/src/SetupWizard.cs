/*
 * Runs a five-page install wizard in which the page index `step` drives both what `Render` shows
 * and what `Advance` does when Next is clicked. Pages 0–2 only collect a target folder and three
 * options. On page 3, `Advance` locks the buttons and runs `Install` on a thread-pool task. That
 * task reports a percent and a line of text through a `Progress` object, which updates the bar,
 * the log box and a temp log file on the UI thread. `Install` checks the source folder found once
 * by `FindSourceFolder`, may run the SQL installer, copies the four core files with backups, then
 * copies and may start the extra installers. Any exception ends the run on page 4 with a copyable
 * error report.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OfflineSetup
{
    public sealed class SetupWizard : Form
    {
        /// <summary>
        /// This page area is cleared and refilled by `Render` on every page change. The input
        /// controls below are created once and re-added, so their values survive moving between
        /// pages.
        /// </summary>
        private readonly Panel content = new Panel();
        private readonly Label headline = new Label();
        private readonly Label subtitle = new Label();
        private readonly Button back = new Button();
        private readonly Button next = new Button();
        private readonly Button cancel = new Button();
        private readonly TextBox target = new TextBox();
        private readonly TextBox log = new TextBox();
        private readonly CheckBox sql = new CheckBox();
        private readonly CheckBox posApi = new CheckBox();
        private readonly CheckBox anyDesk = new CheckBox();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Label progressLabel = new Label();
        /// <summary>
        /// Resolved once at construction; `Install` throws if this folder does not exist when the
        /// run starts.
        /// </summary>
        private readonly string source = FindSourceFolder();
        /// <summary>
        /// Page index from 0 to 4; it indexes the heading arrays in `Render`, so any value outside
        /// that range would throw there.
        /// </summary>
        private int step;
        /// <summary>
        /// `working` is true only while `Install` runs, and it disables navigation and blocks
        /// closing; `succeeded` picks the page-4 message.
        /// </summary>
        private bool working, succeeded;
        /// <summary>
        /// Null until the first install run sets it; page 4 shows it.
        /// </summary>
        private string logfile;
        /// <summary>
        /// Empty means no failure; page 4 enables the copy button only when this holds text.
        /// </summary>
        private string lastError = "";

        public SetupWizard()
        {
            Text = "DalriMex — Offline Setup"; Width = 760; Height = 545; MinimumSize = new Size(720, 500);
            StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 10); BackColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
            var top = new Panel{Dock=DockStyle.Top,Height=115,BackColor=Color.FromArgb(28,57,105)};
            headline.ForeColor=Color.White; headline.Font=new Font("Segoe UI",20,FontStyle.Bold); headline.Location=new Point(26,16); headline.Size=new Size(680,45);
            subtitle.ForeColor=Color.FromArgb(215,229,244); subtitle.Location=new Point(28,69); subtitle.Size=new Size(675,28);
            top.Controls.Add(headline); top.Controls.Add(subtitle);
            content.Dock=DockStyle.Fill; content.Padding=new Padding(32,22,32,16);
            var bottom=new Panel{Dock=DockStyle.Bottom,Height=72,BackColor=Color.FromArgb(246,247,250)};
            var line=new Panel{Dock=DockStyle.Top,Height=1,BackColor=Color.Gainsboro};
            back.Text="< Буцах"; next.Text="Дараах >"; cancel.Text="Цуцлах"; next.Size=cancel.Size=back.Size=new Size(112,34);
            back.Location=new Point(365,18); next.Location=new Point(485,18); cancel.Location=new Point(605,18);
            // Back does nothing on the first page or while an install is running.
            back.Click+=(s,e)=>{if(step>0&&!working){step--;Render();}};
            next.Click+=async(s,e)=>await Advance(); cancel.Click+=(s,e)=>Close();
            bottom.Controls.AddRange(new Control[]{line,back,next,cancel}); Controls.Add(content); Controls.Add(bottom); Controls.Add(top);
            // Defaults to a folder on D: when that drive exists, otherwise under Program Files;
            // page 1 lets the user change it.
            target.Text=Directory.Exists("D:\\")?@"D:\MajorSoft":Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"MajorSoft");
            sql.Text="SQL Server Express (SQLEXPRESS) суулгах"; sql.AutoSize=true;
            posApi.Text="PosAPI суулгацыг нээх (интерактив)"; posApi.AutoSize=true;
            anyDesk.Text="AnyDesk суулгацыг нээх (интерактив)"; anyDesk.AutoSize=true;
            log.Multiline=true; log.ScrollBars=ScrollBars.Vertical; log.ReadOnly=true; log.Font=new Font("Consolas",9); log.BackColor=Color.FromArgb(248,249,252);
            progress.Minimum=0; progress.Maximum=100;
            // Closing is cancelled while `Install` runs, so the form cannot go away in the middle
            // of the background copy.
            FormClosing+=(s,e)=>{if(working){MessageBox.Show("Суулгалт явагдаж байна. Дууссаны дараа хаана уу.");e.Cancel=true;}};
            Render();
        }

        /// <summary>
        /// Builds the fixed-width grey note labels used on every page; callers pass `top` and
        /// `height` so that notes on one page don't overlap.
        /// </summary>
        private Label Note(string text,int top,int height=56)=>new Label{Text=text,Location=new Point(10,top),Size=new Size(655,height),ForeColor=Color.FromArgb(65,73,83)};
        /// <summary>
        /// Rebuilds the content panel for the current step. Pages 0–3 each return early after
        /// adding their controls, so the code after them builds the page-4 result view.
        /// </summary>
        private void Render()
        {
            content.Controls.Clear(); back.Enabled=step>0&&!working; cancel.Enabled=!working;
            string[] heads={"Тавтай морилно уу","Суулгах хавтас","Бүрэлдэхүүн сонгох","Суулгалт","Дууслаа"};
            string[] subs={"DalriMex Offline Setup Wizard","Програмын файлуудыг хаана байрлуулах вэ?","Нэмэлт суулгацуудыг сонгоно уу","Суулгах явц ба мэдээлэл","Суулгалтын үр дүн"};
            // On page 3 Next becomes the install button, and on page 4 the close button; `Advance`
            // branches on the same step values.
            headline.Text=heads[step]; subtitle.Text=subs[step]; next.Text=step==3?"Суулгах":step==4?"Хаах":"Дараах >"; next.Enabled=!working;
            if(step==0){content.Controls.Add(Note("Энэ wizard нь оффлайн SetupFiles хавтас дахь DalriMex програмын файлуудыг суулгана. Интернет шаардлагагүй.",28,72));content.Controls.Add(Note("Суулгахаас өмнө DalriMex програмыг бүрэн хаана уу. Өмнөх ажиллаж байсан суулгацын нөөцийг хадгалахыг зөвлөж байна.",108,76));content.Controls.Add(Note("Анхаар: Өгөгдлийн сангийн .bak/.sql файл ирээгүй тул DB сэргээхгүй. Шинэ компьютер дээр SQL Server болон тохиргоо нэмэлтээр шаардлагатай.",202,85));return;}
            // The browse button opens a folder dialog preset to the current path and replaces the
            // text box only when the user clicks OK.
            if(step==1){content.Controls.Add(Note("DalriMex суулгах зам:",18,30));target.Location=new Point(10,59);target.Width=530;var b=new Button{Text="Сонгох...",Location=new Point(548,57),Size=new Size(116,32)};b.Click+=(s,e)=>{using(var d=new FolderBrowserDialog{Description="DalriMex суулгах хавтас",SelectedPath=target.Text}) if(d.ShowDialog()==DialogResult.OK)target.Text=d.SelectedPath; };content.Controls.Add(target);content.Controls.Add(b);content.Controls.Add(Note("Өмнө нь суулгасан хавтас сонгосон бол EXE-ийн өмнөх хувилбарыг .previous.YYYYMMDD... нэрээр нөөцлөнө. BackupAgent config-ийн одоо байгаа утгыг хадгална.",120,90));return;}
            if(step==2){content.Controls.Add(Note("Үндсэн DalriMex, Updater, BackupAgent файлууд заавал хуулагдана.",12,45));
                sql.Location=new Point(12,74);posApi.Location=new Point(12,125);anyDesk.Location=new Point(12,176);content.Controls.AddRange(new Control[]{sql,posApi,anyDesk});
                content.Controls.Add(Note("SQL Express сонговол administrator эрх шаардана. Суулгац дотор байгаа хувилбар нь тухайн Windows-т тохирох эсэхийг шалгаарай. PosAPI болон AnyDesk нь тусдаа installer цонх нээнэ.",243,100));return;}
            // The label text depends on `working`, so calling `Render` during a run still shows
            // the running state.
            if(step==3){progress.Location=new Point(10,19);progress.Size=new Size(655,22);progressLabel.Location=new Point(10,52);progressLabel.Size=new Size(655,28);progressLabel.Text=working?"Суулгаж байна...":"Суулгах товчийг дарж эхлүүлнэ.";log.Location=new Point(10,92);log.Size=new Size(655,225);content.Controls.AddRange(new Control[]{progress,progressLabel,log});return;}
            content.Controls.Add(Note(succeeded?"Файлуудыг хууллаа. Доорх дэлгэрэнгүй тайланг шалгана уу.":"Суулгалт амжилтгүй боллоо. Алдаа доор текстээр харагдана.",6,36));
            log.Location=new Point(10,53);log.Size=new Size(655,220);content.Controls.Add(log);
            // The copy button is enabled only after a failed run has filled `lastError`.
            var copy=new Button{Text="Алдааг хуулах",Location=new Point(10,286),Size=new Size(150,34),Enabled=!string.IsNullOrEmpty(lastError)};
            copy.Click+=(s,e)=>{if(!string.IsNullOrEmpty(lastError))Clipboard.SetText(lastError);};content.Controls.Add(copy);
            // This overrides the `step>0` setting at the top, so a finished run cannot be stepped
            // back into.
            content.Controls.Add(Note("Лог: "+logfile,277,40));back.Enabled=false;
        }
        /// <summary>
        /// Handles Next: page 4 closes, page 1 validates and normalises the path before moving on,
        /// pages 0 and 2 just move forward, and page 3 runs the install.
        /// </summary>
        private async Task Advance()
        {
            if(step==4){Close();return;}
            // Only rooted paths are accepted, and `GetFullPath` then resolves segments, e.g.
            // D:\a\..\b becomes D:\b; its exceptions on malformed paths are shown instead of
            // advancing.
            if(step==1){if(string.IsNullOrWhiteSpace(target.Text)||!Path.IsPathRooted(target.Text)){MessageBox.Show("Бүрэн зам оруулна уу.");return;}try{target.Text=Path.GetFullPath(target.Text.Trim());}catch(Exception ex){MessageBox.Show(ex.Message);return;}}
            if(step!=3){step++;Render();return;}
            // Every button is disabled before the await, so no navigation or close can start while
            // `Install` runs.
            working=true;lastError="";log.Clear();next.Enabled=false;back.Enabled=false;cancel.Enabled=false;
            // The file name is timestamped to the second, so each run writes its own log file in
            // the temp folder.
            logfile=Path.Combine(Path.GetTempPath(),"OfflineSetup_"+DateTime.Now.ToString("yyyyMMdd_HHmmss")+".log");
            // The `Progress` object is created on the UI thread and captures its context, so this
            // callback runs there even though `Install` reports from a worker. The percent is
            // clamped to 0–100, and failures writing the log file are ignored.
            var report=new Progress<Tuple<int,string>>(x=>{progress.Value=Math.Max(0,Math.Min(100,x.Item1));progressLabel.Text=x.Item2;log.AppendText(x.Item2+Environment.NewLine);try{File.AppendAllText(logfile,DateTime.Now.ToString("HH:mm:ss ")+x.Item2+Environment.NewLine);}catch{}});
            // The checkbox and text values are read here on the UI thread and passed in, so
            // `Install` never touches controls. Whether it succeeds or fails, the finally block
            // clears `working` and moves to page 4.
            try{await Task.Run(()=>Install(target.Text,sql.Checked,posApi.Checked,anyDesk.Checked,report));succeeded=true;}
            catch(Exception ex){succeeded=false;lastError=BuildErrorText(ex);log.AppendText(Environment.NewLine+lastError+Environment.NewLine);try{File.AppendAllText(logfile,Environment.NewLine+lastError+Environment.NewLine);}catch{}}
            finally{working=false;step=4;Render();}
        }

        /// <summary>
        /// Runs on a worker thread and reports progress through `p`. It throws on any problem
        /// rather than returning a status. Percent values: 1 at start, 5 and 45 around SQL, 50 plus
        /// 9 per file index (50, 59, 68, 77), 90 after the installers are copied, and 100 at the
        /// end.
        /// </summary>
        private void Install(string dest,bool installSql,bool openPosApi,bool openAnyDesk,IProgress<Tuple<int,string>> p)
        {
            Action<int,string> report=(n,t)=>p.Report(Tuple.Create(n,t));
            // The source folder is checked first because every later step reads from it.
            if(!Directory.Exists(source))throw new DirectoryNotFoundException("SetupFiles хавтас олдсонгүй. Хайсан байршил: "+source+Environment.NewLine+"Шийдэл: SetupKitFiles.zip-ийн файлуудыг OfflineSetup.exe-ийн хажууд байгаа SetupFiles хавтас руу задлаарай.");
            report(1,"Суулгацын файлуудын байршил: "+source);
            // All four core files are checked up front and every missing one is listed, so nothing
            // is copied when the kit is incomplete.
            var missing=new[]{"DalriMex.exe","TelviRo.exe","NorveTro.exe","NorveTro.exe.config"}.Where(x=>!File.Exists(Path.Combine(source,x))).ToArray();
            if(missing.Length>0)throw new FileNotFoundException("Дараах суулгацын файлууд олдсонгүй:"+Environment.NewLine+string.Join(Environment.NewLine,missing.Select(x=>" - "+x+" (хайсан зам: "+Path.Combine(source,x)+")"))+Environment.NewLine+"Шийдэл: SetupKitFiles.zip-ийн агуулгыг SetupFiles хавтаст хуулж дахин ажиллуулна уу.");
            // Copying over a running DalriMex.exe would fail on a locked file, so the install stops
            // early.
            if(Process.GetProcessesByName("DalriMex").Any())throw new InvalidOperationException("DalriMex.exe ажиллаж байна. Эхлээд хаана уу.");
            // Admin rights are checked before the SQL installer is launched. `RunSql` blocks and
            // throws on a bad exit, so a failed SQL install stops before any files are copied.
            if(installSql){if(!IsAdministrator())throw new UnauthorizedAccessException("SQL суулгах бол OfflineSetup.exe-г Run as administrator гэж ажиллуулна уу.");report(5,"SQL Server Express silent install эхэллээ...");RunSql(Path.Combine(source,"SQLEXPR_x64_ENU.exe"));report(45,"SQL Server Express суулгац дууслаа.");}
            Directory.CreateDirectory(dest);
            // Same list and order as the pre-check; index `i` drives the progress number.
            var files=new[]{"DalriMex.exe","TelviRo.exe","NorveTro.exe","NorveTro.exe.config"};
            // An existing .config in the target is skipped to keep its settings. Any other
            // existing file is first copied aside with a millisecond timestamp suffix, so repeated
            // runs don't collide, and is then overwritten.
            for(int i=0;i<files.Length;i++){var file=files[i];var to=Path.Combine(dest,file);if(file.EndsWith(".config",StringComparison.OrdinalIgnoreCase)&&File.Exists(to)){report(50+i*9,"Хуучин тохиргоог хадгалав: "+file);continue;}if(File.Exists(to))File.Copy(to,to+".previous."+DateTime.Now.ToString("yyyyMMdd_HHmmssfff"),false);File.Copy(Path.Combine(source,file),to,true);report(50+i*9,"Хууллаа: "+file);}
            string installers=Path.Combine(dest,"Installers");Directory.CreateDirectory(installers);
            // Extra installers are copied only if they are present in the source; a missing one
            // here is not an error.
            foreach(var f in new[]{"DalriMexSetup.exe","PosAPI_Setup.exe","AnyDesk.exe"}){var from=Path.Combine(source,f);if(File.Exists(from))File.Copy(from,Path.Combine(installers,f),true);}
            report(90,"Үндсэн файлууд бэлэн.");
            // A selected installer that is missing from the source throws, so the run ends as
            // failed even though the core files are already copied.
            if(openPosApi)StartInstaller(Path.Combine(source,"PosAPI_Setup.exe"));
            if(openAnyDesk)StartInstaller(Path.Combine(source,"AnyDesk.exe"));
            report(100,"Суулгах үйлдэл дууслаа. DB болон DalriMex.exe.config-ийг тусад нь баталгаажуулна уу.");
        }
        /// <summary>
        /// Looks for SetupFiles beside the executable, then in the executable folder and up to
        /// three parent folders. If none exists, it returns the path beside the executable so that
        /// the error in `Install` names that location.
        /// </summary>
        private static string FindSourceFolder()
        {
            string baseDir=AppDomain.CurrentDomain.BaseDirectory;
            string sameFolder=Path.Combine(baseDir,"SetupFiles");
            if(Directory.Exists(sameFolder))return sameFolder;
            var dir=new DirectoryInfo(baseDir);
            for(int i=0;i<4&&dir!=null;i++,dir=dir.Parent){string candidate=Path.Combine(dir.FullName,"SetupFiles");if(Directory.Exists(candidate))return candidate;}
            return sameFolder;
        }
        /// <summary>
        /// Joins the type name, the message and `ex.ToString()`, which adds the stack trace and any
        /// inner exceptions, into the text shown in the log and copied to the clipboard.
        /// </summary>
        private static string BuildErrorText(Exception ex)
        {
            return "СУУЛГАЛТЫН АЛДАА" + Environment.NewLine +
                   "Төрөл: " + ex.GetType().FullName + Environment.NewLine +
                   "Тайлбар: " + ex.Message + Environment.NewLine +
                   "Дэлгэрэнгүй:" + Environment.NewLine + ex.ToString();
        }
        /// <summary>
        /// Checks the current Windows identity for the built-in Administrators role, and disposes
        /// the identity afterwards.
        /// </summary>
        private static bool IsAdministrator(){using(var id=WindowsIdentity.GetCurrent()){return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);}}
        /// <summary>
        /// Runs the SQL installer quietly through the runas verb, with a fixed named instance and
        /// built-in Administrators as sysadmins, and waits for it. Exit code 0 returns; 3010 throws
        /// with a restart message, and any other code throws with that code.
        /// </summary>
        private static void RunSql(string file)
        {
            if(!File.Exists(file))throw new FileNotFoundException("SQL Server суулгац байхгүй",file);
            string args="/Q /ACTION=Install /FEATURES=SQLENGINE /INSTANCENAME=SQLEXPRESS /SQLSVCACCOUNT=\"NT AUTHORITY\\NETWORK SERVICE\" /SQLSYSADMINACCOUNTS=\"BUILTIN\\Administrators\" /IACCEPTSQLSERVERLICENSETERMS";
            var psi=new ProcessStartInfo(file,args){UseShellExecute=true,Verb="runas"};
            using(var p=Process.Start(psi)){if(p==null)throw new Exception("SQL installer ажиллаж чадсангүй.");p.WaitForExit();if(p.ExitCode!=0&&p.ExitCode!=3010)throw new Exception("SQL installer exit code: "+p.ExitCode);if(p.ExitCode==3010)throw new Exception("SQL суусан боловч restart шаардлагатай (3010). Restart хийсний дараа үргэлжлүүлнэ үү.");}
        }
        /// <summary>
        /// Starts the installer through the shell without waiting, so it may still be open when
        /// `Install` reports completion.
        /// </summary>
        private static void StartInstaller(string file)
        {
            if(!File.Exists(file))throw new FileNotFoundException("Суулгац байхгүй",file);
            Process.Start(new ProcessStartInfo(file){UseShellExecute=true});
        }
    }
}
