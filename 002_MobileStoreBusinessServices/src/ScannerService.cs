/*
 * Runs a small HTTPS server on this PC that a phone on the same network opens in its browser to
 * scan barcodes and QR codes. The constructor picks the advertised address and loads or creates a
 * self-signed PFX certificate; Start opens a TCP listener on every interface, and ListenLoop
 * accepts connections, handing each to HandleClient on its own task. HandleClient does the TLS
 * handshake, ReadHttpRequestAsync parses one request, a fixed route table picks the reply and
 * WriteHttpResponseAsync sends it before the connection closes. A POST to /scan raises
 * OnCodeScanned with the trimmed code; Stop cancels and closes the listener, and Dispose also
 * releases the certificate.
 */
using MobileStore.Core.Entities;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MobileStore.Business.Services
{
    /// <summary>
    /// One instance serves one port; Start and Stop may alternate, each Start building a new
    /// listener and cancellation source, while the certificate loaded in the constructor lives
    /// until Dispose.
    /// </summary>
    public class ScannerService : IDisposable
    {
        /// <summary>
        /// Non-null only between Start and Stop; ListenLoop leaves its loop when it finds it null.
        /// </summary>
        private TcpListener _listener;
        /// <summary>
        /// Created per Start and disposed by Stop; its token is passed to every connection task and
        /// to their reads and writes.
        /// </summary>
        private CancellationTokenSource _cts;
        private readonly int _port;
        private readonly string _certificatePath;
        private readonly string _certificatePassword;
        /// <summary>
        /// Loaded once and reused for every TLS handshake; it must carry its private key, which the
        /// constructor checks.
        /// </summary>
        private readonly X509Certificate2 _certificate;

        /// <summary>
        /// Raised from a thread-pool task, one per connection, so two phones can raise it at the
        /// same time and subscribers that touch UI must marshal to their own thread. An exception
        /// thrown by a subscriber is swallowed by HandleClient and the phone then gets no response.
        /// </summary>
        public event Action<string> OnCodeScanned;

        /// <summary>
        /// Set from the constructor argument when it is not blank, otherwise from GetLocalIP; it
        /// feeds the certificate's IP entry and ScanUrl.
        /// </summary>
        public string LocalIP { get; private set; }
        /// <summary>
        /// Null while stopped or after a failed Start.
        /// </summary>
        public string ScanUrl { get; private set; }
        public bool IsRunning { get; private set; }

        /// <param name="adresse">Adresse de ce poste que le téléphone joint ; vide : celle que le système trouve.</param>
        public ScannerService(int port = 5555, string? adresse = null) : this(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MobileStore", "certs", "mobilestore.pfx"),
            "<certificate-password>",
            port, adresse)
        {
        }

        /// <summary>
        /// Order matters: LocalIP is set before EnsureCertificateExists because a newly generated
        /// certificate lists that address as an IP name. An existing file is reused as is, so its
        /// IP entry keeps the address it was created with. A blank path or password throws
        /// ArgumentException; a file that cannot be opened with the given password makes the
        /// X509Certificate2 constructor throw.
        /// </summary>
        public ScannerService(string certificatePath, string certificatePassword, int port = 5555, string? adresse = null)
        {
            _port = port;
            _certificatePath = certificatePath;
            _certificatePassword = certificatePassword;
            LocalIP = string.IsNullOrWhiteSpace(adresse) ? GetLocalIP() : adresse!;

            if (string.IsNullOrWhiteSpace(_certificatePath))
                throw new ArgumentException("Le chemin du certificat est requis.", nameof(certificatePath));

            if (string.IsNullOrWhiteSpace(_certificatePassword))
                throw new ArgumentException("Le mot de passe du certificat est requis.", nameof(certificatePassword));

            // Writes a new PFX only when none exists at the path; its failures surface as
            // InvalidOperationException.
            EnsureCertificateExists();

            _certificate = new X509Certificate2(
                _certificatePath,
                _certificatePassword,
                X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

            // Without a private key every TLS handshake would fail, so this is caught once at
            // construction instead of on each connection.
            if (!_certificate.HasPrivateKey)
                throw new InvalidOperationException("Le certificat charge ne contient pas de cle privee.");
        }

        /// <summary>
        /// Does nothing while already running. The listener binds IPAddress.Any, so the port is
        /// reachable on all interfaces even though ScanUrl advertises only LocalIP. Start returns
        /// as soon as the socket listens; accepting runs on a task that is not awaited.
        /// </summary>
        public void Start()
        {
            if (IsRunning) return;
            _cts = new CancellationTokenSource();

            // If binding fails, for example because another process holds the port, the catch
            // resets IsRunning and ScanUrl and rethrows to the caller.
            try
            {
                _listener = new TcpListener(IPAddress.Any, _port);
                _listener.Start();
                // IsRunning must be true before the loop task starts, because ListenLoop's while
                // condition reads it and would otherwise exit at once.
                IsRunning = true;
                LocalIP = LocalIP ?? GetLocalIP();
                ScanUrl = $"https://{LocalIP}:{_port}";

                _ = Task.Run(() => ListenLoop(_cts.Token));
            }
            catch (Exception)
            {
                IsRunning = false;
                ScanUrl = null;
                throw;
            }
        }

        /// <summary>
        /// Can be called repeatedly or before Start: every step tolerates null and swallows its own
        /// errors. IsRunning goes false first, so when stopping the listener makes the pending
        /// accept fail, ListenLoop's generic catch returns to a loop condition that is now false
        /// and the loop ends.
        /// </summary>
        public void Stop()
        {
            IsRunning = false;

            try { _cts?.Cancel(); } catch { }
            // Stopping the listener is what wakes the pending AcceptTcpClientAsync, which takes no
            // token; cancelling alone would leave it waiting.
            try { _listener?.Stop(); } catch { }

            _listener = null;

            if (_cts != null)
            {
                _cts.Dispose();
                _cts = null;
            }

            ScanUrl = null;
        }

        /// <summary>
        /// Creates the parent folder if needed, then writes a certificate only when the file is
        /// missing; any I/O or crypto error is rewrapped with the path in the message.
        /// </summary>
        private void EnsureCertificateExists()
        {
            try
            {
                var directory = Path.GetDirectoryName(_certificatePath);

                // A bare file name has no directory part, so nothing is created and the file lands
                // in the working directory.
                if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                if (File.Exists(_certificatePath))
                    return;

                CreateSelfSignedCertificate(_certificatePath, _certificatePassword);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Impossible de creer ou preparer le certificat HTTPS. Chemin: {_certificatePath}. Detail: {ex.Message}",
                    ex);
            }
        }

        /// <summary>
        /// Builds a self-signed RSA 2048 / SHA-256 server certificate and writes it as a
        /// password-protected PFX. It reads LocalIP, so it must run after LocalIP is assigned. A
        /// phone's browser still flags it as untrusted until the user accepts it, which is what the
        /// page's secure-context warning points to.
        /// </summary>
        private void CreateSelfSignedCertificate(string certificatePath, string certificatePassword)
        {
            using var rsa = RSA.Create(2048);

            var hostName = LocalIP ?? "127.0.0.1";
            var commonName = "MobileStoreScanner";

            var request = new CertificateRequest(
                new X500DistinguishedName($"CN={commonName}"),
                rsa,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);

            // Marks it as an end-entity certificate: not a certificate authority, no path-length
            // constraint.
            request.CertificateExtensions.Add(
                new X509BasicConstraintsExtension(false, false, 0, false));

            // DigitalSignature and KeyEncipherment cover the ways a TLS server uses an RSA key in
            // a handshake.
            request.CertificateExtensions.Add(
                new X509KeyUsageExtension(
                    X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment,
                    false));

            request.CertificateExtensions.Add(
                new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

            var sanBuilder = new SubjectAlternativeNameBuilder();

            sanBuilder.AddDnsName("localhost");
            sanBuilder.AddDnsName(commonName);

            if (IPAddress.TryParse(hostName, out var ip))
                sanBuilder.AddIpAddress(ip);

            sanBuilder.AddIpAddress(IPAddress.Loopback);

            request.CertificateExtensions.Add(sanBuilder.Build());

            // Valid from one day back so a device whose clock lags slightly does not see it as not
            // yet valid; it expires two years ahead, and only a missing file triggers a new one.
            using var certificate = request.CreateSelfSigned(
                DateTimeOffset.Now.AddDays(-1),
                DateTimeOffset.Now.AddYears(2));

            // Only the PFX file is kept; this in-memory certificate is disposed, and the
            // constructor reloads the file.
            var pfxBytes = certificate.Export(X509ContentType.Pfx, certificatePassword);
            File.WriteAllBytes(certificatePath, pfxBytes);
        }

        /// <summary>
        /// Accepts connections until cancelled or stopped and hands each to HandleClient without
        /// awaiting it, so a slow handshake never blocks the next accept. Cancellation or disposal
        /// ends the loop; any other accept error is ignored and the loop tries again.
        /// </summary>
        private async Task ListenLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && IsRunning)
            {
                try
                {
                    // Stop nulls the field, so a pass that starts after Stop exits here instead of
                    // calling on null.
                    if (_listener == null) break;

                    var client = await _listener.AcceptTcpClientAsync();
                    // Each connection runs on its own pool task, so several phones are served at
                    // once.
                    _ = Task.Run(() => HandleClient(client, ct), ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception)
                {
                    // On continue a ecouter meme si un client casse la connexion.
                }
            }
        }

        /// <summary>
        /// Serves exactly one request per connection: TLS handshake, read, route, write, then the
        /// using blocks close the SSL stream, network stream and client. Every exception is
        /// swallowed so a failed connection never faults its task or reaches the POS.
        /// </summary>
        private async Task HandleClient(TcpClient client, CancellationToken ct)
        {
            try
            {
                using (client)
                {
                    client.ReceiveTimeout = 10000;
                    client.SendTimeout = 10000;

                    using var networkStream = client.GetStream();
                    using var sslStream = new SslStream(
                        networkStream,
                        leaveInnerStreamOpen: false);

                    // Certificat serveur, pas de certificat client, TLS 1.2/1.3, sans contrôle de révocation.
                    await sslStream.AuthenticateAsServerAsync(_certificate, false, SslProtocols.Tls12 | SslProtocols.Tls13, false);

                    // Null means the phone closed the connection before sending a complete header
                    // block; nothing is written back.
                    var request = await ReadHttpRequestAsync(sslStream, ct);

                    if (request == null)
                        return;

                    var method = request.Method;
                    var path = request.Path;

                    string responseBody;
                    string contentType;
                    string statusLine;

                    // OPTIONS answers any path with 204 so a browser preflight succeeds; the CORS
                    // headers themselves are added by WriteHttpResponseAsync to every response.
                    if (method == "OPTIONS")
                    {
                        statusLine = "HTTP/1.1 204 No Content\r\n";
                        responseBody = "";
                        contentType = "text/plain; charset=utf-8";
                    }
                    else if (method == "GET" && path == "/")
                    {
                        statusLine = "HTTP/1.1 200 OK\r\n";
                        responseBody = GetScannerPage();
                        contentType = "text/html; charset=utf-8";
                    }
                    else if (method == "GET" && path == "/health")
                    {
                        statusLine = "HTTP/1.1 200 OK\r\n";
                        responseBody = "{\"status\":\"ok\"}";
                        contentType = "application/json; charset=utf-8";
                    }
                    else if (method == "GET" && path == "/favicon.ico")
                    {
                        // Browsers request this on their own; an empty 204 keeps it out of the 404
                        // branch.
                        statusLine = "HTTP/1.1 204 No Content\r\n";
                        responseBody = "";
                        contentType = "image/x-icon";
                    }
                    else if (method == "POST" && path == "/scan" && request.Headers.TryGetValue("Origin", out var origine)
                        && !string.Equals(origine, "https://" + (request.Headers.TryGetValue("Host", out var hote) ? hote : ""), StringComparison.OrdinalIgnoreCase))
                    {
                        // Une page d'un autre site poste avec sa propre Origin : refusée. La page du
                        // téléphone est servie par ce poste, son Origin est l'adresse qu'elle appelle.
                        statusLine = "HTTP/1.1 403 Forbidden\r\n";
                        responseBody = "403 - Origine refusee";
                        contentType = "text/plain; charset=utf-8";
                    }
                    else if (method == "POST" && path == "/scan")
                    {
                        // Whitespace is removed first, then double quotes, so a body like
                        // "ABC123"  becomes ABC123. A blank result raises nothing, yet the reply
                        // is the same 200 either way.
                        var code = (request.Body ?? "").Trim().Trim('"');

                        if (!string.IsNullOrWhiteSpace(code))
                            OnCodeScanned?.Invoke(code);

                        statusLine = "HTTP/1.1 200 OK\r\n";
                        responseBody = "{\"status\":\"ok\"}";
                        contentType = "application/json; charset=utf-8";
                    }
                    else
                    {
                        // Everything else gets 404, including GET /scan and a POST to any other
                        // path.
                        statusLine = "HTTP/1.1 404 Not Found\r\n";
                        responseBody = "404 - Ressource introuvable";
                        contentType = "text/plain; charset=utf-8";
                    }

                    await WriteHttpResponseAsync(
                        sslStream,
                        statusLine,
                        contentType,
                        responseBody,
                        ct);
                }
            }
            catch (AuthenticationException)
            {
                // Handshake TLS impossible. Souvent certificat non accepte ou ancien client HTTP.
                // On ignore pour ne pas spammer/crasher le POS.
            }
            catch (IOException)
            {
                // Connexion coupee cote telephone.
            }
            catch (OperationCanceledException)
            {
                // Arret volontaire.
            }
            catch (Exception)
            {
                // Erreur locale sur une connexion cliente.
            }
        }

        /// <summary>
        /// Reads one HTTP/1.1 request from the decrypted stream: first until the blank line ending
        /// the headers, then enough further bytes to reach Content-Length. Returns null when the
        /// stream ends before the header block is complete; throws InvalidOperationException when
        /// headers or the declared body exceed 1 MiB (1,048,576 bytes), which HandleClient
        /// swallows, dropping the connection.
        /// </summary>
        private async Task<HttpRequestData> ReadHttpRequestAsync(
        Stream stream,
        CancellationToken ct)
        {
            var buffer = new byte[8192];
            using var ms = new MemoryStream();

            while (true)
            {
                var read = await stream.ReadAsync(buffer, 0, buffer.Length, ct);

                if (read <= 0)
                    return null;

                ms.Write(buffer, 0, read);

                // The whole buffer is re-decoded after each chunk because the terminator can
                // straddle two reads; searching only the newest chunk would miss it.
                var received = Encoding.UTF8.GetString(ms.ToArray());

                if (received.IndexOf("\r\n\r\n", StringComparison.Ordinal) >= 0)
                    break;

                // Checked after the terminator test, so it stops only a client that keeps sending
                // without ever ending its headers.
                if (ms.Length > 1024 * 1024)
                    throw new InvalidOperationException("Requete HTTP trop volumineuse.");
            }

            // Anything after the blank line that came in the same reads is the start of the body.
            var raw = Encoding.UTF8.GetString(ms.ToArray());
            var headerEnd = raw.IndexOf("\r\n\r\n", StringComparison.Ordinal);

            var headerText = raw[..headerEnd];
            var body = raw[(headerEnd + 4)..];

            var lines = headerText.Split(new[] { "\r\n" }, StringSplitOptions.None);

            if (lines.Length == 0)
                return null;

            // Example: "POST /scan?x=1 HTTP/1.1" gives method POST and path /scan once the query
            // is cut below; a missing method or target defaults to GET and /.
            var requestLine = lines[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);

            var method = requestLine.Length > 0
                ? requestLine[0].Trim().ToUpperInvariant()
                : "GET";

            var fullPath = requestLine.Length > 1
                ? requestLine[1].Trim()
                : "/";

            var path = fullPath.Split('?')[0];

            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            for (var i = 1; i < lines.Length; i++)
            {
                var separatorIndex = lines[i].IndexOf(':');

                if (separatorIndex <= 0)
                    continue;

                var name = lines[i][..separatorIndex].Trim();
                var value = lines[i][(separatorIndex + 1)..].Trim();

                headers[name] = value;
            }

            var contentLength = 0;

            // A missing or unparsable Content-Length leaves 0, so the body is just what arrived
            // with the headers.
            if (headers.TryGetValue("Content-Length", out var lengthValue))
                int.TryParse(lengthValue, out contentLength);

            // Le corps a la même limite que l'en-tête.
            if (contentLength > 1024 * 1024)
                throw new InvalidOperationException("Requete HTTP trop volumineuse.");

            var bodyBytes = Encoding.UTF8.GetBytes(body);
            // The body part already read is measured in bytes by re-encoding it. Example:
            // Content-Length 13 with 5 body bytes received leaves 8, read in chunks of at most
            // 8192; if more than Content-Length arrived, remaining is negative and the body is
            // kept whole.
            var remaining = contentLength - bodyBytes.Length;

            if (remaining > 0)
            {
                using var bodyMs = new MemoryStream();
                bodyMs.Write(bodyBytes, 0, bodyBytes.Length);

                while (remaining > 0)
                {
                    var toRead = Math.Min(buffer.Length, remaining);
                    var read = await stream.ReadAsync(buffer, 0, toRead, ct);

                    // An early close stops reading and keeps the partial body.
                    if (read <= 0)
                        break;

                    bodyMs.Write(buffer, 0, read);
                    remaining -= read;
                }

                bodyBytes = bodyMs.ToArray();
            }

            var finalBody = bodyBytes.Length > 0
                ? Encoding.UTF8.GetString(bodyBytes)
                : string.Empty;
            
            return new HttpRequestData
            {
                Method = method,
                Path = path,
                Headers = headers,
                Body = finalBody
            };
        }

        /// <summary>
        /// Sends the status line and headers, then the body, as UTF-8, and flushes. Content-Length
        /// counts encoded bytes, not characters: a body of "é" announces 2.
        /// </summary>
        private async Task WriteHttpResponseAsync(
            Stream stream,
            string statusLine,
            string contentType,
            string responseBody,
            CancellationToken ct)
        {
            var responseBytes = Encoding.UTF8.GetBytes(responseBody);

            var headerBuilder = new StringBuilder();

            headerBuilder.Append(statusLine);
            headerBuilder.Append($"Content-Type: {contentType}\r\n");
            headerBuilder.Append($"Content-Length: {responseBytes.Length}\r\n");
            // These go on every response, errors included; POST /scan is filtered by the Origin
            // check in HandleClient, not by these headers.
            headerBuilder.Append("Access-Control-Allow-Origin: *\r\n");
            headerBuilder.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n");
            headerBuilder.Append("Access-Control-Allow-Headers: Content-Type\r\n");
            headerBuilder.Append("Cache-Control: no-store, no-cache, must-revalidate\r\n");
            headerBuilder.Append("Pragma: no-cache\r\n");
            // Matches HandleClient, which closes after one response, so the browser opens a new
            // connection for each request.
            headerBuilder.Append("Connection: close\r\n");
            headerBuilder.Append("\r\n");

            var headerBytes = Encoding.UTF8.GetBytes(headerBuilder.ToString());

            await stream.WriteAsync(headerBytes, 0, headerBytes.Length, ct);

            // Responses with an empty body, such as the 204 replies, send headers only.
            if (responseBytes.Length > 0)
                await stream.WriteAsync(responseBytes, 0, responseBytes.Length, ct);

            await stream.FlushAsync(ct);
        }

        private string GetScannerPage()
        {
            var sb = new StringBuilder();

            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang='fr'>");
            sb.AppendLine("<head>");
            sb.AppendLine("<meta charset='utf-8'>");
            sb.AppendLine("<meta name='viewport' content='width=device-width,initial-scale=1,maximum-scale=1,user-scalable=no'>");
            sb.AppendLine("<title>Mobile Store - Scanner</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("*{margin:0;padding:0;box-sizing:border-box}");
            sb.AppendLine("body{font-family:-apple-system,BlinkMacSystemFont,'Segoe UI',sans-serif;background:#0f172a;color:#fff;min-height:100vh;display:flex;flex-direction:column;align-items:center}");
            sb.AppendLine(".header{background:#1e3a5f;width:100%;padding:15px;text-align:center;box-shadow:0 2px 10px rgba(0,0,0,.25)}");
            sb.AppendLine(".header h1{font-size:20px;color:#60a5fa;letter-spacing:.5px}");
            sb.AppendLine(".header p{font-size:12px;color:#94a3b8;margin-top:4px}");
            sb.AppendLine(".connected{width:90%;max-width:400px;margin:10px auto 5px;padding:8px;background:#065f46;border-radius:6px;text-align:center;font-size:12px}");
            sb.AppendLine(".warning{width:90%;max-width:400px;margin:5px auto;padding:10px;background:#7c2d12;border-radius:8px;text-align:center;font-size:12px;color:#fed7aa;display:none}");
            sb.AppendLine(".camera-container{position:relative;width:100%;max-width:400px;margin:15px auto;border-radius:12px;overflow:hidden;border:3px solid #2563eb;background:#000}");
            sb.AppendLine("video{width:100%;display:block;background:#000;min-height:240px}");
            sb.AppendLine(".overlay{position:absolute;top:50%;left:50%;transform:translate(-50%,-50%);width:200px;height:200px;border:2px solid #22c55e;border-radius:8px;box-shadow:0 0 0 2000px rgba(0,0,0,0.35);pointer-events:none}");
            sb.AppendLine(".scan-line{position:absolute;top:0;left:0;width:100%;height:2px;background:#22c55e;animation:scan 2s linear infinite}");
            sb.AppendLine("@keyframes scan{0%{top:0}100%{top:100%}}");
            sb.AppendLine(".result{width:90%;max-width:400px;margin:10px auto;padding:15px;background:#1e293b;border-radius:8px;text-align:center}");
            sb.AppendLine(".result .code{font-size:24px;font-weight:bold;color:#22c55e;word-break:break-all;margin:8px 0}");
            sb.AppendLine(".result .status{font-size:13px;color:#94a3b8;min-height:20px}");
            sb.AppendLine(".manual{width:90%;max-width:400px;margin:10px auto;display:flex;gap:8px}");
            sb.AppendLine(".manual input{flex:1;padding:10px;border:1px solid #334155;border-radius:8px;background:#1e293b;color:white;font-size:15px;outline:none}");
            sb.AppendLine(".manual input:focus{border-color:#60a5fa}");
            sb.AppendLine(".manual button{padding:10px 20px;background:#2563eb;color:white;border:none;border-radius:8px;font-weight:bold;cursor:pointer}");
            sb.AppendLine(".actions{display:flex;justify-content:center;gap:10px;flex-wrap:wrap;margin:10px}");
            sb.AppendLine(".btn{display:inline-block;padding:12px 24px;border:none;border-radius:8px;font-size:15px;font-weight:bold;cursor:pointer;color:white}");
            sb.AppendLine(".btn-green{background:#16a34a}");
            sb.AppendLine(".btn-red{background:#dc2626}");
            sb.AppendLine(".history{width:90%;max-width:400px;margin:10px auto 20px}");
            sb.AppendLine(".history h3{font-size:14px;color:#94a3b8;margin-bottom:8px}");
            sb.AppendLine(".history-item{padding:8px 12px;background:#1e293b;margin:4px 0;border-radius:6px;display:flex;justify-content:space-between;gap:10px;font-size:13px}");
            sb.AppendLine(".history-item span:first-child{word-break:break-all}");
            sb.AppendLine(".history-item .time{color:#64748b;white-space:nowrap}");
            sb.AppendLine("</style>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");

            sb.AppendLine("<div class='header'>");
            sb.AppendLine("<h1>MOBILE STORE</h1>");
            sb.AppendLine("<p>Scanner de codes-barres / QR codes</p>");
            sb.AppendLine("</div>");

            sb.AppendLine("<div class='connected'>Connexion securisee au PC</div>");
            sb.AppendLine("<div class='warning' id='warningBox'></div>");

            sb.AppendLine("<div class='camera-container'>");
            sb.AppendLine("<video id='video' autoplay playsinline muted></video>");
            sb.AppendLine("<div class='overlay'><div class='scan-line'></div></div>");
            sb.AppendLine("</div>");

            sb.AppendLine("<div class='result'>");
            sb.AppendLine("<div class='status' id='status'>Pointez la camera vers un code-barres ou QR code</div>");
            sb.AppendLine("<div class='code' id='codeResult'>En attente...</div>");
            sb.AppendLine("</div>");

            sb.AppendLine("<div class='manual'>");
            sb.AppendLine("<input type='text' id='manualInput' placeholder='Saisie manuelle du code...'>");
            sb.AppendLine("<button type='button' onclick='sendManual()'>OK</button>");
            sb.AppendLine("</div>");

            sb.AppendLine("<div class='actions'>");
            sb.AppendLine("<button class='btn btn-green' type='button' onclick='startCamera()'>Demarrer Camera</button>");
            sb.AppendLine("<button class='btn btn-red' type='button' onclick='stopCamera()'>Arreter</button>");
            sb.AppendLine("</div>");

            sb.AppendLine("<div class='history' id='historyDiv'>");
            sb.AppendLine("<h3>Derniers scans</h3>");
            sb.AppendLine("</div>");

            sb.AppendLine("<script>");
            sb.AppendLine("var video = document.getElementById('video');");
            sb.AppendLine("var stream = null;");
            sb.AppendLine("var scanning = false;");
            sb.AppendLine("var detector = null;");
            sb.AppendLine("var lastCode = '';");
            sb.AppendLine("var lastTime = 0;");
            sb.AppendLine("var statusEl = document.getElementById('status');");
            sb.AppendLine("var codeEl = document.getElementById('codeResult');");
            sb.AppendLine("var warningEl = document.getElementById('warningBox');");

            sb.AppendLine("function setStatus(text, color) {");
            sb.AppendLine("  statusEl.textContent = text;");
            sb.AppendLine("  statusEl.style.color = color || '#94a3b8';");
            sb.AppendLine("}");

            sb.AppendLine("function showWarning(text) {");
            sb.AppendLine("  warningEl.textContent = text;");
            sb.AppendLine("  warningEl.style.display = 'block';");
            sb.AppendLine("}");

            sb.AppendLine("function hideWarning() {");
            sb.AppendLine("  warningEl.textContent = '';");
            sb.AppendLine("  warningEl.style.display = 'none';");
            sb.AppendLine("}");

            sb.AppendLine("async function startCamera() {");
            sb.AppendLine("  hideWarning();");
            sb.AppendLine("  codeEl.textContent = 'En attente...';");
            // Browsers expose getUserMedia only in secure contexts, which is why the service
            // speaks HTTPS; over plain HTTP the next check fails and the camera never starts.
            sb.AppendLine("  if (!window.isSecureContext) {");
            sb.AppendLine("    showWarning('Page non securisee. Verifiez HTTPS et acceptez le certificat.');");
            sb.AppendLine("  }");
            sb.AppendLine("  if (!navigator.mediaDevices || !navigator.mediaDevices.getUserMedia) {");
            sb.AppendLine("    setStatus('Camera non prise en charge.', '#ef4444');");
            sb.AppendLine("    return;");
            sb.AppendLine("  }");
            sb.AppendLine("  try {");
            // Releases any previous stream without overwriting the status text, since the argument
            // is false.
            sb.AppendLine("    stopCamera(false);");
            sb.AppendLine("    stream = await navigator.mediaDevices.getUserMedia({");
            sb.AppendLine("      video: { facingMode: { ideal: 'environment' }, width: { ideal: 1280 }, height: { ideal: 720 } },");
            sb.AppendLine("      audio: false");
            sb.AppendLine("    });");
            sb.AppendLine("    video.srcObject = stream;");
            sb.AppendLine("    await video.play();");
            sb.AppendLine("    scanning = true;");
            sb.AppendLine("    setStatus('Camera active - Scannez un code', '#94a3b8');");
            // Without BarcodeDetector the preview still shows but nothing is decoded; manual entry
            // is then the only way to send.
            sb.AppendLine("    if ('BarcodeDetector' in window) {");
            sb.AppendLine("      detector = new BarcodeDetector({");
            sb.AppendLine("        formats: ['qr_code','ean_13','ean_8','code_128','code_39','upc_a','upc_e','itf','codabar']");
            sb.AppendLine("      });");
            sb.AppendLine("      scanLoop();");
            sb.AppendLine("    } else {");
            sb.AppendLine("      detector = null;");
            sb.AppendLine("      setStatus('Camera active, BarcodeDetector non disponible.', '#f59e0b');");
            sb.AppendLine("      showWarning('Le navigateur ne supporte pas la detection native. Utilisez la saisie manuelle.');");
            sb.AppendLine("    }");
            sb.AppendLine("  } catch (e) {");
            sb.AppendLine("    setStatus('Erreur camera: ' + (e && e.message ? e.message : e), '#ef4444');");
            sb.AppendLine("  }");
            sb.AppendLine("}");

            sb.AppendLine("async function scanLoop() {");
            sb.AppendLine("  if (!scanning) return;");
            sb.AppendLine("  try {");
            sb.AppendLine("    if (detector && video.readyState === video.HAVE_ENOUGH_DATA) {");
            sb.AppendLine("      var codes = await detector.detect(video);");
            sb.AppendLine("      if (codes && codes.length > 0) {");
            sb.AppendLine("        var code = codes[0].rawValue;");
            sb.AppendLine("        var now = Date.now();");
            // A new code is sent at once, the same code again only after 3000 ms. Example: a code
            // read at t=0 is sent, the same at t=1500 is ignored, at t=3100 it is sent again.
            sb.AppendLine("        if (code && (code !== lastCode || now - lastTime > 3000)) {");
            sb.AppendLine("          lastCode = code;");
            sb.AppendLine("          lastTime = now;");
            // Awaiting the POST pauses the loop, so no frames are decoded while a send is in
            // flight.
            sb.AppendLine("          await sendCode(code);");
            sb.AppendLine("        }");
            sb.AppendLine("      }");
            sb.AppendLine("    }");
            sb.AppendLine("  } catch (e) {}");
            // Each pass schedules the next on the following animation frame; stopCamera clears
            // scanning, which ends the chain.
            sb.AppendLine("  if (scanning) requestAnimationFrame(scanLoop);");
            sb.AppendLine("}");

            sb.AppendLine("function stopCamera(updateStatus) {");
            sb.AppendLine("  scanning = false;");
            sb.AppendLine("  if (stream) {");
            sb.AppendLine("    try { stream.getTracks().forEach(function(t) { t.stop(); }); } catch (e) {}");
            sb.AppendLine("  }");
            sb.AppendLine("  stream = null;");
            sb.AppendLine("  detector = null;");
            sb.AppendLine("  try { video.srcObject = null; } catch (e) {}");
            // The button calls this with no argument, and undefined !== false, so the status is
            // updated there.
            sb.AppendLine("  if (updateStatus !== false) setStatus('Camera arretee', '#94a3b8');");
            sb.AppendLine("}");

            sb.AppendLine("async function sendCode(code) {");
            sb.AppendLine("  codeEl.textContent = code;");
            sb.AppendLine("  setStatus('Code detecte ! Envoi...', '#94a3b8');");
            sb.AppendLine("  try {");
            sb.AppendLine("    var resp = await fetch('/scan', {");
            sb.AppendLine("      method: 'POST',");
            // Plain text body; the server trims whitespace and quotes before raising its event.
            sb.AppendLine("      headers: { 'Content-Type': 'text/plain;charset=utf-8' },");
            sb.AppendLine("      body: code");
            sb.AppendLine("    });");
            sb.AppendLine("    if (resp.ok) {");
            sb.AppendLine("      setStatus('Envoye au POS !', '#22c55e');");
            // Only a response with status 200 to 299 adds the history entry and vibrates.
            sb.AppendLine("      addHistory(code);");
            sb.AppendLine("      if (navigator.vibrate) navigator.vibrate(200);");
            sb.AppendLine("    } else {");
            sb.AppendLine("      setStatus('Erreur serveur', '#ef4444');");
            sb.AppendLine("    }");
            sb.AppendLine("  } catch (e) {");
            sb.AppendLine("    setStatus('Erreur connexion: ' + (e && e.message ? e.message : e), '#ef4444');");
            sb.AppendLine("  }");
            sb.AppendLine("}");

            sb.AppendLine("async function sendManual() {");
            sb.AppendLine("  var input = document.getElementById('manualInput');");
            sb.AppendLine("  var value = input.value ? input.value.trim() : '';");
            sb.AppendLine("  if (!value) return;");
            sb.AppendLine("  await sendCode(value);");
            sb.AppendLine("  input.value = '';");
            sb.AppendLine("}");

            sb.AppendLine("function addHistory(code) {");
            sb.AppendLine("  var div = document.getElementById('historyDiv');");
            sb.AppendLine("  var time = new Date().toLocaleTimeString();");
            sb.AppendLine("  var el = document.createElement('div');");
            sb.AppendLine("  el.className = 'history-item';");
            // The code is written through innerHTML, so it passes through escapeHtml first; the
            // time string comes from the browser.
            sb.AppendLine("  el.innerHTML = '<span>' + escapeHtml(code) + '</span><span class=\"time\">' + time + '</span>';");
            sb.AppendLine("  div.appendChild(el);");
            sb.AppendLine("}");

            sb.AppendLine("function escapeHtml(text) {");
            sb.AppendLine("  return String(text)");
            sb.AppendLine("    .replace(/&/g, '&amp;')");
            sb.AppendLine("    .replace(/</g, '&lt;')");
            sb.AppendLine("    .replace(/>/g, '&gt;')");
            // The C# escapes emit /\"/g into the script, a regular expression matching a double
            // quote.
            sb.AppendLine("    .replace(/\\\"/g, '&quot;')");
            sb.AppendLine("    .replace(/'/g, '&#039;');");
            sb.AppendLine("}");

            sb.AppendLine("document.getElementById('manualInput').addEventListener('keypress', function(e) {");
            sb.AppendLine("  if (e.key === 'Enter') sendManual();");
            sb.AppendLine("});");

            // The camera starts as soon as the page loads; the browser may still ask for
            // permission first.
            sb.AppendLine("startCamera();");
            sb.AppendLine("</script>");

            sb.AppendLine("</body>");
            sb.AppendLine("</html>");

            return sb.ToString();
        }

        /// <summary>
        /// Parsed request passed from ReadHttpRequestAsync to HandleClient; headers are
        /// case-insensitive, so lookups like Origin and Host match any casing.
        /// </summary>
        private sealed class HttpRequestData
        {
            public string Method { get; set; } = "GET";
            public string Path { get; set; } = "/";
            public Dictionary<string, string> Headers { get; set; } =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public string Body { get; set; } = string.Empty;
        }

        private string GetLocalIP()
        {
            try
            {
                using var socket = new Socket(
                    AddressFamily.InterNetwork,
                    SocketType.Dgram,
                    ProtocolType.IP);

                socket.Connect("8.8.8.8", 65530);
                return (socket.LocalEndPoint as IPEndPoint)?.Address.ToString() ?? "127.0.0.1";
            }
            catch
            {
                return "127.0.0.1";
            }
        }

        /// <summary>
        /// Stops listening first, then releases the certificate loaded by the constructor.
        /// </summary>
        public void Dispose()
        {
            Stop();
            _certificate.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
