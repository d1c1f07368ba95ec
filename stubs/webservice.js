// Stand-in for the uploader's web service and its form-upload endpoint, which can't be had here.
// POST /fw/pcpclient/clientservicesng.asmx/<command> answers JSON built from the request: the command,
// the belroroGUser and belroroProject headers and the posted data. Any other POST with a
// multipart/form-data body stores its file in UPLOAD_DIR and answers with the stored path and length.
// Settings: WEBSERVICE_HOST (127.0.0.1), WEBSERVICE_PORT (8081), UPLOAD_DIR (<tmp>/managedapi-uploads).
const http = require("http");
const fs = require("fs");
const os = require("os");
const path = require("path");

const host = process.env.WEBSERVICE_HOST || "127.0.0.1";
const port = Number(process.env.WEBSERVICE_PORT || 8081);
const uploadDir = process.env.UPLOAD_DIR || path.join(os.tmpdir(), "managedapi-uploads");
const servicePath = "/fw/pcpclient/clientservicesng.asmx/";

function reply(res, status, type, body)
{
    res.writeHead(status, { "Content-Type": type });
    res.end(body);
}

function storeFormFile(req, body)
{
    const boundary = /boundary=("?)([^";]+)\1/.exec(req.headers["content-type"] || "");
    if (!boundary)
    {
        return null;
    }
    const delimiter = Buffer.from("\r\n--" + boundary[2]);
    const headersEnd = body.indexOf("\r\n\r\n");
    const start = headersEnd + 4;
    const end = body.indexOf(delimiter, start);
    if (headersEnd < 0 || end < 0)
    {
        return null;
    }
    const fileName = /filename="([^"]*)"/.exec(body.slice(0, headersEnd).toString("utf8"));
    const name = path.join(uploadDir, Date.now() + "-" + path.basename(fileName ? fileName[1] : "file"));
    fs.mkdirSync(uploadDir, { recursive: true });
    fs.writeFileSync(name, body.slice(start, end));
    return { name: name, length: end - start };
}

http.createServer((req, res) =>
{
    const chunks = [];
    req.on("data", chunk => chunks.push(chunk));
    req.on("end", () =>
    {
        const body = Buffer.concat(chunks);
        if (req.method !== "POST")
        {
            return reply(res, 405, "text/plain", "POST only");
        }
        if (req.url.startsWith(servicePath))
        {
            return reply(res, 200, "application/json", JSON.stringify({
                command: decodeURIComponent(req.url.slice(servicePath.length).split("?")[0]),
                belroroGUser: req.headers["belroroguser"] || null,
                belroroProject: req.headers["belroroproject"] || null,
                data: body.toString("utf8")
            }));
        }
        const stored = storeFormFile(req, body);
        if (!stored)
        {
            return reply(res, 400, "text/plain", "expected a multipart/form-data file");
        }
        reply(res, 200, "application/json", JSON.stringify(stored));
    });
}).listen(port, host, () => console.log("web service stand-in on http://" + host + ":" + port));
