// Güncelleme sitesinin yerine geçen küçük sunucu (stub): bir klasörü sunar; liste.txt her istekte
// o klasörün dosyalarından hesaplanır, her dosya dosyalar/ altından gönderilir, gerisi 404.
// Kullanım: Site <klasör> <önek, ör. http://127.0.0.1:8765/> [sadece yoksa inecek yollar...]
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Security.Cryptography;

public class Site
{
    string klasor;
    string[] sadeceYoksa;
    HttpListener dinleyici = new HttpListener();

    public Site(string klasor, string onek, string[] sadeceYoksa)
    {
        this.klasor = Path.GetFullPath(klasor);
        this.sadeceYoksa = sadeceYoksa;
        dinleyici.Prefixes.Add(onek);
    }

    static void Main(string[] args)
    {
        new Site(args[0], args[1], args[2..]).Baslat();
        Thread.Sleep(Timeout.Infinite);
    }

    public void Baslat()
    {
        dinleyici.Start();
        new Thread(delegate()
        {
            try { while (true) Cevapla(dinleyici.GetContext()); }
            catch (HttpListenerException) { }
            catch (ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
    }

    public void Durdur()
    {
        dinleyici.Close();
    }

    string Liste()
    {
        StringBuilder sb = new StringBuilder("ZENRETRO 1\n");
        string[] dosyalar = Directory.GetFiles(klasor, "*", SearchOption.AllDirectories);
        Array.Sort(dosyalar, StringComparer.Ordinal);
        foreach (string dosya in dosyalar)
        {
            string yol = Path.GetRelativePath(klasor, dosya).Replace(Path.DirectorySeparatorChar, '/');
            string sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(dosya))).ToLowerInvariant();
            string yoksa = Array.IndexOf(sadeceYoksa, yol) >= 0 ? "1" : "0";
            sb.Append(sha + "\t" + new FileInfo(dosya).Length + "\t" + yoksa + "\t" + yol + "\n");
        }
        return sb.ToString();
    }

    void Cevapla(HttpListenerContext c)
    {
        string yol = Uri.UnescapeDataString(c.Request.Url.AbsolutePath.TrimStart('/'));
        byte[] veri = null;
        if (yol == "liste.txt") veri = Encoding.UTF8.GetBytes(Liste());
        else if (yol.StartsWith("dosyalar/") && File.Exists(Path.Combine(klasor, yol.Substring(9))))
            veri = File.ReadAllBytes(Path.Combine(klasor, yol.Substring(9)));

        if (veri == null) c.Response.StatusCode = 404;
        else
        {
            c.Response.ContentLength64 = veri.Length;
            c.Response.OutputStream.Write(veri, 0, veri.Length);
        }
        c.Response.Close();
    }
}
