/*
 * Runs the built Instalador.exe and InvenCuadre.exe under mono in a throwaway home folder per
 * test, and also loads the Programa class into the test process to call its private static methods
 * through reflection. Correr starts the programs and records them, Esperar polls a condition,
 * Hijos reads child processes from /proc, Xdotool finds and presses keys in message boxes, and
 * ConServidor fakes a one-shot server on port 8085. Dispose kills the children of each started
 * process, then the process itself, then deletes the home folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

// Los programas usan el puerto 8085 y el instalador cierra los InvenCuadre que estén corriendo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Corre Instalador.exe e InvenCuadre.exe con mono, cada uno con un HOME y un TMPDIR propios, y
/// llama a las reglas de Programa por reflexión. Al final cierra por su id cada proceso que prendió.
/// </summary>
public class Pruebas : IDisposable
{
  static readonly string BIN = AppDomain.CurrentDomain.BaseDirectory;
  /// <summary>
  /// The stubs folder is four levels above the output folder; Correr puts it at the front of PATH
  /// unless a test asks otherwise.
  /// </summary>
  static readonly string STUBS = Path.GetFullPath(Path.Combine(BIN, "..", "..", "..", "..", "stubs"));
  /// <summary>
  /// A new GUID-named folder per test instance, used as HOME and TMPDIR so no test sees another's
  /// files.
  /// </summary>
  readonly string casa = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "invencuadre-" + Guid.NewGuid().ToString("N"))).FullName;
  readonly List<Process> prendidos = new List<Process>();

  string Datos => Path.Combine(casa, "InvenCuadre", "datos");

  // -- Instalador ------------------------------------------------
  [Fact]
  public void InstalaEnSilencioYPasaLosDatosViejosUnaSolaVez()
  {
    // Seeds an old data folder under the test home for the installer to find.
    string vieja = Path.Combine(casa, "invencuadre-sin-datos-viejos");
    Directory.CreateDirectory(Path.Combine(vieja, "inventarios"));
    File.WriteAllText(Path.Combine(vieja, "clientes.json"), "[\"viejo\"]");
    File.WriteAllText(Path.Combine(vieja, "inventarios", "1.json"), "{}");

    Correr("Instalador.exe", "/s").WaitForExit();
    string carpeta = Path.Combine(casa, ".local", "share", "Programs", "InvenCuadre");
    Assert.True(File.Exists(Path.Combine(carpeta, "InvenCuadre.exe")));
    Assert.True(File.Exists(Path.Combine(carpeta, "servidor.js")));
    Assert.Equal("[\"viejo\"]", File.ReadAllText(Path.Combine(Datos, "clientes.json")));
    Assert.True(File.Exists(Path.Combine(Datos, "inventarios", "1.json")));
    Assert.True(File.Exists(Path.Combine(vieja, "LEEME - YA NO SE USA ESTA CARPETA.txt")));

    // After the first install the data is changed, and the second install must leave it as it is,
    // proving the old data is moved only once.
    File.WriteAllText(Path.Combine(Datos, "clientes.json"), "[\"nuevo\"]");
    Correr("Instalador.exe", "/s").WaitForExit();
    Assert.Equal("[\"nuevo\"]", File.ReadAllText(Path.Combine(Datos, "clientes.json")));
  }

  // -- Programa de la bandeja ------------------------------------
  [Fact]
  public void PrendeElServidorYLoVuelveAPrenderSiSePara()
  {
    Process programa = Correr("InvenCuadre.exe", "");
    // Responde runs in the test process, but it probes the same port 8085, so it sees the server
    // the program started.
    Assert.True(Esperar(() => (bool)Llamar("Responde"), 15));
    string registro = Path.Combine(Datos, "registro.txt");
    Assert.True(Esperar(() => File.Exists(registro) && File.ReadAllText(registro).Contains("8085"), 5));

    // La carpeta copias aparece en la primera vuelta del timer; antes el programa puede seguir
    // esperando al servidor para abrir la ventana.
    Assert.True(Esperar(() => Directory.Exists(Path.Combine(casa, "InvenCuadre", "copias")), 20));
    // Single requires exactly one live child; after the kill the test waits for a child with a
    // different id, which the five-second timer has to start.
    int servidor = Hijos(programa.Id).Single();
    Process.GetProcessById(servidor).Kill();
    Assert.True(Esperar(() => Hijos(programa.Id).Any(h => h != servidor) && (bool)Llamar("Responde"), 15));
  }

  [Fact]
  public void SiNodeNoPrendeNoAvisaQueSeVolvioAPrender()
  {
    // Without the stubs on PATH the server cannot start, so Arrancar shows its error box titled
    // InvenCuadre.
    Correr("InvenCuadre.exe", "", false);
    string caja = "";
    Assert.True(Esperar(() => (caja = Xdotool("search --name ^InvenCuadre$")) != "", 15));
    Xdotool("key --window " + caja + " Return");
    // La primera vuelta del timer tampoco encuentra node.exe y muestra el error otra vez.
    string otra = "";
    // The second box must have a different window id, which shows it came from the timer's retry
    // rather than the first box staying open.
    Assert.True(Esperar(() => (otra = Xdotool("search --name ^InvenCuadre$")) != "" && otra != caja, 25));
    Xdotool("key --window " + otra + " Return");
    Thread.Sleep(2000);
    // Arrancar failed, so no balloon saying the server came back may appear.
    Assert.Equal("", Xdotool("search --name prender"));
  }

  [Fact]
  public void HaceLaCopiaDelDiaAlPrender()
  {
    Directory.CreateDirectory(Datos);
    File.WriteAllText(Path.Combine(Datos, "clientes.json"), "[]");
    Correr("InvenCuadre.exe", "");
    string zip = Path.Combine(casa, "InvenCuadre", "copias", "datos-" + DateTime.Now.ToString("yyyy-MM-dd") + ".zip");
    Assert.True(Esperar(() => File.Exists(zip), 15));
    using (ZipArchive ar = ZipFile.OpenRead(zip))
      Assert.Contains(ar.Entries, en => en.FullName == "clientes.json");
  }

  [Fact]
  public void LaCopiaDelDiaDejaLasQuinceMasNuevas()
  {
    Directory.CreateDirectory(Datos);
    File.WriteAllText(Path.Combine(Datos, "clientes.json"), "[]");
    string copias = Directory.CreateDirectory(Path.Combine(casa, "InvenCuadre", "copias")).FullName;
    // Twenty old copies plus today's zip make 21 names; sorted by name, the six lowest are
    // deleted, so day 07 comes first and today's is last.
    for (int d = 1; d <= 20; d++) File.WriteAllText(Path.Combine(copias, "datos-2025-01-" + d.ToString("00") + ".zip"), "");
    // Points the loaded Programa at this test's data folder, since its DATOS field was filled from
    // the test process's own home.
    PROGRAMA.GetField("DATOS", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, Datos);

    Llamar("CopiaDelDia");
    string[] quedan = Directory.GetFiles(copias).Select(Path.GetFileName).OrderBy(n => n).ToArray();
    Assert.Equal(15, quedan.Length);
    Assert.Equal("datos-2025-01-07.zip", quedan[0]);
    Assert.Equal("datos-" + DateTime.Now.ToString("yyyy-MM-dd") + ".zip", quedan[14]);
  }

  [Fact]
  public void LaDireccionDelEscanerSaleDeApiInfo()
  {
    Assert.Equal("http://192.0.2.50:8085", ConServidor("{\"ip\":\"192.0.2.50\"}", () => Llamar("IpZebra")));
    Assert.Equal("", ConServidor("{}", () => Llamar("IpZebra")));
    // With no listener, Pedir gets no answer and IpZebra returns an empty string.
    Assert.Equal("", Llamar("IpZebra"));
  }

  [Fact]
  public void ElRegistroEmpiezaDeNuevoPasadosDosMillonesDeBytes()
  {
    string registro = Path.Combine(casa, "registro.txt");
    File.WriteAllText(registro, "antes\n");
    Llamar("Anotar", registro, "uno");
    Assert.StartsWith("antes", File.ReadAllText(registro));

    // One byte over the 2,000,000 limit, so Anotar deletes the log and the new file holds just one
    // stamped line, under 100 bytes.
    File.WriteAllText(registro, new string('x', 2000001));
    Llamar("Anotar", registro, "dos");
    Assert.EndsWith(" dos" + Environment.NewLine, File.ReadAllText(registro));
    Assert.True(new FileInfo(registro).Length < 100);
  }

  [Fact]
  public void AbrirAlPrenderQuedaEnLaClaveRun()
  {
    // The real Run key is changed, so the original state is put back in finally.
    bool antes = (bool)Llamar("AutoInicio");
    try
    {
      Llamar("AutoInicio", true);
      Assert.True((bool)Llamar("AutoInicio"));
      Llamar("AutoInicio", false);
      Assert.False((bool)Llamar("AutoInicio"));
    }
    finally { Llamar("AutoInicio", antes); }
  }

  // -- Ayudas ----------------------------------------------------
  static readonly Type PROGRAMA = Type.GetType("Programa, InvenCuadre", true);

  static object Llamar(string metodo, params object[] args)
  {
    // The runtime types of the arguments pick the overload, as with AutoInicio() against
    // AutoInicio(bool), so no argument may be null.
    return PROGRAMA.GetMethod(metodo, BindingFlags.Static | BindingFlags.NonPublic, null,
      args.Select(a => a.GetType()).ToArray(), null).Invoke(null, args);
  }

  Process Correr(string exe, string args, bool conStubs = true)
  {
    ProcessStartInfo si = new ProcessStartInfo("mono", "\"" + Path.Combine(BIN, exe) + "\" " + args) { UseShellExecute = false };
    // Removing the XDG variables leaves the programs' special folders to be worked out from HOME
    // alone, which the paths under casa expect.
    foreach (string v in si.EnvironmentVariables.Keys.Cast<string>().Where(v => v.StartsWith("XDG_")).ToList())
      si.EnvironmentVariables.Remove(v);
    si.EnvironmentVariables["HOME"] = casa;
    si.EnvironmentVariables["TMPDIR"] = Directory.CreateDirectory(Path.Combine(casa, "tmp")).FullName;
    if (conStubs) si.EnvironmentVariables["PATH"] = STUBS + ":" + si.EnvironmentVariables["PATH"];
    Process p = Process.Start(si);
    prendidos.Add(p);
    return p;
  }

  /// <summary>Corre xdotool en la pantalla de las pruebas y devuelve lo que imprime.</summary>
  static string Xdotool(string args)
  {
    using (Process p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true }))
    {
      string salida = p.StandardOutput.ReadToEnd().Trim();
      p.WaitForExit();
      return salida;
    }
  }

  /// <summary>Ids de los procesos cuyo padre es el dado, leídos de /proc.</summary>
  static int[] Hijos(int padre)
  {
    List<int> hijos = new List<int>();
    foreach (string d in Directory.GetDirectories("/proc"))
    {
      try
      {
        string stat = File.ReadAllText(Path.Combine(d, "stat"));
        // The command name in parentheses may contain spaces, so fields are split after the last
        // ')'; field 0 is the state and field 1 the parent id.
        string[] campos = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
        // Zombies are skipped so a killed server that has not been reaped does not count as a
        // child.
        if (campos[0] != "Z" && campos[1] == padre.ToString()) hijos.Add(int.Parse(Path.GetFileName(d)));
      }
      catch { }
    }
    return hijos.ToArray();
  }

  static bool Esperar(Func<bool> condicion, int segundos)
  {
    // Checks every 250 ms until the deadline, then once more after it, so a condition that turns
    // true at the very end is still caught.
    for (DateTime fin = DateTime.Now.AddSeconds(segundos); DateTime.Now < fin; Thread.Sleep(250))
      if (condicion()) return true;
    return condicion();
  }

  /// <summary>Responde una sola vez en el puerto 8085 con el texto dado mientras corre la llamada.</summary>
  static object ConServidor(string respuesta, Func<object> llamada)
  {
    HttpListener l = new HttpListener();
    l.Prefixes.Add("http://localhost:8085/");
    l.Start();
    // Only the first request gets an answer, which is enough because IpZebra makes one request.
    l.BeginGetContext(r =>
    {
      HttpListenerContext c = l.EndGetContext(r);
      byte[] b = Encoding.UTF8.GetBytes(respuesta);
      c.Response.OutputStream.Write(b, 0, b.Length);
      c.Response.Close();
    }, null);
    try { return llamada(); }
    finally { l.Close(); }
  }

  public void Dispose()
  {
    foreach (Process p in prendidos)
    {
      // Children are killed first, while the program is still alive and they can still be found as
      // its children.
      foreach (int h in Hijos(p.Id)) try { Process.GetProcessById(h).Kill(); } catch { }
      try { p.Kill(); p.WaitForExit(); } catch { }
    }
    try { Directory.Delete(casa, true); } catch { }
  }
}
