/*
 * Runs a tray program that keeps one bundled Node server alive for the scanners and opens its page
 * in an app-style browser window. Main claims a named mutex, starts the server unless something
 * already answers on the port, builds the tray icon, waits for the server and opens the window. A
 * five-second timer then restarts the server whenever it has stopped and no longer answers. Pedir
 * is the single HTTP helper that the liveness check, the scanner address and the exit warning all
 * use, and the shared saliendo flag keeps the timer from restarting the server after Salir kills
 * it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

static class Programa
{
  const int PUERTO = 8085;
  static Process servidor;
  static NotifyIcon icono;
  /// <summary>
  /// Held in a static field so the mutex stays owned for the whole run; only the first instance
  /// creates it, and later ones see nueva as false.
  /// </summary>
  static Mutex unico;
  static string URL = "http://localhost:" + PUERTO + "/";
  static string APP = AppDomain.CurrentDomain.BaseDirectory;
  static string DATOS = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "InvenCuadre", "datos");

  [STAThread]
  static void Main()
  {
    // El doble clic una y otra vez no abre docenas de ventanas de
    // navegador: la segunda ocurrencia sólo trae la visible.
    bool nueva;
    unico = new Mutex(true, "InvenCuadre_unico", out nueva);
    if (!nueva) { AbrirVentana(); return; }

    Application.EnableVisualStyles();
    Directory.CreateDirectory(DATOS);

    if (!Responde())
    {
      Arrancar();
    }

    Icono();
    EsperarYAbrir();

    // Cada rato verifica que siga. Si Windows lo mató o lo paró el
    // que esté sentado enfrente, se prende otra vez.
    System.Windows.Forms.Timer t = new System.Windows.Forms.Timer {Interval = 5000};
    t.Tick += (s, e) =>
    {
      CopiaDelDia();
      // servidor stays null when another server already answered at startup, so every tick then
      // probes the port and starts a server only if nothing answers.
      if (!saliendo && (servidor == null || servidor.HasExited))
      {
        if (!Responde())
        {
          // El timer se para mientras Arrancar puede mostrar un error, así no se juntan las cajas.
          t.Stop();
          if (Arrancar())
            icono.ShowBalloonTip(4000, "InvenCuadre",
              "El servidor se había parado y se volvió a prender. No se perdió nada.", ToolTipIcon.Warning);
          t.Start();
        }
      }
    };
    t.Start();
    Application.Run();
  }

  // -- Node que traemos con nosotros ---------------------------
  static string Node()
  {
    // Tries the bundled node.exe first, then the standard Program Files install, and finally a
    // bare "node.exe" that Windows has to find by itself.
    string mío = Path.Combine(APP, "node", "node.exe");
    if (File.Exists(mío)) return mío;
    string oficial = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs", "node.exe");
    return File.Exists(oficial) ? oficial : "node.exe";
  }

  // -- Servidor sin ventanas, sin consola ------------------------
  static bool Arrancar()
  {
    try
    {
      ProcessStartInfo si = new ProcessStartInfo(Node(), "\"" + Path.Combine(APP, "servidor.js") + "\"");
      si.WorkingDirectory = APP;
      si.UseShellExecute = false;
      si.CreateNoWindow = true;
      si.RedirectStandardOutput = true;
      si.RedirectStandardError = true;
      // The server receives the data folder and the port through the environment, so both come
      // from the constants here.
      si.EnvironmentVariables["CONTEO_DATOS"] = DATOS;
      si.EnvironmentVariables["PORT"] = PUERTO.ToString();

      servidor = Process.Start(si);
      string reg = Path.Combine(DATOS, "registro.txt");
      // The handlers are attached before BeginOutputReadLine, so no line from either stream is
      // lost; the catch below shows the error when Process.Start fails, for example when node.exe
      // cannot be found.
      servidor.OutputDataReceived += (s,e) => { Anotar(reg, e.Data); };
      servidor.ErrorDataReceived  += (s,e) => { Anotar(reg, e.Data); };
      servidor.BeginOutputReadLine();
      servidor.BeginErrorReadLine();
      return true;
    }
    catch (Exception ex)
    {
      MessageBox.Show("No se pudo prender InvenCuadre:\n\n" + ex.Message, "InvenCuadre",
        MessageBoxButtons.OK, MessageBoxIcon.Error);
      return false;
    }
  }

  /// <summary>
  /// The output and error handlers can run on different threads at the same moment, so every write
  /// to the log goes through this lock.
  /// </summary>
  static readonly object candado = new object();
  static void Anotar(string f, string t)
  {
    // A null Data value marks the end of a stream and is skipped.
    if (string.IsNullOrEmpty(t)) return;
    lock (candado) try
    {
      // Once the log grows past 2,000,000 bytes it is deleted and starts again empty; any write
      // error is swallowed so logging never stops the server.
      if (File.Exists(f) && new FileInfo(f).Length > 2000000) File.Delete(f);
      File.AppendAllText(f, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + t + Environment.NewLine);
    }
    catch { }
  }

  // -- ¿Ya anda? verificar pidiéndole algo -----------------------
  static string Pedir(string ruta)
  {
    try
    {
      // URL already ends in '/', so a leading slash on ruta is trimmed to avoid a doubled slash.
      System.Net.WebRequest r = System.Net.WebRequest.Create(URL + ruta.TrimStart('/'));
      r.Timeout = 1500;
      // Without a proxy, requests to localhost go straight to the local server.
      r.Proxy = null;
      // Any failure, including a timeout or an error status, makes Pedir return null, and Responde
      // treats that as no server.
      using (System.Net.WebResponse w = r.GetResponse())
      using (StreamReader s = new StreamReader(w.GetResponseStream()))
        return s.ReadToEnd();
    }
    catch { return null; }
  }

  static bool Responde()
  {
    return Pedir("api/info") != null;
  }

  static void EsperarYAbrir()
  {
    // Up to 40 tries with 250 ms pauses between them; the window opens even if the server never
    // answers.
    for (int i = 0; i < 40 && !Responde(); i++) Thread.Sleep(250);
    AbrirVentana();
  }

  // -- Ventana específica: --app abre sin barras sola -----------
  //
  // Microsoft Edge primero (ya viene con Windows) y Chrome si no.
  // Una ventana con la misma cara que el resto de InvenCuadre
  // para que la gente no piense que abrió otro navegador.
  static void AbrirVentana()
  {
    string[] candidatos = {
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe"),
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),   @"Microsoft\Edge\Application\msedge.exe"),
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),   @"Google\Chrome\Application\chrome.exe"),
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),@"Google\Chrome\Application\chrome.exe")
    };
    string nav = null;
    // Candidates are checked in order: Edge in both Program Files folders, then Chrome, and the
    // first one found is used.
    foreach (string c in candidatos) if (File.Exists(c)) { nav = c; break; }

    // A separate profile folder keeps this window's settings apart from the user's normal browser
    // profile.
    string perfil = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "InvenCuadre", "ventana");
    try
    {
      if (nav != null)
        Process.Start(nav, "--app=" + URL + " --user-data-dir=\"" + perfil + "\" --start-maximized --no-first-run --no-default-browser-check");
      else
        Process.Start(URL);
    }
    catch
    {
      // If the browser cannot be launched, the URL is handed to the default browser, and a second
      // failure is ignored.
      try { Process.Start(URL); } catch { }
    }
  }

  // Dirección para alguien que quiera conectar un escáner manualmente.
  static string IpZebra()
  {
    try
    {
      string info = Pedir("api/info");
      if (info == null) return "";
      int i = info.IndexOf("\"ip\":\"");
      if (i < 0) return "";
      i += 6;
      int f = info.IndexOf('"', i);
      // With no closing quote, f is -1 and Substring throws, which the catch turns into "".
      return "http://" + info.Substring(i, f - i) + ":" + PUERTO;
    }
    catch { return ""; }
  }

  // -- Ícono en la bandeja ---------------------------------------
  //
  // El ícono de InvenCuadre viene junto al programa. Si no está,
  // se usa el estándar de Windows.
  static void Icono()
  {
    Icon bonito = SystemIcons.Application;
    try { string r = Path.Combine(APP, "InvenCuadre.ico"); if (File.Exists(r)) bonito = new Icon(r); } catch { }

    ContextMenuStrip m = new ContextMenuStrip();
    m.Items.Add("Abrir InvenCuadre", null, (s,e) => { AbrirVentana(); });
    m.Items.Add("Dirección para el escáner", null, (s,e) =>
    {
      string d = IpZebra();
      MessageBox.Show(d == "" ? "Esta computadora no está conectada a una red." : "En el escáner escribe:\n\n" + d + "\n\n(o toca Buscar sola en la aplicación)",
        "Dirección para el escáner", MessageBoxButtons.OK, MessageBoxIcon.Information);
    });
    m.Items.Add("Abrir carpeta de los datos", null, (s,e) => { Process.Start("explorer.exe", "\"" + DATOS + "\""); });

    ToolStripMenuItem auto = new ToolStripMenuItem("Abrir al prender la computadora");
    // Checked is set before the handler is attached, so loading the state does not write to the
    // registry.
    auto.Checked = AutoInicio();
    auto.CheckOnClick = true;
    // CheckOnClick flips Checked on each click, and this handler writes the new state to the Run
    // key.
    auto.CheckedChanged += (s,e) => { AutoInicio(auto.Checked); };
    m.Items.Add(auto);
    m.Items.Add(new ToolStripSeparator());
    m.Items.Add("Salir (apaga la conexión con los escáneres)", null, (s,e) => { Salir(); });

    icono = new NotifyIcon
    {
      Icon = bonito,
      Text = "InvenCuadre",
      ContextMenuStrip = m,
      Visible = true
    };
    icono.DoubleClick += (s,e) => { AbrirVentana(); };
    icono.ShowBalloonTip(3000, "InvenCuadre está prendido",
      "Aunque cierres la ventana sigue aquí. Toca este ícono para abrirlo.", ToolTipIcon.Info);
  }

  static void Salir()
  {
    // Antes de salir avisa si hay un inventario abierto.
    string sesion = Pedir("api/sesion");
    // When the server does not answer, the text is empty and the plain exit question is shown.
    if (sesion == null) sesion = "";
    bool abierto = sesion.Contains("\"abierta\":true");
    string pregunta = abierto
      ? "Hay un inventario ABIERTO. Lo contado está guardado, pero los escáneres no podrán pasar nada hasta que vuelvas a abrir el programa.\n\n¿Salir de todos modos?"
      : "Los escáneres no podrán conectarse hasta que vuelvas a abrir el programa.\n\n¿Salir?";
    if (MessageBox.Show(pregunta, "Salir de InvenCuadre", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
      return;

    // Set before Kill so the next timer tick does not start the server again.
    saliendo = true;
    try { if (servidor != null && !servidor.HasExited) servidor.Kill(); } catch { }
    // Hiding the icon first keeps it from lingering in the tray after the process ends.
    icono.Visible = false;
    Application.Exit();
  }

  static bool saliendo;

  static bool AutoInicio()
  {
    // Start with Windows counts as on only when the per-user Run key holds a value named
    // InvenCuadre.
    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
      return k != null && k.GetValue("InvenCuadre") != null;
  }

  static void AutoInicio(bool si)
  {
    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
    {
      // Quoting the path keeps folders with spaces working; DeleteValue with false does not throw
      // if the value is already absent.
      if (si) k.SetValue("InvenCuadre", "\"" + Application.ExecutablePath + "\"");
      else k.DeleteValue("InvenCuadre", false);
    }
  }

  // -- Una copia por día -----------------------------------------
  //
  // Zip de toda la carpeta de datos, uno por día. Se guardan los
  // últimos quince.
  static void CopiaDelDia()
  {
    try
    {
      // Copies go in a copias folder next to datos, inside the same InvenCuadre folder.
      string dir = Path.Combine(Path.GetDirectoryName(DATOS), "copias");
      Directory.CreateDirectory(dir);
      string zip = Path.Combine(dir, "datos-" + DateTime.Now.ToString("yyyy-MM-dd") + ".zip");
      if (File.Exists(zip)) return;
      // Nothing is copied when today's zip already exists or the data folder is empty.
      if (!Directory.EnumerateFileSystemEntries(DATOS).Any()) return;

      // The zip is written under a .tmp name and renamed only when complete, so a half-written
      // file never takes today's name.
      string tmp = zip + ".tmp";
      if (File.Exists(tmp)) File.Delete(tmp);
      System.IO.Compression.ZipFile.CreateFromDirectory(DATOS, tmp,
        System.IO.Compression.CompressionLevel.Fastest, false);
      File.Move(tmp, zip);

      // Se dejan los quince más recientes. Así la carpeta no se
      // hincha sin decirle nada.
      var viejos = new DirectoryInfo(dir).GetFiles("datos-*.zip")
        .OrderByDescending(x => x.Name).Skip(15);
      foreach (var v in viejos) v.Delete();
    }
    catch
    {
      // la copia diaria es un seguro: si no se alcanza a hacer, la
      // anterior sigue ahí.
    }
  }
}
