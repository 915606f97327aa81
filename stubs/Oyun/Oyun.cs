// Oyunun yerine geçen küçük program (stub): çalışma klasörünü o klasördeki oyun_basladi.txt dosyasına yazar ve çıkar.
using System;
using System.IO;

internal class Oyun
{
    static void Main()
    {
        File.WriteAllText("oyun_basladi.txt", Environment.CurrentDirectory);
    }
}
