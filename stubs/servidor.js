// Stand-in for InvenCuadre's bundled Node server, whose source is not in this project.
// Only what the tray program (Programa.cs) calls: "/", "api/info" and "api/sesion".
// Listens on PORT and keeps its data in CONTEO_DATOS. Node's own http module only.
const http = require("http");
const os = require("os");
const fs = require("fs");
const path = require("path");

const PUERTO = Number(process.env.PORT) || 8085;
const DATOS = process.env.CONTEO_DATOS || __dirname;

// Primera dirección IPv4 de esta computadora que no sea interna; se busca cada vez.
function ip() {
  for (const lista of Object.values(os.networkInterfaces()))
    for (const d of lista)
      if ((d.family === "IPv4" || d.family === 4) && !d.internal) return d.address;
  return undefined;
}

// El conteo abierto se guarda en sesion.json dentro de la carpeta de los datos.
function abierta() {
  try { return JSON.parse(fs.readFileSync(path.join(DATOS, "sesion.json"), "utf8")).abierta === true; }
  catch { return false; }
}

http.createServer((req, res) => {
  const ruta = req.url.split("?")[0];
  if (ruta === "/api/info") return json(res, { ip: ip() });
  if (ruta === "/api/sesion") return json(res, { abierta: abierta() });
  if (ruta === "/") {
    res.writeHead(200, { "Content-Type": "text/html; charset=utf-8" });
    return res.end("<!doctype html><title>InvenCuadre</title><h1>InvenCuadre</h1>");
  }
  res.writeHead(404);
  res.end();
}).listen(PUERTO, () => console.log("InvenCuadre escuchando en el puerto " + PUERTO + ", datos en " + DATOS));

function json(res, o) {
  res.writeHead(200, { "Content-Type": "application/json" });
  res.end(JSON.stringify(o));
}
