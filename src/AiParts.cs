/*
 * Downloads the ONNX Runtime DLL and several ONNX model files into a per-user folder on demand,
 * checks each one against a fixed SHA-256 hash and only then renames it into place. Readiness
 * checks look at whether the files exist and, for models, whether they have the exact expected
 * size. EnsureAsync reports progress as one fraction over the declared sizes of everything still
 * missing, and Download streams each file to a .part path. AiProgressForm is a modeless dialog
 * that disables its owner and exposes a cancellation source. Its Report method has the same
 * signature as EnsureAsync's progress delegate.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

// I file dei modelli sono scaricati automaticamente al primo uso, con sha256 fissati
// e controllati prima di essere messi al loro posto.
static class AiParts
{
  const string OrtZipUrl = "https://github.com/microsoft/onnxruntime/releases/download/v1.17.3/onnxruntime-win-x64-1.17.3.zip";
  const string OrtZipEntry = "onnxruntime-win-x64-1.17.3/lib/onnxruntime.dll";
  const string OrtDllSha = "55ea84749510ee412a3e41b5b41eefd4e2bb05d3f14e5cdb865ae8deb9d1d267";
  const long OrtZipSize = 62029994L;
  const string LamaUrl = "https://huggingface.co/Carve/LaMa-ONNX/resolve/main/lama_fp32.onnx";
  const string LamaSha = "1faef5301d78db7dda502fe59966957ec4b79dd64e16f03ed96913c7a4eb68d6";
  const long LamaSize = 208044816L;
  const string UpscaleUrl = "https://huggingface.co/tamnvcc/Real-ESRGAN-General-x4v3_float/resolve/main/onnx/model.onnx";
  const string UpscaleSha = "83adcbbe5f96dc323c839abef6ca540e719bbdbd4c1bc91ffc7526f83073bedf";
  const long UpscaleSize = 4876654L;
  const string BgUrl = "https://github.com/danielgatis/rembg/releases/download/v0.0.0/isnet-general-use.onnx";
  const string BgSha = "60920e99c45464f2ba57bee2ad08c919a52bbf852739e96947fbb4358c0d964a";
  const long BgSize = 178648008L;
  const string DnBase = "https://huggingface.co/Heliosoph/scunet-onnx/resolve/main/";
  const string DnGraphSha = "231be201ab413dbc999d7951caa9844846b93a12a40a41e037d6b5888ed4e88c";
  const long DnGraphSize = 3798678L;
  const string DnDataSha = "98825ea1210b641c71e5f052f582c70c49fd44b35387ebe2c034268c17df3feb";
  const long DnDataSize = 73138176L;

  /// <summary>
  /// Per-user local application data folder. EnsureAsync writes every download here, never beside
  /// the executable.
  /// </summary>
  public static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NiceExplorer", "ai"); } }

  static string BaseDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

  // La cartella scrivibile ha sempre la precedenza: gli aggiornamenti del programma
  // non toccano mai i modelli, perche' appunto non stanno accanto all'eseguibile.
  static string Pick(string inDir, string nextToExe)
  {
    // Prefers the writable folder, then a copy beside the executable. If neither file exists it
    // still returns the writable path, so callers get a usable download target.
    string m = Path.Combine(Dir, inDir);
    if (File.Exists(m)) return m;
    string e = Path.Combine(BaseDir, nextToExe);
    return File.Exists(e) ? e : m;
  }

  public static string DllPath { get { return Pick("onnxruntime.dll", "onnxruntime.dll"); } }
  public static string LamaPath { get { return Pick("lama_fp32.onnx", Path.Combine("models", "lama_fp32.onnx")); } }
  public static string UpscalePath { get { return Pick("realesr_general_x4v3.onnx", Path.Combine("models", "realesr_general_x4v3.onnx")); } }
  public static string BgPath { get { return Pick("isnet_general_use.onnx", Path.Combine("models", "isnet_general_use.onnx")); } }
  public static string DnPath { get { return Pick("scunet_color_real_psnr.onnx", Path.Combine("models", "scunet_color_real_psnr.onnx")); } }

  /// <summary>
  /// Only the exact byte length is compared, not the hash. A truncated file therefore counts as
  /// missing.
  /// </summary>
  static bool Sized(string path, long size)
  {
    return File.Exists(path) && new FileInfo(path).Length == size;
  }

  /// <summary>
  /// Only existence is checked, because the stored size constant belongs to the zip, not to the
  /// DLL.
  /// </summary>
  public static bool DllReady { get { return File.Exists(DllPath); } }
  public static bool LamaReady { get { return DllReady && Sized(LamaPath, LamaSize); } }
  public static bool BgReady { get { return DllReady && Sized(BgPath, BgSize); } }
  /// <summary>
  /// The denoise model needs both the graph file and its .data file at their expected sizes.
  /// </summary>
  public static bool DnReady { get { return DllReady && Sized(DnPath, DnGraphSize) && Sized(DnPath + ".data", DnDataSize); } }
  public static bool UpscaleReady { get { return DllReady && Sized(UpscalePath, UpscaleSize); } }

  /// <summary>
  /// Sums the declared sizes of whatever is missing. The DLL is counted at its zip size, since the
  /// zip is what gets downloaded. Example: with the DLL and LaMa both missing, the total is
  /// 62029994 + 208044816 = 270074810.
  /// </summary>
  public static long MissingBytes(bool lama, bool upscale, bool bg = false, bool dn = false)
  {
    long missing = 0;
    if (!DllReady) missing += OrtZipSize;
    if (lama && !Sized(LamaPath, LamaSize)) missing += LamaSize;
    if (upscale && !Sized(UpscalePath, UpscaleSize)) missing += UpscaleSize;
    if (bg && !Sized(BgPath, BgSize)) missing += BgSize;
    // The graph and data pair is all-or-nothing. If either one is wrong, both sizes are counted,
    // which matches EnsureAsync downloading both again.
    if (dn && (!Sized(DnPath, DnGraphSize) || !Sized(DnPath + ".data", DnDataSize))) missing += DnGraphSize + DnDataSize;
    return missing;
  }

  /// <summary>
  /// Returns lowercase hex without dashes, so it can be compared directly with the hash constants.
  /// </summary>
  static string Sha256(string path)
  {
    using (FileStream fs = File.OpenRead(path))
    using (SHA256 sha = SHA256.Create())
      return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
  }

  // report(descrizione, frazione 0..1 sul lavoro COMPLETO): un'unica barra per
  // tutti i file mancanti, calcolata sulle loro dimensioni dichiarate.
  public static async Task EnsureAsync(bool lama, bool upscale, Action<string, double> progress, CancellationToken ct, bool bg = false, bool dn = false)
  {
    // The folder must exist before any .part file is created inside it.
    Directory.CreateDirectory(Dir);
    // Adds TLS 1.2 to the allowed protocols. Any failure is ignored.
    try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }

    // The floor of 1 prevents division by zero when nothing is missing. In that case the code goes
    // straight to the final report.
    double total = Math.Max(1, MissingBytes(lama, upscale, bg, dn));
    double done = 0;

    using (HttpClient http = new HttpClient())
    {
      // With no timeout, a long download is never cut off by the default client timeout; only the
      // token can stop it.
      http.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
      http.DefaultRequestHeaders.UserAgent.ParseAdd("NicePhotoEditor/1.0");

      // onnxruntime.dll dal pacchetto ufficiale: dall'archivio serve solo quel file.
      string dllFile = Path.Combine(Dir, "onnxruntime.dll");
      if (!DllReady)
      {
        string zip = Path.Combine(Dir, "ort.zip.part");
        // The offset is copied into its own variable so the callback does not see later changes to
        // done.
        double start = done;
        await Download(http, OrtZipUrl, zip,
          delegate (long d) { progress("Scarico onnxruntime...", (start + d) / total); }, ct);
        // Progress advances by the declared zip size, not by the bytes actually received.
        done += OrtZipSize;
        progress("Estraggo onnxruntime...", done / total);
        string part = dllFile + ".part";
        using (ZipArchive zipArchive = ZipFile.OpenRead(zip))
        {
          ZipArchiveEntry entry = zipArchive.GetEntry(OrtZipEntry);
          if (entry == null) throw new InvalidDataException("onnxruntime.dll non trovato nel pacchetto scaricato.");
          using (Stream src = entry.Open(), dst = File.Create(part))
            await src.CopyToAsync(dst);
        }
        File.Delete(zip);
        // The hash is checked on the extracted DLL, not on the zip.
        if (Sha256(part) != OrtDllSha) { File.Delete(part); throw new InvalidDataException("Il file onnxruntime.dll scaricato non e' quello atteso."); }
        // File.Move throws if the destination exists, so any older copy is removed first.
        if (File.Exists(dllFile)) File.Delete(dllFile);
        File.Move(part, dllFile);
      }

      if (lama && !Sized(LamaPath, LamaSize))
      {
        // The target is always in Dir, even when the current file was found beside the executable.
        await GetModel(http, LamaUrl, LamaSha, Path.Combine(Dir, "lama_fp32.onnx"), "Scarico il modello LaMa...", total, done, progress, ct);
        done += LamaSize;
      }

      if (upscale && !Sized(UpscalePath, UpscaleSize))
      {
        await GetModel(http, UpscaleUrl, UpscaleSha, Path.Combine(Dir, "realesr_general_x4v3.onnx"), "Scarico il modello di ingrandimento...", total, done, progress, ct);
        done += UpscaleSize;
      }

      if (bg && !Sized(BgPath, BgSize))
      {
        await GetModel(http, BgUrl, BgSha, Path.Combine(Dir, "isnet_general_use.onnx"), "Scarico il modello per lo sfondo...", total, done, progress, ct);
        done += BgSize;
      }

      if (dn && (!Sized(DnPath, DnGraphSize) || !Sized(DnPath + ".data", DnDataSize)))
      {
        string f = Path.Combine(Dir, "scunet_color_real_psnr.onnx");
        string p = f + ".data";

        await GetModel(http, DnBase + "scunet_color_real_psnr.onnx", DnGraphSha, f, "Scarico il modello per il rumore...", total, done, progress, ct);
        done += DnGraphSize;

        // Se i primi due byte del grafo sono 08 0a, il secondo diventa 09.
        using (FileStream fs = new FileStream(f, FileMode.Open, FileAccess.ReadWrite))
        {
          // This edit happens after the graph's hash has been checked, and it keeps the file
          // length unchanged. DnReady, which checks sizes only, still sees the file as ready.
          int a = fs.ReadByte(), b = fs.ReadByte();
          if (a == 8 && b == 10) { fs.Position = 1; fs.WriteByte(9); }
        }
        await GetModel(http, DnBase + "scunet_color_real_psnr.onnx.data", DnDataSha, p, "Scarico il modello per il rumore...", total, done, progress, ct);
        done += DnDataSize;
      }
    }

    // Always ends at exactly 1, whatever rounding the earlier fractions had.
    progress("Pronto.", 1);
  }

  // Scarica, verifica l'hash e solo alla fine rinomina: un file a meta e' un .part,
  // mai un modello con quel nome.
  static async Task GetModel(HttpClient http, string url, string sha, string target, string text, double total, double done, Action<string, double> progress, CancellationToken ct)
  {
    // done is passed by value and is only used as the progress offset. The caller advances its own
    // counter after this method returns.
    string part = target + ".part";
    await Download(http, url, part,
      delegate (long d) { progress(text, (done + d) / total); }, ct);
    // Capped at 0.99 so the bar never shows 100% while hashing is still running. Example: done 0
    // with a full 4876654-byte file and that as the total gives 1.0, which is shown as 0.99.
    progress("Verifico il modello...", Math.Min(0.99, (done + new FileInfo(part).Length) / total));
    // A file that fails the hash is deleted before the exception is thrown, so no .part file is
    // left behind.
    if (Sha256(part) != sha) { File.Delete(part); throw new InvalidDataException("Il modello scaricato non e' quello atteso."); }
    if (File.Exists(target)) File.Delete(target);
    File.Move(part, target);
  }

  // In caso di errore il file parziale viene cancellato.
  static async Task Download(HttpClient http, string url, string target, Action<long> report, CancellationToken ct)
  {
    try
    {
      // Returns as soon as the headers arrive, so the body is streamed to disk instead of being
      // buffered in memory.
      using (HttpResponseMessage reply = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
      {
        // A non-success status throws, and the catch below removes the target file.
        reply.EnsureSuccessStatusCode();
        using (Stream src = await reply.Content.ReadAsStreamAsync(), dst = File.Create(target))
        {
          byte[] buf = new byte[262144];
          long got = 0;
          long last = Environment.TickCount;
          int read;

          while ((read = await src.ReadAsync(buf, 0, buf.Length, ct)) > 0)
          {
            await dst.WriteAsync(buf, 0, read, ct);
            got += read;
            // Reports at most about every 150 ms, to avoid flooding the UI with updates.
            if (Environment.TickCount - last > 150) { last = Environment.TickCount; report(got); }
          }
          // Sends a final report with the complete byte count, since the throttle may have skipped
          // the last chunk.
          report(got);
        }
      }
    }
    catch { try { File.Delete(target); } catch { } throw; }
  }
}

// Barra di avanzamento per i processi lenti, annullabile.
class AiProgressForm : Form
{
  Label msgLbl;
  BusyBar bar;
  Form owner;
  /// <summary>
  /// The cancel button signals this source. Work started with its token can watch it to stop.
  /// </summary>
  public readonly System.Threading.CancellationTokenSource Cts = new System.Threading.CancellationTokenSource();

  public AiProgressForm(Form owner, string title)
  {
    this.owner = owner;
    Text = title;
    Width = 420;
    Height = 150;
    FormBorderStyle = FormBorderStyle.FixedDialog;
    StartPosition = FormStartPosition.CenterParent;
    MaximizeBox = false;
    MinimizeBox = false;
    ControlBox = false;
    ShowInTaskbar = false;
    BackColor = Th.Bg1;
    ForeColor = Th.Text;
    Font = Th.F9;
    Icon = Res.AppIcon;

    msgLbl = new Label() { Left = 16, Top = 16, Width = 380, Height = 22,
                         Text = "Avvio...", ForeColor = Th.Text, Font = Th.F9B, AutoEllipsis = true };
    Controls.Add(msgLbl);

    bar = new BusyBar() { Left = 16, Top = 46, Width = 380, Height = 14 };
    Controls.Add(bar);

    // Cancelling only signals the token. The dialog stays open until End is called.
    Button cancel = UI.Btn("Annulla", ClientSize.Width - 106, ClientSize.Height - 42, 90, 28, Th.Bg3, delegate { Cts.Cancel(); }, null, null, Th.F9);
    Controls.Add(cancel);
  }

  public void Begin()
  {
    // The owner is disabled while the dialog is shown modelessly, so Begin returns at once.
    if (owner != null) owner.Enabled = false;
    Show(owner);
  }

  public void End()
  {
    // The owner is re-enabled before the dialog closes.
    if (owner != null) owner.Enabled = true;
    Close();
  }

  public void Report(string t, double f)
  {
    // Calls from other threads are re-posted to the UI thread. Failures such as a disposed form
    // are ignored.
    if (InvokeRequired) { try { BeginInvoke((Action<string, double>)Report, t, f); } catch { } return; }
    // A negative fraction shows only the text and leaves the bar unchanged. Example: 0.456
    // displays "46%", because the "0" format rounds the value.
    msgLbl.Text = t + (f >= 0 ? "  " + (f * 100).ToString("0") + "%" : "");
    if (f >= 0) bar.Value = f;
  }
}
