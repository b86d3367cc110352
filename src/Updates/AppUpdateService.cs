using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace HardwareShared.Updates
{
    public class AppUpdateService : IAppUpdateService, IDisposable
    {
        private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

        private readonly AppUpdateOptions options;
        private readonly HttpClient http;
        private int started;
        private int flowRunning;
        private int installResumeCount;
        private int installResumeCode;
        private readonly object gate = new object();
        private readonly CancellationTokenSource lifetimeCts = new CancellationTokenSource();
        private DateTime lastProgressRaiseUtc = DateTime.MinValue;

        public AppUpdateService(AppUpdateOptions options)
        {
            this.options = options;
            var handler = new SocketsHttpHandler();
            var tlsCallback = ShareLibrary.Helper.ServerCertificateCustomValidationCallback;
            if (tlsCallback != null)
            {
                handler.SslOptions = new SslClientAuthenticationOptions
                {
                    RemoteCertificateValidationCallback = (sender, cert, chain, errors) =>
                        tlsCallback(null!, cert as X509Certificate2 ?? (cert != null ? new X509Certificate2(cert) : null!), chain!, errors)
                };
            }
            http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }

        public AppUpdateState State { get; private set; }
        public DBModel.DTO.AppUpdateManifestDTO? Available { get; private set; }
        public double DownloadProgress { get; private set; }
        public string? LastError { get; private set; }
        public bool NeedsInstallPermission { get; private set; }
        public bool InstallNotCompleted { get; private set; }

        public event Action? Changed;

        private static string PlatformName =>
#if ANDROID
            "android";
#else
            "windows";
#endif

        private string DownloadsDir =>
            Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, "updates");

        /// <summary>Arranca (una sola vez) el ciclo de comprobaciones periodicas en segundo plano.</summary>
        public void EnsureStarted()
        {
            if (Interlocked.Exchange(ref started, 1) == 1) return;
            AppLifecycle.Resumed += OnAppResumed;
            _ = Task.Run(async () =>
            {
                try { CleanupResiduals(); } catch { /* ignore */ }
                try { await Task.Delay(InitialDelay, lifetimeCts.Token); } catch { return; }
                while (!lifetimeCts.IsCancellationRequested)
                {
                    try { await CheckNowAsync(lifetimeCts.Token); } catch { /* ignore */ }
                    try { await Task.Delay(CheckInterval, lifetimeCts.Token); } catch { break; }
                }
            });
        }

        // -------------------------------------------------------------
        // Comprobacion (consulta a la API)
        // -------------------------------------------------------------
        /// <summary>Consulta silenciosa: si hay version nueva queda como disponible sin interrumpir al cajero.</summary>
        public async Task CheckNowAsync(CancellationToken ct = default)
        {
            try
            {
                var url = $"{options.DirectoryUrl.TrimEnd('/')}/api/Updates/CheckAsync"
                        + $"?app={Uri.EscapeDataString(options.AppName)}&platform={PlatformName}";
                using var response = await http.GetAsync(url, ct);
                if (!response.IsSuccessStatusCode) return;
                var json = await response.Content.ReadAsStringAsync(ct);
                var parsed = JsonSerializer.Deserialize<DBModel.DTO.ApiResponseDTO<DBModel.DTO.AppUpdateManifestDTO>>(
                    json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                var manifest = parsed?.Result == true ? parsed.Data : null;

                lock (gate)
                {
                    if (State is AppUpdateState.Downloading or AppUpdateState.Verifying or AppUpdateState.Installing)
                        return; // no pisar un flujo en curso

                    if (manifest is not null && manifest.Code > options.LocalVersionCode)
                    {
                        var newVersion = Available?.Code != manifest.Code;
                        Available = manifest;
                        if (newVersion)
                        {
                            installResumeCode = 0;
                            installResumeCount = 0;
                            InstallNotCompleted = false;
                        }
                        if (State is AppUpdateState.Idle || newVersion) State = AppUpdateState.Available;
                    }
                    else if (State is AppUpdateState.Available or AppUpdateState.Failed)
                    {
                        // El servidor ya no ofrece version (o la actualizacion quedo obsoleta): limpiar
                        Available = null;
                        State = AppUpdateState.Idle;
                        LastError = null;
                        installResumeCode = 0;
                        installResumeCount = 0;
                        InstallNotCompleted = false;
                    }
                    else
                        return;
                }
                RaiseChanged();
            }
            catch
            {
                // Sin red u otro fallo -> se ignora; se reintentara en el siguiente ciclo.
            }
        }

        // -------------------------------------------------------------
        // Descarga + verificacion + instalacion
        // -------------------------------------------------------------
        public async Task DownloadAndInstallAsync(CancellationToken ct = default)
        {
            if (Interlocked.Exchange(ref flowRunning, 1) == 1) return;
            try
            {
                DBModel.DTO.AppUpdateManifestDTO? manifest;
                lock (gate)
                {
                    manifest = Available;
                    if (manifest is null || State is AppUpdateState.Downloading or AppUpdateState.Verifying or AppUpdateState.Installing)
                        return;
                    State = AppUpdateState.Downloading;
                    DownloadProgress = 0;
                    LastError = null;
                    NeedsInstallPermission = false;
                    InstallNotCompleted = false;
                }
                RaiseChanged();

                var ext = PlatformName == "android" ? ".apk" : ".zip";
                Directory.CreateDirectory(DownloadsDir);
                var filePath = Path.Combine(DownloadsDir, $"{options.AppName}-{manifest.Code}{ext}");

                EnsureFreeDiskSpace(manifest.Size);
                await DownloadWithHashAsync(manifest, filePath, ct);

                SetState(AppUpdateState.Installing);
                await InstallPlatformAsync(filePath, manifest, ct);
            }
            catch (Exception ex)
            {
                lock (gate)
                {
                    State = AppUpdateState.Failed;
                    LastError = ex.Message;
                }
                RaiseChanged();
            }
            finally { Interlocked.Exchange(ref flowRunning, 0); }
        }

        /// <summary>
        /// Descarga el paquete salvo que ya este completo en cache (mismo SHA-256). El archivo se escribe
        /// entero desde cero y se verifica el SHA-256 al terminar (si no coincide se borra y se da por fallido).
        /// El progreso se calcula contra el tamaño indicado en el manifiesto.
        /// </summary>
        private async Task DownloadWithHashAsync(DBModel.DTO.AppUpdateManifestDTO manifest, string filePath, CancellationToken ct)
        {
            var downloadUri =
                Uri.TryCreate(manifest.Url, UriKind.Absolute, out var candidate) && (candidate.Scheme == Uri.UriSchemeHttp || candidate.Scheme == Uri.UriSchemeHttps)
                    ? candidate
                    : new Uri(new Uri(options.DirectoryUrl), manifest.Url);

            if (File.Exists(filePath))
            {
                var actual = await ComputeSha256Async(filePath, ct);
                if (actual is not null)
                {
                    if (actual.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        DownloadProgress = 1; // la version ya estaba completa: no se descarga otra vez
                        return;
                    }
                }
            }

            using var response = await http.GetAsync(downloadUri,
                HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            using var network = await response.Content.ReadAsStreamAsync(ct);
            using var file = File.Create(filePath); // local: se sobreescribe entero desde 0 (sin Resume)
            var buffer = new byte[81920];
            long totalRead = 0;
            int read;
            while ((read = await network.ReadAsync(buffer, ct)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), ct);
                hash.AppendData(buffer, 0, read);
                totalRead += read;
                if (manifest.Size > 0)
                {
                    DownloadProgress = Math.Min(1, (double)totalRead / manifest.Size);
                    var now = DateTime.UtcNow;
                    if ((now - lastProgressRaiseUtc).TotalMilliseconds >= 500)
                    { lastProgressRaiseUtc = now; RaiseChanged(); }
                }
            }

            SetState(AppUpdateState.Verifying);
            var actualSha = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            if (!actualSha.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                try { file.Close(); File.Delete(filePath); } catch { /* ignore */ }
                throw new InvalidOperationException("The downloaded file failed integrity verification (SHA-256 mismatch).");
            }
        }

        /// <summary>SHA-256 (hex minúsculas) de un archivo; null si no se puede leer.</summary>
        private static async Task<string?> ComputeSha256Async(string filePath, CancellationToken ct)
        {
            try
            {
                using var stream = File.OpenRead(filePath);
                using var sha = SHA256.Create();
                var hash = await sha.ComputeHashAsync(stream, ct);
                return Convert.ToHexString(hash).ToLowerInvariant();
            }
            catch (OperationCanceledException) { throw; }
            catch { return null; }
        }

        /// <summary>Exige espacio libre suficiente en la partición de cache para la descarga mas un margen
        /// (en Windows, también para la extracción y el intercambio de carpetas).</summary>
        private void EnsureFreeDiskSpace(long downloadSize)
        {
            try
            {
                var needed = downloadSize * (PlatformName == "windows" ? 3 : 2); // descargado + margen
                var drive = new DriveInfo(DownloadsDir);
                if (drive.AvailableFreeSpace < needed)
                    throw new InvalidOperationException($"Not enough free disk space for the update ({needed / (1024 * 1024)} MB required).");
            }
            catch (InvalidOperationException) { throw; }
            catch { /* no se pudo medir: se intenta igualmente */ }
        }

        /// <summary>Limpieza oportunista del cache de descargas y de restos de actualizaciones anteriores.</summary>
        private void CleanupResiduals()
        {
            try
            {
                if (Directory.Exists(DownloadsDir))
                    foreach (var f in Directory.GetFiles(DownloadsDir)) { try { File.Delete(f); } catch { } }
            }
            catch { /* ignore */ }
            CleanupPlatformResiduals();
        }

        private void CleanupPlatformResiduals()
        {
#if ANDROID
            // Android no permite escribir en la carpeta de la app; su cache lo administra el SO (limpio solo).
#else
            try
            {
                var appDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var parent = Path.GetDirectoryName(appDir);
                if (string.IsNullOrEmpty(parent)) return;
                var folderName = Path.GetFileName(appDir);
                foreach (var dir in new[] { parent, Path.GetTempPath() }.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    foreach (var d in Directory.GetDirectories(dir))
                    {
                        var name = Path.GetFileName(d);
                        if (name.StartsWith(".gc-staging-" + options.AppName + "-", StringComparison.OrdinalIgnoreCase)
                            || name.StartsWith(folderName + ".old-", StringComparison.OrdinalIgnoreCase))
                            try { Directory.Delete(d, recursive: true); } catch { /* en uso: reintento otro dia */ }
                    }
                }
            }
            catch { /* ignore */ }
#endif
        }

        private async Task InstallPlatformAsync(string filePath, DBModel.DTO.AppUpdateManifestDTO manifest, CancellationToken ct)
        {
#if ANDROID
            try
            {
                var context = Platform.CurrentActivity?.ApplicationContext ?? global::Android.App.Application.Context;
                // GetUriForFile exige la cache interna (FileProvider configurado en <cache-path path="." name="cache"/>).
                var uri = AndroidX.Core.Content.FileProvider.GetUriForFile(
                    context, context.PackageName + ".fileprovider", new Java.IO.File(filePath))!;
                var intent = new Android.Content.Intent(Android.Content.Intent.ActionView);
                intent.SetDataAndType(uri, "application/vnd.android.package-archive");
                intent.AddFlags(Android.Content.ActivityFlags.NewTask | Android.Content.ActivityFlags.ClearTop);
                intent.AddFlags(Android.Content.ActivityFlags.GrantReadUriPermission);
                Platform.CurrentActivity?.StartActivity(intent);
            }
            catch
            {
                // "Instalar apps de fuentes desconocidas" no concedido (o el lanzamiento fallo): el usuario
                // debe autorizarlo y reintentar. El APK se reutiliza de la cache, sin volver a descargar.
                NeedsInstallPermission = true;
                throw new InvalidOperationException("Allow 'Install unknown apps' for this application in your Android settings, then tap Retry.");
            }
#else
            var appDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var exePath = Environment.ProcessPath;
            var parentDir = Path.GetDirectoryName(appDir);
            if (string.IsNullOrEmpty(exePath) || string.IsNullOrEmpty(parentDir))
                throw new InvalidOperationException("Could not resolve the application folder to update.");
            var exeName = Path.GetFileName(exePath); // nombre real del ejecutable

            // Si la carpeta padre no admite escritura (carpeta protegida) el script debe ejecutarse elevado
            var elevate = false;
            var probePath = Path.Combine(parentDir, $".gc-writeprobe-{Guid.NewGuid():N}");
            try
            {
                File.WriteAllText(probePath, "");
                File.Delete(probePath);
            }
            catch (Exception) { elevate = true; }

            var staging = elevate
                ? Path.Combine(Path.GetTempPath(), $".gc-staging-{options.AppName}-{manifest.Code}")
                : Path.Combine(parentDir, $".gc-staging-{options.AppName}-{manifest.Code}");
            if (Directory.Exists(staging))
                Directory.Delete(staging, recursive: true);
            await Task.Run(() => ZipFile.ExtractToDirectory(filePath, staging), ct);

            if (!File.Exists(Path.Combine(staging, exeName)))
            {
                try { Directory.Delete(staging, recursive: true); } catch { /* ignore */ }
                throw new InvalidOperationException("The update package does not contain '" + exeName + "' — wrong package for this application.");
            }

            var oldName = $"{Path.GetFileName(appDir)}.old-{manifest.Code}";
            var updaterScriptPath = Path.Combine(Path.GetTempPath(), $"gc-update-{options.AppName}-{manifest.Code}.cmd");
            File.WriteAllText(updaterScriptPath, BuildUpdaterScript(
                pid: Environment.ProcessId, appDir: appDir, oldName: oldName, staging: staging,
                newExePath: Path.Combine(appDir, exeName), zipPath: filePath, relaunchDeElevated: elevate),
                new UTF8Encoding(false));

            var startInfo = elevate
                ? new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/c \"\"{updaterScriptPath}\"\"",
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden,
                }
                : new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/c \"\"{updaterScriptPath}\"\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetTempPath(),
                };

            try { Process.Start(startInfo); }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) // ERROR_CANCELLED: elevacion rechazada
            {
                try { Directory.Delete(staging, recursive: true); } catch { /* ignore */ }
                try { File.Delete(updaterScriptPath); } catch { /* ignore */ }
                throw new InvalidOperationException("The update needs administrator approval because the application is installed in a protected folder. Tap Retry and accept the elevation prompt, or move the application to a user-writable location.");
            }

            AppShutdown.Request();
#endif
        }

        /// <summary>Si la app vuelve al primer plano con la instalacion pendiente, el instalador no la completo:
        /// se ofrece de nuevo, y al segundo intento fallido de la misma version se marca como no completada.</summary>
        private void OnAppResumed()
        {
            try
            {
                var changed = false;
                lock (gate)
                {
                    if (State == AppUpdateState.Installing)
                    {
                        var code = Available?.Code ?? 0;
                        if (code != 0 && code == installResumeCode)
                            installResumeCount++;
                        else
                        {
                            installResumeCode = code;
                            installResumeCount = 1;
                        }
                        if (installResumeCount >= 2)
                        {
                            State = AppUpdateState.Failed;
                            InstallNotCompleted = true;
                            LastError = null;
                        }
                        else
                            State = AppUpdateState.Available;
                        changed = true;
                    }
                }
                if (changed) RaiseChanged();
            }
            catch { /* ignore */ }
        }

        private void SetState(AppUpdateState state)
        {
            lock (gate)
            {
                State = state;
            }
            RaiseChanged();
        }

        private void RaiseChanged()
        {
            try { Changed?.Invoke(); } catch { /* ignore */ }
        }

        public void Dispose()
        {
            try { AppLifecycle.Resumed -= OnAppResumed; } catch { /* ignore */ }
            try
            {
                lifetimeCts.Cancel();
                lifetimeCts.Dispose();
            }
            catch { /* ignore */ }
            try { http.Dispose(); } catch { /* ignore */ }
        }

        // -------------------------------------------------------------
        // Script externo de actualizacion (WINDOWS)
        // -------------------------------------------------------------
        /// <summary>Genera el script que espera a que termine el proceso {pid}, cierra las instancias que sigan
        /// corriendo desde {appDir}, renombra {appDir} a {oldName}, mueve {staging} a su lugar (o deshace el
        /// cambio si falla), relanza el programa y se borra a si mismo.</summary>
        private static string BuildUpdaterScript(int pid, string appDir, string oldName, string staging, string newExePath, string zipPath, bool relaunchDeElevated)
        {
            var oldDirPath = Path.Combine(Path.GetDirectoryName(appDir)!, oldName);
            var appFolderName = Path.GetFileName(appDir);
            var logFile = Path.Combine(Path.GetTempPath(), "gc-update.log");
            // Elevado: se relanza a traves de explorer para que el programa vuelva a correr sin privilegios
            var launchCommand = relaunchDeElevated
                ? "explorer.exe \"" + newExePath + "\""
                : "start \"\" \"" + newExePath + "\"";
            var psAppDir = appDir.Replace("'", "''");

            var sb = new StringBuilder();
            sb.AppendLine("@echo off");
            sb.AppendLine("chcp 65001 >nul");
            sb.AppendLine($"set \"LOG={logFile}\"");
            sb.AppendLine($"echo [%date% %time%] update begin pid={pid} app=\"{appDir}\" elevated={(relaunchDeElevated ? 1 : 0)} >> \"%LOG%\"");

            sb.AppendLine();
            sb.AppendLine(":: 1) Esperar (con plazo) a que el proceso lanzador muera SOLO (cierre ordenado de");
            sb.AppendLine("::    AppShutdown). Si a los 15 s sigue vivo, cae igualmente al barrido del paso 2:");
            sb.AppendLine("::    antes este bucle era infinito y un proceso zombi colgaba el updater en silencio.");
            sb.AppendLine("set WAITS=0");
            sb.AppendLine(":wait");
            sb.AppendLine($"tasklist /FI \"PID eq {pid}\" 2>nul | find \"{pid}\" >nul");
            sb.AppendLine("if not errorlevel 1 (");
            sb.AppendLine("  set /a WAITS+=1");
            sb.AppendLine("  if %WAITS% geq 15 goto killall");
            sb.AppendLine("  timeout /t 1 /nobreak >nul");
            sb.AppendLine("  goto wait");
            sb.AppendLine(")");

            sb.AppendLine();
            sb.AppendLine(":: 2) Matar TODAS las instancias que sigan corriendo desde la carpeta de la app (una");
            sb.AppendLine("::    segunda ventana, el lanzador si agoto el plazo). Se filtra por RUTA del ejecutable,");
            sb.AppendLine("::    no por nombre de imagen: un exe homonimo instalado en OTRA carpeta no se toca.");
            sb.AppendLine("::    taskkill /T arrastra el arbol (los msedgewebview2 hijos). Si la enumeracion no");
            sb.AppendLine("::    devuelve nada, se sigue igual: los reintentos del ren del paso 3 son el respaldo.");
            sb.AppendLine(":killall");
            sb.AppendLine($"for /f \"usebackq\" %%p in (`powershell -NoProfile -Command \"Get-Process | Where-Object {{ $_.Path -and $_.Path.StartsWith('{psAppDir}\\', 'OrdinalIgnoreCase') }} | Select-Object -ExpandProperty Id\"`) do (");
            sb.AppendLine("  echo [%date% %time%] killing leftover instance pid %%p >> \"%LOG%\"");
            sb.AppendLine("  taskkill /F /T /PID %%p >>\"%LOG%\" 2>&1");
            sb.AppendLine(")");
            sb.AppendLine(":: Margen extra: los msedgewebview2 hijos tardan en soltar los locks");
            sb.AppendLine("timeout /t 3 /nobreak >nul");

            sb.AppendLine();
            sb.AppendLine(":: 3) Rename-swap: renombrar la carpeta viva es lo unico que puede fallar por un");
            sb.AppendLine("::    lock residual (antivirus, WebView zombi). Hasta 15 reintentos; si nunca lo");
            sb.AppendLine("::    consigue, se aborta DEJANDO LA VERSION VIEJA INTACTA y se relanza.");
            sb.AppendLine("set TRIES=0");
            sb.AppendLine(":try");
            sb.AppendLine("ren \"" + appDir + "\" \"" + oldName + "\" 2>>\"%LOG%\"");
            sb.AppendLine("if not errorlevel 1 goto renamed");
            sb.AppendLine("set /a TRIES+=1");
            sb.AppendLine("if %TRIES% geq 15 goto abort");
            sb.AppendLine("timeout /t 2 /nobreak >nul");
            sb.AppendLine("goto try");

            sb.AppendLine();
            sb.AppendLine(":renamed");
            sb.AppendLine("move \"" + staging + "\" \"" + appDir + "\" >>\"%LOG%\" 2>&1");
            sb.AppendLine("if errorlevel 1 goto rollback");

            sb.AppendLine();
            sb.AppendLine("echo [%date% %time%] swap ok, relaunching >> \"%LOG%\"");
            sb.AppendLine(launchCommand);
            sb.AppendLine("rd /s /q \"" + oldDirPath + "\" 2>>\"%LOG%\"");
            sb.AppendLine("del \"" + zipPath + "\" 2>>\"%LOG%\"");
            sb.AppendLine("goto selfdelete");

            sb.AppendLine();
            sb.AppendLine(":rollback");
            sb.AppendLine("echo [%date% %time%] move failed, rolling back >> \"%LOG%\"");
            sb.AppendLine("ren \"" + oldDirPath + "\" \"" + appFolderName + "\" 2>>\"%LOG%\"");
            sb.AppendLine(launchCommand);
            sb.AppendLine("goto selfdelete");

            sb.AppendLine();
            sb.AppendLine(":abort");
            sb.AppendLine("echo [%date% %time%] could not rename app folder (still locked), aborting >> \"%LOG%\"");
            sb.AppendLine("rd /s /q \"" + staging + "\" 2>>\"%LOG%\"");
            sb.AppendLine(launchCommand);

            sb.AppendLine();
            sb.AppendLine(":selfdelete");
            sb.AppendLine("(goto) 2>nul & del \"%~f0\"");

            return sb.ToString();
        }
    }
}
