/*
 * Tests that run the built launcher under mono against an in-process Site that serves a temporary
 * folder, then check which files end up on disk. xUnit builds a new instance for each test, so
 * every test gets its own temporary root, its own free port and its own running Site, and Dispose
 * tears them down. The constructor fills the served folder with the listed files plus decoy names.
 * Each test copies the launcher into a folder with Baslat, runs it with HOME pointed at a
 * temporary home, and answers its dialog through xdotool when asked. It then inspects the install
 * with KurulduMu, OyunBasladi and Icerik.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using Xunit;

// Derlenmiş başlatıcıyı bir kullanıcı gibi mono ile çalıştırır (DISPLAY'i .ci/run verir).
public class BaslaticiTestleri : IDisposable
{
    static readonly DirectoryInfo cikti = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
    /// <summary>
    /// Served files that an install must match byte for byte; KurulduMu checks each one, and the
    /// decoy names are left out on purpose.
    /// </summary>
    static readonly string[] listelenen = { "Zenretro_Oyun.exe", "veri/alt/harita.dat", "buyuk.pak", "ayarlar.ini" };

    string gecici = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    string ev;
    string sunulan;
    string kurulum;
    /// <summary>
    /// Uses a port that was free when the field was set; the Site started in the constructor
    /// listens on it.
    /// </summary>
    string adres = "http://127.0.0.1:" + BosPort() + "/";
    Site site;
    Process baslatici;

    public BaslaticiTestleri()
    {
        ev = Directory.CreateDirectory(Path.Combine(gecici, "ev")).FullName;
        kurulum = Path.Combine(ev, "Zenretro");
        // Creating site/veri/alt and climbing two parents gives the served root, gecici/site, with
        // the subfolder already in place.
        sunulan = Directory.CreateDirectory(Path.Combine(gecici, "site", "veri", "alt")).Parent.Parent.FullName;
        File.Copy(Derleme("stubs/Oyun", "Zenretro_Oyun.exe"), Path.Combine(sunulan, "Zenretro_Oyun.exe"));
        File.WriteAllText(Path.Combine(sunulan, "veri/alt/harita.dat"), "harita");
        File.WriteAllBytes(Path.Combine(sunulan, "buyuk.pak"), RastgeleBaytlar(3000000));
        File.WriteAllText(Path.Combine(sunulan, "ayarlar.ini"), "ses=1");
        // These two names and the fake Zenretro.exe are decoys; the first test checks that neither
        // name is installed and that the installed launcher is the built one, not this served
        // file.
        File.WriteAllText(Path.Combine(sunulan, "a..b.txt"), "yukari");
        File.WriteAllText(Path.Combine(sunulan, "c:d.txt"), "surucu");
        File.WriteAllText(Path.Combine(sunulan, "Zenretro.exe"), "sahte");
        // Only ayarlar.ini gets the only-if-missing flag in the list, so the second test expects a
        // user's edit to it to survive.
        site = new Site(sunulan, adres, new string[] { "ayarlar.ini" });
        site.Baslat();
    }

    public void Dispose()
    {
        // The launcher is killed if it is still running before the temporary tree it runs in is
        // deleted.
        if (baslatici != null && !baslatici.HasExited) baslatici.Kill();
        site.Durdur();
        Directory.Delete(gecici, true);
    }

    static string Derleme(string proje, string exe)
    {
        // Climbs four folders above the test output and swaps in the named project; for output
        // tests/bin/Debug/net8.0 this gives <root>/src/bin/Debug/net48/Zenretro.exe.
        return Path.Combine(cikti.Parent.Parent.Parent.Parent.FullName, proje, "bin", cikti.Parent.Name, "net48", exe);
    }

    static int BosPort()
    {
        // Port 0 makes the OS pick a free loopback port, which is released again; one test uses
        // such a port as an address nothing answers on.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static byte[] RastgeleBaytlar(int boyut)
    {
        byte[] b = new byte[boyut];
        new Random().NextBytes(b);
        return b;
    }

    static string Calistir(string program, string argumanlar)
    {
        ProcessStartInfo bilgi = new ProcessStartInfo(program, argumanlar) { RedirectStandardOutput = true };
        using (Process p = Process.Start(bilgi))
        {
            // Output is read to the end before WaitForExit, so the child cannot block on a full
            // pipe.
            string cikis = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return cikis;
        }
    }

    // Başlatıcıyı klasöre kopyalar, çalıştırır; dugme verilmişse açılan iletide Enter'a basar, sonra kapanmasını bekler.
    void Baslat(string klasor, string siteAdresi, bool dugme)
    {
        File.Copy(Derleme("src", "Zenretro.exe"), Path.Combine(klasor, "Zenretro.exe"), true);
        ProcessStartInfo bilgi = new ProcessStartInfo("mono", "Zenretro.exe") { WorkingDirectory = klasor };
        // With HOME set to ev, a launcher run away from the game installs into ev/Zenretro, which
        // is kurulum.
        bilgi.Environment["HOME"] = ev;
        bilgi.Environment["MONO_IOMAP"] = "all";
        bilgi.Environment["GUNCELLEME_SITE"] = siteAdresi;
        baslatici = Process.Start(bilgi);
        if (dugme)
        {
            string[] pencereler = new string[0];
            // Polls up to 300 times, sleeping 100 ms after each search, so about 30 s, until
            // xdotool finds at least two visible windows titled exactly Zenretro; Enter then goes
            // to the second one.
            for (int i = 0; i < 300 && pencereler.Length < 2; i++, Thread.Sleep(100))
                pencereler = Calistir("xdotool", "search --onlyvisible --name ^Zenretro$").Split('\n', StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, pencereler.Length);
            Calistir("xdotool", "windowfocus --sync " + pencereler[1] + " key Return");
        }
        Assert.True(baslatici.WaitForExit(60000), "başlatıcı kapanmadı");
    }

    static string OyunBasladi(string klasor)
    {
        string dosya = Path.Combine(klasor, "oyun_basladi.txt");
        // Waits up to about 10 s for the game stub's file, which holds the stub's working
        // directory, and gives null if it never appears.
        for (int i = 0; i < 100 && !File.Exists(dosya); i++) Thread.Sleep(100);
        return File.Exists(dosya) ? File.ReadAllText(dosya) : null;
    }

    static string[] Icerik(string klasor)
    {
        // Only entry names are kept and they are sorted ordinally, so tests can compare them to
        // fixed arrays.
        string[] adlar = Array.ConvertAll(Directory.GetFileSystemEntries(klasor), Path.GetFileName);
        Array.Sort(adlar, StringComparer.Ordinal);
        return adlar;
    }

    void OyunuKur()
    {
        // Builds an install that has only the marker file and the game stub, so tests can see
        // exactly what a run adds.
        Directory.CreateDirectory(kurulum);
        File.WriteAllText(Path.Combine(kurulum, "vx_kurulum.txt"), "Zenretro");
        File.Copy(Derleme("stubs/Oyun", "Zenretro_Oyun.exe"), Path.Combine(kurulum, "Zenretro_Oyun.exe"));
    }

    void KurulduMu(string klasor)
    {
        foreach (string yol in listelenen)
            Assert.Equal(File.ReadAllBytes(Path.Combine(sunulan, yol)), File.ReadAllBytes(Path.Combine(klasor, yol)));
        // The game must have been started with its working directory set to this folder.
        Assert.Equal(klasor, OyunBasladi(klasor));
    }

    [Fact]
    public void IlkCalistirmaEvdeKurarVeOyunuBaslatir()
    {
        // Starting from gecici, away from any game, must create the install under HOME.
        Baslat(gecici, adres, false);

        Assert.True(File.Exists(Path.Combine(kurulum, "vx_kurulum.txt")));
        Assert.Equal(File.ReadAllBytes(Derleme("src", "Zenretro.exe")), File.ReadAllBytes(Path.Combine(kurulum, "Zenretro.exe")));
        KurulduMu(kurulum);
        Assert.False(File.Exists(Path.Combine(kurulum, "a..b.txt")));
        Assert.False(File.Exists(Path.Combine(kurulum, "c:d.txt")));
        Assert.True(File.Exists(Path.Combine(kurulum, "vx_onbellek.txt")));
    }

    [Fact]
    public void IkinciCalistirmaDegiseniVeSilineniGeriGetirir()
    {
        Baslat(gecici, adres, false);
        KurulduMu(kurulum);
        File.Delete(Path.Combine(kurulum, "oyun_basladi.txt"));
        File.WriteAllBytes(Path.Combine(kurulum, "buyuk.pak"), RastgeleBaytlar(3000000));
        File.Delete(Path.Combine(kurulum, "veri/alt/harita.dat"));
        File.WriteAllText(Path.Combine(kurulum, "ayarlar.ini"), "ses=0, kullanicinin");
        // The game stub stays unchanged between runs, so its write time must not move.
        DateTime zaman = File.GetLastWriteTimeUtc(Path.Combine(kurulum, "Zenretro_Oyun.exe"));

        // The second run must restore the changed buyuk.pak and the deleted harita.dat, yet keep
        // ayarlar.ini because it exists and is only-if-missing.
        Baslat(gecici, adres, false);

        Assert.Equal(File.ReadAllBytes(Path.Combine(sunulan, "buyuk.pak")), File.ReadAllBytes(Path.Combine(kurulum, "buyuk.pak")));
        Assert.Equal("harita", File.ReadAllText(Path.Combine(kurulum, "veri/alt/harita.dat")));
        Assert.Equal("ses=0, kullanicinin", File.ReadAllText(Path.Combine(kurulum, "ayarlar.ini")));
        Assert.Equal(zaman, File.GetLastWriteTimeUtc(Path.Combine(kurulum, "Zenretro_Oyun.exe")));
        Assert.Equal(kurulum, OyunBasladi(kurulum));
    }

    [Fact]
    public void OyununYanindaCalisinceOKlasoruGunceller()
    {
        string klasor = Directory.CreateDirectory(Path.Combine(gecici, "oyun")).FullName;
        File.Copy(Derleme("stubs/Oyun", "Zenretro_Oyun.exe"), Path.Combine(klasor, "Zenretro_Oyun.exe"));

        Baslat(klasor, adres, false);

        KurulduMu(klasor);
        // An update in place beside the game must leave the home folder untouched.
        Assert.Empty(Directory.GetFileSystemEntries(ev));
    }

    [Fact]
    public async Task BasliksizListedeHataGosterirVeHicbirSeyYapmaz()
    {
        OyunuKur();
        string liste = await new HttpClient().GetStringAsync(adres + "liste.txt");
        // Site dosyalar/ altına çevrilince başlatıcı bu başlıksız listeyi okur; liste yalnız kurulu oyunu anar.
        File.WriteAllText(Path.Combine(sunulan, "liste.txt"), Array.Find(liste.Split('\n'), delegate(string satir) { return satir.EndsWith("\tZenretro_Oyun.exe"); }));

        // Site maps dosyalar/liste.txt to the liste.txt written above; passing true makes the test
        // press Enter on the error dialog.
        Baslat(gecici, adres + "dosyalar/", true);

        Thread.Sleep(2000);
        // After 2 s the install still holds only its three original entries: nothing was
        // downloaded and the game did not start.
        Assert.Equal(new string[] { "Zenretro.exe", "Zenretro_Oyun.exe", "vx_kurulum.txt" }, Icerik(kurulum));
    }

    [Fact]
    public void SiteyeUlasilamayincaEvetOyunuBaslatirVeKapanir()
    {
        OyunuKur();

        // A freshly freed port has no listener; pressing Enter must start the installed game and
        // add only its oyun_basladi.txt.
        Baslat(gecici, "http://127.0.0.1:" + BosPort() + "/", true);

        Assert.Equal(kurulum, OyunBasladi(kurulum));
        Assert.Equal(new string[] { "Zenretro.exe", "Zenretro_Oyun.exe", "oyun_basladi.txt", "vx_kurulum.txt" }, Icerik(kurulum));
    }
}
