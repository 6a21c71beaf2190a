/*
 * Runs a WinForms window that drives a separate Python backend process through a local HTTP JSON
 * API. The window shows discovered groups, group members, pending join requests, local shared
 * folders and a remote file browser. StartBackend launches the process with a random token and
 * waits for a ready file that names the port, and only then sets endpoint. Each button action goes
 * through Run, which allows one operation at a time through the busy flag, and through Api, which
 * posts {op,args} and unwraps an {ok,result,error} envelope. A timer, and the end of every Run,
 * call RefreshState, which redraws the lists only when the state has changed.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Net.NetworkInformation;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Runtime.InteropServices;

class HomeForm : Form
{
  readonly string root;
  /// <summary>
  /// The length limit is raised so that large state snapshots and folder listings can still be
  /// deserialized.
  /// </summary>
  readonly JavaScriptSerializer json = new JavaScriptSerializer{MaxJsonLength=4000000};
  readonly Orbit.Licensing license;
  Process backend;
  /// <summary>
  /// endpoint stays null until the backend reports its port, and Api and RefreshState refuse to
  /// work until then. token is the shared secret sent with every request. qaData replaces the data
  /// folder only in smoke mode.
  /// </summary>
  string endpoint, token, qaData;
  /// <summary>
  /// busy is held by Run and blocks a second action, timer refreshes and closing the window.
  /// refreshing stops RefreshState calls from overlapping. preview stops the Shown handler from
  /// starting the backend.
  /// </summary>
  bool busy, refreshing, preview;
  /// <summary>
  /// Holds the last serialized state, so a poll that returns the same state leaves the lists, and
  /// their scroll position, untouched.
  /// </summary>
  string stateStamp="";
  /// <summary>
  /// Browse position: the remote device, the share inside it and a '/'-separated path within that
  /// share. An empty shareId means the device's list of shares is shown.
  /// </summary>
  string remoteId="", shareId="", remotePath="";
  /// <summary>
  /// The share entry chosen at the top browse level. Its name labels the location bar and its write
  /// flag controls whether Upload is allowed.
  /// </summary>
  Dictionary<string,object> currentShare;
  readonly Label status = new Label{Dock=DockStyle.Bottom, Height=45, Padding=new Padding(15,8,0,0), Text="Запуск защищённого сетевого модуля…"};
  readonly TabControl tabs = new TabControl{Dock=DockStyle.Fill};
  readonly ListView found = List("Найденные домашние группы", "Адрес"), devices=List("Подтверждённые компьютеры", "Ключ устройства");
  readonly ListView pending = List("Ожидают разрешения владельца", "Ключ устройства"), shares=List("Мои открытые папки", "Доступ");
  readonly ListView files = List("Имя", "Размер / доступ");
  readonly TextBox code = new TextBox{Multiline=true, ScrollBars=ScrollBars.Vertical, Height=65, Dock=DockStyle.Top};
  readonly TextBox invitation = new TextBox{Multiline=true, ReadOnly=true, ScrollBars=ScrollBars.Vertical, Height=62, Dock=DockStyle.Top};
  readonly TextBox relayUrl=new TextBox{Width=260, Text="https://"}, relayKey=new TextBox{Width=200, UseSystemPasswordChar=true};
  readonly ComboBox addresses=new ComboBox{Width=180, DropDownStyle=ComboBoxStyle.DropDownList};
  readonly Label location=new Label{Dock=DockStyle.Top, Height=42, Padding=new Padding(10), Text="Выберите подключённый компьютер на вкладке «Сеть»"};
  static ListView List(string a, string b){ var l=new ListView{View=View.Details, FullRowSelect=true,MultiSelect=false,HideSelection=false,Dock=DockStyle.Fill}; l.Columns.Add(a,480); l.Columns.Add(b,280); return l; }
  /// <summary>
  /// The cast is unchecked, so a result that is not a JSON object throws InvalidCastException, and
  /// Run then reports it as an error.
  /// </summary>
  static Dictionary<string,object> D(object x){ return (Dictionary<string,object>)x; }
  /// <summary>
  /// Returns "" both for a missing key and for a null value, so callers can compare with "" without
  /// checking for null.
  /// </summary>
  static string S(Dictionary<string,object> d,string k){ return d.ContainsKey(k)?Convert.ToString(d[k]):""; }
  static IEnumerable<Dictionary<string,object>> A(object x){ return from object o in (System.Collections.IEnumerable)x select D(o); }
  /// <summary>
  /// Arguments alternate key and value, for example Args("id",x,"path",p). An odd count throws
  /// IndexOutOfRangeException, and a repeated key keeps its last value.
  /// </summary>
  static Dictionary<string,object> Args(params object[] pairs){ var d=new Dictionary<string,object>(); for(int i=0;i<pairs.Length;i+=2)d[(string)pairs[i]]=pairs[i+1]; return d; }
  Button Button(string text, Action action){ var b=new Button{Text=text,AutoSize=true,Height=32,Margin=new Padding(4)}; b.Click+=delegate{action();}; return b; }
  FlowLayoutPanel Bar(params Control[] controls){ var f=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,Padding=new Padding(8),WrapContents=true}; f.Controls.AddRange(controls); return f; }
  TabPage Page(string title){ var p=new TabPage(title){Padding=new Padding(12)}; tabs.TabPages.Add(p); return p; }
  /// <summary>
  /// WinForms docks controls starting from the highest index. Adding them in reverse gives the
  /// first argument the highest index, so it sits at the top, and a Fill control passed last takes
  /// the remaining space.
  /// </summary>
  void Stack(Control parent, params Control[] topToBottom){ for(int i=topToBottom.Length-1;i>=0;i--)parent.Controls.Add(topToBottom[i]); }
  public HomeForm(bool isPreview)
  {
    preview=isPreview; Text="Maestro Home — домашняя сеть"; ClientSize=new Size(1120,840); MinimumSize=new Size(980,750);
    StartPosition=FormStartPosition.CenterScreen; Font=new Font("Segoe UI",10);
    root=AppDomain.CurrentDomain.BaseDirectory;
    license=new Orbit.Licensing("home",root);
    var top=new Panel{Dock=DockStyle.Top,Height=88}; top.Controls.Add(new Label{Text="MAESTRO  /  HOME",Font=new Font("Segoe UI",24f),AutoSize=true,Location=new Point(18,10)});
    top.Controls.Add(new Label{Text="Ваши компьютеры рядом · Только разрешённые папки · Тестовая версия",AutoSize=true,Location=new Point(21,57)});
    var sharingPage=Page("Сеть"); var hostPage=Page("Мои папки и доступ"); var browsePage=Page("Файлы компьютеров");
    var inviteRelayPage=Page("Интернет по коду"); inviteRelayPage.AutoScroll=true;
    // Interfaces that have a real gateway are sorted first, so the preselected address is most
    // likely the one on the home LAN. Only adapters that are up, and only their IPv4 addresses
    // that are not loopback, are listed.
    foreach(var n in NetworkInterface.GetAllNetworkInterfaces().OrderByDescending(n=>n.GetIPProperties().GatewayAddresses.Any(g=>!g.Address.Equals(IPAddress.Any))?1:0))
      if(n.OperationalStatus==OperationalStatus.Up) foreach(var a in n.GetIPProperties().UnicastAddresses)
        if(a.Address.AddressFamily==AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address)) addresses.Items.Add(a.Address.ToString());
    // If no address was found nothing is selected, and the create-group action then throws a
    // message instead of sending an empty address.
    if(addresses.Items.Count>0)addresses.SelectedIndex=0;
    var table=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=2,ColumnStyles={new ColumnStyle(SizeType.Percent,50),new ColumnStyle(SizeType.Percent,50)},RowStyles={new RowStyle(SizeType.Percent,50),new RowStyle(SizeType.Percent,50)}};
    table.Controls.Add(Group("Найдено в домашней сети",found,Bar(Button("Подключиться к выбранному",JoinFound))),0,0);
    table.Controls.Add(Group("Запросы подключения",pending,Bar(Button("Разрешить выбранный",()=>Approve(false)),Button("Отклонить",()=>Approve(true)))),1,0);
    table.Controls.Add(Group("Компьютеры группы",devices,Bar(Button("Открыть файлы",OpenDevice),Button("Закрыть / открыть мои папки",Block),Button("Исключить из группы",Revoke))),0,1);
    table.Controls.Add(new Label{Dock=DockStyle.Fill,Padding=new Padding(12),Text="1. Создайте группу на одном компьютере.\n2. На остальных включите поиск и выберите её.\n3. Владелец сверяет ключ и разрешает подключение.\n4. Каждый выбирает свои открытые папки.\n\nНичего не открывается автоматически. Программа должна оставаться запущенной. Для домашней сети Windows может запросить разрешение брандмауэра: выбирайте только частную сеть."},1,1);
    // Creating a group returns an invitation code, which is placed in the shared invitation box on
    // the code tab. Leaving the group clears that box.
    Stack(sharingPage, Bar(new Label{Text="Мой адрес:",AutoSize=true,Padding=new Padding(0,8,0,0)},addresses,Button("Создать домашнюю группу",()=>Run(async()=>{ if(!license.EnsureAllowed())return; if(addresses.SelectedItem==null)throw new Exception("Нет локального IPv4 адреса"); var r=D(await Api("create",Args("address",addresses.Text))); invitation.Text=S(r,"code"); status.Text="Группа включена. На другом ПК нажмите «Найти компьютеры».";})),Button("Найти компьютеры",()=>Run(async()=>{ if(license.EnsureAllowed())await Api("scan",null);})),Button("Отключиться",()=>Run(async()=>{ await Api("leave",null); invitation.Clear(); }))),
      table);
    Stack(hostPage, Bar(Button("Открыть папку…",AddShare),Button("Закрыть выбранную папку",RemoveShare),Button("Скрыть вложенную папку…",Exclude)),
      new Label{Dock=DockStyle.Top,Height=54,Text="По умолчанию — только чтение. Загрузка новых файлов включается отдельно. Скрытые подпапки и ссылки не показываются. Закрытие доступа не удаляет файлы.",Padding=new Padding(8)},shares);
    found.DoubleClick+=delegate{JoinFound();}; devices.DoubleClick+=delegate{OpenDevice();};
    // "Up" removes the last '/' segment, so "a/b" becomes "a" and "a" becomes "". At the share
    // root it clears shareId instead, which goes back to the device's list of shares.
    Stack(browsePage, Bar(Button("Все открытые папки",delegate{Run(async()=>{shareId="";remotePath="";await Browse();});}),Button("На уровень выше",delegate{Run(async()=>{ if(remotePath!=""){int i=remotePath.LastIndexOf('/');remotePath=i<0?"":remotePath.Substring(0,i);}else shareId="";await Browse();});}),Button("Обновить",delegate{Run(Browse);}),Button("Скачать выбранный файл…",Download),Button("Загрузить новый файл…",Upload)),location,files);
    // At the share-list level a double-click enters the chosen share and remembers it in
    // currentShare. Inside a share, a folder opens and any other entry starts a download.
    files.DoubleClick+=delegate{ var d=Selected(files); if(d==null)return; if(shareId==""){shareId=S(d,"id");currentShare=d;remotePath="";Run(Browse);} else if(d.ContainsKey("dir")&&(bool)d["dir"]){remotePath=S(d,"path");Run(Browse);} else Download(); };
    Stack(inviteRelayPage,
      new Label{Dock=DockStyle.Top,Height=105,Padding=new Padding(8),Text="Вставьте код, полученный у владельца группы. После его разрешения компьютеры появятся на вкладке «Сеть».\n\nИНТЕРНЕТ-СЕРВЕР MAESTRO ПОКА НЕ РАЗВЁРНУТ. Для связи между разными сетями нужен собственный доступный HTTPS-ретранслятор. Локальный адрес 192.168… за пределами дома не работает. Это не VPN и не сетевой диск Проводника."},
      new Label{Dock=DockStyle.Top,Height=25,Text="КОД ПРИГЛАШЕНИЯ"},code,Bar(Button("Подключиться по коду",delegate{Run(async()=>{if(!license.EnsureAllowed())return;if(MessageBox.Show("Подключиться к группе из вставленного кода? Передавайте код только доверенным людям.","Maestro Home",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;await Api("join",Args("code",code.Text));tabs.SelectedIndex=0;});})),
      new Label{Dock=DockStyle.Top,Height=26,Text="МОЙ КОД — отправьте доверенному пользователю"},invitation,Bar(Button("Копировать мой код",delegate{if(invitation.Text.Length>0)Clipboard.SetText(invitation.Text);})),
      new Label{Dock=DockStyle.Top,Height=30,Text="СВОЙ РЕТРАНСЛЯТОР (для технической настройки)"},Bar(relayUrl,relayKey,Button("Создать интернет-группу",delegate{Run(async()=>{if(!license.EnsureAllowed())return;var r=D(await Api("create",Args("remote",true,"url",relayUrl.Text.Trim(),"key",relayKey.Text)));invitation.Text=S(r,"code");relayKey.Clear();status.Text="Группа на вашем сервере создана. Отправьте код.";});})),
      new Label{Dock=DockStyle.Top,Height=145,Padding=new Padding(8),Text="Слева: HTTPS-адрес. Справа: ключ создания комнат, выданный владельцем сервера. Ключ не передаётся другим участникам.\n\nФайлы зашифрованы между компьютерами; ретранслятор держит только короткую очередь сообщений в памяти. До 16 устройств, до 2 ГБ на файл в тестовой версии.\n\nСерверный исходный код и инструкция находятся в папке «Сервер — для настройки». Публичную эксплуатацию следует начинать после отдельной проверки защиты и испытания в разных сетях."});
    // Because of the docking order, tabs is added first so it fills whatever space the top panel
    // and the bottom status bar leave.
    Controls.Add(tabs); Controls.Add(status); Controls.Add(top);
    license.Attach(this);
    foreach(TabPage p in tabs.TabPages){ p.UseVisualStyleBackColor=false; p.BackColor=Orbit.Brand.Background; }
    // Only the column headers are painted by hand; rows use default drawing. On resize the first
    // column takes 62% of the width, at least 100 pixels, so a width of 1000 gives 620 and 372.
    foreach(var list in new ListView[]{found,devices,pending,shares,files}){list.OwnerDraw=true;list.DrawColumnHeader+=delegate(object sender,DrawListViewColumnHeaderEventArgs e){using(var b=new SolidBrush(Orbit.Brand.Surface))e.Graphics.FillRectangle(b,e.Bounds);TextRenderer.DrawText(e.Graphics,e.Header.Text,list.Font,e.Bounds,Orbit.Brand.Text,TextFormatFlags.VerticalCenter);};list.DrawItem+=delegate(object sender,DrawListViewItemEventArgs e){e.DrawDefault=true;};list.DrawSubItem+=delegate(object sender,DrawListViewSubItemEventArgs e){e.DrawDefault=true;};list.Resize+=delegate{list.Columns[0].Width=Math.Max(100,(int)(list.ClientSize.Width*.62));list.Columns[1].Width=Math.Max(100,list.ClientSize.Width-list.Columns[0].Width-8);};}
    try{Icon=new Icon(Path.Combine(root,"app.ico"));}catch{}
    // Closing is refused while an operation runs. Disposing the Process object releases its handle
    // but does not end the backend process.
    Shown+=async delegate{ if(!preview)await StartBackend(); }; FormClosing+=delegate(object sender, FormClosingEventArgs e){ if(busy){e.Cancel=true;MessageBox.Show("Дождитесь окончания текущей операции.","Maestro Home");} }; FormClosed+=delegate{if(backend!=null)backend.Dispose();};
  }
  /// <summary>
  /// The bar is added after the content, so it is docked first at the bottom and the content fills
  /// what is left above it.
  /// </summary>
  Control Group(string title, Control content, Control bar){ var g=new GroupBox{Text=title,Dock=DockStyle.Fill,Padding=new Padding(7,22,7,5)}; g.Controls.Add(content); bar.Dock=DockStyle.Bottom; g.Controls.Add(bar); return g; }
  /// <summary>
  /// List items carry their source dictionary in Tag, so the selection maps straight back to
  /// backend data, or null when nothing is selected.
  /// </summary>
  Dictionary<string,object> Selected(ListView l){ return l.SelectedItems.Count==0?null:D(l.SelectedItems[0].Tag); }
  /// <summary>
  /// The blocking HttpWebRequest runs on the thread pool so the UI stays responsive. The proxy is
  /// disabled so loopback calls go direct, and the one-hour timeouts allow for long transfers. An
  /// envelope with ok false becomes an exception carrying the backend's error text.
  /// </summary>
  async Task<object> Api(string op, Dictionary<string,object> args=null){ if(endpoint==null)throw new Exception("Сетевой модуль ещё не запущен"); return await Task.Run(delegate(){ var r=(HttpWebRequest)WebRequest.Create(endpoint);r.Proxy=null;r.Method="POST";r.ContentType="application/json";r.Headers["X-Maestro-Token"]=token;r.Timeout=3600000;r.ReadWriteTimeout=3600000;byte[] body=Encoding.UTF8.GetBytes(json.Serialize(Args("op",op,"args",args??Args())));r.ContentLength=body.Length;using(var s=r.GetRequestStream())s.Write(body,0,body.Length);using(var resp=r.GetResponse())using(var rd=new StreamReader(resp.GetResponseStream())){var envelope=D(json.DeserializeObject(rd.ReadToEnd()));if(!(bool)envelope["ok"])throw new Exception(S(envelope,"error"));return envelope["result"];}}); }
  /// <summary>
  /// Runs as async void, so every failure must be caught here. A click while another operation runs
  /// is dropped silently, without queueing.
  /// </summary>
  async void Run(Func<Task> work)
  {
    if(busy)return; busy=true; UseWaitCursor=true;
    try{ await work(); }catch(Exception e){status.Text=e.Message;MessageBox.Show(e.Message,"Maestro Home");}
    finally{busy=false;UseWaitCursor=false;}
    // Placed after finally, so the state is refreshed after both success and failure, and only
    // once busy has been cleared.
    await RefreshState();
  }
  async Task StartBackend()
  {
    try{
      string data = qaData ?? Path.Combine(root,"data"); Directory.CreateDirectory(data);
      // A new file name on each launch keeps a stale ready file from an earlier run from being
      // read as this run's answer.
      string ready = Path.Combine(data,"backend-"+Guid.NewGuid().ToString("N")+".json");
      // Two GUIDs give a 64-hex-character secret. It is passed to the child through an environment
      // variable rather than on the command line.
      token = Guid.NewGuid().ToString("N")+Guid.NewGuid().ToString("N");
      string py = Path.Combine(root,"runtime","pythonw.exe");
      // -E ignores PYTHON* environment variables, -s skips the user site-packages and -B writes no
      // bytecode files. Stderr is redirected so a startup crash can be reported.
      backend=new Process{StartInfo=new ProcessStartInfo(py,"-E -s -B \""+Path.Combine(root,"home_backend.py")+"\" --data \""+data+"\" --ready \""+ready+"\" --parent "+Process.GetCurrentProcess().Id){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=root,RedirectStandardError=true}};
      backend.StartInfo.EnvironmentVariables["MAESTRO_HOME_IPC_TOKEN"]=token; backend.StartInfo.EnvironmentVariables["TEMP"]=data; backend.StartInfo.EnvironmentVariables["TMP"]=data;
      backend.Start();
      // Polls every 100 ms for up to about 10 seconds, and stops early if the process exits.
      for(int i=0;i<100&&!File.Exists(ready)&&!backend.HasExited;i++)await Task.Delay(100);
      // Stderr is read only after the process has exited, so ReadToEnd cannot wait on a process
      // that is still running.
      if(!File.Exists(ready))throw new Exception("Модуль не запущен: "+(backend.HasExited?backend.StandardError.ReadToEnd():"превышено время ожидания"));
      var r=D(json.DeserializeObject(File.ReadAllText(ready))); File.Delete(ready);
      if(r.ContainsKey("error")){
        // Recovery is offered only outside smoke mode and only with the user's consent. The old
        // key file is moved to a uniquely named backup, and the startup is then repeated with a
        // fresh key.
        if(S(r,"error")=="identity" && qaData==null && MessageBox.Show("Сохранённый ключ устройства недоступен в этом профиле Windows.\nЭто бывает после копирования папки data с другого компьютера.\n\nСохранить старый ключ резервной копией и создать новый? Владельцу группы потребуется заново разрешить этот компьютер.","Maestro Home — восстановление",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes){
          string bad=Path.Combine(data,"identity.dpapi"); File.Move(bad,Path.Combine(data,"identity-backup-"+Guid.NewGuid().ToString("N")+".dpapi"));
          if(backend!=null)backend.Dispose(); await StartBackend(); return; }
        throw new Exception(S(r,"error")=="identity"?"Ключ не изменён. Запустите программу в исходном профиле Windows либо подтвердите восстановление при следующем запуске.":S(r,"message"));
      }
      endpoint="http://127.0.0.1:"+S(r,"port")+"/api";
      // Polls every 1.8 seconds and skips a tick while an action or another refresh is running.
      var tick=new System.Windows.Forms.Timer{Interval=1800};tick.Tick+=async delegate{ if(endpoint!=null && !busy && !refreshing)await RefreshState(); }; tick.Start();
      await RefreshState();
    }catch(Exception e){status.Text=e.Message;MessageBox.Show(e.Message,"Maestro Home — запуск");}
  }
  async Task RefreshState()
  {
    if(endpoint==null || refreshing || IsDisposed)return;
    refreshing=true;
    // The whole state is serialized into a stamp string before the lists are compared, so any
    // change in any field triggers a full redraw.
    try{ var s=D(await Api("state",null));string stamp=json.Serialize(s); status.Text=S(s,"name")+" · "+S(s,"status")+" · Мой ключ: "+S(s,"id");
      // The device list leaves out this computer's own id. Entries that are offline or blocked
      // locally get suffixes after their name.
      if(stamp!=stateStamp){ stateStamp=stamp; Fill(found,A(s["discovered"]),d=>S(d,"name"),d=>S(d,"address")); Fill(devices,A(s["members"]).Where(d=>S(d,"id")!=S(s,"id")),d=>S(d,"name")+((bool)d["online"]?"":" [не в сети]")+((bool)d["local_block"]?" [мои папки закрыты]":""),d=>S(d,"id")); Fill(pending,A(s["pending"]),d=>S(d,"name"),d=>S(d,"id")); Fill(shares,A(s["shares"]),d=>S(d,"path"),d=>(bool)d["write"]?"Чтение + новые файлы":"Только чтение"); }
    }catch(Exception e){ status.Text=e.Message; }
    finally{refreshing=false;}
  }
  void Fill(ListView list,IEnumerable<Dictionary<string,object>> entries,Func<Dictionary<string,object>,string> first,Func<Dictionary<string,object>,string> second)
  {
    // The selected entry's id is noted before the list is rebuilt and selected again afterwards.
    // Entries without an id lose their selection.
    var sel=Selected(list);string id=sel==null?"":S(sel,"id");list.BeginUpdate();list.Items.Clear();
    foreach(var d in entries){ var item=new ListViewItem(first(d)){Tag=d};item.SubItems.Add(second(d));list.Items.Add(item);if(id!=""&&S(d,"id")==id)item.Selected=true;}
    list.EndUpdate();
  }
  /// <summary>
  /// Joins with the code carried in the discovery entry, and only after the user confirms the
  /// displayed key.
  /// </summary>
  void JoinFound(){ var d=Selected(found);if(d==null)return; Run(async()=>{ if(!license.EnsureAllowed())return; if(MessageBox.Show("Подключиться к «"+S(d,"name")+"»?\nСверьте имя и ключ владельца на его компьютере:\n"+S(d,"id")+"\n\nОбнаружение само по себе не подтверждает подлинность компьютера.","Maestro Home",MessageBoxButtons.YesNo)==DialogResult.Yes)await Api("join",Args("code",S(d,"code"))); }); }
  /// <summary>
  /// Rejecting a pending request sends the same revoke operation that removes a member.
  /// </summary>
  void Approve(bool reject){ var d=Selected(pending);if(d==null)return; Run(async()=>{ if(MessageBox.Show((reject?"Отклонить":"Разрешить")+" компьютер «"+S(d,"name")+"»?\nКлюч: "+S(d,"id")+"\nСверьте этот ключ с владельцем другого компьютера.","Maestro Home",MessageBoxButtons.YesNo)==DialogResult.Yes)await Api(reject?"revoke":"approve",Args("id",S(d,"id"))); });}
  void Revoke(){ var d=Selected(devices);if(d!=null)Run(async()=>{ if(MessageBox.Show("Исключить «"+S(d,"name")+"» из всей группы? Это доступно владельцу группы.","Maestro Home",MessageBoxButtons.YesNo)==DialogResult.Yes)await Api("revoke",Args("id",S(d,"id"))); });}
  void Block(){ var d=Selected(devices);if(d!=null)Run(async()=>{await Api("block",Args("id",S(d,"id")));MessageBox.Show("Личный запрет доступа переключён. Полное исключение устройства доступно владельцу группы.","Maestro Home");}); }
  /// <summary>
  /// Resets the browse position to the device's list of shares and switches to the third tab before
  /// listing.
  /// </summary>
  void OpenDevice(){var d=Selected(devices);if(d==null)return;remoteId=S(d,"id");shareId="";remotePath="";tabs.SelectedIndex=2;Run(Browse);}  
  /// <summary>
  /// Both levels go through the remote operation aimed at the device: "shares" with no arguments at
  /// the top level, or "list" with the share and path inside a share.
  /// </summary>
  async Task Browse()
  { if(remoteId=="")throw new Exception("Сначала выберите компьютер на вкладке «Сеть»");if(!license.EnsureAllowed())return;var r=await Api("remote",Args("id",remoteId,"op",shareId==""?"shares":"list","args",shareId==""?Args():Args("share",shareId,"path",remotePath)));var entries=A(r);
    // Entries that have a write key are shares and show their access level. All other entries are
    // folders or files with a formatted size.
    Fill(files,entries,d=>S(d,"name"),d=>d.ContainsKey("write")?((bool)d["write"]?"Чтение + новые файлы":"Только чтение"):((bool)d["dir"]?"Папка":FormatSize(Convert.ToInt64(d["size"]))));
    location.Text=shareId==""?"Открытые папки компьютера "+remoteId:(currentShare==null?"":S(currentShare,"name"))+" / "+remotePath;
  }
  /// <summary>
  /// Uses 1024-based units with the current culture's decimal separator, so 1536 gives 1.5 КБ and
  /// 1048576 gives 1.0 МБ.
  /// </summary>
  static string FormatSize(long n){return n>=1048576?(n/1048576.0).ToString("0.0")+" МБ":n>=1024?(n/1024.0).ToString("0.0")+" КБ":n+" Б";}
  /// <summary>
  /// Write access is asked before the request is sent, and the default button is No, so pressing
  /// Enter keeps the folder read-only.
  /// </summary>
  void AddShare(){using(var f=new FolderBrowserDialog{Description="Выберите только папку, которую хотите показать другим"}){ if(f.ShowDialog()==DialogResult.OK){ bool write=MessageBox.Show("Разрешить участникам загружать НОВЫЕ файлы в эту папку?\nПерезапись и удаление существующих файлов не разрешаются.\n\n«Нет» — только чтение.","Maestro Home — права",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)==DialogResult.Yes; Run(async()=>{await Api("share_add",Args("path",f.SelectedPath,"write",write));}); } }}
  void RemoveShare(){var d=Selected(shares);if(d!=null)Run(async()=>{await Api("share_remove",Args("id",S(d,"id")));});}
  /// <summary>
  /// The base path gets exactly one trailing separator, so C:\Share does not match C:\Shared\x and
  /// the share root itself is rejected. A choice of C:\Share\a\b is sent as "a/b".
  /// </summary>
  void Exclude(){var s=Selected(shares);if(s==null)return;using(var f=new FolderBrowserDialog{Description="Выберите скрываемую подпапку",SelectedPath=S(s,"path")}){ if(f.ShowDialog()==DialogResult.OK){ string basePath=Path.GetFullPath(S(s,"path")).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,chosen=Path.GetFullPath(f.SelectedPath); if(!chosen.StartsWith(basePath,StringComparison.OrdinalIgnoreCase)){MessageBox.Show("Выберите вложенную папку внутри открытой.");return;}string rel=chosen.Substring(basePath.Length).Replace(Path.DirectorySeparatorChar,'/'); Run(async()=>{await Api("share_exclude",Args("id",S(s,"id"),"path",rel));}); } }}
  /// <summary>
  /// Only file entries inside a share can be downloaded; folders and share entries return without
  /// doing anything. The backend writes the target file itself and returns the SHA-256 that is
  /// shown to the user.
  /// </summary>
  void Download(){ var d=Selected(files); if(d==null||shareId==""||!d.ContainsKey("dir")||(bool)d["dir"])return; if(!license.EnsureAllowed())return; string dir=Path.Combine(root,"data","Загрузки");Directory.CreateDirectory(dir);using(var f=new SaveFileDialog{Title="Сохранить файл на диск D",InitialDirectory=dir,FileName=S(d,"name"),OverwritePrompt=true}){ if(f.ShowDialog()==DialogResult.OK){string target=f.FileName;Run(async delegate{status.Text="Передача файла…";var r=D(await Api("download",Args("id",remoteId,"share",shareId,"path",S(d,"path"),"target",target)));MessageBox.Show("Файл сохранён:\n"+target+"\nSHA-256: "+S(r,"sha256"),"Maestro Home");});}}}
  /// <summary>
  /// The write flag is checked locally to give a quick message, and the folder is listed again
  /// after the upload so the new file appears.
  /// </summary>
  void Upload(){ if(shareId=="")return; if(currentShare!=null && !(bool)currentShare["write"]){MessageBox.Show("Владелец разрешил только чтение.","Maestro Home");return;} if(!license.EnsureAllowed())return; using(var f=new OpenFileDialog{Title="Загрузить новый файл в открытую папку"}){if(f.ShowDialog()==DialogResult.OK) Run(async delegate{await Api("upload",Args("id",remoteId,"share",shareId,"path",remotePath,"source",f.FileName));await Browse();});}}
  [STAThread]static void Main(string[] args)
  {
    Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
    try{
      // Both modes need exactly two arguments; any other command line starts the normal window.
      bool isPreview=args.Length==2 && (args[0]=="--preview");
      // In smoke mode preview is set before the window is shown, so the constructor's Shown
      // handler skips its own start and Smoke starts the backend with its own data folder.
      using (HomeForm f=new HomeForm(isPreview)) if(isPreview) f.Preview(args[1]); else if(args.Length==2 && args[0]=="--smoke") {f.Shown+=async delegate{await f.Smoke(args[1]);}; f.preview=true; Application.Run(f);} else Application.Run(f);
    }catch(Exception e){MessageBox.Show(e.Message,"Maestro Home");}
  }
  public async Task Smoke(string path)
  {
    // A fresh folder next to the output file keeps smoke runs away from the real data and skips
    // the key-recovery prompt.
    qaData=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)),"home-session-"+Guid.NewGuid().ToString("N"));
    await StartBackend();
    // StartBackend catches its own errors, so a null endpoint is the only sign here that startup
    // failed.
    if(endpoint==null)throw new Exception("Backend failed");
    var state=await Api("state",null);
    File.WriteAllText(path,json.Serialize(state));
    Close();
  }
  public void Preview(string path)
  {
    // Runs without Application.Run. DoEvents lets each tab paint before it is captured.
    Show(); Application.DoEvents();
    for(int i=0;i<tabs.TabCount;i++)
    {
      tabs.SelectedIndex=i; Application.DoEvents();
      // The first tab is saved to the given path, and each later tab to that path plus "-i.png",
      // so shot.png gives shot.png-1.png for the second tab.
      using(var b=new Bitmap(Width,Height)){DrawToBitmap(b,new Rectangle(0,0,Width,Height));b.Save(i==0?path:path+"-"+i+".png",System.Drawing.Imaging.ImageFormat.Png);}
    }
    Close();
  }
}
