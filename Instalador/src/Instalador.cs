/*
 * Installs the program in one run of Main, in a fixed order. First it stops any running copy and
 * its node.exe server, so their files can be replaced. It then extracts the zip embedded in the
 * installer into the per-user Programs folder and copies old data only when no client file exists
 * yet. Last, it writes the desktop and Start-menu shortcuts and launches the program. Any failure
 * in these steps goes to a single catch, which shows a message or, in silent mode, logs to a temp
 * file and exits with code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// Instalador de InvenCuadre. Trae el programa comprimido en sí mismo.
///
/// Hace lo siguiente:
///   - copia el programa a su carpeta
///   - pone sus datos en Documentos (la primera vez pasa los de la carpeta vieja)
///   - crea el icono del escritorio y del menú Inicio
/// </summary>
internal static class Instalador {
    /// <summary>
    /// The WScript.Shell COM object used by Atajo and the message boxes need a single-threaded
    /// apartment.
    /// </summary>
    [STAThread]
    static void Main(string[] args) {
        // Silent mode matches "/s" in any case, so "/S" also works. It skips both the confirmation
        // and the final message.
        bool silencioso = args.Any(a => a.Equals("/s", StringComparison.OrdinalIgnoreCase));
        Application.EnableVisualStyles();

        string carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "InvenCuadre");
        string datos   = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "InvenCuadre", "datos");
        string vieja   = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "invencuadre-sin-datos-viejos");

        if (!silencioso &&
            MessageBox.Show("Se va a instalar InvenCuadre en esta computadora.\n\nSi el programa está abierto, se cierra un momento (lo contado no se pierde).\n\n¿Instalar?",
                            "InvenCuadre", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        // Processes are stopped before extraction because Windows locks the files of a running
        // executable, and ExtractToFile would fail on them.
        try {
            // 1) fuera: si está corriendo no se pueden reemplazar sus archivos
            foreach (Process pr in Process.GetProcessesByName("InvenCuadre"))
                try { pr.Kill(); pr.WaitForExit(3000); } catch { }
            CerrarServidor(carpeta);

            // 2) programa, extraído del propio instalador
            Directory.CreateDirectory(carpeta);
            // If the resource is missing, the stream is null and opening the archive throws, which
            // ends in the catch below.
            using (Stream zip = Assembly.GetExecutingAssembly().GetManifestResourceStream("programa.zip"))
            using (ZipArchive ar = new ZipArchive(zip, ZipArchiveMode.Read)) {
                foreach (ZipArchiveEntry en in ar.Entries) {
                    // Backslashes are normalized and GetFullPath resolves ".." segments, so the
                    // check on the next line compares the real target path.
                    string destino = Path.GetFullPath(Path.Combine(carpeta, en.FullName.Replace('\\', '/')));
                    // Entries whose resolved path does not start with the install folder are
                    // skipped rather than written.
                    if (!destino.StartsWith(Path.GetFullPath(carpeta), StringComparison.OrdinalIgnoreCase)) continue;
                    // Entries ending in a separator are folders and have no content to extract.
                    if (en.FullName.EndsWith("/") || en.FullName.EndsWith("\\")) { Directory.CreateDirectory(destino); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(destino));
                    // Overwrite is true, so a reinstall replaces every file of the earlier copy.
                    en.ExtractToFile(destino, true);
                }
            }

            // 3) datos: la primera vez se pasan los que tenía en la carpeta que ya no se usa
            string msgDatos = "";
            // The presence of clientes.json marks an existing install. When it exists, migration
            // is skipped entirely, so a reinstall never overwrites current data.
            if (!File.Exists(Path.Combine(datos, "clientes.json"))) {
                Directory.CreateDirectory(datos);
                if (File.Exists(Path.Combine(vieja, "clientes.json"))) {
                    Copiar(vieja, datos);
                    // The note is written only after Copiar returns. If copying throws partway, no
                    // note is left and msgDatos stays empty.
                    File.WriteAllText(Path.Combine(vieja, "LEEME - YA NO SE USA ESTA CARPETA.txt"),
                        "Los datos se copiaron el " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " a:\r\n" + datos +
                        "\r\nAbre InvenCuadre con el icono del escritorio.", System.Text.Encoding.UTF8);
                    msgDatos = "\n\nSe pasaron tus clientes e inventarios de antes.";
                }
            }

            // 4) icono del escritorio y del menú Inicio
            string exe  = Path.Combine(carpeta, "InvenCuadre.exe");
            string ico = Path.Combine(carpeta, "InvenCuadre.ico");
            Atajo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "InvenCuadre.lnk"), exe, carpeta, ico);
            Atajo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "InvenCuadre.lnk"), exe, carpeta, ico);

            // If the zip held no InvenCuadre.exe, this call throws and the catch reports the
            // failure.
            Process.Start(exe);
            if (!silencioso)
                MessageBox.Show("InvenCuadre quedó instalado." + msgDatos +
                    "\n\nTienes el icono en el escritorio. El programa se queda al lado del reloj: aunque cierres la ventana, los escáneres siguen conectados.\n\nTus datos están en:\n" + datos,
                    "InvenCuadre", MessageBoxButtons.OK, MessageBoxIcon.Information);
        } catch (Exception ex) {
            // Environment.Exit ends the process, so the message box below is reached only in
            // interactive mode.
            if (silencioso) {
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "cnc-instalar-error.txt"), ex.ToString());
                Environment.Exit(1);
            }
            MessageBox.Show("No se pudo instalar InvenCuadre:\n\n" + ex.Message, "InvenCuadre", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>Cierra el servidor (node.exe) de InvenCuadre para poder reemplazar sus archivos.</summary>
    static void CerrarServidor(string destino) {
        try {
            // WMI is used because Process in .NET Framework does not expose a process's command
            // line.
            var s = new System.Management.ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name='node.exe'");
            foreach (System.Management.ManagementObject o in s.Get()) {
                // CommandLine can be null, for example when it cannot be read. Such processes
                // become an empty string and are never matched. Lowercasing makes both checks
                // case-insensitive.
                string cl = (o["CommandLine"] ?? "").ToString().ToLowerInvariant();
                if (cl.Contains("servidor.js") && cl.Contains("invencuadre")) {
                    // Errors here, such as the process having already exited, are ignored per
                    // process so the loop goes on.
                    try { Process pr = Process.GetProcessById(Convert.ToInt32(o["ProcessId"])); pr.Kill(); pr.WaitForExit(3000); } catch { }
                }
            }
        } catch { }
    }

    static void Copiar(string de, string a) {
        foreach (string d in Directory.GetDirectories(de, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(d.Replace(de, a));
        foreach (string f in Directory.GetFiles(de, "*", SearchOption.AllDirectories))
            File.Copy(f, f.Replace(de, a), true);
    }

    static void Atajo(string lnk, string exe, string carpeta, string ico) {
        // The shortcut object is reached by late binding through its ProgID, so no interop
        // reference is needed.
        var shell = Type.GetTypeFromProgID("WScript.Shell");
        object wsh = Activator.CreateInstance(shell);
        object accesoDirecto = shell.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, wsh, new object[] { lnk });
        Type tipo = accesoDirecto.GetType();
        tipo.InvokeMember("TargetPath",       BindingFlags.SetProperty, null, accesoDirecto, new object[] { exe });
        tipo.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, accesoDirecto, new object[] { carpeta });
        tipo.InvokeMember("IconLocation",     BindingFlags.SetProperty, null, accesoDirecto, new object[] { ico });
        tipo.InvokeMember("Description",      BindingFlags.SetProperty, null, accesoDirecto, new object[] { "InvenCuadre - inventarios con escáner" });
        // Nothing reaches the file until Save is called. Since the path is the same every time, a
        // reinstall rewrites the shortcut instead of adding another one.
        tipo.InvokeMember("Save", BindingFlags.InvokeMethod, null, accesoDirecto, null);
    }
}
