# Stands in for the AP file server that APServiceSoapClient (the services' APServerClient) calls over SOAP 1.1:
# the operations that CommonFunction/FileHelper calls (UploadFileByte, GetFileInfo, DownloadBtye).
# It keeps the bytes it is sent in a folder (APSERVER_ROOT, default /tmp/apserver-files) and returns
# them. Server paths such as "D:\Upload\EQPIC\x" are kept under that folder as Upload/EQPIC/x.
# Listens on 127.0.0.1:APSERVER_PORT (default 5081), any request path (".../AP/APService.asmx").
import base64
import json
import os
import sys
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

SOAP_NS = "http://schemas.xmlsoap.org/soap/envelope/"
SERVICE_NS = "http://tempuri.org/"
ROOT = os.environ.get("APSERVER_ROOT", "/tmp/apserver-files")
PORT = int(os.environ.get("APSERVER_PORT", "5081"))


def local_path(folder, name):
    """The file under ROOT that a server folder and file name stand for."""
    path = ((folder or "") + "/" + (name or "")).replace("\\", "/")
    if len(path) > 1 and path[1] == ":":
        path = path[2:]
    parts = [p for p in path.split("/") if p not in ("", ".")]
    if not parts or ".." in parts:
        raise ValueError("invalid path: " + (folder or "") + "/" + (name or ""))
    return os.path.join(ROOT, *parts)


def upload_file_byte(args):
    """Writes one chunk; Offset is where the chunk ends. Returns "" or the error text."""
    try:
        info = json.loads(args.get("mFileUpDownInfo") or "")
        content = base64.b64decode(info.get("FileContent") or "")
        path = local_path(info.get("TargetFilePath"), info.get("TargetFileName"))
        os.makedirs(os.path.dirname(path), exist_ok=True)
        start = int(info.get("Offset") or 0) - len(content)
        with open(path, "wb" if info.get("IsFirst") or not os.path.exists(path) else "r+b") as f:
            f.seek(start)
            f.write(content)
            if info.get("IsLast"):
                f.truncate()
        return ""
    except Exception as e:
        return "Error:" + str(e)


def get_file_info(args):
    """"key=value;" text with the file's length, or an "Error:" text."""
    try:
        path = local_path(args.get("pFilePath"), args.get("pFileName"))
        if not os.path.isfile(path):
            return "Error:文件%s不存在" % path
        return "filename=%s;filelength=%d;" % (args.get("pFileName"), os.path.getsize(path))
    except Exception as e:
        return "Error:" + str(e)


def download_btye(args):
    """One chunk of the file as the JSON of FileUpDownInfo (FileContent in base64)."""
    offset = int(args.get("pOffset") or 0)
    reply = {"SourceFilePath": args.get("pFilePath"), "SourceFileName": args.get("pFileName"),
             "Offset": offset, "FileContent": None, "HasErr": False, "Err": None}
    try:
        path = local_path(args.get("pFilePath"), args.get("pFileName"))
        with open(path, "rb") as f:
            f.seek(offset)
            content = f.read(int(args.get("pDownLength") or 0))
        reply["FileContent"] = base64.b64encode(content).decode("ascii")
        reply["IsLast"] = offset + len(content) >= os.path.getsize(path)
    except Exception as e:
        reply["HasErr"] = True
        reply["Err"] = str(e)
    return json.dumps(reply, ensure_ascii=False)


OPERATIONS = {"UploadFileByte": upload_file_byte, "GetFileInfo": get_file_info, "DownloadBtye": download_btye}


def envelope(body):
    return ('<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="%s" '
            'xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xmlns:xsd="http://www.w3.org/2001/XMLSchema">'
            '<soap:Body>%s</soap:Body></soap:Envelope>' % (SOAP_NS, body)).encode("utf-8")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        data = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            request = ET.fromstring(data).find("{%s}Body" % SOAP_NS)[0]
            operation = request.tag.split("}")[-1]
            if operation not in OPERATIONS:
                raise KeyError("Server did not recognize the operation " + operation)
            args = {child.tag.split("}")[-1]: child.text for child in request}
            result = OPERATIONS[operation](args)
            body = '<%sResponse xmlns="%s"><%sResult>%s</%sResult></%sResponse>' % (
                operation, SERVICE_NS, operation, escape(result), operation, operation)
            self.reply(200, envelope(body))
        except Exception as e:
            fault = "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>%s</faultstring></soap:Fault>" % escape(str(e))
            self.reply(500, envelope(fault))

    def reply(self, status, payload):
        self.send_response(status)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)

    def log_message(self, fmt, *args):
        sys.stderr.write("apserver: " + (fmt % args) + "\n")


if __name__ == "__main__":
    os.makedirs(ROOT, exist_ok=True)
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
