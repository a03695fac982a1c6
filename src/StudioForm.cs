/*
 * The main window: a photo list filled from dialogs or by drag and drop, the export settings with
 * a debounced live preview of the selected photo, recipes saved and loaded as JSON, and an export
 * into a new folder that can be stopped and then opened.
 */
using System.Text.Json;

namespace Renretor.PhotoStudio;

/// <summary>
/// Main window that keeps two parallel collections, the full paths in paths and the file names
/// shown in files. The busy flag is true only while ExportBatch runs. While it is set, previews,
/// drops and closing are held back.
/// </summary>
public sealed class StudioForm : Form
{
 /// <summary>
 /// Shows only file names. Item i always stands for paths[i], so every add or remove must change
 /// both collections at the same index.
 /// </summary>
 private readonly ListBox files = new(){Dock=DockStyle.Fill,IntegralHeight=false,HorizontalScrollbar=true,SelectionMode=SelectionMode.MultiExtended,BorderStyle=BorderStyle.None};
 /// <summary>
 /// Full paths in list order, unique when compared case-insensitively. AddPaths is the only place
 /// that appends to it.
 /// </summary>
 private readonly List<string> paths=[];
 private readonly PictureBox preview=new(){Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.FromArgb(237,242,250),Margin=new Padding(16)};
 /// <summary>
 /// Width and height allow 64–4096 px and start at 1080. Quality allows 1–100 and starts at 90,
 /// opacity allows 0–100, and watermark size allows 5–50.
 /// </summary>
 private readonly NumericUpDown width=Number(1080,64,4096),height=Number(1080,64,4096),quality=Number(90,1,100),opacity=Number(65,0,100),markSize=Number(20,5,50);
 /// <summary>
 /// Each combo starts at index 0. For fit, index 1 means crop. The format and position texts go
 /// into the recipe as they are, and LoadRecipe selects items by that same text.
 /// </summary>
 private readonly ComboBox fit=Choice("เติมขอบสีขาว","ครอปกลางภาพ"),format=Choice("JPG","PNG"),position=Choice("ขวาล่าง","ซ้ายล่าง","ขวาบน","ซ้ายบน","กลางภาพ");
 private readonly TextBox watermark=new(){Dock=DockStyle.Top,MaxLength=120},prefix=new(){Dock=DockStyle.Top,MaxLength=60};
 private readonly Label logoLabel=new(){AutoSize=true,MaximumSize=new Size(310,0),Text="ยังไม่เลือกโลโก้",ForeColor=Color.DimGray},status=new(){Dock=DockStyle.Fill,Text="เพิ่มรูปเพื่อเริ่มต้น · รุ่นทดลองส่งออก 10 รูปแรกต่อครั้ง",AutoEllipsis=true,TextAlign=ContentAlignment.MiddleLeft};
 private readonly ProgressBar progress=new(){Dock=DockStyle.Fill};private readonly FlowLayoutPanel actions=new(){Dock=DockStyle.Fill,WrapContents=true,Padding=new Padding(12,5,0,0)};private readonly Panel settings=new(){Dock=DockStyle.Fill,AutoScroll=true,Padding=new Padding(18),BackColor=Color.White};
 private readonly Button export= Button("ส่งออกรูป  →",true), cancel=Button("หยุด"), openFolder=Button("เปิดโฟลเดอร์ผลลัพธ์");
 /// <summary>
 /// Each settings change restarts the 300 ms debounce timer. The cancellation source exists only
 /// during an export. An empty logo means no logo, and lastDirectory holds the output folder of the
 /// most recent export.
 /// </summary>
 private readonly System.Windows.Forms.Timer debounce=new(){Interval=300};private CancellationTokenSource? cancellation;private string logo="",lastDirectory="";private bool busy;
 public StudioForm(){Text="PridaBex · Trial 0.1.0";Font=new Font("Tahoma",10);BackColor=Color.FromArgb(245,247,251);ClientSize=new Size(1220,820);MinimumSize=new Size(1040,720);StartPosition=FormStartPosition.CenterScreen;AutoScaleMode=AutoScaleMode.Dpi;
 AllowDrop=true;
 // The root has four rows: an 84 px header, a 66 px action strip, a work area that takes the
 // remaining height, and a 92 px footer.
 TableLayoutPanel root=new(){Dock=DockStyle.Fill,RowCount=4,ColumnCount=1};root.RowStyles.Add(new RowStyle(SizeType.Absolute,84));root.RowStyles.Add(new RowStyle(SizeType.Absolute,66));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,92));
 Panel header=new(){Dock=DockStyle.Fill,BackColor=Color.FromArgb(24,46,80),Padding=new Padding(22,13,22,10)};header.Controls.Add(new Label(){Dock=DockStyle.Top,Height=27,Text="จัดรูปสินค้าเป็นชุด · ทำงานในเครื่อง · ไม่เขียนทับต้นฉบับ",ForeColor=Color.FromArgb(186,206,237)});
 header.Controls.Add(new Label(){Dock=DockStyle.Top,Height=32,Text="renretor / PHOTO STUDIO",ForeColor=Color.White,Font=new Font("Segoe UI",17,FontStyle.Bold)});root.Controls.Add(header,0,0);
 Button addFiles=Button("＋ เพิ่มรูป"),addFolder=Button("เพิ่มโฟลเดอร์"),removeFiles=Button("เอารูปที่เลือกออก"),clear=Button("ล้างรายการ"),saveRecipe=Button("บันทึกสูตร"),loadRecipe=Button("โหลดสูตร");
 addFiles.Click+=(_,_)=>AddFiles();
 addFolder.Click+=(_,_)=>{using FolderBrowserDialog d=new(){Description="เลือกรูปจากโฟลเดอร์นี้ (ไม่รวมโฟลเดอร์ย่อย)"};if(d.ShowDialog()==DialogResult.OK)AddPaths([d.SelectedPath]);};
 // Removes selected indices from highest to lowest so each removal leaves the remaining indices
 // valid. With items 1 and 3 selected, removing 3 and then 1 is correct, while going upward would
 // remove 1 and then the item that moved into slot 3. ToArray takes a copy first because
 // SelectedIndices changes as items go.
 removeFiles.Click+=(_,_)=>{foreach(var i in files.SelectedIndices.Cast<int>().OrderDescending().ToArray()){paths.RemoveAt(i);files.Items.RemoveAt(i);}QueuePreview();status.Text=$"มี {paths.Count} รูป · ส่งออก 10 รูปแรกต่อครั้ง";};
 // Empties only the lists and leaves files on disk untouched. SetPreview(null) also disposes the
 // shown bitmap.
 clear.Click+=(_,_)=>{paths.Clear();files.Items.Clear();SetPreview(null);status.Text="ล้างเฉพาะรายการแล้ว ไฟล์ต้นฉบับยังอยู่";};
 saveRecipe.Click+=(_,_)=>SaveRecipe();loadRecipe.Click+=(_,_)=>LoadRecipe();
 actions.Controls.AddRange([addFiles,addFolder,removeFiles,clear,saveRecipe,loadRecipe]);root.Controls.Add(actions,0,1);
 // The settings column is a fixed 330 px, and the other two columns split what is left 27% to 73%.
 TableLayoutPanel work=new(){Dock=DockStyle.Fill,ColumnCount=3,Padding=new Padding(14,0,14,0)};work.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,27));work.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,73));work.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,330));
 Panel listPanel=new(){Dock=DockStyle.Fill,Padding=new Padding(12),BackColor=Color.White,Margin=new Padding(0,0,12,0)};listPanel.Controls.Add(files);listPanel.Controls.Add(new Label(){Dock=DockStyle.Top,Height=52,Text="รูปในชุดงาน\nลากไฟล์หรือโฟลเดอร์มาวางได้",ForeColor=Color.FromArgb(67,87,117)});work.Controls.Add(listPanel,0,0);
 Panel previewPanel=new(){Dock=DockStyle.Fill,Padding=new Padding(10),Margin=new Padding(0,0,12,0)};previewPanel.Controls.Add(preview);previewPanel.Controls.Add(new Label(){Dock=DockStyle.Bottom,Height=48,Text="ภาพตัวอย่างหลังปรับแต่ง\nJPG / PNG / BMP / TIFF · ภาพแรกของ TIFF หลายหน้า",TextAlign=ContentAlignment.MiddleCenter,ForeColor=Color.DimGray,Font=new Font("Tahoma",9)});work.Controls.Add(previewPanel,1,0);
 TableLayoutPanel fields=new(){Dock=DockStyle.Top,AutoSize=true,ColumnCount=1};fields.Controls.Add(new Label(){Text="ตั้งค่าส่งออก",AutoSize=true,Font=new Font("Tahoma",12,FontStyle.Bold)});
 // Local helper that adds a caption label and then the control at a fixed width of 282 px, so
 // fields stack in the order they are added.
 void Add(string title,Control control){fields.Controls.Add(new Label(){Text=title,AutoSize=true,Margin=new Padding(0,12,0,5)});control.Margin=new Padding(0,0,0,1);control.Width=282;fields.Controls.Add(control);}
 FlowLayoutPanel size=new(){Height=32,Width=282,WrapContents=false};width.Width=110;height.Width=110;size.Controls.AddRange([width,new Label(){Text="×",AutoSize=true,Padding=new Padding(4)},height]);
 Add("ขนาด กว้าง × สูง (พิกเซล)",size);Add("การจัดภาพ",fit);Add("ชนิดไฟล์",format);Add("คุณภาพ JPG (1–100)",quality);Add("ชื่อชุด (เว้นว่างเพื่อใช้ชื่อเดิม)",prefix);Add("ข้อความลายน้ำ",watermark);
 // Only the logo's path is stored. ExportBatch checks again that the file still exists before it
 // starts.
 FlowLayoutPanel logoButtons=new(){AutoSize=true,WrapContents=true};Button chooseLogo=Button("เลือกโลโก้ PNG"),removeLogo=Button("ลบโลโก้");chooseLogo.Click+=(_,_)=>{using OpenFileDialog d=new(){Filter="PNG image|*.png"};if(d.ShowDialog()==DialogResult.OK){logo=d.FileName;logoLabel.Text=Path.GetFileName(logo);QueuePreview();}};removeLogo.Click+=(_,_)=>{logo="";logoLabel.Text="ยังไม่เลือกโลโก้";QueuePreview();};logoButtons.Controls.AddRange([chooseLogo,removeLogo]);Add("โลโก้ลายน้ำ",logoButtons);fields.Controls.Add(logoLabel);Add("ตำแหน่งลายน้ำ",position);Add("ความทึบลายน้ำ (%)",opacity);Add("ขนาดลายน้ำ (%)",markSize);settings.Controls.Add(fields);work.Controls.Add(settings,2,0);root.Controls.Add(work,0,2);
 TableLayoutPanel footer=new(){Dock=DockStyle.Fill,ColumnCount=2,RowCount=2,Padding=new Padding(20,10,20,12)};footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,440));footer.RowStyles.Add(new RowStyle(SizeType.Percent,100));footer.RowStyles.Add(new RowStyle(SizeType.Absolute,9));
 // Stop and open-folder start disabled, and ExportBatch turns them on and off.
 footer.Controls.Add(status,0,0);FlowLayoutPanel buttons=new(){Dock=DockStyle.Fill,WrapContents=false,FlowDirection=FlowDirection.RightToLeft};cancel.Enabled=openFolder.Enabled=false;
 // Stop only signals the token, so the export ends when Imaging.ExportTrial notices it.
 // Open-folder starts explorer.exe only if the last output folder exists.
 cancel.Click+=(_,_)=>cancellation?.Cancel();export.Click+=async(_,_)=>await ExportBatch();openFolder.Click+=(_,_)=>{if(Directory.Exists(lastDirectory))System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe",lastDirectory){UseShellExecute=true});};
 buttons.Controls.AddRange([export,cancel,openFolder]);footer.Controls.Add(buttons,1,0);footer.Controls.Add(progress,0,1);footer.SetColumnSpan(progress,2);root.Controls.Add(footer,0,3);
 Controls.Add(root);
 // Every setting change queues a preview. Every combo change also recomputes quality.Enabled, so
 // the quality box is disabled whenever PNG is chosen. Text boxes fire on each keystroke, which
 // the debounce absorbs.
 files.SelectedIndexChanged+=(_,_)=>QueuePreview();foreach(Control control in new Control[]{width,height,quality,opacity,markSize,fit,format,position,watermark,prefix})if(control is NumericUpDown n)n.ValueChanged+=(_,_)=>QueuePreview();else if(control is ComboBox c)c.SelectedIndexChanged+=(_,_)=>{quality.Enabled=format.Text=="JPG";QueuePreview();};else control.TextChanged+=(_,_)=>QueuePreview();
 // Stopping the timer on the first tick makes each burst of changes produce exactly one render.
 debounce.Tick+=(_,_)=>{debounce.Stop();UpdatePreview();};
 // Drops are refused while an export runs, because the file list is being exported.
 DragEnter+=(_,e)=>e.Effect=!busy&&(e.Data?.GetDataPresent(DataFormats.FileDrop)??false)?DragDropEffects.Copy:DragDropEffects.None;
 DragDrop+=(_,e)=>{if(!busy&&(e.Data?.GetData(DataFormats.FileDrop) is string[] dropped))AddPaths(dropped);};
 // Closing during an export is refused. It only requests cancellation, and the user must close
 // again after ExportBatch has cleared busy.
 FormClosing+=(_,e)=>{if(busy){cancellation?.Cancel();e.Cancel=true;status.Text="กำลังหยุด กรุณาปิดอีกครั้งหลังจบรูปปัจจุบัน";}};
 // Releases the timer, the last preview bitmap and any leftover token source.
 FormClosed+=(_,_)=>{debounce.Dispose();preview.Image?.Dispose();cancellation?.Dispose();};
 }
 private static NumericUpDown Number(int value,int min,int max)=>new(){Minimum=min,Maximum=max,Value=value,Dock=DockStyle.Top};
 /// <summary>
 /// Selecting index 0 means a combo's Text is never empty before the user touches it.
 /// </summary>
 private static ComboBox Choice(params string[] choices){ComboBox combo=new(){DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Top};combo.Items.AddRange(choices);combo.SelectedIndex=0;return combo;}
 private static Button Button(string text,bool primary=false){Button b=new(){Text=text,AutoSize=true,Padding=new Padding(10,6,10,6),FlatStyle=FlatStyle.Flat,BackColor=primary?Color.FromArgb(36,89,224):Color.White,ForeColor=primary?Color.White:Color.FromArgb(35,53,81)};b.Margin=new Padding(0,0,8,0);return b;}
 /// <summary>
 /// Copies the controls into a Recipe. ExportBatch takes this copy on the UI thread, so the
 /// background task never reads controls. Crop is true only for the second fit option, and the
 /// prefix is trimmed.
 /// </summary>
 private Recipe Current()=>new(){Width=(int)width.Value,Height=(int)height.Value,Crop=fit.SelectedIndex==1,Format=format.Text,Quality=(int)quality.Value,Watermark=watermark.Text,Logo=logo,Position=position.Text,Opacity=(int)opacity.Value,MarkSize=(int)markSize.Value,Prefix=prefix.Text.Trim()};
 private void AddFiles(){using OpenFileDialog d=new(){Multiselect=true,Filter="Images|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff"};if(d.ShowDialog()==DialogResult.OK)AddPaths(d.FileNames);}
 /// <summary>
 /// Expands each input into files, skips files that Imaging.Supported rejects, and appends only
 /// full paths that are not already listed. An error on one input shows a message and moves on to
 /// the next input.
 /// </summary>
 private void AddPaths(IEnumerable<string> added)
 {
  int unsupported=0;
  foreach(string input in added)
  {
   try
   {
    // A folder contributes only its own files, not subfolders, sorted by name ignoring case. Any
    // other input is treated as a single file.
    foreach(string path in Directory.Exists(input)?Directory.GetFiles(input).OrderBy(p=>p,StringComparer.OrdinalIgnoreCase):new[]{input}.AsEnumerable())
    {
     if(!Imaging.Supported(path)){unsupported++;continue;}
     string full=Path.GetFullPath(path);
     // Duplicates are found by full path. Two files with the same name from different folders
     // therefore both appear and look identical in the list.
     if(!paths.Contains(full,StringComparer.OrdinalIgnoreCase)){paths.Add(full);files.Items.Add(Path.GetFileName(full));}
    }
   }
   catch(Exception ex){MessageBox.Show(this,ex.Message,"เพิ่มรูปไม่สำเร็จ");}
  }
  // Selecting the first item fires SelectedIndexChanged, which queues the first preview.
  if(files.SelectedIndex<0&&files.Items.Count>0)files.SelectedIndex=0;
  status.Text=$"มี {paths.Count} รูป · ส่งออก 10 รูปแรกต่อครั้ง"+(unsupported>0?$" · ข้าม {unsupported} ไฟล์ที่ไม่รองรับ":"");
 }
 /// <summary>
 /// Restarts the countdown on each call. Five keystrokes 100 ms apart render once, 300 ms after the
 /// last one. No preview is queued while busy.
 /// </summary>
 private void QueuePreview(){if(busy)return;debounce.Stop();debounce.Start();}
 /// <summary>
 /// The new image is set before the old one is disposed, so the PictureBox never holds a disposed
 /// image.
 /// </summary>
 private void SetPreview(Image? image){Image? old=preview.Image;preview.Image=image;old?.Dispose();}
 /// <summary>
 /// The bounds check covers an empty list or no selection. A render error clears the preview and
 /// shows the message in the status line instead of a dialog.
 /// </summary>
 private void UpdatePreview(){if(files.SelectedIndex<0||files.SelectedIndex>=paths.Count){SetPreview(null);return;}try{SetPreview(Imaging.Render(paths[files.SelectedIndex],Current()));}catch(Exception ex){SetPreview(null);status.Text="แสดงตัวอย่างไม่ได้: "+ex.Message;}}
 /// <summary>
 /// Validate runs before the dialog opens, so invalid settings are never written to disk.
 /// </summary>
 private void SaveRecipe(){try{Recipe recipe=Current();recipe.Validate();using SaveFileDialog d=new(){Filter="Photo Studio recipe|*.json",FileName="my-shop.json"};if(d.ShowDialog()==DialogResult.OK)File.WriteAllText(d.FileName,JsonSerializer.Serialize(recipe,new JsonSerializerOptions{WriteIndented=true}));}catch(Exception ex){MessageBox.Show(this,ex.Message,"บันทึกสูตรไม่สำเร็จ");}}
 /// <summary>
 /// Rejects files over 100,000 bytes before reading them, and treats a null result as invalid.
 /// Validate runs before any control changes. A NumericUpDown still throws if a value is outside
 /// its range, and the catch reports it. A logo that is missing only produces a warning, and the
 /// path is kept.
 /// </summary>
 private void LoadRecipe(){try{using OpenFileDialog d=new(){Filter="Photo Studio recipe|*.json"};if(d.ShowDialog()!=DialogResult.OK)return;if(new FileInfo(d.FileName).Length>100_000)throw new InvalidDataException("ไฟล์สูตรใหญ่เกินไป");Recipe recipe=JsonSerializer.Deserialize<Recipe>(File.ReadAllText(d.FileName))??throw new InvalidDataException("ไฟล์สูตรไม่ถูกต้อง");recipe.Validate();width.Value=recipe.Width;height.Value=recipe.Height;fit.SelectedIndex=recipe.Crop?1:0;format.SelectedItem=recipe.Format;quality.Value=recipe.Quality;opacity.Value=recipe.Opacity;markSize.Value=recipe.MarkSize;position.SelectedItem=recipe.Position;watermark.Text=recipe.Watermark;prefix.Text=recipe.Prefix;logo=recipe.Logo;logoLabel.Text=string.IsNullOrEmpty(logo)?"ยังไม่เลือกโลโก้":Path.GetFileName(logo);if(!string.IsNullOrEmpty(logo)&&!File.Exists(logo))MessageBox.Show(this,"หาไฟล์โลโก้เดิมไม่พบ กรุณาเลือกโลโก้ใหม่ก่อนส่งออก","โหลดสูตรแล้ว");QueuePreview();}catch(Exception ex){MessageBox.Show(this,ex.Message,"โหลดสูตรไม่สำเร็จ");}}
 /// <summary>
 /// Runs up to ten images on a worker thread and disables editing until that finishes.
 /// </summary>
 private async Task ExportBatch()
 {
  if(paths.Count==0){MessageBox.Show(this,"เพิ่มรูปก่อนส่งออก","Photo Studio");return;}
  Recipe recipe=Current();
  // Checks the settings and the logo file before asking for a destination, so a bad setup never
  // creates output.
  try{recipe.Validate();if(!string.IsNullOrEmpty(recipe.Logo)&&!File.Exists(recipe.Logo))throw new FileNotFoundException("หาไฟล์โลโก้ไม่พบ กรุณาเลือกใหม่");}
  catch(Exception ex){MessageBox.Show(this,ex.Message,"ตรวจการตั้งค่า");return;}
  using FolderBrowserDialog destination=new(){Description="เลือกที่เก็บผลลัพธ์ โปรแกรมจะสร้างโฟลเดอร์ใหม่ให้"};
  if(destination.ShowDialog()!=DialogResult.OK)return;
  // A new subfolder name made from a timestamp plus six hex characters of a GUID, so two exports
  // in the same second get different names.
  lastDirectory=Path.Combine(destination.SelectedPath,$"PhotoStudio-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..6]}");
  // Only the first ten paths are exported. The array is a copy taken before any await.
  string[] batch=paths.Take(10).ToArray();
  // Editing and the preview timer are shut off before the worker starts.
  busy=true;debounce.Stop();actions.Enabled=settings.Enabled=files.Enabled=export.Enabled=openFolder.Enabled=false;cancel.Enabled=true;
  progress.Value=0;progress.Maximum=batch.Length;cancellation=new CancellationTokenSource();
  // The Progress object is created on the UI thread, so its callback runs there and can update
  // controls safely.
  Progress<(int Done,string File)> report=new(p=>{progress.Value=p.Done;status.Text=$"ประมวลผล {p.Done}/{batch.Length} · {p.File}";});
  // The finally block re-enables the UI and disposes the token source whether the export
  // completed, stopped or threw. Open-folder is enabled only if the output folder now exists.
  try{
   (int ok,List<string> failures,bool stopped)=await Task.Run(()=>Imaging.ExportTrial(batch,lastDirectory,recipe,cancellation!.Token,report));
   // stopped reports whether the run ended by cancellation, and ok counts only the files that
   // succeeded.
   string text=$"{(stopped?"หยุดแล้ว":"เสร็จแล้ว")} · สำเร็จ {ok} รูป · ไม่สำเร็จ {failures.Count} รูป";
   // With 25 paths listed, this line tells the user that only 10 of the 25 were processed.
   if(paths.Count>10)text+=$"\nรุ่นทดลองประมวลผลเฉพาะ {10} รูปแรกจาก {paths.Count} รูป";
   if(failures.Count>0)text+="\n\n"+string.Join("\n",failures);
   MessageBox.Show(this,text,"ผลการส่งออก",MessageBoxButtons.OK,failures.Count>0?MessageBoxIcon.Warning:MessageBoxIcon.Information);
   status.Text=$"{(stopped?"หยุดแล้ว":"เสร็จแล้ว")} · ส่งออก {ok} รูป · ผิดพลาด {failures.Count} รูป";
  }finally{busy=false;actions.Enabled=settings.Enabled=files.Enabled=export.Enabled=true;openFolder.Enabled=Directory.Exists(lastDirectory);cancel.Enabled=false;cancellation.Dispose();cancellation=null;}
 }
}
