/*
 * Runs a launcher window that, on a background thread, picks an install folder and downloads a
 * tab-separated file list from the update site. It then checks each listed file on disk by size
 * and SHA-256, downloads any that are missing or differ, creates a desktop shortcut and starts the
 * game executable. A cache file keeps size, write time and hash for each path, so unchanged files
 * are not hashed again. The worker reaches the UI only through Invoke and BeginInvoke, and the
 * window closes itself when the worker finishes or fails.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Reflection;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.ComponentModel;

internal class Giris
{
    // Kendi sitenizi buraya yazın.
    public static readonly string SITE = Environment.GetEnvironmentVariable("GUNCELLEME_SITE") ?? "https://guncelleme.example/guncelleme/";
    /// <summary>
    /// Besides being the launched program, an existing copy of this file marks a folder as an
    /// install.
    /// </summary>
    public const string OYUN = "Zenretro_Oyun.exe";
    /// <summary>
    /// List entries with this name are skipped, so the running launcher is never overwritten.
    /// </summary>
    public const string BEN  = "Zenretro.exe";

    [STAThread]
    static void Main()
    {
        // Sets the protocol for the WebClient downloads made later by the worker thread.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.Run(new Pencere());
    }
}

/// <summary>
/// One parsed list line: lowercase hex hash, size in bytes, a flag, and a relative path with
/// forward slashes.
/// </summary>
internal class Kayit
{
    public string Sha;
    public long Boyut;
    /// <summary>
    /// When true, a file that already exists is kept whatever its size or content.
    /// </summary>
    public bool SadeceYoksa;
    public string Yol;
}

internal class Pencere : Form
{
    Label durum;
    Label detay;
    ProgressBar bar;
    /// <summary>
    /// Assigned by Calis on the worker thread before Baslat or KisayolYap read it.
    /// </summary>
    string klasor;

    public Pencere()
    {
        Text = "Zenretro";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(460, 130);
        BackColor = Color.FromArgb(20, 15, 10);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        durum = new Label();
        durum.SetBounds(20, 18, 420, 24);
        durum.ForeColor = Color.FromArgb(241, 197, 107);
        durum.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
        durum.Text = "Güncellemeler kontrol ediliyor...";

        detay = new Label();
        detay.SetBounds(20, 46, 420, 20);
        detay.ForeColor = Color.FromArgb(200, 182, 142);
        detay.Font = new Font("Segoe UI", 9f);

        bar = new ProgressBar();
        bar.SetBounds(20, 76, 420, 22);
        // Progress is counted in thousandths, which matches the 0..1000 range Yaz clamps to.
        bar.Maximum = 1000;

        Controls.Add(durum);
        Controls.Add(detay);
        Controls.Add(bar);

        // Starting after Shown means the window handle exists for BeginInvoke. As a background
        // thread, it does not keep the process alive.
        Shown += delegate { new Thread(Calis) { IsBackground = true }.Start(); };
    }

    /// <summary>
    /// Posts label and bar updates to the UI thread without blocking the worker. A null text leaves
    /// that label unchanged, and a negative deger leaves the bar unchanged.
    /// </summary>
    void Yaz(string d, string a, int deger)
    {
        if (IsDisposed) return;
        BeginInvoke(new MethodInvoker(delegate
        {
            if (d != null) durum.Text = d;
            if (a != null) detay.Text = a;
            if (deger >= 0) bar.Value = Math.Max(0, Math.Min(1000, deger));
        }));
    }

    /// <summary>
    /// Returns 64 lowercase hex characters, the same form as the lowercased Sha values from the
    /// list.
    /// </summary>
    static string Sha256(string yol)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream fs = File.OpenRead(yol))
        {
            byte[] h = sha.ComputeHash(fs);
            StringBuilder sb = new StringBuilder();
            foreach (byte b in h) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    /// <summary>
    /// Rejects empty or overlong paths, "..", any colon, a leading slash or backslash, and control
    /// characters, so the path stays relative to klasor. For example, "../x" fails while
    /// "data/a.pak" passes.
    /// </summary>
    static bool GuvenliYol(string y)
    {
        if (string.IsNullOrEmpty(y) || y.Length > 200) return false;
        if (y.Contains("..") || y.Contains(":") || y.StartsWith("/") || y.StartsWith("\\")) return false;
        foreach (char c in y) if (c < 32) return false;
        return true;
    }

    /// <summary>
    /// Uses the launcher's own folder if it already holds the game or the marker file. Otherwise it
    /// creates Zenretro under the user profile, writes the marker, copies the launcher there and
    /// returns that folder.
    /// </summary>
    string KlasorBul()
    {
        string ben = Path.GetDirectoryName(Application.ExecutablePath);
        if (File.Exists(Path.Combine(ben, Giris.OYUN)) || File.Exists(Path.Combine(ben, "vx_kurulum.txt")))
            return ben;
        string kok = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Zenretro");
        Directory.CreateDirectory(kok);
        File.WriteAllText(Path.Combine(kok, "vx_kurulum.txt"), "Zenretro");
        string hedef = Path.Combine(kok, Giris.BEN);
        // Skips the copy when the launcher is already running from the target, since copying a
        // file onto itself would fail.
        if (!string.Equals(Path.GetFullPath(hedef), Path.GetFullPath(Application.ExecutablePath), StringComparison.OrdinalIgnoreCase))
            File.Copy(Application.ExecutablePath, hedef, true);
        return kok;
    }

    /// <summary>
    /// Builds the desktop shortcut through late-bound WScript.Shell COM calls. The icon comes from
    /// the game if present, otherwise from the launcher, at index 0. Any failure is ignored so
    /// launching can go on.
    /// </summary>
    void KisayolYap()
    {
        try
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string lnk = Path.Combine(desktop, "Zenretro.lnk");
            string ben = Path.Combine(klasor, Giris.BEN);
            Type tip = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(tip);
            object s = tip.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            Type t = s.GetType();
            t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, s, new object[] { ben });
            t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, s, new object[] { klasor });
            string oyun = Path.Combine(klasor, Giris.OYUN);
            t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, s, new object[] { (File.Exists(oyun) ? oyun : ben) + ",0" });
            t.InvokeMember("Description", BindingFlags.SetProperty, null, s, new object[] { "Zenretro" });
            t.InvokeMember("Save", BindingFlags.InvokeMethod, null, s, null);
        }
        catch { }
    }

    /// <summary>
    /// Keys are paths matched case-insensitively, and a later duplicate line replaces an earlier
    /// one. Lines without exactly four fields are skipped, and a missing or unreadable file yields
    /// an empty dictionary.
    /// </summary>
    Dictionary<string, string[]> OnbellekOku(string yol)
    {
        Dictionary<string, string[]> d = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (string satir in File.ReadAllLines(yol))
            {
                string[] p = satir.Split('\t');
                if (p.Length == 4) d[p[0]] = p;
            }
        }
        catch { }
        return d;
    }

    void Calis()
    {
        try
        {
            klasor = KlasorBul();

            WebClient c = new WebClient();
            c.Headers[HttpRequestHeader.UserAgent] = "Zenretro";
            string liste;
            try
            {
                // The changing ticks query keeps caches from serving an old list.
                byte[] ham = c.DownloadData(Giris.SITE + "liste.txt?t=" + DateTime.UtcNow.Ticks);
                liste = Encoding.UTF8.GetString(ham);
            }
            catch (Exception e)
            {
                if (File.Exists(Path.Combine(klasor, Giris.OYUN)))
                {
                    // Uses the blocking Invoke because the worker needs the user's answer before
                    // it continues.
                    DialogResult r = (DialogResult)Invoke(new Func<DialogResult>(delegate
                    {
                        return MessageBox.Show(this, "Güncelleme sunucusuna ulaşılamadı.\nOyun güncellenmeden açılsın mı?\n\n" + e.Message,
                            "Zenretro", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    }));
                    if (r == DialogResult.Yes) Baslat();
                }
                else Hata("Sunucuya ulaşılamadı. İnternet bağlantını kontrol et.\n\n" + e.Message);
                Kapat();
                return;
            }
            finally { c.Dispose(); }

            string[] satirlar = liste.Replace("\r", "").Split('\n');
            // The first line must start with "ZENRETRO ". Every later line is hash, size, flag and
            // path separated by tabs.
            if (satirlar.Length < 1 || !satirlar[0].StartsWith("ZENRETRO "))
            {
                Hata("Güncelleme listesi okunamadı.");
                Kapat();
                return;
            }

            List<Kayit> hepsi = new List<Kayit>();
            for (int i = 1; i < satirlar.Length; i++)
            {
                string[] p = satirlar[i].Split('\t');
                if (p.Length != 4) continue;
                Kayit k = new Kayit();
                k.Sha = p[0].ToLowerInvariant();
                // A size that is not a number throws here, which ends the whole run in the outer
                // catch.
                k.Boyut = long.Parse(p[1]);
                k.SadeceYoksa = p[2] == "1";
                k.Yol = p[3];
                if (!GuvenliYol(k.Yol)) continue;
                if (string.Equals(k.Yol, Giris.BEN, StringComparison.OrdinalIgnoreCase)) continue;
                hepsi.Add(k);
            }

            string onbellekYolu = Path.Combine(klasor, "vx_onbellek.txt");
            Dictionary<string, string[]> onbellek = OnbellekOku(onbellekYolu);

            List<Kayit> inecek = new List<Kayit>();
            long toplam = 0;

            for (int i = 0; i < hepsi.Count; i++)
            {
                Kayit k = hepsi[i];
                // Progress is the index over the count. For example, the third of eight files
                // gives 2*1000/8 = 250.
                Yaz("Dosyalar kontrol ediliyor...", k.Yol, i * 1000 / Math.Max(1, hepsi.Count));
                string dosya = Path.Combine(klasor, k.Yol.Replace('/', '\\'));
                FileInfo fi = new FileInfo(dosya);
                if (!fi.Exists)
                {
                    inecek.Add(k);
                    toplam += k.Boyut;
                    continue;
                }
                // Flagged files are left alone once present, so they are never size-checked or
                // hashed.
                if (k.SadeceYoksa) continue;
                if (fi.Length != k.Boyut)
                {
                    inecek.Add(k);
                    toplam += k.Boyut;
                    continue;
                }

                string zaman = fi.LastWriteTimeUtc.Ticks.ToString();
                string[] o;
                string karma;
                // The cached hash is reused only when both the size and the last-write ticks still
                // match. Otherwise the file is hashed and the cache entry is replaced.
                if (onbellek.TryGetValue(k.Yol, out o) && o[1] == fi.Length.ToString() && o[2] == zaman)
                {
                    karma = o[3];
                }
                else
                {
                    karma = Sha256(dosya);
                    onbellek[k.Yol] = new string[] { k.Yol, fi.Length.ToString(), zaman, karma };
                }

                if (karma != k.Sha)
                {
                    inecek.Add(k);
                    toplam += k.Boyut;
                }
            }

            long inilen = 0;
            for (int i = 0; i < inecek.Count; i++)
            {
                Kayit k = inecek[i];
                int sira = i + 1;

                string hedef = Path.Combine(klasor, k.Yol.Replace('/', '\\'));
                Directory.CreateDirectory(Path.GetDirectoryName(hedef));
                // The file downloads to a side name and replaces the target only after checking,
                // so a failed download never overwrites the existing file.
                string gecici = hedef + ".vxindir";

                string[] parcalar = k.Yol.Split('/');
                // Each path segment is escaped on its own so the slashes survive. For example, "a
                // b/c.pak" becomes "a%20b/c.pak".
                for (int j = 0; j < parcalar.Length; j++) parcalar[j] = Uri.EscapeDataString(parcalar[j]);
                string adres = Giris.SITE + "dosyalar/" + string.Join("/", parcalar);

                // Holds the bytes of files already finished, so overall progress counts through
                // the current file.
                long onceki = inilen;
                WebClient wc = new WebClient();
                wc.Headers[HttpRequestHeader.UserAgent] = "Zenretro";
                ManualResetEvent bitti = new ManualResetEvent(false);
                Exception hata = null;
                wc.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e)
                {
                    long toplamAnlik = onceki + e.BytesReceived;
                    // Sizes are shown in MiB by shifting right 20 bits. For example, 5,242,880
                    // bytes shows as 5.
                    Yaz("Güncelleniyor (" + sira + "/" + inecek.Count + ")",
                        k.Yol + "  —  " + (toplamAnlik >> 20) + " / " + (toplam >> 20) + " MB",
                        (int)(toplamAnlik * 1000L / Math.Max(1L, toplam)));
                };
                wc.DownloadFileCompleted += delegate(object s, AsyncCompletedEventArgs e)
                {
                    hata = e.Error;
                    bitti.Set();
                };
                wc.DownloadFileAsync(new Uri(adres), gecici);
                // Blocks the worker until the completed handler stores any error and sets the
                // event.
                bitti.WaitOne();
                bitti.Dispose();
                wc.Dispose();
                if (hata != null) throw new Exception(k.Yol + " indirilemedi: " + hata.Message);

                FileInfo yeni = new FileInfo(gecici);
                // A size or hash mismatch deletes the temporary file and stops the whole run with
                // an error.
                if (yeni.Length != k.Boyut || Sha256(gecici) != k.Sha)
                {
                    File.Delete(gecici);
                    throw new Exception(k.Yol + " bozuk indi, tekrar dene.");
                }
                if (File.Exists(hedef)) File.Delete(hedef);
                File.Move(gecici, hedef);

                FileInfo son = new FileInfo(hedef);
                // Records the new write time, so the next run finds a cache hit instead of hashing
                // again.
                onbellek[k.Yol] = new string[] { k.Yol, son.Length.ToString(), son.LastWriteTimeUtc.Ticks.ToString(), k.Sha };
                inilen += k.Boyut;
            }

            StringBuilder sb = new StringBuilder();
            // Every dictionary entry is saved, including entries read from the old cache. This
            // step runs only after all downloads succeed.
            foreach (string[] p in onbellek.Values) sb.Append(string.Join("\t", p)).Append("\r\n");
            try { File.WriteAllText(onbellekYolu, sb.ToString()); } catch { }

            KisayolYap();
            Yaz("Oyun başlatılıyor...", "", 1000);
            Baslat();
        }
        catch (Exception e)
        {
            // Any failure shows its message, and the window is then closed by the Kapat call
            // below.
            Hata(e.Message);
        }
        Kapat();
    }

    /// <summary>
    /// Starts the game through the shell with klasor as its working directory. If the file is
    /// missing, it shows an error and starts nothing.
    /// </summary>
    void Baslat()
    {
        string oyun = Path.Combine(klasor, Giris.OYUN);
        if (!File.Exists(oyun)) { Hata("Oyun dosyası bulunamadı."); return; }
        Process.Start(new ProcessStartInfo(oyun) { WorkingDirectory = klasor, UseShellExecute = true });
    }

    void Hata(string m)
    {
        // The blocking Invoke holds the worker until the message box is dismissed. Errors such as
        // a disposed form are ignored.
        try { Invoke(new MethodInvoker(delegate { MessageBox.Show(this, m, "Zenretro", MessageBoxButtons.OK, MessageBoxIcon.Error); })); }
        catch { }
    }

    void Kapat()
    {
        // Closes asynchronously on the UI thread, and any error, such as a form that is already
        // gone, is ignored.
        try { BeginInvoke(new MethodInvoker(delegate { Close(); })); } catch { }
    }
}
